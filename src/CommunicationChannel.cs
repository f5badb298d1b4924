/*
 * Pairs a channel name with a GUID that starts as Guid.Empty.
 */
using System.Xml.Serialization;

public class CommunicationChannel
{
    public string m_sChannelName;

    public System.Guid m_nChannelID = System.Guid.Empty;
}
