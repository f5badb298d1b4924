/*
 * Holds camera eye, direction, target and up as float arrays, which start null, plus a field of
 * view that starts at float.MinValue.
 */
using System.Xml.Serialization;

public class ValnotecViewChanged
{
    public float[] m_oCameraEye                  = null;
    public float[] m_oCameraDirection            = null;
    public float[] m_oCameraTarget               = null;
    public float[] m_oCameraUp                   = null;
    public float   m_nCameraFov                  = float.MinValue;
}
