/*
 * Declares the native entry points for reading and editing a scene of a ValnoTec model through
 * P/Invoke. Every call goes to the library DllPath.SLAPI names, with the cdecl convention and the
 * exact exported name. Most calls return an SkpResult for the caller to check, and values come
 * back through out or ref parameters. Lists are read in two steps: ask for the count, size an
 * array from it, then have the native side fill it. Because SetLastError is set, a caller can read
 * the native error code through Marshal.GetLastWin32Error right after a failed call.
 */
using System;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API: scenes, each a saved camera and layer
    /// visibility.
    /// </summary>
    internal static class SceneAPI
    {
        /// <summary>
        /// The new scene's handle comes back through scene_ref; check the returned SkpResult before
        /// using it.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneCreate")]
        public static extern SkpResult Create(out System.IntPtr scene_ref);
        /// <summary>
        /// Returns the entity handle directly rather than an SkpResult. The generic entity calls,
        /// such as the type query or attribute dictionaries, can then work on the scene, whose
        /// entity type is RefType.Scene.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneToEntity")]
        public static extern System.IntPtr ToEntity(System.IntPtr scene_ref);
        /// <summary>
        /// The name handle must be a string object the caller created; the native side fills it.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneGetName")]
        public static extern SkpResult GetName(System.IntPtr scene_ref, ref System.IntPtr name);
        /// <summary>
        /// The name crosses as the array's raw bytes. Encode it like the other ValnoTec string
        /// arguments, as null-terminated UTF-8.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneSetName")]
        public static extern SkpResult SetName(System.IntPtr scene_ref, byte[] name);
        /// <summary>
        /// The camera belongs to the scene and is not released by the caller.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneGetCamera")]
        public static extern SkpResult GetCamera(System.IntPtr scene_ref, out System.IntPtr camera_ref);
        /// <summary>
        /// The getters return their flag as a single byte, and a caller reads any nonzero value as
        /// true. The matching setters instead marshal a C# bool as a four-byte BOOL
        /// (UnmanagedType.Bool).
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneGetUseCamera")]
        public static extern SkpResult GetUseCamera(System.IntPtr scene_ref, out byte use_camera);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneSetUseCamera")]
        public static extern SkpResult SetUseCamera(System.IntPtr scene_ref, [MarshalAs(UnmanagedType.Bool)] bool use_camera);
        /// <summary>
        /// Reports whether the scene applies its own layer visibility, in the same byte form as
        /// GetUseCamera.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneGetUseHiddenLayers")]
        public static extern SkpResult GetUseHiddenLayers(System.IntPtr scene_ref, out byte use_hidden);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneSetUseHiddenLayers")]
        public static extern SkpResult SetUseHiddenLayers(System.IntPtr scene_ref, [MarshalAs(UnmanagedType.Bool)] bool use_hidden);
        /// <summary>
        /// The flags are read and written as one whole int. SetFlags takes the full value, so pass
        /// back what GetFlags returned with only the intended change.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneGetFlags")]
        public static extern SkpResult GetFlags(System.IntPtr scene_ref, out int flags);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneSetFlags")]
        public static extern SkpResult SetFlags(System.IntPtr scene_ref, int flags);
        /// <summary>
        /// Same byte-for-get, BOOL-for-set pattern as the camera and hidden-layer switches.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneGetUseRenderingOptions")]
        public static extern SkpResult GetUseRenderingOptions(System.IntPtr scene_ref, out byte use_rendering_options);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneSetUseRenderingOptions")]
        public static extern SkpResult SetUseRenderingOptions(System.IntPtr scene_ref, [MarshalAs(UnmanagedType.Bool)] bool use_rendering_options);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneGetIncludeInAnimation")]
        public static extern SkpResult GetIncludeInAnimation(System.IntPtr scene_ref, out byte include);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneSetIncludeInAnimation")]
        public static extern SkpResult SetIncludeInAnimation(System.IntPtr scene_ref, [MarshalAs(UnmanagedType.Bool)] bool include);
        /// <summary>
        /// The layers the scene records; size the array passed to GetLayers from this count.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneGetNumLayers")]
        public static extern SkpResult GetNumLayers(System.IntPtr scene_ref, out UInt32 count);
        /// <summary>
        /// len is the capacity of layers. The native side fills up to len handles and reports in
        /// count how many it wrote, so only the first count entries are valid; [Out] makes the
        /// marshaller copy them back into the managed array.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneGetLayers")]
        public static extern SkpResult GetLayers(System.IntPtr scene_ref, UInt32 len, [Out] System.IntPtr[] layers, out UInt32 count);
        /// <summary>
        /// AddLayer, RemoveLayer and ClearLayers change the set that GetNumLayers and GetLayers
        /// report.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneAddLayer")]
        public static extern SkpResult AddLayer(System.IntPtr scene_ref, System.IntPtr layer_ref);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneRemoveLayer")]
        public static extern SkpResult RemoveLayer(System.IntPtr scene_ref, System.IntPtr layer_ref);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneClearLayers")]
        public static extern SkpResult ClearLayers(System.IntPtr scene_ref);
        /// <summary>
        /// Counted like the layers: size the array passed to GetHiddenEntities from this count.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneGetNumHiddenEntities")]
        public static extern SkpResult GetNumHiddenEntities(System.IntPtr scene_ref, out UInt32 count);
        /// <summary>
        /// Same contract as GetLayers: len is the array's length and count the number of entity
        /// handles written.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneGetHiddenEntities")]
        public static extern SkpResult GetHiddenEntities(System.IntPtr scene_ref, UInt32 len, [Out] System.IntPtr[] entities, out UInt32 count);
        /// <summary>
        /// Applies the scene to the model: the layer visibility it records (and its camera) become
        /// the model's.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUSceneActivate")]
        public static extern SkpResult Activate(System.IntPtr scene_ref);
    }
}
