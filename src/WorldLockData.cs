/*
 * Pairs a lock name with raw byte data, both null until set.
 */
using System.Xml.Serialization;

public class WorldLockData
{
    public string m_sLockName
    {
        get; set;
    }
    public byte[] m_oLockData
    {
        get; set;
    }
}
