/*
 * Multiplies two vectors per component: (1,2,3) by (4,5,6) gives (4,10,18).
 */
using UnityEngine;

public static class Vector3Utils
{
    public static Vector3 ComponentMultiply(this Vector3 a, Vector3 b)
    {
        return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }
}
