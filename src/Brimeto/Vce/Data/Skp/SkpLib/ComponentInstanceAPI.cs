/*
 * Imports for a component instance handle. Through this handle the transform can be set and read,
 * the name read and written, the definition looked up, and the volume computed under a given
 * transform. Release takes the handle by ref. No Create is declared here; instance handles are
 * produced by ComponentDefinitionAPI.CreateInstance or listed by EntitiesAPI.GetInstances.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API
    /// </summary>
    internal static class ComponentInstanceAPI
    {
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentInstanceRelease")]
        public static extern SkpResult Release(ref System.IntPtr instance_ref);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentInstanceToDrawingElement")]
        public static extern System.IntPtr ToDrawingElement(System.IntPtr instance_ref);
        /// <summary>
        /// Both transform calls pass SkpMatrix by ref, so even the getter needs an initialised
        /// matrix before the call.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentInstanceSetTransform")]
        public static extern SkpResult SetTransform(System.IntPtr instance_ref, ref SkpMatrix transform);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentInstanceGetTransform")]
        public static extern SkpResult GetTransform(System.IntPtr instance_ref, ref SkpMatrix transform);
        /// <summary>
        /// Same ref semantics as the definition's GetName: the caller's IntPtr goes in and may be
        /// written back.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentInstanceGetName")]
        public static extern SkpResult GetName(System.IntPtr instance_ref, ref System.IntPtr name);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentInstanceSetName")]
        public static extern SkpResult SetName(System.IntPtr instance_ref, byte[] name);
        /// <summary>
        /// Returns the definition handle through out, for use with ComponentDefinitionAPI.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentInstanceGetDefinition")]
        public static extern SkpResult GetDefinition(System.IntPtr instance_ref, out System.IntPtr definition);
        /// <summary>
        /// transform is an input passed by ref, and the result lands in volume as a double.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentInstanceComputeVolume")]
        public static extern SkpResult ComputeVolume(System.IntPtr instance_ref, ref SkpMatrix transform, out double volume);

    }

}
