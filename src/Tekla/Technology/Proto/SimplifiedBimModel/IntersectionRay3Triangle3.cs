using UnityEngine;

namespace Tekla.Technology.Proto.SimplifiedBimModel
{
    /// <summary>
    /// Where a ray meets a triangle (either side), as the distance along the ray.
    /// </summary>
    public class IntersectionRay3Triangle3
    {
        readonly Ray _ray;
        readonly Triangle3 _triangle;

        public IntersectionRay3Triangle3(Ray ray, Triangle3 triangle)
        {
            _ray = ray;
            _triangle = triangle;
        }

        /// <summary>
        /// The ray's distance to the hit, set by Find.
        /// </summary>
        public float RayParameter { get; private set; }

        public bool Find()
        {
            Vector3 e1 = _triangle.V1 - _triangle.V0;
            Vector3 e2 = _triangle.V2 - _triangle.V0;
            Vector3 p = Vector3.Cross(_ray.direction, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-9f)
                return false;
            float inv = 1f / det;
            Vector3 s = _ray.origin - _triangle.V0;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f)
                return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(_ray.direction, q) * inv;
            if (v < 0f || u + v > 1f)
                return false;
            float t = Vector3.Dot(e2, q) * inv;
            if (t < 0f)
                return false;
            RayParameter = t;
            return true;
        }
    }
}
