// Stand-in for the Vectrosity line-drawing plug-in (no Vectrosity here): the members the project
// calls. A VectorLine keeps its points on a LineRenderer of its own object (vectorObject), which
// Draw3D fills in world space (a continuous line: one point after another); nothing is drawn.
using UnityEngine;

namespace Vectrosity
{
    public enum LineType
    {
        Continuous
    }

    public class VectorLine
    {
        readonly Vector3[] m_points;

        public VectorLine(string name, Vector3[] points, Material material, float width, LineType lineType)
        {
            m_points = points;
            vectorObject = new GameObject(name);
            LineRenderer line = vectorObject.AddComponent<LineRenderer>();
            line.material = material;
            line.startWidth = width;
            line.endWidth = width;
            line.positionCount = 0;
        }

        /// <summary>The object that carries the line.</summary>
        public GameObject vectorObject { get; private set; }

        /// <summary>Puts the line's points, in world space, on its renderer.</summary>
        public void Draw3D()
        {
            LineRenderer line = vectorObject.GetComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = m_points.Length;
            for (int i = 0; i < m_points.Length; i++)
            {
                line.SetPosition(i, m_points[i]);
            }
        }
    }
}
