/*
 * Bundles a vertex array, stored in its own float vector type, with a list of index triples into
 * that array and the entity, material and origin they belong to. The constructor sets every value
 * once, and the properties only read them.
 */
using System.Collections.Generic;

/// <summary>
/// The triangles of one entity in one material: vertices relative to an origin and the index
/// triples that join them.
/// </summary>
public class TriangleMesh
{
    /// <summary>
    /// A plain float triple kept apart from UnityEngine.Vector3; + and - work component by
    /// component, so (1,2,3) - (1,1,1) gives (0,1,2).
    /// </summary>
    public struct Vector3F
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3F(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3F operator +(Vector3F a, Vector3F b)
        {
            return new Vector3F(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3F operator -(Vector3F a, Vector3F b)
        {
            return new Vector3F(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }
    }

    /// <summary>
    /// Each of the three fields is a position in Vertices, so a triple names the corners of one
    /// triangle.
    /// </summary>
    public struct TriangleIndexes
    {
        public int I0;
        public int I1;
        public int I2;

        public TriangleIndexes(int i0, int i1, int i2)
        {
            I0 = i0;
            I1 = i1;
            I2 = i2;
        }
    }

    /// <summary>
    /// Keeps the array and list it is given rather than copies, so later changes the caller makes
    /// to them show through Vertices and Indexes.
    /// </summary>
    public TriangleMesh(ValnotecEntity entity, ValnotecMaterial material, UnityEngine.Vector3 origin, Vector3F[] vertices, List<TriangleIndexes> indexes)
    {
        Entity = entity;
        Material = material;
        Origin = origin;
        Vertices = vertices;
        Indexes = indexes;
    }

    public ValnotecEntity Entity { get; private set; }

    public ValnotecMaterial Material { get; private set; }

    public UnityEngine.Vector3 Origin { get; private set; }

    /// <summary>
    /// Exposed as an IList over the array, so setting an element writes into the caller's array,
    /// while Add or Remove throws NotSupportedException.
    /// </summary>
    public IList<Vector3F> Vertices { get; private set; }

    public ICollection<TriangleIndexes> Indexes { get; private set; }
}
