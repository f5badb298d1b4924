/*
 * Wraps a native edge running between two vertices. It covers creation from two points, color, the
 * soft and smooth display flags, endpoint positions and the faces that use the edge. Endpoint
 * positions are read in two steps: the edge returns a vertex handle, then
 * UtilAPI.VertexGetPosition turns that handle into coordinates. Read failures come back as
 * Point3D.Undefined, Color.Empty or an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Vce.Geometry;
using System.Drawing;
using Brimeto.Vce.Graphics;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    class Edge : DrawingElement
    {
        internal Edge(System.IntPtr handle)
        {
            m_Handle = handle;
        }

        public Edge(Point3D start, Point3D end)
        {
            // The struct fields are assigned one by one before being passed by ref to
            // EdgeAPI.Create, which writes the new handle into m_Handle.
            SkpPoint3D start_point;
            start_point.X = start.X;
            start_point.Y = start.Y;
            start_point.Z = start.Z;

            SkpPoint3D end_point;
            end_point.X = end.X;
            end_point.Y = end.Y;
            end_point.Z = end.Z;
            EdgeAPI.Create(out m_Handle, ref start_point, ref end_point);
        }

        public System.Drawing.Color Color
        {
            get 
            { 
                SkpColor skpColor;
                if (EdgeAPI.GetColor(m_Handle, out skpColor) == SkpResult.ERROR_NONE)
                {
                    // The native colour is rebuilt as ARGB and passed through
                    // BrimetoColor.GetKnownColor. If the native call fails, Color.Empty is
                    // returned.
                    return BrimetoColor.GetKnownColor(System.Drawing.Color.FromArgb(skpColor.alpha, skpColor.red, skpColor.green, skpColor.blue));
                }
                return System.Drawing.Color.Empty;
            }
            set 
            {
                // Only the red, green and blue channels of value are copied into the local
                // SkpColor; alpha is not read.
                SkpColor skpColor = new SkpColor();
                skpColor.red = value.R;
                skpColor.green = value.G;
                skpColor.blue = value.B;
            }
        }

        public override IntPtr DrawingElementHandle
        {
            get { return EdgeAPI.ToDrawingElement(m_Handle); }
        }

        public bool SoftFlag
        {
            get
            {
                byte is_soft;
                EdgeAPI.GetSoft(m_Handle, out is_soft);
                // The native flag comes back as a byte, and any nonzero value counts as soft.
                return is_soft != 0;
            }
            set
            {
                EdgeAPI.SetSoft(m_Handle, value);
            }
        }

        public bool SmoothFlag
        {
            get
            {
                byte is_smooth;
                EdgeAPI.GetSmooth(m_Handle, out is_smooth);
                // As with SoftFlag, any nonzero byte from the native side counts as smooth.
                return is_smooth != 0;
            }
            set
            {
                EdgeAPI.SetSmooth(m_Handle, value);
            }
        }

        public Point3D StartPoint
        {
            get
            {
                IntPtr start_v;
                // The edge gives back a vertex handle rather than coordinates, so a second call
                // resolves the position. Only a failed GetStart yields Point3D.Undefined; the
                // result code of VertexGetPosition is not examined.
                if (EdgeAPI.GetStart(m_Handle, out start_v) == SkpResult.ERROR_NONE)
                {
                    SkpPoint3D pos;
                    UtilAPI.VertexGetPosition(start_v, out pos);
                    return new Point3D(pos.X, pos.Y, pos.Z);
                }
                return Point3D.Undefined;
            }
        }

        public Point3D EndPoint
        {
            get
            {
                IntPtr start_v;
                // This mirrors StartPoint, using the end vertex from GetEnd.
                if (EdgeAPI.GetEnd(m_Handle, out start_v) == SkpResult.ERROR_NONE)
                {
                    SkpPoint3D pos;
                    UtilAPI.VertexGetPosition(start_v, out pos);
                    return new Point3D(pos.X, pos.Y, pos.Z);
                }
                return Point3D.Undefined;
            }
        }

        public Face[] GetFaces()
        {
            // Two-step read: GetNumFaces sizes the array, and GetFaces fills it. An edge with no
            // faces, or a failed call, gives an empty array.
            uint count = 0;
            if (EdgeAPI.GetNumFaces(m_Handle, out count) == SkpResult.ERROR_NONE)
            {
                IntPtr[] faces = new IntPtr[count];
                if (EdgeAPI.GetFaces(m_Handle, count, faces, out count) == SkpResult.ERROR_NONE)
                {
                    List<Face> ret = new List<Face>();
                    // Each pointer becomes a new Face wrapper around the native face.
                    foreach(IntPtr ptr in faces)
                    {
                        ret.Add(new Face(ptr));
                    }
                    return ret.ToArray();
                }
            }
            return new Face[0];
        }

        public override void Dispose()
        {
            m_Handle = System.IntPtr.Zero;
        }
    }
}
