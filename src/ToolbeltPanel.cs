/*
 * Keeps the panel at the camera's centre position each frame and lets its yaw lag behind the
 * camera's, turning it only when it drifts more than m_nTolerance degrees to either side.
 */
using UnityEngine;

public class ToolbeltPanel : PanelBase {
    public float m_nTolerance = 20f;

    /// <summary>
    /// Runs after Update calls have moved the camera; an exception is logged and the rest of the
    /// frame skipped.
    /// </summary>
    public void LateUpdate() {
        try {
            var oCameraTransform = UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform();
            var vCameraDirection = new Vector3(oCameraTransform.forward.x, 0, oCameraTransform.forward.z);

            var vCameraPosition = oCameraTransform.transform.position;
            var nCameraYRotation = NormalizeAngle(oCameraTransform.rotation.eulerAngles.y);
            var nYRotation = NormalizeAngle(base.transform.rotation.eulerAngles.y);

            base.transform.position = vCameraPosition;

            var nLeft = NormalizeAngle(nCameraYRotation - this.m_nTolerance);
            var nRight = NormalizeAngle(nCameraYRotation + this.m_nTolerance);

            string sDir = string.Empty;
            // Example: camera yaw 0, tolerance 20, panel yaw -30: the signed gap to -20 is -10, so
            // the panel snaps to -20.
            if (_AngleBetween(nYRotation, nLeft) < 0) {
                base.transform.rotation = Quaternion.Euler(0, nLeft, 0);
                sDir = "<";
            }
            if (_AngleBetween(nYRotation, nRight) > 0) {
                base.transform.rotation = Quaternion.Euler(0, nRight, 0);
                sDir = ">";
            }

        }
        catch (System.Exception ex) {
            Debug.LogError(ex.Message);
        }
    }

    protected float _AngleBetween(float nActual, float nBound) {
        return NormalizeAngle(nActual - nBound);
    }

    /// <summary>
    /// Maps any angle into (-180, 180]: 370 gives 10, 190 gives -170.
    /// </summary>
    public static float NormalizeAngle(float nAngle) {
        nAngle = nAngle % 360;
        nAngle = (nAngle + 360) % 360;
        if (nAngle > 180)
            nAngle -= 360;
        return nAngle;
    }
}
