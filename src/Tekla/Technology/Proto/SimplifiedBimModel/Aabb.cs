using UnityEngine;

namespace Tekla.Technology.Proto.SimplifiedBimModel
{
    /// <summary>
    /// A box as its smallest and largest corner, the form the box tree keeps.
    /// </summary>
    public struct Aabb
    {
        public Vector3 Min;
        public Vector3 Max;

        public Aabb(Vector3 min, Vector3 max)
        {
            Min = min;
            Max = max;
        }
    }
}
