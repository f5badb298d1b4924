/*
 * Imports for a component definition handle. Create fills the handle, and the name and description
 * are read through an IntPtr passed by ref and written as byte arrays. GetEntities exposes the
 * definition's contents, CreateInstance makes an instance handle from it, and Release takes the
 * handle by ref. Every import is Cdecl, uses its exact entry-point name and sets SetLastError.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;


namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API
    /// </summary>
    internal static class ComponentDefinitionAPI
    {
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentDefinitionCreate")]
        public static extern SkpResult Create(out System.IntPtr definition_ref);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentDefinitionRelease")]
        public static extern SkpResult Release(ref System.IntPtr definition_ref);
        /// <summary>
        /// Returns the converted handle directly, with no SkpResult to check.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentDefinitionToDrawingElement")]
        public static extern System.IntPtr ToDrawingElement(System.IntPtr definition_ref);
        /// <summary>
        /// name is ref, not out: the caller's IntPtr value goes in and the native side can write
        /// back into it, so the caller supplies the handle it wants filled.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentDefinitionGetName")]
        public static extern SkpResult GetName(System.IntPtr definition_ref, ref System.IntPtr name);
        /// <summary>
        /// The byte array is pinned and passed as a pointer to its first element; no length travels
        /// with it.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentDefinitionSetName")]
        public static extern SkpResult SetName(System.IntPtr definition_ref, byte[] name);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentDefinitionGetDescription")]
        public static extern SkpResult GetDescription(System.IntPtr definition_ref, ref System.IntPtr name);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentDefinitionSetDescription")]
        public static extern SkpResult SetDescription(System.IntPtr definition_ref, byte[] name);
        /// <summary>
        /// The returned entities handle is what the EntitiesAPI calls take to add or list faces,
        /// edges, curves, instances and groups.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentDefinitionGetEntities")]
        public static extern SkpResult GetEntities(System.IntPtr definition_ref, out System.IntPtr entities_ref);
        /// <summary>
        /// The new instance handle can be passed to EntitiesAPI.AddInstance;
        /// ComponentInstanceAPI.GetDefinition goes the other way.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUComponentDefinitionCreateInstance")]
        public static extern SkpResult CreateInstance(System.IntPtr definition_ref, out System.IntPtr instance_ref);
       
    }
}
