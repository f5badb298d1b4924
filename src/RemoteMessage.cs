using System.Xml.Serialization;
using Brimeto.Core;

/// <summary>
/// A log message tagged with its category.
/// </summary>
public class RemoteMessage
{
    public LOGCATEGORY m_nLogCategory { get; set; }
    public string m_sMessage { get; set; }
}
