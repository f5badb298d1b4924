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

    public enum EndCap
    {
        Front,
        Back,
        Both,
        Mirror,
        None
    }

    public class VectorLine
    {
        readonly Vector3[] m_points;

        /// <summary>Discrete points (usePoints) or a line, with colours kept on the renderer's ends.</summary>
        public VectorLine(bool usePoints, string name, Vector3[] points, Material material, float width)
            : this(name, points, material, width, LineType.Continuous)
        {
        }

        public VectorLine(bool usePoints, string name, Vector3[] points, Color[] colors, Material material, float width)
            : this(usePoints, name, points, material, width)
        {
            SetColors(colors);
        }

        public VectorLine(bool usePoints, string name, Vector3[] points, Color color, Material material, float width)
            : this(usePoints, name, points, material, width)
        {
            SetColors(new[] { color });
        }

        public VectorLine(bool usePoints, string name, Vector2[] points, Material material, float width)
            : this(usePoints, name, System.Array.ConvertAll(points, p => (Vector3)p), material, width)
        {
        }

        public VectorLine(bool usePoints, string name, Vector2[] points, Color[] colors, Material material, float width)
            : this(usePoints, name, System.Array.ConvertAll(points, p => (Vector3)p), colors, material, width)
        {
        }

        public VectorLine(bool usePoints, string name, Vector2[] points, Color color, Material material, float width)
            : this(usePoints, name, System.Array.ConvertAll(points, p => (Vector3)p), color, material, width)
        {
        }

        void SetColors(Color[] colors)
        {
            if (colors != null && colors.Length > 0)
            {
                LineRenderer line = vectorObject.GetComponent<LineRenderer>();
                line.startColor = colors[0];
                line.endColor = colors[colors.Length - 1];
            }
        }

        /// <summary>Destroys the line's object and clears the reference.</summary>
        public static void Destroy(ref VectorLine line)
        {
            if (line != null)
            {
                Object.Destroy(line.vectorObject);
                line = null;
            }
        }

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
