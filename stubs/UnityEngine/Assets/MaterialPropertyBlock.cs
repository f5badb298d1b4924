// Stand-in for UnityEngine.MaterialPropertyBlock (no Unity here): per-renderer property values,
// kept and never drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stores colours and matrices by name, and Copy duplicates both; unlike Unity's class, there
    /// are no Get methods to read them back.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Matrix4x4> m_matrices = new Dictionary<string, Matrix4x4>();

        public void SetColor(string name, Color value)
        {
            m_colors[name] = value;
        }

        public void SetMatrix(string name, Matrix4x4 value)
        {
            m_matrices[name] = value;
        }

        internal MaterialPropertyBlock Copy()
        {
            var copy = new MaterialPropertyBlock();
            foreach (var pair in m_colors)
            {
                copy.m_colors[pair.Key] = pair.Value;
            }
            foreach (var pair in m_matrices)
            {
                copy.m_matrices[pair.Key] = pair.Value;
            }
            return copy;
        }
    }
}
