using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows a decoded frame (a QR code's) in the world: its axes at its place, and its position and
/// rotation as text.
/// </summary>
public class HotSpotPanelDemo : PanelBase
{
    public GameObject m_oAxes;
    public Text m_oLabelPose;

    public void SetAxes(Vector3 oPosition, Quaternion oRotation)
    {
        m_oAxes.transform.position = oPosition;
        m_oAxes.transform.rotation = oRotation;
        Vector3 oAngles = oRotation.eulerAngles;
        m_oLabelPose.text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "Position {0:F3}, {1:F3}, {2:F3}\nRotation {3:F1}, {4:F1}, {5:F1}",
            oPosition.x, oPosition.y, oPosition.z, oAngles.x, oAngles.y, oAngles.z);
    }
}
