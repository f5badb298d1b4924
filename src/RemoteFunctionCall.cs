using System.Xml.Serialization;

public class RemoteFunctionCall
{
    /// <summary>
    /// A function name, with its arguments passed as strings.
    /// </summary>
    public string m_sFunctionName;

    public string[] m_sFunctionArgs;
}
