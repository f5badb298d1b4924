using System;
using UnityEngine;

/// <summary>
/// Level-of-detail helpers for meshes.
/// </summary>
public static class MeshLOD
{
    /// <summary>
    /// A point snapped to a grid of the given cell size: points in the same cell are equal, so a
    /// mesh's close vertices merge into one.
    /// </summary>
    public struct IndexedVertex : IEquatable<IndexedVertex>
    {
        readonly long _x;
        readonly long _y;
        readonly long _z;
        readonly float _accuracy;

        public IndexedVertex(float x, float y, float z, float accuracy)
        {
            _accuracy = accuracy > 0 ? accuracy : 1e-6f;
            _x = (long)Math.Floor(x / _accuracy);
            _y = (long)Math.Floor(y / _accuracy);
            _z = (long)Math.Floor(z / _accuracy);
        }

        /// <summary>
        /// The corner of the cell, which lies within one cell size of every point in it.
        /// </summary>
        public Vector3 GetOriginalApproximation()
        {
            return new Vector3(_x * _accuracy, _y * _accuracy, _z * _accuracy);
        }

        public bool Equals(IndexedVertex other)
        {
            return _x == other._x && _y == other._y && _z == other._z;
        }

        public override bool Equals(object obj)
        {
            return obj is IndexedVertex && Equals((IndexedVertex)obj);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(_x, _y, _z);
        }
    }
}
