using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API: native string objects, which carry every name
    /// the library hands out, and vertex positions.
    /// </summary>
    internal static class UtilAPI
    {
        /// <summary>
        /// Creates an empty string object for a getter to fill; the caller frees it with
        /// ReleaseString.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUStringCreate")]
        public static extern SkpResult CreateString(out System.IntPtr string_ref);
        /// <summary>
        /// Passed by ref so the native side clears the handle after freeing it.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUStringRelease")]
        public static extern SkpResult ReleaseString(ref System.IntPtr string_ref);
        /// <summary>
        /// Length in UTF-16 code units, without the terminator.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUStringGetUTF16Length")]
        public static extern SkpResult StringGetUTF16Length(System.IntPtr string_ref, out UInt32 length);
        /// <summary>
        /// Copies at most out_length - 1 code units and a terminating zero into the buffer; count
        /// gives the units copied. The buffer crosses as UTF-16, hence CharSet.Unicode.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "SUStringGetUTF16")]
        public static extern SkpResult StringGetUTF16(System.IntPtr string_ref, UInt32 out_length, StringBuilder out_char_array, out UInt32 count);
        /// <summary>
        /// Vertex handles come from the edge that owns them and are never released.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUVertexGetPosition")]
        public static extern SkpResult VertexGetPosition(System.IntPtr vertex_ref, out SkpPoint3D position);
    }
}
