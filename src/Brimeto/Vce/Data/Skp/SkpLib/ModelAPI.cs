/*
 * Binds native model calls. They create a model empty or from a file, save it with or without a
 * target version, read its units, shadow info, options manager, camera, axes and active scene, and
 * list or add its component definitions, layers, materials and scenes. The enums here reach native
 * code as their integer values, so their numbering must match what the native side expects.
 * Collection reads follow one order: a GetNum call gives the count, the caller allocates an IntPtr
 * array of that length, and the matching Get call fills it and reports through count how many
 * entries it wrote.
 */
using System;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// The explicit numbers fix each unit's integer. GetUnits hands back whatever integer the
    /// native side writes, so a value outside 0 to 4 arrives as an unnamed ModelUnits value rather
    /// than as an error.
    /// </summary>
    internal enum ModelUnits
    {
        Inches = 0,
        Feet = 1,
        Millimeters = 2,
        Centimeters = 3,
        Meters = 4
    }

    /// <summary>
    /// This enum is public while the API class is internal, so code outside the assembly can name a
    /// version; SaveToFileWithVersion sends the chosen member as its integer, for example SU2016 as
    /// 9.
    /// </summary>
    public enum ModelVersion
    {
        SU3 = 0,
        SU4 = 1,
        SU5 = 2,
        SU6 = 3,
        SU7 = 4,
        SU8 = 5,
        SU2013 = 6, // SU2013 Model/DWG with UTF-8 support has the same version as SU 2011, which is 6.
        SU2014 = 7,
        SU2015 = 8,
        SU2016 = 9
    }

    internal static class ModelAPI
    {
        #region Model functions
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelCreate")]
        public static extern SkpResult Create(out System.IntPtr model_ref);

        /// <summary>
        /// The path must already be encoded into file_path by the caller, and the new model handle
        /// arrives through out only after the call returns.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelCreateFromFile")]
        public static extern SkpResult CreateFromFile(out System.IntPtr model_ref, byte[] file_path);

        /// <summary>
        /// Passed by ref so the native call can overwrite the caller's handle variable and not just
        /// a copy.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelRelease")]
        public static extern SkpResult Release(ref System.IntPtr model_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelSaveToFile")]
        public static extern SkpResult SaveToFile(System.IntPtr model_ref, byte[] file_path);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelSaveToFileWithVersion")]
        public static extern SkpResult SaveToFileWithVersion(System.IntPtr model_ref, byte[] file_path, ModelVersion version);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetUnits")]
        public static extern SkpResult GetUnits(System.IntPtr model_ref, out ModelUnits unit);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetShadowInfo")]
        public static extern SkpResult GetShadowInfo(System.IntPtr model_ref, out System.IntPtr shadow_ref);

        /// <summary>
        /// The out parameter named shadow_ref receives the options manager handle, which
        /// OptionsManagerAPI's calls take as om_ref.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetOptionsManager")]
        public static extern SkpResult GetOptionsManager(System.IntPtr model_ref, out System.IntPtr shadow_ref);

        /// <summary>
        /// The two bool flags use default bool marshalling, a 4-byte integer of 0 or 1, while
        /// latitude, longitude and altitude pass as plain doubles.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelSetGeoReference")]
        public static extern SkpResult SetGeoReference(System.IntPtr model_ref, double latitude, double longitude, double altitude, bool is_z_value_centered, bool is_on_ocean_floor);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetEntities")]
        public static extern SkpResult GetEntities(System.IntPtr model_ref, out System.IntPtr entities_ref);

        /// <summary>
        /// size tells the native side how many handles to read from definitions, so it must not
        /// exceed the array's length.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelAddComponentDefinitions")]
        public static extern SkpResult AddComponentDefinitions(System.IntPtr model_ref, uint size, [In] System.IntPtr[] definitions);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetNumComponentDefinitions")]
        public static extern SkpResult GetNumComponentDefinitions(System.IntPtr model_ref, out uint count);

        /// <summary>
        /// [Out] on a blittable IntPtr array still pins it, so the handles the native side writes
        /// appear in definitions, and count reports how many were written, which can be fewer than
        /// len.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetComponentDefinitions")]
        public static extern SkpResult GetComponentDefinitions(System.IntPtr model_ref, uint len, [Out] System.IntPtr[] definitions, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetNumGroupDefinitions")]
        public static extern SkpResult GetNumGroupDefinitions(System.IntPtr model_ref, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetGroupDefinitions")]
        public static extern SkpResult GetGroupDefinitions(System.IntPtr model_ref, uint len, [Out] System.IntPtr[] definitions, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetNumLayers")]
        public static extern SkpResult GetNumLayers(System.IntPtr model_ref, out uint count);

        /// <summary>
        /// This array has no In or Out attribute, but IntPtr[] is blittable and pinned anyway, so
        /// the filled handles are visible to the caller after the call.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetLayers")]
        public static extern SkpResult GetLayers(System.IntPtr model_ref, uint len, System.IntPtr[] layers, out uint count);

        /// <summary>
        /// As with AddMaterials and AddScenes, len is the number of handles the native side reads
        /// from the passed array.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelAddLayers")]
        public static extern SkpResult AddLayers(System.IntPtr model_ref, uint len, System.IntPtr[] layers);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetNumMaterials")]
        public static extern SkpResult GetNumMaterials(System.IntPtr model_ref, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetMaterials")]
        public static extern SkpResult GetMaterials(System.IntPtr model_ref, uint len, [Out] System.IntPtr[] materials, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelAddMaterials")]
        public static extern SkpResult AddMaterials(System.IntPtr model_ref, uint len, System.IntPtr[] materials);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelMergeCoplanarFaces")]
        public static extern SkpResult MergeCoplanarFaces(System.IntPtr model_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetNumScenes")]
        public static extern SkpResult GetNumScenes(System.IntPtr model_ref, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetScenes")]
        public static extern SkpResult GetScenes(System.IntPtr model_ref, uint len, System.IntPtr[] scenes, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetActiveScene")]
        public static extern SkpResult GetActiveScene(System.IntPtr model_ref, out System.IntPtr scene_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelSetActiveScene")]
        public static extern SkpResult SetActiveScene(System.IntPtr model_ref, System.IntPtr scene_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelAddScenes")]
        public static extern SkpResult AddScenes(System.IntPtr model_ref, uint len, System.IntPtr[] scenes);

        /// <summary>
        /// The image file name and the scene name are both caller-encoded byte arrays, the camera
        /// goes in as a handle, and the new scene handle comes back through out.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelAddMatchPhotoScene")]
        public static extern SkpResult AddMatchPhotoScene(System.IntPtr model_ref, byte[] image_file, System.IntPtr camera_ref, byte[] scene_name, out System.IntPtr scenes);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetCamera")]
        public static extern SkpResult GetCamera(System.IntPtr model_ref, out System.IntPtr camera_ref);

        /// <summary>
        /// Bound to the axes entry point under the name GetAxis; the handle arrives through out.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUModelGetAxes")]
        public static extern SkpResult GetAxis(System.IntPtr model_ref, out System.IntPtr axis_ref);
        #endregion
    }

}
