/*
 * Wraps a native group handle, giving access to its contents, its definition, its name and its 4x4
 * transform. The Entities and Definition properties build a new wrapper on each read around a
 * handle fetched from the group. Transforms move between Geometry.Matrix4D and a flat 16-value
 * native matrix in row-major order, at index i*4+j. Dispose only clears the handle.
 */
using System;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal class Group : DrawingElement
    {
        internal Group(IntPtr handle)
        {
            m_Handle = handle;
        }

        internal Entities Entities
        {
            get
            {
                // Starts at IntPtr.Zero, and the native result code is ignored, so the returned
                // wrapper holds whatever handle the call leaves.
                IntPtr entities = IntPtr.Zero;
                GroupAPI.GetEntities(m_Handle, out entities);
                return new Entities(entities);
            }
        }

        internal ComponentDefinition Definition
        {
            get
            {
                IntPtr definition = IntPtr.Zero;
                GroupAPI.GetDefinition(m_Handle, out definition);
                return new ComponentDefinition(definition);
            }
        }

        /// <summary>
        /// Flattens the matrix row by row, so mat[1, 2] lands at index 6, and hands the result to
        /// GroupAPI.SetTransform.
        /// </summary>
        public void TransformBy(Geometry.Matrix4D mat)
        {
            SkpMatrix matrix = new SkpMatrix(16);
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    matrix.values[(i * 4) + j] = mat[i, j];
                }
            }
            GroupAPI.SetTransform(m_Handle, ref matrix);
        }
        public Geometry.Matrix4D GetTransform()
        {
            SkpMatrix matrix = new SkpMatrix(16);
            // On success the 16 values are unflattened with the same i*4+j indexing as
            // TransformBy; on failure a Matrix4D built with (1, 1, 1) is returned.
            if (GroupAPI.GetTransform(m_Handle, out matrix) == SkpResult.ERROR_NONE)
            {
                Geometry.Matrix4D mat = new Geometry.Matrix4D();
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++)
                    {
                        mat[i, j] = matrix.values[(i * 4) + j];
                    }
                }
                return mat;
            }
            return new Geometry.Matrix4D(1, 1, 1);
        }

        public override IntPtr DrawingElementHandle
        {
            get { return GroupAPI.ToDrawingElement(m_Handle); }
        }

        public string Name
        {
            get
            {
                IntPtr s;
                // The native string is released in the finally block whether the name fetch
                // succeeds, fails or GetString throws; String.Empty covers both failure paths.
                if (UtilAPI.CreateString(out s) == SkpResult.ERROR_NONE)
                {
                    try
                    {
                        if (GroupAPI.GetName(m_Handle, ref s) == SkpResult.ERROR_NONE)
                        {
                            return GetString(s);
                        }
                    }
                    finally
                    {
                        UtilAPI.ReleaseString(ref s);
                    }
                }
                return String.Empty;
            }
            set
            {
                // Null or empty names are ignored, so this setter cannot clear a name; any other
                // value is sent as UTF-8 bytes.
                if (String.IsNullOrEmpty(value))
                    return;
                GroupAPI.SetName(m_Handle, UTF8Marshaler.ToBytes(value));
            }
        }

        public override void Dispose()
        {
            m_Handle = IntPtr.Zero;
        }
    }
}
