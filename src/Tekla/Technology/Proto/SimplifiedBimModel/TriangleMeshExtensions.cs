/*
 * Simplifies a triangle mesh by snapping each vertex, after adding the mesh origin, to a cubic
 * grid whose cell size is the accuracy, merging vertices that land in the same cell and dropping
 * triangles that collapse. Decimate creates a DecimateImplementation, whose constructor does all
 * the work and stores the outcome in Result. Occupied cells are IndexedVertex keys in a dictionary
 * that hands out ushort indexes in first-seen order, and those indexes become the new triangle
 * indexes. The output mesh is re-based so the first vertex the dictionary enumerates becomes its
 * origin.
 */
using System.Collections.Generic;
using Vector3 = TriangleMesh.Vector3F;
using UnityEngine;

namespace Tekla.Technology.Proto.SimplifiedBimModel
{
    public static class TriangleMeshExtensions
    {
        /// <summary>
        /// The accuracy is the grid cell edge, in the same units as the vertices and origin; the
        /// returned mesh keeps the input's Entity and Material.
        /// </summary>
        public static TriangleMesh Decimate(this TriangleMesh input, double accuracy)
        {
            var decimateImplementation = new DecimateImplementation(input, accuracy);
            return decimateImplementation.Result;
        }

        /// <summary>
        /// Integer grid cell coordinates with value equality, so equal cells collapse to one
        /// dictionary key.
        /// </summary>
        private class IndexedVertex
        {
            public IndexedVertex(int x, int y, int z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public int X { get; private set; }

            public int Y { get; private set; }

            public int Z { get; private set; }

            /// <summary>
            /// Two cells are equal only when all three coordinates match; each call also writes a
            /// line to the Unity log.
            /// </summary>
            public override bool Equals(object obj)
            {
                Debug.Log("Equals used");
                if (obj == null)
                {
                    return false;
                }
                if (!(obj is IndexedVertex))
                {
                    return false;
                }
                var indexedVertex = (IndexedVertex) obj;
                return X == indexedVertex.X && Y == indexedVertex.Y && Z == indexedVertex.Z;
            }

            /// <summary>
            /// XOR ignores coordinate order, so (1,2,3) and (3,2,1) both hash to 0, and Equals then
            /// tells them apart.
            /// </summary>
            public override int GetHashCode()
            {
                return X ^ Y ^ Z;
            }
        }

        private class DecimateImplementation
        {
            private readonly double accuracy;
            /// <summary>
            /// Maps each occupied cell to its output vertex index; indexCounter is the next unused
            /// index, and ushort indexes leave room for 65536 distinct cells.
            /// </summary>
            private readonly Dictionary<IndexedVertex, ushort> indexedVertices;
            private readonly List<TriangleMesh.TriangleIndexes> indexes;
            private ushort indexCounter;

            public DecimateImplementation(TriangleMesh input, double accuracy)
            {
                indexedVertices = new Dictionary<IndexedVertex, ushort>();
                indexes = new List<TriangleMesh.TriangleIndexes>();
                this.accuracy = accuracy;
                // The origin is added before snapping so the grid is laid in world coordinates
                // rather than per-mesh local ones.
                var originToUse = new Vector3(input.Origin.x, input.Origin.y, input.Origin.z);
                foreach (TriangleMesh.TriangleIndexes triangle in input.Indexes)
                {
                    var index0 = CreateIndex(input.Vertices[triangle.I0]+originToUse);
                    var index1 = CreateIndex(input.Vertices[triangle.I1]+originToUse);
                    var index2 = CreateIndex(input.Vertices[triangle.I2]+originToUse);
                    // A triangle with two corners in one cell has no area after snapping and is
                    // dropped; with accuracy 0.5, x values 1.1 and 1.4 both map to cell 2, so such
                    // a triangle is removed.
                    if (index0 != index1 && index0 != index2 && index1 != index2)
                    {
                        indexes.Add(new TriangleMesh.TriangleIndexes(index0, index1, index2));
                    }
                }
                Vector3 origin = new Vector3(0,0,0);
                var originSet = false;
                // The dictionary values are exactly 0 to Count-1, so each cell's index is a valid
                // slot in this array.
                var vertices = new Vector3[indexedVertices.Count];
                foreach (var indexedVertex in indexedVertices)
                {
                    var vertex = CreateVertex(indexedVertex.Key);
                    if (!originSet)
                    {
                        // The first enumerated vertex becomes the new origin and every vertex is
                        // stored relative to it, keeping the float values near zero.
                        origin = vertex;
                        originSet = true;
                    }
                    vertices[indexedVertex.Value] = CreateVertex(indexedVertex.Key) - origin;
                }
                // The new origin goes into the TriangleMesh constructor as a UnityEngine vector,
                // while the vertices stay TriangleMesh.Vector3F.
                var originVector3 = new UnityEngine.Vector3(origin.X, origin.Y, origin.Z);
                Result = new TriangleMesh(input.Entity, input.Material, originVector3, vertices, indexes);
            }

            public DecimateImplementation(UnityDefinition input, double accuracy)
            {
                indexedVertices = new Dictionary<IndexedVertex, ushort>();
                indexes = new List<TriangleMesh.TriangleIndexes>();
                this.accuracy = accuracy;
                
                Vector3 origin = new Vector3(00,0,0);
                var originSet = false;
                var vertices = new Vector3[indexedVertices.Count];
                foreach (var indexedVertex in indexedVertices)
                {
                    var vertex = CreateVertex(indexedVertex.Key);
                    if (!originSet)
                    {
                        origin = vertex;
                        originSet = true;
                    }
                    vertices[indexedVertex.Value] = CreateVertex(indexedVertex.Key) - origin;
                }
                var originVector3 = new UnityEngine.Vector3(origin.X, origin.Y, origin.Z);
            }

            public TriangleMesh Result { get; private set; }
            public UnityDefinition UnityResult { get; private set; }

            /// <summary>
            /// Returns the existing index for a cell already seen; otherwise assigns indexCounter
            /// and advances it, so the first three distinct cells get 0, 1 and 2.
            /// </summary>
            private ushort CreateIndex(Vector3 vector)
            {
                var indexedVertex = CreateIndexedVertex(vector);
                ushort index;
                if (!indexedVertices.TryGetValue(indexedVertex, out index))
                {
                    index = indexCounter++;
                    indexedVertices.Add(indexedVertex, index);
                }
                return index;
            }

            private IndexedVertex CreateIndexedVertex(Vector3 vertex)
            {
                // The cast truncates toward zero: with accuracy 0.5, x = 1.3 gives 2.6 and cell 2,
                // and x = -0.3 gives -0.6 and cell 0, so cell 0 covers -0.5 to 0.5 and is twice as
                // wide as the others.
                var x = (int) (vertex.X/accuracy);
                var y = (int) (vertex.Y/accuracy);
                var z = (int) (vertex.Z/accuracy);
                return new IndexedVertex(x, y, z);
            }

            private Vector3 CreateVertex(IndexedVertex indexedVertex)
            {
                // Multiplies back by the accuracy, returning the cell corner nearest zero, so x =
                // 1.3 at accuracy 0.5 comes back as 1.0.
                var x = indexedVertex.X*accuracy;
                var y = indexedVertex.Y*accuracy;
                var z = indexedVertex.Z*accuracy;
                return new Vector3((float) x, (float) y, (float) z);
            }
        }
    }
}
