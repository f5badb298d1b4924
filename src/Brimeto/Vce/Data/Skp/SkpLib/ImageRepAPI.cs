/*
 * Binds native image representation calls. They create and release an image, fill its pixels from
 * memory or a file, save it, resize it, convert it to 32 bits per pixel, and read back its
 * dimensions, row padding and pixel data. Reading pixels takes two calls in order: GetDataSize
 * reports the byte size and bits per pixel, then GetData copies that many bytes into a caller
 * array.
 */
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal static class ImageRepAPI
    {
        #region Image Rep functions
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUImageRepCreate")]
        public static extern SkpResult Create(out System.IntPtr image_rep_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUImageRepRelease")]
        public static extern SkpResult Release(ref System.IntPtr image_rep_ref);

        /// <summary>
        /// pixel_data is pinned and passed as a pointer, and width, height, bits_per_pixel and
        /// row_padding tell the native side how to read it, so the array must be at least as large
        /// as that layout needs.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUImageRepSetData")]
        public static extern SkpResult SetData(System.IntPtr image_rep_ref, uint width, uint height, uint bits_per_pixel, uint row_padding, byte[] pixel_data);

        /// <summary>
        /// The file name must already be encoded into the byte array by the caller, because
        /// marshalling passes the bytes as they are and adds no terminator.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUImageRepLoadFile")]
        public static extern SkpResult LoadFile(System.IntPtr image_rep_ref, byte[] fileName);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUImageRepSaveToFile")]
        public static extern SkpResult SaveToFile(System.IntPtr image_rep_ref, byte[] fileName);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUImageRepGetPixelDimensions")]
        public static extern SkpResult GetPixelDimensions(System.IntPtr image_rep_ref, out uint width, out uint height);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUImageRepGetRowPadding")]
        public static extern SkpResult GetRowPadding(System.IntPtr image_rep_ref, out uint row_padding);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUImageRepResize")]
        public static extern SkpResult Resize(System.IntPtr image_rep_ref, uint width, uint height);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUImageRepConvertTo32BitsPerPixel")]
        public static extern SkpResult ConvertTo32BitsPerPixel(System.IntPtr image_rep_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUImageRepGetDataSize")]
        public static extern SkpResult GetDataSize(System.IntPtr image_rep_ref, out uint data_size, out uint bits_per_pixel);

        /// <summary>
        /// data_size should be the value GetDataSize reported, and pixel_data must be at least that
        /// long, since [In, Out] lets the native writes land in the caller's array.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUImageRepGetData")]
        public static extern SkpResult GetData(System.IntPtr image_rep_ref, uint data_size, [In, Out] byte[] pixel_data);

        /// <summary>
        /// Takes no image handle and returns the enum directly rather than a status code.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGetColorOrder")]
        public static extern SkpColorOrder GetColorOrder();
        #endregion
    }
}
