using UnityEngine;

/// <summary>
/// A model that has a point of its own to place, rotate and scale it about.
/// </summary>
public interface IInsertionPointProvider
{
    Vector3? InsertionPoint { get; }
}
