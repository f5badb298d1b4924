using System;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    // this class represents texture.
    // Texture instances are created by MaterialManager to load the textures that define material's appearance.
    internal class Texture : SKPEntity
    {
        // used for testing purpose
        internal Texture(IntPtr material_handle)
        {
            m_Handle = material_handle;
        }

        //  true if alpha channel present.
        public bool UseAlpha
        {
            get
            {
                byte alpha = 0;
                TextureAPI.GetUseAlphaChannel(m_Handle, out alpha);
                // Any non-zero byte counts as true; the call's result is ignored, so a failure
                // reads as false.
                return (alpha != 0) ? true : false;
            }
        }

        // texture file name.
        public string FileName
        {
            get
            {
                IntPtr str;
                if (UtilAPI.CreateString(out str) == SkpResult.ERROR_NONE)
                {
                    try
                    {
                        // The temporary string is released in every case.
                        if (TextureAPI.GetFileName(m_Handle, ref str) == SkpResult.ERROR_NONE)
                        {
                            return GetString(str);
                        }
                    }
                    finally
                    {
                        UtilAPI.ReleaseString(ref str);
                    }
                }

                return String.Empty;
            }
        }

        // texture image, gets image of the texture.
        public ImageRep Image
        {
            get
            {
                ImageRep rep = new ImageRep();
                IntPtr repPtr = rep.Handle;
                // Uses Handle, which is the same value as m_Handle. On failure the image wrapper
                // is disposed and null is returned.
                if (TextureAPI.GetImageRep(Handle, ref repPtr) != SkpResult.ERROR_NONE)
                {
                    rep.Dispose();
                    rep = null;
                }

                return rep;
            }
        }

        // writes the texture information on to disk.
        public void WriteToFile(string fileName)
        {
            TextureAPI.WriteToFile(m_Handle, UTF8Marshaler.ToBytes(fileName));
        }

        // get texture dimension values.
        // This function doesn't work for generated textures like checkers or poke holes textures.
        public void GetDimensions(out uint width, out uint height, out double sscale, out double tscale)
        {
            // The result is ignored; on failure the outputs hold whatever the SDK left in them.
            uint w, h;
            TextureAPI.GetDimensions(m_Handle, out w, out h, out sscale, out tscale);
            width = w;
            height = h;
        }

        // entity handle of the texture
        public override IntPtr EntityHandle
        {
            get
            {
                return TextureAPI.ToEntity(m_Handle);
            }
        }

        #region IDisposable Members

        public override void Dispose()
        {
            m_Handle = IntPtr.Zero;
        }

        #endregion
    }
}
