// Stand-in for UnityEngine.GeometryUtility (no Unity here): camera frustum planes and the box test,
// with real maths.
namespace UnityEngine
{
    public static class GeometryUtility
    {
        // The six planes (left, right, bottom, top, near, far) bounding what the camera sees, their
        // normals pointing inwards; taken from the rows of projection * view (a point p is inside
        // when row3·p ± rowN·p >= 0 in clip space).
        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Matrix4x4 m = camera.projectionMatrix * camera.worldToCameraMatrix;
            var planes = new Plane[6];
            for (int i = 0; i < 6; i++)
            {
                int row = i / 2;
                float sign = i % 2 == 0 ? 1f : -1f;
                var normal = new Vector3(m[3, 0] + sign * m[row, 0], m[3, 1] + sign * m[row, 1], m[3, 2] + sign * m[row, 2]);
                float distance = m[3, 3] + sign * m[row, 3];
                float length = normal.magnitude;
                var plane = new Plane();
                plane.normal = normal / length;
                plane.distance = distance / length;
                planes[i] = plane;
            }
            return planes;
        }

        // False when the box lies wholly on the outer side of one of the planes.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                float reach = extents.x * Mathf.Abs(n.x) + extents.y * Mathf.Abs(n.y) + extents.z * Mathf.Abs(n.z);
                if (plane.GetDistanceToPoint(center) + reach < 0f)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
