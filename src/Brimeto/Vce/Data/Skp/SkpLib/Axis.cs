/*
 * Wraps a native axes object: a custom frame made of an origin and three direction vectors. Values
 * are converted field by field between the program's Point3D and Vector3D types and the native
 * SkpPoint3D and SkpVector3D structs. The transform is read as a flat 16-value native matrix and
 * copied into a Matrix4D.
 */
using System;
using Brimeto.Vce.Geometry;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    class Axis : DrawingElement
    {
        internal Axis(System.IntPtr handle)
        {
            m_Handle = handle;
        }
        /// <summary>
        /// Each argument is copied component by component into a native struct, and CreateCustom
        /// writes the new handle into m_Handle. The result code of that call is not examined.
        /// </summary>
        public Axis(Point3D origin, Vector3D x_axis, Vector3D y_axis, Vector3D z_axis)
        {
            SkpPoint3D origin_point = new SkpPoint3D { X = origin.X, Y = origin.Y, Z = origin.Z };
            SkpVector3D x = new SkpVector3D { X = x_axis.X, Y = x_axis.Y, Z = x_axis.Z };
            SkpVector3D y = new SkpVector3D { X = y_axis.X, Y = y_axis.Y, Z = y_axis.Z };
            SkpVector3D z = new SkpVector3D { X = z_axis.X, Y = z_axis.Y, Z = z_axis.Z };
            AxisAPI.CreateCustom(out m_Handle, ref origin_point, ref x, ref y, ref z);
        }
        public override IntPtr DrawingElementHandle
        {
            get { return AxisAPI.ToDrawingElement(m_Handle); }
        }

        public Point3D Origin
        {
            get
            {
                SkpPoint3D origin;
                // The result code is not examined, so a failed call returns whatever the native
                // side left in the out struct.
                AxisAPI.GetOrigin(m_Handle, out origin);
                return new Point3D(origin.X, origin.Y, origin.Z);
            }
            set
            {
                SkpPoint3D origin = new SkpPoint3D
                {
                    X = value.X,
                    Y = value.Y,
                    Z = value.Z
                };
                AxisAPI.SetOrigin(m_Handle, ref origin);
            }
        }

        public Vector3D XAxis
        {
            get
            {
                SkpVector3D x_axis;
                AxisAPI.GetXAxis(m_Handle, out x_axis);
                return new Vector3D(x_axis.X, x_axis.Y, x_axis.Z);
            }
        }

        public Vector3D YAxis
        {
            get
            {
                SkpVector3D y_axis;
                AxisAPI.GetYAxis(m_Handle, out y_axis);
                return new Vector3D(y_axis.X, y_axis.Y, y_axis.Z);
            }
        }

        public Vector3D ZAxis
        {
            get
            {
                SkpVector3D z_axis;
                AxisAPI.GetZAxis(m_Handle, out z_axis);
                return new Vector3D(z_axis.X, z_axis.Y, z_axis.Z);
            }
        }

        public SkpPlane3D Plane
        {
            get
            {
                SkpPlane3D plane;
                AxisAPI.GetPlane(m_Handle, out plane);
                return plane;
            }
        }

        /// <summary>
        /// The flat array is copied row by row into retval. Index i*4+j maps to [i, j], so
        /// values[6] lands at row 1, column 2.
        /// </summary>
        public Matrix4D Transform
        {
            get
            {
                SkpMatrix matrix = new SkpMatrix(16);
                if(AxisAPI.GetTransform(m_Handle, ref matrix) == SkpResult.ERROR_NONE)
                {
                    Matrix4D retval = new Matrix4D();
                    for(int i=0; i<4; i++)
                    {
                        for(int j=0; j<4; j++)
                        {
                            retval[i, j] = matrix.values[i * 4 +j];
                        }
                    }
                    return retval;
                }
                else
                {
                    // When GetTransform fails, the getter falls back to a Matrix4D built with (1,
                    // 1, 1) instead of throwing.
                    return new Matrix4D(1, 1, 1);
                }
            }
        }

        /// <summary>
        /// Unlike the Origin setter, this method reports success: it returns true only when
        /// SetAxesVecs returns ERROR_NONE.
        /// </summary>
        public bool SetAxesVecs(Vector3D x_axis, Vector3D y_axis, Vector3D z_axis)
        {
            SkpVector3D x = new SkpVector3D { X = x_axis.X, Y = x_axis.Y, Z = x_axis.Z };
            SkpVector3D y = new SkpVector3D { X = y_axis.X, Y = y_axis.Y, Z = y_axis.Z };
            SkpVector3D z = new SkpVector3D { X = z_axis.X, Y = z_axis.Y, Z = z_axis.Z };
            return AxisAPI.SetAxesVecs(m_Handle, ref x, ref y, ref z) == SkpResult.ERROR_NONE;
        }

        public override void Dispose()
        {
            // Only the stored handle is cleared; any later property call passes a zero handle to
            // the native API.
            m_Handle = System.IntPtr.Zero;
        }
    }
}
