/*
 * Imports for a camera held as an IntPtr handle. Create yields the handle, and paired getters and
 * setters then read or change orientation, aspect ratio, orthographic frustum height, perspective
 * field of view and the perspective flag. Release takes the handle by ref at the end. Every import
 * is Cdecl, uses its exact entry-point name, sets SetLastError and returns an SkpResult.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API
    /// </summary>
    internal static class CameraAPI
    {

        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCameraCreate")]
        public static extern SkpResult Create(out System.IntPtr camera_ref);
        /// <summary>
        /// By ref, so the native side can write back into the caller's handle variable.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCameraRelease")]
        public static extern SkpResult Release(ref System.IntPtr camera_ref);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCameraGetAspectRatio")]
        public static extern SkpResult GetAspectRatio(System.IntPtr camera_ref, out double aspect_ratio);
        /// <summary>
        /// All three outputs come back in one call; SetOrientation takes the same three values by
        /// ref, so a read-modify-write keeps position, target and up vector together.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCameraGetOrientation")]
        public static extern SkpResult GetOrientation(System.IntPtr camera_ref, out SkpPoint3D position, out SkpPoint3D target, out SkpVector3D up_vector);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCameraSetOrientation")]
        public static extern SkpResult SetOrientation(System.IntPtr camera_ref, ref SkpPoint3D position, ref SkpPoint3D target, ref SkpVector3D up_vector);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCameraGetOrthographicFrustumHeight")]
        public static extern SkpResult GetOrthographicFrustumHeight(System.IntPtr camera_ref, out double height);
        /// <summary>
        /// The height goes in by value as a double; only the getter needs an out parameter.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCameraSetOrthographicFrustumHeight")]
        public static extern SkpResult SetOrthographicFrustumHeight(System.IntPtr camera_ref, double height);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCameraGetPerspectiveFrustumFOV")]
        public static extern SkpResult GetPerspectiveFrustumFOV(System.IntPtr camera_ref, out double fov);
        /// <summary>
        /// Same pattern as the orthographic height pair: out for reading, by-value double for
        /// writing.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCameraSetPerspectiveFrustumFOV")]
        public static extern SkpResult SetPerspectiveFrustumFOV(System.IntPtr camera_ref, double fov);
        /// <summary>
        /// MarshalAs Bool sends the flag as a 4-byte integer, 1 for true and 0 for false.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCameraSetPerspective")]
        public static extern SkpResult SetPerspective(System.IntPtr camera_ref, [MarshalAs(UnmanagedType.Bool)] bool perspective);
        /// <summary>
        /// Reads back a single byte rather than a bool, so the caller converts it, e.g. perspective
        /// != 0 turns a returned 1 into true.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUCameraGetPerspective")]
        public static extern SkpResult GetPerspective(System.IntPtr camera_ref, out byte perspective);

    }

}
