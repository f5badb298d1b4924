/*
 * Imports for an entities handle, such as one from ComponentDefinitionAPI.GetEntities. The Add
 * calls push arrays of guide-point, edge, curve and face handles, or single instance and group
 * handles, into it. Paired GetNum and Get calls list faces, curves, edges, guide points, instances
 * and groups, and one call returns a bounding box. Each listing takes two calls: GetNum* gives a
 * count that sizes an IntPtr array, then the Get* call fills that array with len set to its size.
 * Every import is Cdecl, uses its exact entry-point name and sets SetLastError.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    /// <summary>
    /// Import methods from the native ValnoTec API
    /// </summary>
    internal static class EntitiesAPI
    {
        /// <summary>
        /// SizeParamIndex 1 names size as the array length, so size should equal points.Length,
        /// e.g. three point handles gives size 3.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesAddGuidePoints")]
        public static extern SkpResult AddPoints(System.IntPtr entities_ref, UInt32 size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] System.IntPtr[] points);
        /// <summary>
        /// Same ownership rule as AddPoints. SizeParamIndex 1 makes the marshaller take the length
        /// from size, so size must equal edges.Length.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesAddEdges")]
        public static extern SkpResult AddEdges(System.IntPtr entities_ref, UInt32 size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] System.IntPtr[] edges);
        /// <summary>
        /// Same shape as AddEdges, with the array pinned and passed as a pointer and size as its
        /// count; it takes curve handles such as those from CurveAPI.CreateWithEdges.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesAddCurves")]
        public static extern SkpResult AddCurves(System.IntPtr entities_ref, UInt32 size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] System.IntPtr[] curves);
        /// <summary>
        /// Same shape again, for an array of face handles.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesAddFaces")]
        public static extern SkpResult AddFaces(System.IntPtr entities_ref, UInt32 size, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] System.IntPtr[] faces);
        /// <summary>
        /// Takes one instance handle by value; name is ref, so the caller's IntPtr goes in and the
        /// native side can write back into it.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesAddInstance")]
        public static extern SkpResult AddInstance(System.IntPtr entities_ref, System.IntPtr Instance_ref, ref System.IntPtr name);
        /// <summary>
        /// Takes a single group handle by value, with no name parameter.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesAddGroup")]
        public static extern SkpResult AddGroup(System.IntPtr entities_ref, System.IntPtr group_ref);
        /// <summary>
        /// For example, a count of 5 calls for new IntPtr[5] and len 5 in GetFaces.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetNumFaces")]
        public static extern SkpResult GetNumFaces(System.IntPtr entities_ref, out UInt32 count);
        /// <summary>
        /// [Out] on a blittable IntPtr array: the array is pinned and the native side writes
        /// handles straight into it, so len must not exceed faces.Length.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetFaces")]
        public static extern SkpResult GetFaces(System.IntPtr entities_ref, UInt32 len, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] System.IntPtr[] faces, out UInt32 count);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetNumCurves")]
        public static extern SkpResult GetNumCurves(System.IntPtr entities_ref, out UInt32 count);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetCurves")]
        public static extern SkpResult GetCurves(System.IntPtr entities_ref, UInt32 len, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] System.IntPtr[] curves, out UInt32 count);
        /// <summary>
        /// standalone_only is sent as a 4-byte Bool; pass the same value to GetEdges so the count
        /// matches the list being fetched.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetNumEdges")]
        public static extern SkpResult GetNumEdges(System.IntPtr entities_ref, [MarshalAs(UnmanagedType.Bool)] bool standalone_only, out UInt32 count);
        /// <summary>
        /// SizeParamIndex 2 names len, because standalone_only shifts it one place compared with
        /// the other getters.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetEdges")]
        public static extern SkpResult GetEdges(System.IntPtr entities_ref, [MarshalAs(UnmanagedType.Bool)] bool standalone_only, UInt32 len, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] System.IntPtr[] edges, out UInt32 count);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetNumGuidePoints")]
        public static extern SkpResult GetNumGuidePoints(System.IntPtr entities_ref, out UInt32 count);
        /// <summary>
        /// Reads back the same kind of guide-point handles that AddPoints adds, sized from
        /// GetNumGuidePoints.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetGuidePoints")]
        public static extern SkpResult GetGuidePoints(System.IntPtr entities_ref, UInt32 len, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] System.IntPtr[] points, out UInt32 count);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetNumInstances")]
        public static extern SkpResult GetNumInstances(System.IntPtr entities_ref, out UInt32 count);
        /// <summary>
        /// Instance handles listed here can be passed to ComponentInstanceAPI calls such as
        /// GetDefinition or GetTransform.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetInstances")]
        public static extern SkpResult GetInstances(System.IntPtr entities_ref, UInt32 len, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] System.IntPtr[] instances, out UInt32 count);
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetNumGroups")]
        public static extern SkpResult GetNumGroups(System.IntPtr entities_ref, out UInt32 count);
        /// <summary>
        /// Sized from GetNumGroups; the group handles are the same kind that AddGroup takes.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetGroups")]
        public static extern SkpResult GetGroups(System.IntPtr entities_ref, UInt32 len, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1), Out] System.IntPtr[] group, out UInt32 count);
        /// <summary>
        /// Fills an SkpboundingBox3D struct through out in one call, with no count step.
        /// </summary>
        [DllImport(DllPath.SLAPI, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true, SetLastError = true, EntryPoint = "SUEntitiesGetBoundingBox")]
        public static extern SkpResult GetBoundingBox(System.IntPtr entities_ref, out SkpboundingBox3D bbox);

    }

}
