// Stand-in for UnityEngine.RectTransformUtility (no Unity here): screen points onto a
// RectTransform's plane. With a camera the point's ray is intersected with the plane; with none,
// screen x/y are taken as world x/y (an overlay canvas) and the point is found on the plane there.
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        /// <summary>The world point under screenPoint on rect's plane; false when the ray misses the plane.</summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null)
            {
                return false;
            }
            Vector3 normal = rect.rotation * Vector3.forward;
            Vector3 origin = rect.position;
            if (cam == null)
            {
                if (Mathf.Abs(normal.z) < 1e-6f)
                {
                    return false;
                }
                float z = origin.z - (normal.x * (screenPoint.x - origin.x) + normal.y * (screenPoint.y - origin.y)) / normal.z;
                worldPoint = new Vector3(screenPoint.x, screenPoint.y, z);
                return true;
            }
            Ray ray = cam.ScreenPointToRay(screenPoint);
            float denom = Vector3.Dot(normal, ray.direction);
            if (Mathf.Abs(denom) < 1e-6f)
            {
                return false;
            }
            float distance = Vector3.Dot(normal, origin - ray.origin) / denom;
            if (distance < 0f)
            {
                return false;
            }
            worldPoint = ray.GetPoint(distance);
            return true;
        }

        /// <summary>The point under screenPoint in rect's local x/y; false when the ray misses the plane.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world))
            {
                return false;
            }
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            return RectangleContainsScreenPoint(rect, screenPoint, null);
        }

        /// <summary>Whether the point under screenPoint lies inside rect's rectangle.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }
    }
}
