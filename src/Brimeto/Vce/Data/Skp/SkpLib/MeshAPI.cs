/*
 * Binds a mesh helper built from a face. CreateMesh takes a face handle and yields a mesh handle.
 * The query calls read triangle and vertex counts, vertex indices, vertex positions, front and
 * back STQ coordinates, and normals into caller arrays. ReleaseMesh frees the helper. Each array
 * call takes the array's capacity as length and reports through count how many values it wrote.
 */
using System.Runtime.InteropServices;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal static class MeshAPI
    {
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMeshHelperCreate")]
        public static extern SkpResult CreateMesh(out System.IntPtr mesh_ref, System.IntPtr face_ref);

        /// <summary>
        /// The mesh handle is passed by ref so the native call can overwrite the caller's variable.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMeshHelperRelease")]
        public static extern SkpResult ReleaseMesh(ref System.IntPtr mesh_ref);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMeshHelperGetNumTriangles")]
        public static extern SkpResult NumTriangles(System.IntPtr mesh_ref, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMeshHelperGetNumVertices")]
        public static extern SkpResult NumVertices(System.IntPtr mesh_ref, out uint count);

        /// <summary>
        /// Here vertices is a uint array of indices. As a blittable array it is pinned and passed
        /// directly, so native writes fill it even without an Out attribute.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMeshHelperGetVertexIndices")]
        public static extern SkpResult GetVertexIndices(System.IntPtr mesh_ref, uint length, uint[] vertices, out uint count);

        /// <summary>
        /// Positions, STQ coordinates and normals all come back as flat double arrays, and length
        /// must not exceed the array's real size, because the native side writes into that memory.
        /// </summary>
        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMeshHelperGetVertices")]
        public static extern SkpResult GetVertices(System.IntPtr mesh_ref, uint length, double[] vertices, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMeshHelperGetFrontSTQCoords")]
        public static extern SkpResult GetFrontSTQCoords(System.IntPtr mesh_ref, uint length, double[] vertices, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMeshHelperGetBackSTQCoords")]
        public static extern SkpResult GetBackSTQCoords(System.IntPtr mesh_ref, uint length, double[] vertices, out uint count);

        [DllImport("ValnoTecNative", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SUMeshHelperGetNormals")]
        public static extern SkpResult GetNormals(System.IntPtr mesh_ref, uint length, double[] vertices, out uint count);
    }
}
