using UnityEngine;

/// <summary>
/// The layers and ray cast masks the app uses, looked up from their names once.
/// </summary>
public class LayerCache : Singleton<LayerCache>
{
    /// <summary>
    /// Layer of loaded models.
    /// </summary>
    public int m_nModelLayer;

    /// <summary>
    /// Layer of the spatial (surface) mesh.
    /// </summary>
    public int m_nSurfaceMeshLayer;

    /// <summary>
    /// Layer of the cursor drawn over panels and of what must show on top of everything.
    /// </summary>
    public int m_nPanelCursorLayer;

    /// <summary>
    /// Ray cast mask of the spatial mesh only.
    /// </summary>
    public int m_nRayCastMaskMesh;

    /// <summary>
    /// Ray cast mask of the models and the spatial mesh.
    /// </summary>
    public int m_nRayCastMaskModelAndMesh;

    public LayerCache()
    {
        m_nModelLayer = LayerMask.NameToLayer("Model");
        m_nSurfaceMeshLayer = LayerMask.NameToLayer("SurfaceMesh");
        m_nPanelCursorLayer = LayerMask.NameToLayer("PanelCursor");
        m_nRayCastMaskMesh = LayerMask.GetMask("SurfaceMesh");
        m_nRayCastMaskModelAndMesh = LayerMask.GetMask("Model", "SurfaceMesh");
    }
}
