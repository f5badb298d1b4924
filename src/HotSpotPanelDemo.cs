using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a decoded frame (a QR code's) in the world: its axes at its place, and its position,
/// rotation and scale as text.
/// </summary>
public class HotSpotPanelDemo : PanelBase
{
    public GameObject m_oAxes;
    public Text m_oLabelPose;

    /// <summary>
    /// The scale carries the frame's mirror (a negative axis): the QR code's frame and Unity's
    /// world differ in handedness.
    /// </summary>
    public void SetAxes(Vector3 oPosition, Quaternion oRotation, Vector3 oScale)
    {
        m_oAxes.transform.position = oPosition;
        m_oAxes.transform.rotation = oRotation;
        m_oAxes.transform.localScale = oScale;
        Vector3 oAngles = oRotation.eulerAngles;
        m_oLabelPose.text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "Position {0:F3}, {1:F3}, {2:F3}\nRotation {3:F1}, {4:F1}, {5:F1}\nScale {6:F3}, {7:F3}, {8:F3}",
            oPosition.x, oPosition.y, oPosition.z, oAngles.x, oAngles.y, oAngles.z, oScale.x, oScale.y, oScale.z);
    }
}
