/*
 * Defines the curve type enum and the curve imports. CreateWithEdges builds a curve from an array
 * of edge handles, and GetNumEdges and GetEdges list those edges back. GetType reports a
 * CurveType, and ToEntity converts the handle for EntityAPI. Every import is Cdecl, uses its exact
 * entry-point name and sets SetLastError.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// ValnoTec curve types
    /// </summary>
    internal enum CurveType : int
    {
        /// <summary>
        /// Backed by int to match what the native side writes; any other number still lands in a
        /// CurveType variable as an unnamed value.
        /// </summary>
        SIMPLE = 0,
        ARC = 1
    };

    /// <summary>
    /// Import methods from the native ValnoTec API
    /// </summary>
    internal static class CurveAPI
    {

        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCurveToEntity")]
        public static extern System.IntPtr ToEntity(System.IntPtr elem_ref);
        /// <summary>
        /// SizeParamIndex 2 points at len, so len should equal edges.Length; the IntPtr array is
        /// blittable and is passed as a pointer to its first element.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCurveCreateWithEdges")]
        public static extern SkpResult CreateWithEdges(out System.IntPtr curve_ref, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] System.IntPtr[] edges, UInt32 len);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCurveRelease")]
        public static extern SkpResult Release(ref System.IntPtr curve_ref);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCurveGetNumEdges")]
        public static extern SkpResult GetNumEdges(System.IntPtr curve_ref, out UInt32 count);
        /// <summary>
        /// Call GetNumEdges first and allocate that many slots, e.g. 4 edges gives new IntPtr[4]
        /// with len 4; the pinned array is filled in place and count receives a count back.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCurveGetEdges")]
        public static extern SkpResult GetEdges(System.IntPtr curve_ref, UInt32 len, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] System.IntPtr[] edges, out UInt32 count);
        /// <summary>
        /// The enum arrives as a 4-byte int through out.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCurveGetType")]
        public static extern SkpResult GetType(System.IntPtr curve_ref, out CurveType count);

    }

}
