using System;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API: the model's shadow settings, read and written by key.
    /// </summary>
    internal static class ShadowInfoAPI
    {
        /// <summary>
        /// The key is null-terminated UTF-8; the value is copied into the typed value the caller
        /// created.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUShadowInfoGetValue")]
        public static extern SkpResult GetValue(System.IntPtr shadow_ref, byte[] key, ref System.IntPtr value_out);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUShadowInfoSetValue")]
        public static extern SkpResult SetValue(System.IntPtr shadow_ref, byte[] key, System.IntPtr value_in);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUShadowInfoGetNumKeys")]
        public static extern SkpResult GetNumKeys(System.IntPtr shadow_ref, out UInt32 count);
        /// <summary>
        /// keys holds string objects the caller created; count gives how many were filled.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUShadowInfoGetKeys")]
        public static extern SkpResult GetKeys(System.IntPtr shadow_ref, UInt32 len, System.IntPtr[] keys, out UInt32 count);
    }
}
