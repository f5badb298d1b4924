/*
 * Defines an avatar component with a voice-icon flag and a singleton manager that keeps a list of
 * avatars.
 */
using UnityEngine;
using System.Collections.Generic;

public class Avatar : MonoBehaviour
{
    public bool ShowVoiceIcon { get { return m_ShowVoiceIcon; } set { m_ShowVoiceIcon = value; } }

    private bool m_ShowVoiceIcon;
}

public class AvatarManager : UnitySingleton < AvatarManager >
{
    public List < Avatar > m_Avatars;
}
