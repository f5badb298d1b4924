/// <summary>
/// An entry for a texture file. m_bNewTexture tells whether the file still has to be written.
/// </summary>
public class ValnotecTexture
{
    public ValnotecTexture()
    {
    }

    public ValnotecTexture(int nEntityID, string sName, string sFilename, bool bNewTexture)
    {
        m_nEntityID = nEntityID;
        m_sName = sName;
        m_sFilename = sFilename;
        m_bNewTexture = bNewTexture;
    }

    public override string ToString()
    {
        return string.Format("{0} {1}", m_nEntityID, m_sName);
    }

    /// <summary>
    /// valnotec id of this texture
    /// </summary>
    public int m_nEntityID { get; set; }

    /// <summary>
    /// name of the texture from the material that was written previously
    /// </summary>
    public string m_sName { get; set; }

    /// <summary>
    /// some file name for this texture
    /// </summary>
    public string m_sFilename { get; set; }

    /// <summary>
    /// is this material new or already written to disk?
    /// </summary>
    public bool m_bNewTexture { get; set; }
}
