/*
 * Holds a single flag for whether a tap happened, which starts false.
 */
using System.Xml.Serialization;

public class TapEvent
{
    public bool m_DidTap = false;
}
