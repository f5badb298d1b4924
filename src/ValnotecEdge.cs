using UnityEngine;

/// <summary>
/// An edge keeps only its id and encoded points. m_sPoints stays null until it is set.
/// </summary>
public class ValnotecEdge
{
    public ValnotecEdge()
    {
    }

    public ValnotecEdge(int nEntityID)
    {
        m_nEntityID = nEntityID;
    }

    //
    // the valnotec entity id of this edge.
    //
    public int m_nEntityID { get; set; }

    //
    // the vertex qualities of this edge
    //
    public byte[] m_sPoints { get; set; }
};
