/*
 * Holds a single client identifier string and has no behaviour.
 */
using System.Xml.Serialization;

public class ClearModelCache
{
    public string m_sClientID { get; set; }

}
