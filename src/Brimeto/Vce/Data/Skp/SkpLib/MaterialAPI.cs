/*
 * Binds native material calls that create and release a material, convert it to an entity handle,
 * and get or set its name, color, type, texture and opacity. MaterialType crosses to native code
 * as a plain integer. Opacity is held by two separate settings, a use-opacity flag and a double
 * opacity value, each with its own getter and setter.
 */
using System;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// The members take implicit values 0, 1 and 2 in declaration order, and SetType and GetType
    /// send and receive them as those integers, so reordering the members would change what the
    /// native side sees.
    /// </summary>
    internal enum MaterialType
    {
        COLORED,
        TEXTURED,
        COLORIZED_TEXTURE
    }

    internal static class MaterialAPI
    {
        #region Material functions
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialToEntity")]
        public static extern System.IntPtr ToEntity(System.IntPtr material_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialCreate")]
        public static extern SkpResult Create(out System.IntPtr material_ref);

        /// <summary>
        /// Passed by ref so the native call can write back into the caller's handle variable.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialRelease")]
        public static extern SkpResult Release(ref System.IntPtr material_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialSetName")]
        public static extern SkpResult SetName(System.IntPtr material_ref, byte[] name);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialGetName")]
        public static extern SkpResult GetName(System.IntPtr material_ref, ref System.IntPtr name);

        /// <summary>
        /// The color goes in by [In] reference and is not copied back; GetColor fills a separate
        /// out struct instead.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialSetColor")]
        public static extern SkpResult SetColor(System.IntPtr material_ref, [In] ref SkpColor color);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialGetColor")]
        public static extern SkpResult GetColor(System.IntPtr material_ref, out SkpColor color);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialSetType")]
        public static extern SkpResult SetType(System.IntPtr material_ref, MaterialType type);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialGetType")]
        public static extern SkpResult GetType(System.IntPtr material_ref, out MaterialType type);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialSetTexture")]
        public static extern SkpResult SetTexture(System.IntPtr material_ref, System.IntPtr tex_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialGetTexture")]
        public static extern SkpResult GetTexture(System.IntPtr material_ref, out System.IntPtr tex_ref);

        /// <summary>
        /// The bool is marshalled by default as a 4-byte integer, but GetUseOpacity returns the
        /// flag as a raw byte, so the caller converts that byte to a bool itself.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialSetUseOpacity")]
        public static extern SkpResult SetUseOpacity(System.IntPtr material_ref, bool val);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialGetUseOpacity")]
        public static extern SkpResult GetUseOpacity(System.IntPtr material_ref, out byte val);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialSetOpacity")]
        public static extern SkpResult SetOpacity(System.IntPtr material_ref, double val);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMaterialGetOpacity")]
        public static extern SkpResult GetOpacity(System.IntPtr material_ref, out double val);
        #endregion
    }
}
