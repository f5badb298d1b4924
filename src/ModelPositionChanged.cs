/// <summary>
/// Holds position, rotation and scale, which start as null, null and NaN.
/// </summary>
public class ModelPositionChanged
{
    public Vector3Data m_oPosition { get; set; }
    public QuaternionData m_oRotation { get; set; }
    public float m_nScale { get; set; }

    public ModelPositionChanged()
    {
        m_oPosition = null;
        m_oRotation = null;
        m_nScale = float.NaN;
    }
}
