using UnityEngine;

/// <summary>
/// The Tango objects of the scene that build surfaces: the point cloud listener, the plane finder
/// and the reconstructed mesh.
/// </summary>
public class TangoHelper : UnitySingleton<TangoHelper>
{
    public CustomPointCloudListener pointCloudHelper;
    public ARGUIController ARCloudHelper;
    public GameObject meshSurface;
}
