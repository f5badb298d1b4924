/*
 * Wraps a placed instance of a component definition. It reads and writes the instance's 4x4
 * transform, looks up its definition, computes its volume and manages its name. Matrices travel as
 * a flat 16-value native array in row-major order, indexed i*4+j, matching how Axis reads its
 * transform.
 */
using System;
using Brimeto.Vce.Geometry;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    class ComponentInstance : DrawingElement
    {
        internal ComponentInstance(System.IntPtr handle)
        {
            m_Handle = handle;
        }

        public ComponentInstance(ComponentDefinition comp)
        {
            // The native instance is created from the definition's handle; the result code is not
            // examined.
            ComponentDefinitionAPI.CreateInstance(comp.Handle, out m_Handle);
        }

        /// <summary>
        /// The matrix is flattened row by row, so mat[2, 3] is written to values[11]. The whole
        /// transform is replaced rather than combined with the existing one.
        /// </summary>
        public void TransformBy(Matrix4D mat)
        {
            SkpMatrix matrix_out = new SkpMatrix(16);
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    matrix_out.values[(i * 4) + j] = mat[i, j];
                }
            }
            ComponentInstanceAPI.SetTransform(m_Handle, ref matrix_out);
        }

        public Matrix4D GetTransform()
        {
            SkpMatrix mat = new SkpMatrix(16);
            if (ComponentInstanceAPI.GetTransform(m_Handle, ref mat) == SkpResult.ERROR_NONE)
            {
                Matrix4D retval = new Matrix4D();
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        retval[i, j] = mat.values[i * 4 + j];
                    }
                }
                return retval;
            }
            else
            {
                // When GetTransform fails, the method falls back to a Matrix4D built with (1, 1,
                // 1) instead of throwing.
                return new Matrix4D(1, 1, 1);
            }
        }

        public ComponentDefinition Component
        {
            get
            {
                IntPtr comp_def;
                ComponentInstanceAPI.GetDefinition(m_Handle, out comp_def);
                // Every read wraps the definition handle in a new ComponentDefinition object.
                return new ComponentDefinition(comp_def);
            }
        }

        public double Volume
        {
            get
            {
                double vol = 0;
                SkpMatrix mat = new SkpMatrix(16);
                // Indices 0, 5, 10 and 15 are the diagonal entries i*4+i, so the matrix passed in
                // sets each diagonal entry to 1 before ComputeVolume runs.
                mat.values[0] = mat.values[5] = mat.values[10] = mat.values[15] = 1;
                ComponentInstanceAPI.ComputeVolume(m_Handle, ref mat, out vol);
                return vol;
            }
        }

        public override IntPtr DrawingElementHandle
        {
            get { return ComponentInstanceAPI.ToDrawingElement(m_Handle); }
        }

        public string Name
        {
            get
            {
                System.IntPtr ret_name;
                if (UtilAPI.CreateString(out ret_name) == SkpResult.ERROR_NONE)
                {
                    try
                    {
                        if (ComponentInstanceAPI.GetName(m_Handle, ref ret_name) == SkpResult.ERROR_NONE)
                        {
                            return GetString(ret_name);
                        }
                    }
                    finally
                    {
                        UtilAPI.ReleaseString(ref ret_name);
                    }
                }
                return string.Empty;
            }
            set
            {
                // A null or empty name is ignored, so the setter cannot clear an existing name.
                if (!string.IsNullOrEmpty(value))
                    ComponentInstanceAPI.SetName(m_Handle, UTF8Marshaler.ToBytes(value));
            }
        }

        public override void Dispose()
        {
            m_Handle = System.IntPtr.Zero;
        }
    }
}
