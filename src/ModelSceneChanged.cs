/// <summary>
/// Holds a scene name and VR flag, which start as null and false.
/// </summary>
public class ModelSceneChanged
{
    public string m_sSceneName { get; set; }
    public bool m_bVrMode { get; set; }

    public ModelSceneChanged()
    {
        m_sSceneName = null;
        m_bVrMode = false;
    }
}
