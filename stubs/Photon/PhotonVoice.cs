// Stand-in for Photon Voice classic (no voice service here): connecting and the recorder and
// speaker components are kept as the project sets them; no audio is captured or played.
using UnityEngine;

public static class PhotonVoiceNetwork
{
    public static bool Connect()
    {
        return true;
    }

    public static void Disconnect()
    {
    }
}

public class PhotonVoiceRecorder : MonoBehaviour
{
    /// <summary>Whether the microphone would be sent to the room.</summary>
    public bool Transmit { get; set; }
}

public class PhotonVoiceSpeaker : MonoBehaviour
{
}
