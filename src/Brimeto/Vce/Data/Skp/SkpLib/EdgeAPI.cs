/*
 * Imports for edge handles. Create builds an edge between two points, and the colour, soft and
 * smooth flags are set and read. Other calls look up the start and end vertices and the adjacent
 * faces, and Release takes the handle by ref. Faces take two steps: GetNumFaces sizes an array and
 * GetFaces fills it. Every import is Cdecl, uses its exact entry-point name and sets SetLastError.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;


namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API
    /// </summary>
    internal static class EdgeAPI
    {

        /// <summary>
        /// start and end go in by ref as input points; the new edge handle comes back through out.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeCreate")]
        public static extern SkpResult Create(out System.IntPtr edge_ref, ref SkpPoint3D start, ref SkpPoint3D end);
        /// <summary>
        /// By ref, so the native side can write back into the caller's handle variable.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeRelease")]
        public static extern SkpResult Release(ref System.IntPtr edge_ref);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeToDrawingElement")]
        public static extern System.IntPtr ToDrawingElement(System.IntPtr edge_ref);
        /// <summary>
        /// color is a struct filled through out; SetColor passes the same struct type by ref.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeGetColor")]
        public static extern SkpResult GetColor(System.IntPtr edge_ref, out SkpColor color);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeSetColor")]
        public static extern SkpResult SetColor(System.IntPtr edge_ref, ref SkpColor color);
        /// <summary>
        /// Returns the start vertex handle through out; GetEnd is the matching call for the other
        /// end.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeGetStartVertex")]
        public static extern SkpResult GetStart(System.IntPtr edge_ref, out System.IntPtr vertex_ref);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeGetEndVertex")]
        public static extern SkpResult GetEnd(System.IntPtr edge_ref, out System.IntPtr vertex_ref);
        /// <summary>
        /// The soft and smooth flags go out as a 4-byte Bool, but GetSoft and GetSmooth read one
        /// byte back, so convert with != 0.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeSetSoft")]
        public static extern SkpResult SetSoft(System.IntPtr edge_ref, [MarshalAs(UnmanagedType.Bool)] bool soft_flag);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeGetSoft")]
        public static extern SkpResult GetSoft(System.IntPtr edge_ref, out byte soft_flag);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeSetSmooth")]
        public static extern SkpResult SetSmooth(System.IntPtr edge_ref, [MarshalAs(UnmanagedType.Bool)] bool smooth_flag);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeGetSmooth")]
        public static extern SkpResult GetSmooth(System.IntPtr edge_ref, out byte smooth_flag);
        /// <summary>
        /// The count here is what GetFaces needs for both the array size and len.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeGetNumFaces")]
        public static extern SkpResult GetNumFaces(System.IntPtr edge_ref, out UInt32 count);
        /// <summary>
        /// With GetNumFaces giving 2, allocate new IntPtr[2] and pass len 2; the pinned array is
        /// filled in place, and count receives a count back.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEdgeGetFaces")]
        public static extern SkpResult GetFaces(System.IntPtr edge_ref, UInt32 len, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] System.IntPtr[] faces, out UInt32 count);

    }

}
