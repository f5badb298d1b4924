using System;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// P/Invoke bindings for face functions of the ValnoTec C API; handles are raw IntPtr values,
    /// so nothing here tracks ownership or validity.
    /// </summary>
    internal static class FaceAPI
    {
        #region Face functions
        /// <summary>
        /// The face takes its outline from the vertices array, and size must equal the array length
        /// since only the array pointer crosses the boundary.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceCreateSimple")]
        public static extern SkpResult CreateSimple(out System.IntPtr face_ref, SkpPoint3D[] vertices3d, uint size);

        /// <summary>
        /// Passed by ref so the native side can clear the caller's handle; a face already added to
        /// entities is owned by them and should not be released here.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceRelease")]
        public static extern SkpResult Release(ref System.IntPtr face_ref);

        /// <summary>
        /// Returns a handle directly rather than a result code, so a bad face shows up only as an
        /// invalid returned pointer.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceToDrawingElement")]
        public static extern System.IntPtr ToDrawingElement(System.IntPtr face_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceGetNumEdges")]
        public static extern SkpResult GetNumEdges(System.IntPtr face_ref, out uint count);

        /// <summary>
        /// Call GetNumEdges first and size the array from it; len is the capacity and count the
        /// number actually written, which can be less than len.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceGetEdges")]
        public static extern SkpResult GetEdges(System.IntPtr face_ref, uint len, [In, Out] System.IntPtr[] edges, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceGetNormal")]
        public static extern SkpResult GetNormal(System.IntPtr face_ref, out SkpVector3D normal);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceGetPlane")]
        public static extern SkpResult GetPlane(System.IntPtr face_ref, out SkpPlane3D planeeq);

        /// <summary>
        /// Retrieves the front material for the specified <see cref="SUFaceRef"/>. If the is no front material, SUFaceGetFrontMaterial will return SU_ERROR_NONE,
        /// but the material_ref in the SUMaterialRef will remain NULL (SU_INVALID).
        /// </summary>
        /// <param name="face_ref">the face reference.</param>
        /// <param name="material_ref">out the requested material.</param>
        /// <returns>SU_ERROR_NONE on success, or SU_ERROR_INVALID_MATERIAL, SU_ERROR_INVALID_ARGUMENT, SU_ERROR_SERIALIZATION, SU_ERROR_UNKNOWN_EXCEPTION</returns>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceGetFrontMaterial")]
        public static extern SkpResult GetFrontMaterial(System.IntPtr face_ref, out System.IntPtr material_ref);

        /// <summary>
        /// Passing an invalid material handle is how a face's front material would be cleared
        /// rather than set.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceSetFrontMaterial")]
        public static extern SkpResult SetFrontMaterial(System.IntPtr face_ref, System.IntPtr material_ref);

        /// <summary>
        /// Retrieves the back material for the specified <see cref="SUFaceRef"/>. If the is no back material, SUFaceGetBackMaterial will return SU_ERROR_NONE,
        /// but the material_ref in the SUMaterialRef will remain NULL (SU_INVALID).
        /// </summary>
        /// <param name="face_ref">the face reference.</param>
        /// <param name="material_ref">out the requested material.</param>
        /// <returns>SU_ERROR_NONE on success, or SU_ERROR_INVALID_MATERIAL, SU_ERROR_INVALID_ARGUMENT, SU_ERROR_SERIALIZATION, SU_ERROR_UNKNOWN_EXCEPTION</returns>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceGetBackMaterial")]
        public static extern SkpResult GetBackMaterial(System.IntPtr face_ref, out System.IntPtr material_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceSetBackMaterial")]
        public static extern SkpResult SetBackMaterial(System.IntPtr face_ref, System.IntPtr material_ref);

        /// <summary>
        /// Pair with GetAttachedDrawingElements below using the same count-then-fill pattern as the
        /// edge calls.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceGetNumAttachedDrawingElements")]
        public static extern SkpResult GetNumAttachedDrawingElements(System.IntPtr face_ref, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceGetAttachedDrawingElements")]
        public static extern SkpResult GetAttachedDrawingElements(System.IntPtr face_ref, uint len, [In, Out] System.IntPtr[] elements, out uint count);

        /// <summary>
        /// Area comes back in the model's internal length units squared, not in the display units
        /// reported by ModelAPI.GetUnits.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUFaceGetArea")]
        public static extern SkpResult GetArea(System.IntPtr face_ref, out double area);
        #endregion
    }
}
