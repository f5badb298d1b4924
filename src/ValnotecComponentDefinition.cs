using System.Collections.Generic;

/// <summary>
/// A mesh template shared by every component reference whose m_nDefinitionID equals this
/// m_nEntityID.
/// </summary>
public class ValnotecComponentDefinition
{
    public ValnotecComponentDefinition()
    {
        // -1 means no material is assigned and is kept separate from index 0, which is a valid
        // material.
        m_oMaterialBack = -1;
        m_oMaterialFront = -1;

        m_oFaces = new List<ValnotecFace>();
        m_oComponentReferences = new List<ValnotecComponentReference>();
    }

    public ValnotecComponentDefinition(int nEntityID, string sEntityName)
    {
        m_nEntityID = nEntityID;
        m_sEntityName = sEntityName;

        m_oMaterialBack = -1;
        m_oMaterialFront = -1;

        m_oFaces = new List<ValnotecFace>();
        m_oComponentReferences = new List<ValnotecComponentReference>();
    }

    public override string ToString()
    {
        return string.Format("{0} {1} Faces={2}", m_nEntityID, m_sEntityName, m_oFaces.Count);
    }

    //
    // definition ids and component references are the same thing
    // a component reference is an instance of a definition
    //
    public int m_nEntityID { get; set; }

    //
    // the name of the definition. custom color codes, system
    // triggers and more can be acted on through this name
    //
    public string m_sEntityName { get; set; }

    //
    // this definition might go on to refer to other definitions
    //
    public List<ValnotecComponentReference> m_oComponentReferences { get; set; }

    //
    // these are the tri's that define the mesh for this definition
    //
    public List<ValnotecFace> m_oFaces { get; set; }

    /// <summary>
    /// This is an index into the model's material list, or -1 when none is set.
    /// </summary>
    public int m_oMaterialFront { get; set; }

    public int m_oMaterialBack { get; set; }
}
