using System.Collections.Generic;

/// <summary>
/// The parameterless constructor leaves the id at zero and the name null, while both constructors
/// create empty lists so ToString can always read the counts.
/// </summary>
public class ValnotecLayer
{
    public ValnotecLayer()
    {
        m_oDefinitions = new List<ValnotecComponentDefinition>();
        m_oComponents = new List<ValnotecComponentReference>();
    }

    public ValnotecLayer(int nEntityID, string sEntityName, bool bVisible)
    {
        m_nEntityID = nEntityID;
        m_sEntityName = sEntityName;
        m_bVisible = bVisible;

        m_oDefinitions = new List<ValnotecComponentDefinition>();
        m_oComponents = new List<ValnotecComponentReference>();
    }

    public override string ToString()
    {
        // This dereferences both lists, so it throws if a deserializer or caller set either one to
        // null.
        return string.Format("{0} {1} Components={2} Definitions={3}", m_nEntityID, m_sEntityName, m_oComponents.Count, m_oDefinitions.Count);
    }

    // id may be helpful
    public int m_nEntityID { get; set; }

    // the name of the layer
    public string m_sEntityName { get; set; }

    // visibility is important (if a layer is hidden we may hide things)
    public bool m_bVisible { get; set; }

    // no matter what components exist on the layer we still want to have component definitions available
    public List<ValnotecComponentDefinition> m_oDefinitions { get; set; }

    // the collection of components that exist on this layer
    public List<ValnotecComponentReference> m_oComponents { get; set; }
}
