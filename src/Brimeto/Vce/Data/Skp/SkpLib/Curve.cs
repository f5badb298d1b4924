/*
 * Wraps a native curve, a chain of edges. A curve can be built from Edge wrappers, its edges can
 * be read back as new Edge wrappers, and its type can be queried. Edge handles cross the native
 * boundary as a plain IntPtr array with an explicit count.
 */
using System;
using System.Collections.Generic;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    class Curve : SKPEntity
    {
        internal Curve(System.IntPtr handle)
        {
            m_Handle = handle;
        }

        public Curve(Edge[] edges)
        {
            List<System.IntPtr> ehs = new List<System.IntPtr>();
            // Only edges whose IsValid is true are included. If none qualify, CreateWithEdges is
            // never called and no native curve is created.
            for (int i = 0; i < edges.Length; i++)
            {
                if (edges[i].IsValid)
                    ehs.Add(edges[i].Handle);
            }

            if (ehs.Count > 0)
            {
                CurveAPI.CreateWithEdges(out m_Handle, ehs.ToArray(), (uint)ehs.Count);
            }
        }

        public Edge[] GetEdges()
        {
            // Two-step read: GetNumEdges sizes the pointer array, and GetEdges fills it. If either
            // call fails, an empty array is returned.
            uint ec = 0;
            if (CurveAPI.GetNumEdges(m_Handle, out ec) == SkpResult.ERROR_NONE)
            {
                System.IntPtr[] ptrs = new System.IntPtr[ec];
                if (CurveAPI.GetEdges(m_Handle, ec, ptrs, out ec) == SkpResult.ERROR_NONE)
                {
                    List<Brimeto.Vce.Data.Skp.SkpLib.Edge> edges = new List<Edge>();
                    // Each pointer in the array becomes a new Edge wrapper around the same native
                    // edge.
                    foreach (var ptr in ptrs)
                    {
                        edges.Add(new Edge(ptr));
                    }
                    return edges.ToArray();
                }
            }
            return new Edge[0];
        }

        public CurveType Type
        {
            get
            {
                // SIMPLE is the value returned if the native call leaves the out value unchanged.
                CurveType type = CurveType.SIMPLE;
                CurveAPI.GetType(m_Handle, out type);
                return type;
            }
        }

        public override IntPtr EntityHandle
        {
            get { return CurveAPI.ToEntity(m_Handle); }
        }

        public override void Dispose()
        {
            m_Handle = System.IntPtr.Zero;
        }
    }
}
