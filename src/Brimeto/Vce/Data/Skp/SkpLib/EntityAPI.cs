/*
 * Imports that work on a generic entity handle, such as one from DrawingElementAPI.ToEntity or
 * CurveAPI.ToEntity. They return the entity's type, its ID and persistent ID, and its attribute
 * dictionaries. Every import is Cdecl, uses its exact entry-point name and sets SetLastError.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API
    /// </summary>
    internal static class EntityAPI
    {

        /// <summary>
        /// Returns a RefType value directly instead of an SkpResult, so this call has no status to
        /// check.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntityGetType")]
        public static extern RefType GetSUType(System.IntPtr entity_ref);
        /// <summary>
        /// The two IDs differ in width: GetID writes a 32-bit int, while GetPersistentID writes a
        /// 64-bit Int64.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntityGetID")]
        public static extern SkpResult GetID(System.IntPtr entity_ref, out int entityId);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntityGetPersistentID")]
        public static extern SkpResult GetPersistentID(System.IntPtr entity_ref, out Int64 entityId);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntityGetNumAttributeDictionaries")]
        public static extern SkpResult NumAttributeDictionaries(System.IntPtr entity_ref, out UInt32 count);
        /// <summary>
        /// Uses the count-then-fill pattern: NumAttributeDictionaries gives the count that sizes
        /// dictionaries and len.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntityGetAttributeDictionaries")]
        public static extern SkpResult GetAttributeDictionaries(System.IntPtr entities_ref, UInt32 len, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] System.IntPtr[] dictionaries, out UInt32 count);
        /// <summary>
        /// Looks up one dictionary by name, passed as a byte array with no length beside it; the
        /// handle comes back through out.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntityGetAttributeDictionary")]
        public static extern SkpResult GetAttributeDictionary(System.IntPtr entities_ref, byte[] name, out System.IntPtr dictionary);

    }

}
