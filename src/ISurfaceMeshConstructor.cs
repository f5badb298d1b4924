/// <summary>
/// A builder of surface meshes (ARCore planes, Tango meshes) that SurfaceObserverManager drives.
/// </summary>
public interface ISurfaceMeshConstructor
{
    void SetRenderMode(RenderMaterial nRenderMaterial, UpdateRate nUpdateRate);
}
