// Stand-in for the reader of the Tango colour camera's feed (no device here): while enabled,
// currentActiveTexture holds the camera's latest frame, the image the host or a test gives the
// stand-in device's camera (UnityStandIn.CameraFeed). The frames are given upright at the
// display's size, so m_ssTd, the frame-to-display transform, is the identity.
using UnityEngine;
using UnityStandIn;

public class TangoCamFeedReader : MonoBehaviour
{
    public Texture2D currentActiveTexture;
    public Matrix4x4 m_ssTd = Matrix4x4.identity;

    private void OnEnable()
    {
        _ReadFrame();
    }

    private void Update()
    {
        _ReadFrame();
    }

    private void _ReadFrame()
    {
        Texture2D oFrame = CameraFeed.Frame();
        if (oFrame != null)
        {
            currentActiveTexture = oFrame;
        }
    }
}
