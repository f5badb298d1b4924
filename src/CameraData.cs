/*
 * Serializable value holding the camera's eye, target and up vectors.
 */
using System;
using System.Xml.Serialization;
[Serializable]
public struct CameraData
{
    public Vector3Data m_Eye { get; set; }
    public Vector3Data m_Target { get; set; }
    public Vector3Data m_Up { get; set; }

    /// <summary>
    /// The chained this() call initialises the auto-property backing fields, which a struct
    /// constructor must do before it sets properties.
    /// </summary>
    public CameraData(Vector3Data eye, Vector3Data target, Vector3Data up)
        : this()
    {
        m_Eye = eye;
        m_Target = target;
        m_Up = up;
    }
}
