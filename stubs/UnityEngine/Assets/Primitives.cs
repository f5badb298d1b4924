// Stand-in for the engine's built-in primitive meshes (no Unity here), used by
// GameObject.CreatePrimitive and built with real geometry: Cube (unit cube about the origin, 24
// vertices), Sphere (radius 0.5), Plane (10 x 10 in XZ, facing up), Quad (1 x 1 in XY, facing -Z),
// Cylinder (radius 0.5, height 2) and Capsule (radius 0.5, height 2). Triangles run clockwise seen
// from outside, as the engine draws them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityStandIn
{
    internal static class Primitives
    {
        const int Segments = 24;
        const int Rings = 16;

        /// <summary>
        /// Each call builds a new Mesh, whereas on the engine every primitive of one type shares
        /// the same built-in mesh asset.
        /// </summary>
        public static Mesh Create(PrimitiveType type)
        {
            var builder = new Builder();
            switch (type)
            {
                case PrimitiveType.Cube:
                    BuildCube(builder);
                    break;
                case PrimitiveType.Sphere:
                    BuildRoundBody(builder, 0f);
                    break;
                case PrimitiveType.Capsule:
                    BuildRoundBody(builder, 0.5f);
                    break;
                case PrimitiveType.Cylinder:
                    BuildCylinder(builder);
                    break;
                case PrimitiveType.Plane:
                    BuildPlane(builder);
                    break;
                case PrimitiveType.Quad:
                    BuildQuad(builder);
                    break;
            }
            Mesh mesh = builder.ToMesh();
            mesh.name = type.ToString();
            return mesh;
        }

        static void BuildCube(Builder b)
        {
            Vector3[] normals = { Vector3.right, -Vector3.right, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 n in normals)
            {
                Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(n, u);
                Vector3 c = n * 0.5f;
                int i0 = b.Add(c - u * 0.5f - v * 0.5f, n, new Vector2(0f, 0f));
                int i1 = b.Add(c + u * 0.5f - v * 0.5f, n, new Vector2(1f, 0f));
                int i2 = b.Add(c + u * 0.5f + v * 0.5f, n, new Vector2(1f, 1f));
                int i3 = b.Add(c - u * 0.5f + v * 0.5f, n, new Vector2(0f, 1f));
                b.Quad(i0, i1, i2, i3);
            }
        }

        // A UV sphere of radius 0.5; with a half-height above zero, its upper half is raised and its
        // lower half lowered by that much, the band between them making a capsule.
        static void BuildRoundBody(Builder b, float halfHeight)
        {
            var rows = new List<(float theta, float offset)>();
            for (int lat = 0; lat <= Rings; lat++)
            {
                float theta = Mathf.PI * lat / Rings;
                if (halfHeight > 0f && lat == Rings / 2)
                {
                    rows.Add((theta, halfHeight));
                    rows.Add((theta, -halfHeight));
                }
                else
                {
                    rows.Add((theta, lat < Rings / 2 ? halfHeight : -halfHeight));
                }
            }
            var start = new int[rows.Count];
            for (int r = 0; r < rows.Count; r++)
            {
                start[r] = b.Count;
                float theta = rows[r].theta;
                for (int lon = 0; lon <= Segments; lon++)
                {
                    float phi = 2f * Mathf.PI * lon / Segments;
                    var n = new Vector3(MathF.Sin(theta) * MathF.Cos(phi), MathF.Cos(theta), MathF.Sin(theta) * MathF.Sin(phi));
                    Vector3 p = n * 0.5f + Vector3.up * rows[r].offset;
                    b.Add(p, n, new Vector2((float)lon / Segments, 1f - (float)r / (rows.Count - 1)));
                }
            }
            for (int r = 0; r + 1 < rows.Count; r++)
            {
                for (int lon = 0; lon < Segments; lon++)
                {
                    b.Quad(start[r] + lon, start[r] + lon + 1, start[r + 1] + lon + 1, start[r + 1] + lon);
                }
            }
        }

        static void BuildCylinder(Builder b)
        {
            int side = b.Count;
            for (int lon = 0; lon <= Segments; lon++)
            {
                float phi = 2f * Mathf.PI * lon / Segments;
                var n = new Vector3(MathF.Cos(phi), 0f, MathF.Sin(phi));
                float u = (float)lon / Segments;
                b.Add(n * 0.5f + Vector3.up, n, new Vector2(u, 1f));
                b.Add(n * 0.5f + Vector3.down, n, new Vector2(u, 0f));
            }
            for (int lon = 0; lon < Segments; lon++)
            {
                int top = side + lon * 2;
                b.Quad(top, top + 2, top + 3, top + 1);
            }
            foreach (Vector3 n in new[] { Vector3.up, Vector3.down })
            {
                int center = b.Add(n, n, new Vector2(0.5f, 0.5f));
                int ring = b.Count;
                for (int lon = 0; lon <= Segments; lon++)
                {
                    float phi = 2f * Mathf.PI * lon / Segments;
                    var d = new Vector3(MathF.Cos(phi), 0f, MathF.Sin(phi));
                    b.Add(d * 0.5f + n, n, new Vector2(0.5f + d.x * 0.5f, 0.5f + d.z * 0.5f));
                }
                for (int lon = 0; lon < Segments; lon++)
                {
                    b.Tri(center, ring + lon, ring + lon + 1);
                }
            }
        }

        static void BuildPlane(Builder b)
        {
            const int cells = 10;
            for (int z = 0; z <= cells; z++)
            {
                for (int x = 0; x <= cells; x++)
                {
                    b.Add(new Vector3(x - 5f, 0f, z - 5f), Vector3.up, new Vector2((float)x / cells, (float)z / cells));
                }
            }
            for (int z = 0; z < cells; z++)
            {
                for (int x = 0; x < cells; x++)
                {
                    int i = z * (cells + 1) + x;
                    b.Quad(i, i + 1, i + cells + 2, i + cells + 1);
                }
            }
        }

        static void BuildQuad(Builder b)
        {
            int i0 = b.Add(new Vector3(-0.5f, -0.5f, 0f), Vector3.back, new Vector2(0f, 0f));
            int i1 = b.Add(new Vector3(0.5f, -0.5f, 0f), Vector3.back, new Vector2(1f, 0f));
            int i2 = b.Add(new Vector3(0.5f, 0.5f, 0f), Vector3.back, new Vector2(1f, 1f));
            int i3 = b.Add(new Vector3(-0.5f, 0.5f, 0f), Vector3.back, new Vector2(0f, 1f));
            b.Quad(i0, i1, i2, i3);
        }

        sealed class Builder
        {
            readonly List<Vector3> m_vertices = new List<Vector3>();
            readonly List<Vector3> m_normals = new List<Vector3>();
            readonly List<Vector2> m_uvs = new List<Vector2>();
            readonly List<int> m_triangles = new List<int>();

            public int Count
            {
                get { return m_vertices.Count; }
            }

            public int Add(Vector3 position, Vector3 normal, Vector2 uv)
            {
                m_vertices.Add(position);
                m_normals.Add(normal);
                m_uvs.Add(uv);
                return m_vertices.Count - 1;
            }

            // One triangle, turned so that it runs clockwise seen from the side its vertex normals
            // point to (the engine's front face); triangles of no area are left out.
            public void Tri(int a, int b, int c)
            {
                Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                if (face.sqrMagnitude < 1e-12f)
                {
                    return;
                }
                Vector3 outward = m_normals[a] + m_normals[b] + m_normals[c];
                if (Vector3.Dot(face, outward) < 0f)
                {
                    int t = b;
                    b = c;
                    c = t;
                }
                m_triangles.Add(a);
                m_triangles.Add(b);
                m_triangles.Add(c);
            }

            // Corners a, b, c, d in order around the quad.
            public void Quad(int a, int b, int c, int d)
            {
                Tri(a, b, c);
                Tri(a, c, d);
            }

            public Mesh ToMesh()
            {
                var mesh = new Mesh();
                mesh.vertices = m_vertices.ToArray();
                mesh.normals = m_normals.ToArray();
                mesh.uv = m_uvs.ToArray();
                mesh.triangles = m_triangles.ToArray();
                return mesh;
            }
        }
    }
}
