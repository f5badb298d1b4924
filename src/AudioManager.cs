using UnityEngine;

/// <summary>
/// The app's interface sounds.
/// </summary>
public class AudioManager : UnitySingleton<AudioManager>
{
    /// <summary>
    /// Played on a key or button tap; no sound when unset.
    /// </summary>
    public AudioClip m_oTapAudio;

    /// <summary>
    /// Plays the tap sound at the camera.
    /// </summary>
    public void PlayTapAudio()
    {
        if (m_oTapAudio != null && Camera.main != null)
        {
            AudioSource.PlayClipAtPoint(m_oTapAudio, Camera.main.transform.position);
        }
    }
}
