// Stand-in for UnityEngine.Plane (no Unity here): the members the project uses, with real maths.
using System;
using System.Globalization;

namespace UnityEngine
{
    // The points p with Dot(normal, p) + distance == 0; normal is of unit length.
    public struct Plane
    {
        private Vector3 m_Normal;
        private float m_Distance;

        // The plane through inPoint facing inNormal.
        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            m_Normal = inNormal.normalized;
            m_Distance = -Vector3.Dot(m_Normal, inPoint);
        }

        // The plane through three points; seen from the side the normal points to, a, b, c run
        // clockwise (Unity's left-handed convention).
        public Plane(Vector3 a, Vector3 b, Vector3 c)
        {
            m_Normal = Vector3.Cross(b - a, c - a).normalized;
            m_Distance = -Vector3.Dot(m_Normal, a);
        }

        public Vector3 normal
        {
            get { return m_Normal; }
            set { m_Normal = value; }
        }

        public float distance
        {
            get { return m_Distance; }
            set { m_Distance = value; }
        }

        // Makes this the plane through inPoint facing inNormal.
        public void SetNormalAndPosition(Vector3 inNormal, Vector3 inPoint)
        {
            m_Normal = inNormal.normalized;
            m_Distance = -Vector3.Dot(m_Normal, inPoint);
        }

        // Signed: positive on the side the normal points to.
        public float GetDistanceToPoint(Vector3 point)
        {
            return Vector3.Dot(m_Normal, point) + m_Distance;
        }

        // True on the side the normal points to.
        public bool GetSide(Vector3 point)
        {
            return Vector3.Dot(m_Normal, point) + m_Distance > 0f;
        }

        // True when the ray meets the plane ahead of its origin; enter is then the distance along
        // the ray. A ray parallel to the plane gives false and 0; one pointing away gives false
        // and the (negative) distance behind its origin.
        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, m_Normal);
            float toPlane = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Mathf.Approximately(along, 0f))
            {
                enter = 0f;
                return false;
            }
            enter = toPlane / along;
            return enter > 0f;
        }

        public override string ToString()
        {
            return "(normal:" + m_Normal.ToString() + ", distance:"
                + m_Distance.ToString("F1", CultureInfo.InvariantCulture) + ")";
        }
    }
}
