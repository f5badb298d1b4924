/*
 * Holds a scale as a float array that is null until assigned.
 */
using System.Xml.Serialization;

public class ModelScale : object
{
    public float[] m_scale = null;
}
