/// <summary>
/// How the surface meshes are drawn.
/// </summary>
public enum RenderMaterial
{
    WireFrame,
    WireFrameSpotlight,
    Occlusion,
    Hidden
}
