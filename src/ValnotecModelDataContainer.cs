using System.Collections.Generic;

/// <summary>
/// The root of one exported model. The constructor makes every list empty rather than null, so
/// callers can iterate without checks.
/// </summary>
public class ValnotecModelDataContainer
{
    public ValnotecModelDataContainer()
    {
        m_oScenes = new List<ValnotecScene>();
        m_oMonuments = new List<ValnotecMonument>();
        m_oDefinitions = new List<ValnotecComponentDefinition>();
        m_oLayers = new List<ValnotecLayer>();
        m_oTextures = new List<ValnotecTexture>();
        m_oMaterials = new List<ValnotecMaterial>();

        // NaN marks a scale that was never set; any point multiplied or divided by it becomes NaN,
        // so check float.IsNaN before converting.
        m_nScale = float.NaN;
        m_nUnits = VALNOTEC_UNITS.Unknown;

        // Null means no bounding box was provided, so readers must check before using it.
        m_oBoundingBox = null;
    }

    //
    // active scene. the Unity side starts at this scene
    //
    public string m_sActiveScene { get; set; }

    //
    // sun direction information
    //
    public float[] m_oSunDirection { get; set; }

    /// <summary>
    /// Scenes are looked up by name through m_sActiveScene.
    /// </summary>
    public List<ValnotecScene> m_oScenes { get; set; }

    public List<ValnotecMonument> m_oMonuments { get; set; }

    public List<ValnotecComponentDefinition> m_oDefinitions { get; set; }

    public List<ValnotecLayer> m_oLayers { get; set; }

    public List<ValnotecTexture> m_oTextures { get; set; }

    public List<ValnotecMaterial> m_oMaterials { get; set; }

    // points are multiplied by m_nScale to find their measuremnts in meters
    // points are divided by m_nScale to find their measuremnts in valnotec units
    public float m_nScale { get; set; }

    public VALNOTEC_UNITS m_nUnits { get; set; }

    //
    // bounding box
    //
    public ValnotecBoundingBox m_oBoundingBox { get; set; }
}
