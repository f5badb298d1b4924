/// <summary>
/// Holds a user's name and client type. The parameterless constructor leaves the name null and the
/// type at its default.
/// </summary>
public class UserInfo
{
    public string m_sUsername
    {
        get; set;
    }
    public CLIENTTYPE m_nClientType
    {
        get; set;
    }

    public UserInfo()
    {
    }
    public UserInfo(string sUsername, CLIENTTYPE nClientType)
    {
        m_sUsername = sUsername;
        m_nClientType = nClientType;
    }
}
