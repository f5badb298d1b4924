/*
 * Declares P/Invoke entry points for an axes object held as an opaque IntPtr handle. Create or
 * CreateCustom fills the handle through out. The getters and setters then read or change the
 * origin, the three axis vectors, the transform and the plane through that handle, and Release
 * takes it by ref at the end. Every import uses the Cdecl calling convention and binds to its
 * EntryPoint name exactly, with no A/W suffix probing. Every import also sets SetLastError, so the
 * runtime keeps the OS last-error value for Marshal.GetLastWin32Error. All imports except
 * ToDrawingElement report their outcome through the returned SkpResult.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API
    /// </summary>
    internal static class AxisAPI
    {

        /// <summary>
        /// Create takes no geometry, so the axes start with whatever the native side uses by
        /// default; CreateCustom is the variant that takes the origin and all three vectors.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAxesCreate")]
        public static extern SkpResult Create(out System.IntPtr axis_ref);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAxesCreateCustom")]
        public static extern SkpResult CreateCustom(out System.IntPtr axis_ref, ref SkpPoint3D origin, ref SkpVector3D x_axis, ref SkpVector3D y_axis, ref SkpVector3D z_axis);
        /// <summary>
        /// The handle goes by ref, so the native side can write a new value back into the caller's
        /// variable.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAxesRelease")]
        public static extern SkpResult Release(ref System.IntPtr axis_ref);
        /// <summary>
        /// Returns the converted handle directly instead of an SkpResult, so this call has no
        /// status to check; the result can be passed to DrawingElementAPI calls.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAxesToDrawingElement")]
        public static extern System.IntPtr ToDrawingElement(System.IntPtr axis_ref);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAxesGetOrigin")]
        public static extern SkpResult GetOrigin(System.IntPtr axis_ref, out SkpPoint3D origin);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAxesSetOrigin")]
        public static extern SkpResult SetOrigin(System.IntPtr axis_ref, ref SkpPoint3D origin);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAxesGetXAxis")]
        public static extern SkpResult GetXAxis(System.IntPtr axis_ref, out SkpVector3D origin);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAxesGetYAxis")]
        public static extern SkpResult GetYAxis(System.IntPtr axis_ref, out SkpVector3D origin);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAxesGetZAxis")]
        public static extern SkpResult GetZAxis(System.IntPtr axis_ref, out SkpVector3D origin);
        /// <summary>
        /// Sets all three vectors in one call; there is no setter for a single axis.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAxesSetAxesVecs")]
        public static extern SkpResult SetAxesVecs(System.IntPtr axis_ref, ref SkpVector3D x_axis, ref SkpVector3D y_axis, ref SkpVector3D z_axis);
        /// <summary>
        /// transform is ref, not out, so C# requires the caller to initialise the SkpMatrix before
        /// the call; the native side then fills it in place.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAxesGetTransform")]
        public static extern SkpResult GetTransform(System.IntPtr axis_ref, ref SkpMatrix transform);
        /// <summary>
        /// The plane comes back as an SkpPlane3D struct through out, in a single call.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUAxesGetPlane")]
        public static extern SkpResult GetPlane(System.IntPtr axis_ref, out SkpPlane3D planeeq);

    }

}
