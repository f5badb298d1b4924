// Stand-in for UnityEngine.Mesh (no Unity here): vertex channels, submeshes with their index lists
// and topology, bounds and RecalculateBounds/RecalculateNormals with real maths. Nothing is drawn.
// Arrays are copied in and out and never changed in place, so a shallow copy (Instantiate) is safe.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Holds each submesh as an index array with its topology. Setters check lengths against the
    /// vertex count and indices against the vertex range. On a failed check they log an error and
    /// keep the old data. CreateInstanceFor gives the copy the same channel arrays and new outer
    /// arrays for the uv channels and submeshes, so later changes on either side replace arrays
    /// rather than touching shared ones. IsInstanceOf recognises a MeshFilter's own copy by the
    /// owner and id stored when it was made.
    /// </summary>
    public sealed class Mesh : Object
    {
        struct SubMesh
        {
            public int[] indices;
            public MeshTopology topology;
        }

        const int UvChannels = 8;

        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Color[] m_colors = new Color[0];
        Vector4[][] m_uvs = new Vector4[UvChannels][];
        SubMesh[] m_subMeshes = NewSubMeshes(1);
        Bounds m_bounds;

        // The MeshFilter that made this mesh as its own copy (MeshFilter.mesh), and the id this
        // mesh had then: a shallow copy of the mesh gets a new id and so is nobody's copy.
        MeshFilter m_instanceOwner;
        int m_instanceOwnerId;

        public Mesh()
        {
        }

        static SubMesh[] NewSubMeshes(int count)
        {
            var subMeshes = new SubMesh[count];
            for (int i = 0; i < count; i++)
            {
                subMeshes[i] = new SubMesh { indices = new int[0], topology = MeshTopology.Triangles };
            }
            return subMeshes;
        }

        internal bool IsInstanceOf(MeshFilter filter)
        {
            return ReferenceEquals(m_instanceOwner, filter) && m_instanceOwnerId == GetInstanceID();
        }

        internal Mesh CreateInstanceFor(MeshFilter filter)
        {
            var copy = new Mesh();
            copy.name = name.Length == 0 ? "" : name + " Instance";
            copy.m_vertices = m_vertices;
            copy.m_normals = m_normals;
            copy.m_colors = m_colors;
            copy.m_uvs = (Vector4[][])m_uvs.Clone();
            copy.m_subMeshes = (SubMesh[])m_subMeshes.Clone();
            copy.m_bounds = m_bounds;
            copy.m_instanceOwner = filter;
            copy.m_instanceOwnerId = copy.GetInstanceID();
            return copy;
        }

        public int vertexCount
        {
            get { return m_vertices.Length; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_vertices.Clone(); }
            set { SetVertexArray(value ?? new Vector3[0]); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_normals.Clone(); }
            set
            {
                Vector3[] normals = value ?? new Vector3[0];
                if (CheckChannelLength(normals.Length, "normals"))
                {
                    m_normals = (Vector3[])normals.Clone();
                }
            }
        }

        public Color[] colors
        {
            get { return (Color[])m_colors.Clone(); }
            set
            {
                Color[] colors = value ?? new Color[0];
                if (CheckChannelLength(colors.Length, "colors"))
                {
                    m_colors = (Color[])colors.Clone();
                }
            }
        }

        public Vector2[] uv
        {
            get
            {
                Vector4[] channel = m_uvs[0];
                return channel == null ? new Vector2[0] : channel.Select(v => new Vector2(v.x, v.y)).ToArray();
            }
            set
            {
                Vector2[] uvs = value ?? new Vector2[0];
                if (CheckChannelLength(uvs.Length, "uv"))
                {
                    SetUvChannel(0, uvs.Select(v => new Vector4(v.x, v.y, 0f, 0f)).ToArray());
                }
            }
        }

        public int subMeshCount
        {
            get { return m_subMeshes.Length; }
            set
            {
                if (value < 0)
                {
                    Debug.LogError("Mesh.subMeshCount can't be negative.");
                    return;
                }
                SubMesh[] resized = NewSubMeshes(value);
                Array.Copy(m_subMeshes, resized, Math.Min(value, m_subMeshes.Length));
                m_subMeshes = resized;
            }
        }

        public int[] triangles
        {
            get
            {
                return m_subMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
            }
            set
            {
                int[] indices = value ?? new int[0];
                if (!CheckIndices(indices, MeshTopology.Triangles, "triangles"))
                {
                    return;
                }
                m_subMeshes = new[] { new SubMesh { indices = (int[])indices.Clone(), topology = MeshTopology.Triangles } };
                RecalculateBounds();
            }
        }

        public Bounds bounds
        {
            get { return m_bounds; }
            set { m_bounds = value; }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            SetVertexArray(inVertices == null ? new Vector3[0] : inVertices.ToArray());
        }

        public void SetColors(List<Color> inColors)
        {
            colors = inColors == null ? null : inColors.ToArray();
        }

        public void SetUVs(int channel, List<Vector3> uvs)
        {
            if (!CheckUvChannel(channel))
            {
                return;
            }
            Vector3[] values = uvs == null ? new Vector3[0] : uvs.ToArray();
            if (CheckChannelLength(values.Length, "uv"))
            {
                SetUvChannel(channel, values.Select(v => new Vector4(v.x, v.y, v.z, 0f)).ToArray());
            }
        }

        public void GetUVs(int channel, List<Vector3> uvs)
        {
            if (uvs == null)
            {
                throw new ArgumentNullException("uvs");
            }
            uvs.Clear();
            if (!CheckUvChannel(channel) || m_uvs[channel] == null)
            {
                return;
            }
            uvs.AddRange(m_uvs[channel].Select(v => new Vector3(v.x, v.y, v.z)));
        }

        public int[] GetTriangles(int submesh)
        {
            if (!CheckSubMesh(submesh, "getting triangles"))
            {
                return new int[0];
            }
            if (m_subMeshes[submesh].topology != MeshTopology.Triangles)
            {
                Debug.LogError("Failed getting triangles. Submesh topology is " + m_subMeshes[submesh].topology + ".");
                return new int[0];
            }
            return (int[])m_subMeshes[submesh].indices.Clone();
        }

        public int[] GetIndices(int submesh)
        {
            if (!CheckSubMesh(submesh, "getting indices"))
            {
                return new int[0];
            }
            return (int[])m_subMeshes[submesh].indices.Clone();
        }

        public MeshTopology GetTopology(int submesh)
        {
            if (!CheckSubMesh(submesh, "getting topology"))
            {
                return MeshTopology.Triangles;
            }
            return m_subMeshes[submesh].topology;
        }

        public void SetTriangles(int[] triangles, int submesh)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, true);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            SetIndices(indices, topology, submesh, true);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            int[] values = indices ?? new int[0];
            if (!CheckSubMesh(submesh, "setting indices") || !CheckIndices(values, topology, "indices"))
            {
                return;
            }
            var subMeshes = (SubMesh[])m_subMeshes.Clone();
            subMeshes[submesh] = new SubMesh { indices = (int[])values.Clone(), topology = topology };
            m_subMeshes = subMeshes;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void Clear()
        {
            Clear(true);
        }

        /// <summary>
        /// keepVertexLayout is ignored in this stub, so every channel is always dropped. In Unity,
        /// true keeps the mesh's vertex attribute layout.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_colors = new Color[0];
            m_uvs = new Vector4[UvChannels][];
            m_subMeshes = NewSubMeshes(1);
            m_bounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Vector3 min = m_vertices[0];
            Vector3 max = m_vertices[0];
            foreach (Vector3 v in m_vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Each triangle adds its unnormalised face normal (its length is twice the triangle's area)
        // to its three vertices; each vertex then gets the normalised sum.
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_vertices.Length];
            foreach (SubMesh subMesh in m_subMeshes)
            {
                if (subMesh.topology != MeshTopology.Triangles)
                {
                    continue;
                }
                int[] idx = subMesh.indices;
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    Vector3 a = m_vertices[idx[i]];
                    Vector3 b = m_vertices[idx[i + 1]];
                    Vector3 c = m_vertices[idx[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    sums[idx[i]] += face;
                    sums[idx[i + 1]] += face;
                    sums[idx[i + 2]] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] = sums[i].normalized;
            }
            m_normals = sums;
        }

        /// <summary>
        /// An empty body: in Unity this marks the mesh for frequent updates, but here it has no
        /// effect.
        /// </summary>
        public void MarkDynamic()
        {
        }

        void SetVertexArray(Vector3[] newVertices)
        {
            int count = newVertices.Length;
            int maxIndex = m_subMeshes.SelectMany(s => s.indices).DefaultIfEmpty(-1).Max();
            if (maxIndex >= count)
            {
                Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                return;
            }
            if (count != m_vertices.Length)
            {
                // The other channels follow the new vertex count.
                m_normals = Resized(m_normals, count);
                m_colors = Resized(m_colors, count);
                var uvs = new Vector4[UvChannels][];
                for (int i = 0; i < UvChannels; i++)
                {
                    uvs[i] = m_uvs[i] == null ? null : Resized(m_uvs[i], count);
                }
                m_uvs = uvs;
            }
            m_vertices = (Vector3[])newVertices.Clone();
        }

        static T[] Resized<T>(T[] channel, int count)
        {
            if (channel.Length == 0)
            {
                return channel;
            }
            var resized = new T[count];
            Array.Copy(channel, resized, Math.Min(count, channel.Length));
            return resized;
        }

        void SetUvChannel(int channel, Vector4[] values)
        {
            var uvs = (Vector4[][])m_uvs.Clone();
            uvs[channel] = values.Length == 0 ? null : values;
            m_uvs = uvs;
        }

        bool CheckChannelLength(int length, string channel)
        {
            if (length != 0 && length != m_vertices.Length)
            {
                Debug.LogError("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return false;
            }
            return true;
        }

        static bool CheckUvChannel(int channel)
        {
            if (channel < 0 || channel >= UvChannels)
            {
                Debug.LogError("The uv channel index must be between 0 and 7.");
                return false;
            }
            return true;
        }

        bool CheckSubMesh(int submesh, string action)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Length)
            {
                Debug.LogError("Failed " + action + ". Submesh index " + submesh + " is out of bounds (subMeshCount " + m_subMeshes.Length + ").");
                return false;
            }
            return true;
        }

        bool CheckIndices(int[] indices, MeshTopology topology, string what)
        {
            int perPrimitive = topology == MeshTopology.Triangles ? 3 : 1;
            if (indices.Length % perPrimitive != 0)
            {
                Debug.LogError("Failed setting " + what + ". The number of supplied indices must be a multiple of " + perPrimitive + ".");
                return false;
            }
            foreach (int i in indices)
            {
                if (i < 0 || i >= m_vertices.Length)
                {
                    Debug.LogError("Failed setting " + what + ". Some indices are referencing out of bounds vertices. IndexCount: " + indices.Length + ", VertexCount: " + m_vertices.Length);
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Only two of Unity's topologies, with Unity's values. Quads, Lines and LineStrip have no
    /// member here, so CheckIndices asks for a multiple of three only for Triangles.
    /// </summary>
    public enum MeshTopology
    {
        Triangles = 0,
        Points = 5
    }
}
