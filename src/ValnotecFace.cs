/// <summary>
/// One face as triangle buffers. Both sides share an entity id and can carry different front and
/// back materials.
/// </summary>
public class ValnotecFace
{
    public ValnotecFace()
    {
        // -1 on either side means no material index is set for that side.
        m_oMaterialBack = -1;
        m_oMaterialFront = -1;
    }

    public ValnotecFace(int nEntityID)
    {
        m_nEntityID = nEntityID;

        m_oMaterialBack = -1;
        m_oMaterialFront = -1;
    }

    //
    // the valnotec entity id of this face. double sided faces have the same id for both triangle collections.
    //
    public int m_nEntityID { get; set; }

    //
    // index into the material array to use for the front facing triangles
    //
    public int m_oMaterialFront { get; set; }

    //
    // index into the material array to use for the back facing triangles
    //
    public int m_oMaterialBack { get; set; }

    //
    // is this hidden?
    //
    public bool m_bHidden { get; set; }

    //
    // the vertex qualities of this face
    //
    public byte[] m_sPoints { get; set;}
    /// <summary>
    /// These arrays are null until they are assigned, because neither constructor creates them.
    /// </summary>
    public byte[] m_sNormals { get; set; }
    public byte[] m_sUvFront { get; set; }
    public byte[] m_sUvBack { get; set; }
    /// <summary>
    /// Indices refer to vertices in m_sPoints.
    /// </summary>
    public byte[] m_sIndices { get; set; }
};
