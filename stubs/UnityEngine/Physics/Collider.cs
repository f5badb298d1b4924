// Stand-in for UnityEngine's colliders (no Unity here): real ray tests against boxes, spheres,
// capsules (as their bounding box) and meshes, in world space.
using UnityStandIn;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody
        {
            get { return GetComponentInParent<Rigidbody>(); }
        }

        public virtual Bounds bounds
        {
            get { return new Bounds(transform.position, Vector3.zero); }
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!enabled || !RaycastLocal(ray, out hitInfo, maxDistance) || hitInfo.distance > maxDistance)
            {
                return false;
            }
            hitInfo.m_Collider = this;
            return true;
        }

        internal virtual bool RaycastLocal(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default(RaycastHit);
            return false;
        }

        internal static bool RayBox(Ray ray, Transform t, Vector3 center, Vector3 size, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Matrix4x4 toLocal = t.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin) - center;
            Vector3 d = toLocal.MultiplyVector(ray.direction);
            Vector3 half = size * 0.5f;
            float tMin = float.NegativeInfinity;
            float tMax = float.PositiveInfinity;
            int axisHit = 0;
            float sign = -1f;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -half[i] || o[i] > half[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-half[i] - o[i]) / d[i];
                float t2 = (half[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2)
                {
                    float tmp = t1;
                    t1 = t2;
                    t2 = tmp;
                    s = 1f;
                }
                if (t1 > tMin)
                {
                    tMin = t1;
                    axisHit = i;
                    sign = s;
                }
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax)
                {
                    return false;
                }
            }
            if (tMax < 0f)
            {
                return false;
            }
            // A ray that starts inside the box takes the exit point (tMax) as its hit, unlike
            // Unity, where a ray cast from inside a collider does not detect that collider.
            float tHit = tMin >= 0f ? tMin : tMax;
            Vector3 local = o + d * tHit + center;
            Vector3 n = Vector3.zero;
            n[axisHit] = d[axisHit] > 0f ? -1f : 1f;
            Vector3 world = t.localToWorldMatrix.MultiplyPoint3x4(local);
            hit.m_Point = world;
            hit.m_Normal = toLocal.transpose.MultiplyVector(n).normalized;
            hit.m_Distance = Vector3.Distance(ray.origin, world);
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get { return WorldBounds(transform, new Bounds(center, size)); }
        }

        internal static Bounds WorldBounds(Transform t, Bounds local)
        {
            Matrix4x4 m = t.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            Vector3 e = local.extents;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                b.Encapsulate(m.MultiplyPoint3x4(local.center + corner));
            }
            return b;
        }

        internal override bool RaycastLocal(Ray ray, out RaycastHit hit, float maxDistance)
        {
            return RayBox(ray, transform, center, size, out hit);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        public override Bounds bounds
        {
            get { return new Bounds(transform.TransformPoint(center), Vector3.one * WorldRadius * 2f); }
        }

        internal override bool RaycastLocal(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default(RaycastHit);
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction);
            float disc = b * b - (oc.sqrMagnitude - r * r);
            if (disc < 0f)
            {
                return false;
            }
            float sq = Mathf.Sqrt(disc);
            float t = -b - sq;
            // When the ray starts inside the sphere, the far crossing becomes the hit, unlike
            // Unity, which does not detect a collider the ray starts inside.
            if (t < 0f)
            {
                t = -b + sq;
            }
            if (t < 0f)
            {
                return false;
            }
            hit.m_Point = ray.GetPoint(t);
            hit.m_Normal = (hit.m_Point - c).normalized;
            hit.m_Distance = t;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        Vector3 Size
        {
            get
            {
                Vector3 s = Vector3.one * radius * 2f;
                s[direction] = Mathf.Max(height, radius * 2f);
                return s;
            }
        }

        public override Bounds bounds
        {
            get { return BoxCollider.WorldBounds(transform, new Bounds(center, Size)); }
        }

        internal override bool RaycastLocal(Ray ray, out RaycastHit hit, float maxDistance)
        {
            // Hits land on the faces of the box around the capsule, so a ray that passes the
            // rounded ends can still hit, and the normal is a box axis rather than the normal of
            // Unity's curved capsule surface.
            return RayBox(ray, transform, center, Size, out hit);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }

        public override Bounds bounds
        {
            get { return sharedMesh == null ? base.bounds : BoxCollider.WorldBounds(transform, sharedMesh.bounds); }
        }

        /// <summary>
        /// convex is never read, so rays always test the mesh's own triangles, whereas Unity tests
        /// a convex MeshCollider against its hull.
        /// </summary>
        internal override bool RaycastLocal(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default(RaycastHit);
            if (sharedMesh == null)
            {
                return false;
            }
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] v = sharedMesh.vertices;
            int[] tris = sharedMesh.triangles;
            Vector2[] uv = sharedMesh.uv;
            float best = float.PositiveInfinity;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = m.MultiplyPoint3x4(v[tris[i]]);
                Vector3 b = m.MultiplyPoint3x4(v[tris[i + 1]]);
                Vector3 c = m.MultiplyPoint3x4(v[tris[i + 2]]);
                if (RayTriangle(ray, a, b, c, out float t, out float u, out float w) && t < best)
                {
                    best = t;
                    hit.m_Point = ray.GetPoint(t);
                    hit.m_Normal = Vector3.Cross(b - a, c - a).normalized;
                    hit.m_Distance = t;
                    hit.m_FaceID = i / 3;
                    hit.m_UV = Vector2.zero;
                    hit.m_Barycentric = new Vector3(1f - u - w, u, w);
                    if (uv != null && uv.Length == v.Length)
                    {
                        hit.m_UV = uv[tris[i]] * (1f - u - w) + uv[tris[i + 1]] * u + uv[tris[i + 2]] * w;
                    }
                }
            }
            return best < float.PositiveInfinity;
        }

        /// <summary>Moller-Trumbore, both faces.</summary>
        internal static bool RayTriangle(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float t, out float u, out float v)
        {
            // Back faces count as hits here, unlike Unity, where Physics.queriesHitBackfaces is
            // off by default.
            t = u = v = 0f;
            Vector3 e1 = b - a;
            Vector3 e2 = c - a;
            Vector3 p = Vector3.Cross(ray.direction, e2);
            float det = Vector3.Dot(e1, p);
            if (Mathf.Abs(det) < 1e-12f)
            {
                return false;
            }
            float inv = 1f / det;
            Vector3 s = ray.origin - a;
            u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f)
            {
                return false;
            }
            Vector3 q = Vector3.Cross(s, e1);
            v = Vector3.Dot(ray.direction, q) * inv;
            if (v < 0f || u + v > 1f)
            {
                return false;
            }
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }
    }

    /// <summary>
    /// Nothing here moves bodies: velocity, mass and gravity are only stored, and no physics step
    /// acts on them as Unity's would.
    /// </summary>
    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
    }

    public class Collision
    {
        public Collider collider { get; set; }

        public GameObject gameObject
        {
            // gameObject and transform always come from the collider, whereas Unity's Collision
            // gives the object of the attached rigidbody when there is one.
            get { return collider == null ? null : collider.gameObject; }
        }

        public Transform transform
        {
            get { return collider == null ? null : collider.transform; }
        }
    }
}
