/*
 * Wraps a native triangle mesh, either created from a face or taken from an existing handle, and
 * copies its data into managed arrays. Vertex positions, front and back STQ values and normals are
 * each read as a flat array of three doubles per vertex, sized from NumVertices. Each group of
 * three is turned into one Point3D or Vector3D per vertex. Triangle corners come out as vertex
 * indices, three per triangle. Dispose releases the native mesh no matter which constructor
 * supplied the handle.
 */
using System;
using System.Collections.Generic;

namespace Brimeto.Vce.Data.Skp.SkpLib
{
    internal class Mesh : SKPObject
    {
        /// <summary>
        /// Dispose still releases a handle passed in here, so the caller hands over ownership of
        /// it.
        /// </summary>
        internal Mesh(IntPtr mesh_handle)
        {
            m_Handle = mesh_handle;
        }

        /// <summary>
        /// Creates the mesh through MeshAPI.CreateMesh from face.Handle; a null face throws
        /// NullReferenceException.
        /// </summary>
        public Mesh(Face face)
        {
            MeshAPI.CreateMesh(out m_Handle, face.Handle);
        }

        /// <summary>
        /// Returns 0 on failure, and the array getters then return empty arrays without making
        /// their native fetch call.
        /// </summary>
        public uint NumTriangles
        {
            get
            {
                uint num_triangles = 0;
                if (MeshAPI.NumTriangles(m_Handle, out num_triangles) == SkpResult.ERROR_NONE)
                {
                    return num_triangles;
                }
                return 0;
            }
        }

        public uint NumVertices
        {
            get
            {
                uint num_vertices = 0;
                if (MeshAPI.NumVertices(m_Handle, out num_vertices) == SkpResult.ERROR_NONE)
                {
                    return num_vertices;
                }
                return 0;
            }
        }

        public Geometry.Point3D[] GetVertices()
        {
            uint count = this.NumVertices;
            if (count > 0)
            {
                // Three doubles per vertex: 4 vertices need 12, and vertex 2 sits at indices 6, 7
                // and 8.
                double[] vertices = new double[count * 3];
                if (MeshAPI.GetVertices(m_Handle, count, vertices, out count) == SkpResult.ERROR_NONE)
                {
                    List<Geometry.Point3D> s_vertices = new List<Geometry.Point3D>();
                    // Loops up to the count the native call writes back, not the requested one.
                    for (uint i = 0; i < count; i++)
                    {
                        s_vertices.Add(new Geometry.Point3D(vertices[(i * 3)], vertices[(i * 3) + 1], vertices[(i * 3) + 2]));
                    }
                    return s_vertices.ToArray();
                }
            }
            return new Geometry.Point3D[0];
        }

        /// <summary>
        /// Same layout as GetVertices, but each Point3D holds the three front STQ values of one
        /// vertex in X, Y and Z.
        /// </summary>
        public Geometry.Point3D[] GetFrontSTQCoords()
        {
            uint count = this.NumVertices;
            if (count > 0)
            {
                double[] stqs = new double[count * 3];
                if (MeshAPI.GetFrontSTQCoords(m_Handle, count, stqs, out count) == SkpResult.ERROR_NONE)
                {
                    List<Geometry.Point3D> stqCoords = new List<Geometry.Point3D>();
                    for (uint i = 0; i < count; i++)
                    {
                        stqCoords.Add(new Geometry.Point3D(stqs[(i * 3)], stqs[(i * 3) + 1], stqs[(i * 3) + 2]));
                    }
                    return stqCoords.ToArray();
                }
            }
            return new Geometry.Point3D[0];
        }

        /// <summary>
        /// Back-side counterpart of GetFrontSTQCoords, with the same layout and the same empty
        /// result on failure.
        /// </summary>
        public Geometry.Point3D[] GetBackSTQCoords()
        {
            uint count = this.NumVertices;
            if (count > 0)
            {
                double[] stqs = new double[count * 3];
                if (MeshAPI.GetBackSTQCoords(m_Handle, count, stqs, out count) == SkpResult.ERROR_NONE)
                {
                    List<Geometry.Point3D> stqCoords = new List<Geometry.Point3D>();
                    for (uint i = 0; i < count; i++)
                    {
                        stqCoords.Add(new Geometry.Point3D(stqs[(i * 3)], stqs[(i * 3) + 1], stqs[(i * 3) + 2]));
                    }
                    return stqCoords.ToArray();
                }
            }
            return new Geometry.Point3D[0];
        }

        /// <summary>
        /// One normal per vertex, in the same layout of three doubles per entry.
        /// </summary>
        public Geometry.Vector3D[] GetNormals()
        {
            uint count = this.NumVertices;
            if (count > 0)
            {
                double[] normals = new double[count * 3];
                if (MeshAPI.GetNormals(m_Handle, count, normals, out count) == SkpResult.ERROR_NONE)
                {
                    List<Geometry.Vector3D> s_normals = new List<Geometry.Vector3D>();
                    for (uint i = 0; i < count; i++)
                    {
                        s_normals.Add(new Geometry.Vector3D(normals[(i * 3)], normals[(i * 3) + 1], normals[(i * 3) + 2]));
                    }
                    return s_normals.ToArray();
                }
            }
            return new Geometry.Vector3D[0];
        }

        public uint[] GetVertexIndices()
        {
            // Three indices per triangle, so 2 triangles request 6; the multiplication is done in
            // uint.
            uint count = this.NumTriangles * 3;
            if (count > 0)
            {
                uint[] vertex_indices = new uint[count];
                if (MeshAPI.GetVertexIndices(m_Handle, count, vertex_indices, out count) == SkpResult.ERROR_NONE)
                {
                    // Copies into a new array of the returned count, so the result's length
                    // follows what the native call reported.
                    uint[] indices = new uint[count];
                    for (uint i = 0; i < count; i++)
                    {
                        indices[i] = vertex_indices[i];
                    }
                    return indices;
                }
            }
            return new uint[0];
        }

        public override void Dispose()
        {
            // Releases only a non-zero handle and then clears it, so a second Dispose makes no
            // second native release.
            if (m_Handle != IntPtr.Zero)
            {
                MeshAPI.ReleaseMesh(ref m_Handle);
            }
            m_Handle = IntPtr.Zero;
        }
    }
}
