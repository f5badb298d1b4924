/*
 * Holds an indexed triangle mesh as flat float lists and expands it into standalone triangles.
 * Positions and Normals store three floats per vertex, and each entry of Indices picks one vertex
 * number that is used for both lists, so the two lists share one vertex numbering. GetTriangles
 * walks Indices three at a time and reads each corner through the private helpers. It optionally
 * transforms the corner by a matrix, scales it, and packs corners and normals into Triangle
 * objects. Vertex adds the small vector operations Normalize, Cross and Sub.
 */
using System;
using System.Collections.Generic;
using OpenTK;

namespace BsqReader
{
    public class Mesh
    {
        public List<float> Positions { get; private set; }
        public List<float> Normals { get; private set; }
        public List<ushort> Indices { get; private set; }
        /// <summary>
        /// Stores the three lists as given, without copying, so later changes the caller makes to
        /// them show up in this mesh.
        /// </summary>
        public Mesh(List<float> positions, List<float> normals, List<ushort> indices)
        {
            this.Positions = positions;
            this.Normals = normals;
            this.Indices = indices;
        }

        /// <summary>
        /// Reads the position of the corner at index slot i: Indices[i] is a vertex number,
        /// multiplied by 3 to reach its X in Positions; e.g. Indices[i] = 4 reads Positions[12],
        /// [13] and [14].
        /// </summary>
        private Vertex GetVertex(int i)
        {
            int p = this.Indices[i] * 3;
            int p1 = p + 1;
            int p2 = p1 + 1;
            Vertex vertex = new Vertex();
            vertex.X = this.Positions[p];
            vertex.Y = this.Positions[p1];
            vertex.Z = this.Positions[p2];
            return vertex;
        }

        private Vector4 GetVector4AsPoint(int i)
        {
            int p = this.Indices[i] * 3;
            int p1 = p + 1;
            int p2 = p1 + 1;
            Vector4 vec = new Vector4();
            vec.X = this.Positions[p];
            vec.Y = this.Positions[p1];
            vec.Z = this.Positions[p2];
            // W = 1 marks the vector as a point, so Vector4.Transform applies the matrix's
            // translation as well as its rotation and scale.
            vec.W = 1.0f;
            return vec;
        }

        private Vector3 GetNormal(int i)
        {
            // Indexes Normals exactly like Positions, so the normal list needs three floats for
            // every vertex number that Indices can hold.
            int n = this.Indices[i] * 3;
            int n1 = n + 1;
            int n2 = n1 + 1;
            Vector3 result = new Vector3();
            result.X = this.Normals[n];
            result.Y = this.Normals[n1];
            result.Z = this.Normals[n2];
            return result;
        }

        public class Vertex
        {
            public Vertex()
            {
                this.X = 0.0f;
                this.Y = 0.0f;
                this.Z = 0.0f;
            }
            public Vertex(Vector4 v4)
            {
                this.X = v4.X;
                this.Y = v4.Y;
                this.Z = v4.Z;
            }
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }

            /// <summary>
            /// Returns a unit-length copy and leaves this vertex unchanged; e.g. (3, 0, 4) has
            /// length 5 and becomes (0.6, 0, 0.8). A zero-length vertex comes back as a plain copy
            /// without dividing, so no NaN values appear.
            /// </summary>
            public Vertex Normalize()
            {
                float m = (float)System.Math.Sqrt(this.X * this.X + this.Y * this.Y + this.Z * this.Z);
                Vertex vNorm = new Vertex { X = this.X, Y=this.Y, Z=this.Z };
                if (m > 0.0)
                {
                    vNorm.X /= m;
                    vNorm.Y /= m;
                    vNorm.Z /= m;
                }
                return vNorm;
            }
            /// <summary>
            /// Right-handed cross product a × b; e.g. (1, 0, 0) × (0, 1, 0) gives (0, 0, 1).
            /// </summary>
            public static Vertex Cross(Vertex a, Vertex b)
            {
                Vertex c = new Vertex {
                    X = a.Y * b.Z - a.Z * b.Y,
                    Y = a.Z * b.X - a.X * b.Z,
                    Z = a.X * b.Y - a.Y * b.X
                };
                return c;
            }
            /// <summary>
            /// Component-wise difference a - b, i.e. the vector pointing from b to a.
            /// </summary>
            public static Vertex Sub(Vertex a, Vertex b)
            {
                Vertex vRes = new Vertex {
                    X = a.X - b.X,
                    Y = a.Y - b.Y,
                    Z = a.Z - b.Z
                };
                return vRes;
            }
        }
        /// <summary>
        /// One expanded triangle: three corner positions and the normal stored for each corner.
        /// </summary>
        public class Triangle
        {
            public Vertex V0 { get; set; }
            public Vertex V1 { get; set; }
            public Vertex V2 { get; set; }
            public Vector3 N0;
            public Vector3 N1;
            public Vector3 N2;
        }

        /// <summary>
        /// Builds one Triangle per three indices; integer division drops leftover indices, so 7
        /// indices yield 2 triangles. Each corner is transformed as a point first and scaled
        /// afterwards, so scale also multiplies the translation part. Normals are read as stored:
        /// neither transform nor scale is applied to them.
        /// </summary>
        public List<Triangle> GetTriangles(Matrix4 transform, float scale)
        {
            List<Triangle> result = new List<Triangle>();
            int numTriangles = Indices.Count / 3;
            for (int i = 0; i < numTriangles; i++)
            {
                int offset = i * 3;
                Vector4 p0 = Vector4.Transform(GetVector4AsPoint(offset), transform);
                Vector4 p1 = Vector4.Transform(GetVector4AsPoint(offset+1), transform);
                Vector4 p2 = Vector4.Transform(GetVector4AsPoint(offset+2), transform);

                // Multiplying the whole Vector4 also scales W, but Vertex keeps only X, Y and Z.
                p0 *= scale;
                p1 *= scale;
                p2 *= scale;
                
                result.Add(new Triangle
                {
                    V0 = new Vertex(p0),
                    V1 = new Vertex(p1),
                    V2 = new Vertex(p2),
                    N0 = GetNormal(offset),
                    N1 = GetNormal(offset + 1),
                    N2 = GetNormal(offset + 2)
                });
            }
            return result;
        }

        /// <summary>
        /// Same expansion as the overload above but without a matrix: positions are only multiplied
        /// by scale, and normals are copied as stored.
        /// </summary>
        public List<Triangle> GetTriangles(float scale)
        {
            List<Triangle> result = new List<Triangle>();
            int numTriangles = Indices.Count / 3;
            for (int i = 0; i < numTriangles; i++)
            {
                int offset = i * 3;
                Vector4 p0 = GetVector4AsPoint(offset);
                Vector4 p1 = GetVector4AsPoint(offset + 1);
                Vector4 p2 = GetVector4AsPoint(offset + 2);

                p0 *= scale;
                p1 *= scale;
                p2 *= scale;
                
                result.Add(new Triangle
                {
                    V0 = new Vertex(p0),
                    V1 = new Vertex(p1),
                    V2 = new Vertex(p2),
                    N0 = GetNormal(offset),
                    N1 = GetNormal(offset + 1),
                    N2 = GetNormal(offset + 2)
                });
            }
            return result;
        }
    }
}
