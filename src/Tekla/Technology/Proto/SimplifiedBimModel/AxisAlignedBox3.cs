using UnityEngine;

namespace Tekla.Technology.Proto.SimplifiedBimModel
{
    /// <summary>
    /// An axis aligned box from two corners given in any order.
    /// </summary>
    public class AxisAlignedBox3
    {
        public AxisAlignedBox3(Vector3 min, Vector3 max)
        {
            Min = Vector3.Min(min, max);
            Max = Vector3.Max(min, max);
        }

        public Vector3 Min { get; private set; }

        public Vector3 Max { get; private set; }

        public Vector3 Center
        {
            get { return (Min + Max) * 0.5f; }
        }

        /// <summary>
        /// Half the size along each axis.
        /// </summary>
        public Vector3 Extents
        {
            get { return (Max - Min) * 0.5f; }
        }

        public static explicit operator Aabb(AxisAlignedBox3 box)
        {
            return new Aabb(box.Min, box.Max);
        }
    }
}
