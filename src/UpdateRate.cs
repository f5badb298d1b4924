/// <summary>
/// How often the surface meshes are refreshed.
/// </summary>
public enum UpdateRate
{
    Fast,
    Slow
}
