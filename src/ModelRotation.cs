/*
 * Holds a rotation as a float array that is null until assigned.
 */
using System.Xml.Serialization;

public class ModelRotation : object
{
    public float[] m_rotation = null;
}
