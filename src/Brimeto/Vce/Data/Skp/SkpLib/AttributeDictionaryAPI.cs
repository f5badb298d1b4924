using System;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API: named key/value stores attached to an entity.
    /// </summary>
    internal static class AttributeDictionaryAPI
    {
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAttributeDictionaryToEntity")]
        public static extern System.IntPtr ToEntity(System.IntPtr dictionary_ref);
        /// <summary>
        /// The name handle must be a string object the caller created; the native side fills it.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAttributeDictionaryGetName")]
        public static extern SkpResult GetName(System.IntPtr dictionary_ref, ref System.IntPtr name);
        /// <summary>
        /// The key is null-terminated UTF-8; the value is copied into the typed value the caller
        /// created.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAttributeDictionaryGetValue")]
        public static extern SkpResult GetValue(System.IntPtr dictionary_ref, byte[] key, ref System.IntPtr value_out);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAttributeDictionarySetValue")]
        public static extern SkpResult SetValue(System.IntPtr dictionary_ref, byte[] key, System.IntPtr value_in);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAttributeDictionaryGetNumKeys")]
        public static extern SkpResult GetNumKeys(System.IntPtr dictionary_ref, out UInt32 count);
        /// <summary>
        /// keys holds string objects the caller created; count gives how many were filled.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAttributeDictionaryGetKeys")]
        public static extern SkpResult GetKeys(System.IntPtr dictionary_ref, UInt32 len, System.IntPtr[] keys, out UInt32 count);
    }
}
