/*
 * Imports that act on any drawing-element handle, such as those returned by the ToDrawingElement
 * calls of axes, component definitions, instances and edges. The layer, the hidden flag and the
 * material are each set and read through it. ToEntity converts the handle onward for EntityAPI.
 * Every import is Cdecl, uses its exact entry-point name and sets SetLastError.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;


namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API
    /// </summary>
    internal static class DrawingElementAPI
    {

        /// <summary>
        /// Returns the entity handle directly, with no SkpResult.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUDrawingElementToEntity")]
        public static extern System.IntPtr ToEntity(System.IntPtr elem_ref);
        /// <summary>
        /// Takes the layer handle by value; GetLayer returns one through out.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUDrawingElementSetLayer")]
        public static extern SkpResult SetLayer(System.IntPtr elem_ref, System.IntPtr layer_ref);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUDrawingElementGetLayer")]
        public static extern SkpResult GetLayer(System.IntPtr elem_ref, out System.IntPtr layer_ref);
        /// <summary>
        /// Sent as a 4-byte Bool, but GetHidden reads back one byte, so convert with hide_flag !=
        /// 0.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUDrawingElementSetHidden")]
        public static extern SkpResult SetHidden(System.IntPtr elem_ref, [MarshalAs(UnmanagedType.Bool)] bool hide_flag);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUDrawingElementGetHidden")]
        public static extern SkpResult GetHidden(System.IntPtr elem_ref, out byte hide_flag);
        /// <summary>
        /// Takes the material handle by value; GetMaterial returns one through out.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUDrawingElementSetMaterial")]
        public static extern SkpResult SetMaterial(System.IntPtr elem_ref, System.IntPtr material_ref);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUDrawingElementGetMaterial")]
        public static extern SkpResult GetMaterial(System.IntPtr elem_ref, out System.IntPtr material_ref);

    }


}
