/// <summary>
/// Describes a placed model by filename, position, rotation, scale and VR flag, and the constructor
/// starts each one as null, NaN or false.
/// </summary>
public class ModelPlaced
{
    public string m_sModelFilename { get; set; }
    public Vector3Data m_oPosition { get; set; }
    public QuaternionData m_oRotation { get; set; }
    public float m_nScale { get; set; }
    public bool m_bIsVrMode { get; set; }

    public ModelPlaced( )
    {
        m_sModelFilename = null;
        m_oPosition = null;
        m_oRotation = null;
        m_nScale = float.NaN;
        m_bIsVrMode = false;
    }
}
