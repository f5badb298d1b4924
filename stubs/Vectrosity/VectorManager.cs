// Stand-in for Vectrosity's VectorManager (no Vectrosity here): the visibility list the project's
// VisibilityControlAlways registers its line in; drawing a line puts its points on its renderer.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public class RefInt
    {
        public int i;

        public RefInt(int value)
        {
            i = value;
        }
    }

    public static class VectorManager
    {
        static readonly List<VectorLine> s_lines = new List<VectorLine>();

        public static void VisibilitySetup(Transform thisTransform, VectorLine line, out RefInt objectNum)
        {
            s_lines.Add(line);
            objectNum = new RefInt(s_lines.Count - 1);
        }

        public static void DrawArrayLine2(int i)
        {
            s_lines[i]?.Draw3D();
        }

        public static void VisibilityRemove(int i)
        {
            s_lines[i] = null;
        }
    }
}
