using System;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API: the image a textured material uses.
    /// </summary>
    internal static class TextureAPI
    {
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUTextureToEntity")]
        public static extern System.IntPtr ToEntity(System.IntPtr texture_ref);
        /// <summary>
        /// Nonzero when the image has an alpha channel.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUTextureGetUseAlphaChannel")]
        public static extern SkpResult GetUseAlphaChannel(System.IntPtr texture_ref, out byte alpha_channel_used);
        /// <summary>
        /// The name handle must be a string object the caller created; the native side fills it.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUTextureGetFileName")]
        public static extern SkpResult GetFileName(System.IntPtr texture_ref, ref System.IntPtr file_name);
        /// <summary>
        /// Fills the image rep object the caller created (ImageRepAPI.Create) with the texture's
        /// pixels; the caller keeps owning it.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUTextureGetImageRep")]
        public static extern SkpResult GetImageRep(System.IntPtr texture_ref, ref System.IntPtr image_rep);
        /// <summary>
        /// Writes the texture image to the given path, a null-terminated UTF-8 byte array.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUTextureWriteToFile")]
        public static extern SkpResult WriteToFile(System.IntPtr texture_ref, byte[] file_path);
        /// <summary>
        /// Width and height in pixels, and the scale of s and t per pixel.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUTextureGetDimensions")]
        public static extern SkpResult GetDimensions(System.IntPtr texture_ref, out UInt32 width, out UInt32 height, out double s_scale, out double t_scale);
    }
}
