/*
 * Every frame, puts this object Distance units straight ahead of the main camera.
 */
using UnityEngine;

public class KeepInFrontOfCamera : MonoBehaviour
{
    public float Distance = 2f;

    void Update()
    {
        transform.position = Camera.main.transform.position + Camera.main.transform.forward*Distance;
    }
}
