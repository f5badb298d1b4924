/// <summary>
/// Holds a client's ID and type plus two vectors named for head position and forward direction. The
/// parameterless constructor leaves all four unset, and the other constructor assigns each argument
/// directly.
/// </summary>
public class UserPosition
{
    public Vector3Data m_oPositionHead { get; set; }
    public Vector3Data m_oPositionForward { get; set; }
    public string m_sClientID { get; set; }
    public CLIENTTYPE m_nClientType { get; set; }
    
    public UserPosition()
    {
    }
    public UserPosition(string sClientID, CLIENTTYPE nClientType, Vector3Data oPositionHead, Vector3Data oPositionForward)
    {
        m_sClientID = sClientID;
        m_nClientType = nClientType;
        m_oPositionHead = oPositionHead;
        m_oPositionForward = oPositionForward;
    }
}
