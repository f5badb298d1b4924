/*
 * Declares raw native bindings for group objects. They create a group, convert it to a drawing
 * element, read and write its transform and name, and reach its entities and definition. Every
 * handle travels as a plain IntPtr, and every call except ToDrawingElement returns a status code,
 * so callers check results and manage handle lifetimes themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal static class GroupAPI
    {
        #region Group functions
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGroupCreate")]
        public static extern SkpResult Create(out System.IntPtr group_ref);

        /// <summary>
        /// Returns the converted handle directly instead of a status code, so a failure can only
        /// show in the returned value itself.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGroupToDrawingElement")]
        public static extern System.IntPtr ToDrawingElement(System.IntPtr group_ref);

        /// <summary>
        /// The matrix goes in by reference with [In], so the native side reads the caller's struct
        /// through a pointer and nothing is copied back into it.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGroupSetTransform")]
        public static extern SkpResult SetTransform(System.IntPtr group_ref, [In] ref SkpMatrix transform);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGroupGetTransform")]
        public static extern SkpResult GetTransform(System.IntPtr group_ref, out SkpMatrix transform);

        /// <summary>
        /// The name handle is passed by ref: the caller's current value goes in, and whatever the
        /// native side writes to it comes back out.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGroupGetName")]
        public static extern SkpResult GetName(System.IntPtr group_ref, ref System.IntPtr name);

        /// <summary>
        /// The byte array is pinned and passed as a pointer to its first element, and marshalling
        /// adds no terminator, so the caller must encode the text and any end marker into the
        /// array.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGroupSetName")]
        public static extern SkpResult SetName(System.IntPtr group_ref, byte[] name);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGroupGetEntities")]
        public static extern SkpResult GetEntities(System.IntPtr group_ref, out System.IntPtr entities_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUGroupGetDefinition")]
        public static extern SkpResult GetDefinition(System.IntPtr group_ref, out System.IntPtr def_ref);
        #endregion
    }

}
