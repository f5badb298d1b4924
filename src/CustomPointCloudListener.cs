using UnityEngine;

/// <summary>
/// The object that listens to the Tango depth camera's point cloud; TangoSurfaceMapper switches
/// it on and off with the mesh.
/// </summary>
public class CustomPointCloudListener : MonoBehaviour
{
}
