/*
 * Wraps a native guide point, either from an existing handle or newly created at a given position,
 * and reads its position back.
 */
using System;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal class GuidePoint : DrawingElement
    {
        internal GuidePoint(IntPtr handle)
        {
            m_Handle = handle;
        }

        public GuidePoint(Geometry.Point3D position)
        {
            SkpPoint3D skpPosition;
            skpPosition.X = position.X;
            skpPosition.Y = position.Y;
            skpPosition.Z = position.Z;
            // Copies the three coordinates into the native struct and creates the point, which
            // returns its new handle through m_Handle.
            GuidePointAPI.Create(out m_Handle, ref skpPosition);
        }

        public Geometry.Point3D Position
        {
            get
            {
                SkpPoint3D position;
                // Returns Point3D.Undefined when the native read fails, the same failure value
                // Entities.GetBoundingBox uses.
                if (GuidePointAPI.GetPosition(m_Handle, out position) == SkpResult.ERROR_NONE)
                {
                    return new Geometry.Point3D(position.X, position.Y, position.Z);
                }
                return Geometry.Point3D.Undefined;
            }
        }

        public override IntPtr DrawingElementHandle
        {
            get { return GuidePointAPI.ToDrawingElement(m_Handle); }
        }

        public override void Dispose()
        {
            m_Handle = IntPtr.Zero;
        }
    }
}
