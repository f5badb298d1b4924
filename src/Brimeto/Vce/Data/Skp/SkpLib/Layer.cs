/*
 * Wraps a native layer handle for reading and setting its name and visibility. The name goes
 * through a temporary native string that is released in a finally block, and setting a null or
 * empty name does nothing. Dispose only clears the handle.
 */
using System;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal class Layer : SKPEntity
    {
        internal Layer(IntPtr layer_handle)
        {
            m_Handle = layer_handle;
        }

        /// <summary>
        /// Converts the layer handle to its generic entity handle on each read.
        /// </summary>
        public override IntPtr EntityHandle
        {
            get { return LayerAPI.ToEntity(m_Handle); }
        }

        public string Name
        {
            get
            {
                IntPtr s;
                if (UtilAPI.CreateString(out s) == SkpResult.ERROR_NONE)
                {
                    try
                    {
                        if (LayerAPI.GetName(m_Handle, ref s) == SkpResult.ERROR_NONE)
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
                if (String.IsNullOrEmpty(value))
                    return;
                LayerAPI.SetName(m_Handle, UTF8Marshaler.ToBytes(value));
            }
        }

        public bool Visible
        {
            get
            {
                // The native byte is read as a flag, so any non-zero value means visible.
                Byte visible = 1;
                LayerAPI.GetVisibility(m_Handle, out visible);
                return visible != 0;
            }
            set
            {
                LayerAPI.SetVisibility(m_Handle, value);
            }
        }

        public override void Dispose()
        {
            m_Handle = IntPtr.Zero;
        }
    }
}
