using UnityEngine;

/// <summary>
/// A room anchor was picked: its position, the (horizontal) normal of the surface it lies on, and
/// the camera's snapshot as JPEG (null when no camera ran).
/// </summary>
public delegate void AnchorPointPicked(Vector3 position, Vector3 normal, byte[] image);
