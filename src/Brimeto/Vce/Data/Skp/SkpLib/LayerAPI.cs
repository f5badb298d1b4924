/*
 * Binds native layer calls that create and release a layer, set and read its name and visibility,
 * and convert it to an entity handle. Names go in as caller-encoded byte arrays and come out
 * through a ref handle.
 */
using System;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal static class LayerAPI
    {
        #region Layer functions
        /// <summary>
        /// The parameter named face_ref takes the layer handle here, and the entity handle is
        /// returned directly with no status code.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SULayerToEntity")]
        public static extern System.IntPtr ToEntity(System.IntPtr face_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SULayerCreate")]
        public static extern SkpResult Create(out System.IntPtr layer_ref);

        /// <summary>
        /// The handle is passed by ref, so the native call can overwrite the caller's variable
        /// itself rather than a copy.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SULayerRelease")]
        public static extern SkpResult Release(ref System.IntPtr layer_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SULayerSetName")]
        public static extern SkpResult SetName(System.IntPtr layer_ref, byte[] name);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SULayerGetName")]
        public static extern SkpResult GetName(System.IntPtr layer_ref, ref System.IntPtr name);

        /// <summary>
        /// Visibility comes back as a raw byte that the caller turns into a bool itself, while
        /// SetVisibility takes a bool, which is marshalled by default as a 4-byte integer of 0 or
        /// 1.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SULayerGetVisibility")]
        public static extern SkpResult GetVisibility(System.IntPtr layer_ref, out byte visible);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SULayerSetVisibility")]
        public static extern SkpResult SetVisibility(System.IntPtr layer_ref, bool visible);
        #endregion
    }
}
