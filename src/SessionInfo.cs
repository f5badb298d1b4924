/*
 * Session state covering model, scene, VR flag, pose and channel. The channel starts as Guid.Empty
 * and the scale as NaN.
 */
using System;
using System.Xml.Serialization;

public class SessionInfo
{
    public string m_sModelFilename;

    public string m_sSceneName;

    public bool m_bVrMode;

    public Vector3Data m_oPosition;

    public QuaternionData m_oRotation;

    public System.Guid m_nChannelID = System.Guid.Empty;

    public float m_nScale = float.NaN;
}
