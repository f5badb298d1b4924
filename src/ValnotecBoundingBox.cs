/// <summary>
/// Holds a box as a center point plus width, height and depth.
/// </summary>
public class ValnotecBoundingBox
{
    public float[] m_oCenter;
    public float m_nWidth;
    public float m_nHeight;
    public float m_nDepth;
}
