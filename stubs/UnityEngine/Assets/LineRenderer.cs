// Stand-in for UnityEngine.LineRenderer (no Unity here): the line's points, widths and colours as
// data; nothing is drawn. A new line has two points, (0,0,0) and (0,0,1), width 1 and white.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the line as a list of points plus width and colour values: positionCount trims points
    /// from the end or pads with (0,0,0), SetVertexCount, SetWidth and SetColors write that same
    /// state, and bounds boxes only the stored points.
    /// </summary>
    public sealed class LineRenderer : Renderer
    {
        List<Vector3> m_positions = new List<Vector3> { Vector3.zero, Vector3.forward };

        public bool useWorldSpace { get; set; } = true;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get { return m_positions.Count; }
            set
            {
                int count = System.Math.Max(0, value);
                while (m_positions.Count > count)
                {
                    m_positions.RemoveAt(m_positions.Count - 1);
                }
                while (m_positions.Count < count)
                {
                    m_positions.Add(Vector3.zero);
                }
            }
        }

        public void SetVertexCount(int count)
        {
            positionCount = count;
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Count)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= m_positions.Count)
            {
                Debug.LogError("LineRenderer.GetPosition index out of bounds!");
                return Vector3.zero;
            }
            return m_positions[index];
        }

        public void SetWidth(float start, float end)
        {
            startWidth = start;
            endWidth = end;
        }

        public void SetColors(Color start, Color end)
        {
            startColor = start;
            endColor = end;
        }

        // The box around the points (widths left out), in world space.
        public override Bounds bounds
        {
            get
            {
                if (m_positions.Count == 0)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                var local = new Bounds(m_positions[0], Vector3.zero);
                foreach (Vector3 p in m_positions)
                {
                    local.Encapsulate(p);
                }
                return useWorldSpace ? local : ToWorld(local);
            }
        }
    }
}
