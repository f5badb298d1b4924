/*
 * Lets the user drop markers by tapping. On start it switches to mesh hit testing, turns on the
 * surface observer's spotlight mode and shows a hint toast. Each select places a small yellow
 * sphere at the hit point and plays the tap clip, or plays the miss clip when nothing is hit.
 * Closing the panel, by cancel input or the "Cancel" keyword, turns the observer's render mode
 * off.
 */
using UnityEngine;

public class SampleInputDemo : DlgBase {
    public AudioClip m_oAudioClipTap;
    public AudioClip m_oAudioClipMiss;

    public override void Start() {
        base.Start();
        m_nHitTestType = HITTEST_TYPE.Mesh;
        UnitySingleton<SurfaceObserverManager>.Instance().SetSpotlightModeOn();
        this.AddKeyWord("Cancel", ClosePanel);

        ToastPanel.Toast("Tap to add a marker", Color.white, 5);
    }

    public override void ClosePanel() {
        base.ClosePanel();
        UnitySingleton<SurfaceObserverManager>.Instance().SetRenderModeOff();
    }

    public override void Update() {
        base.Update();

        if (UnitySingleton<InputManager>.Instance().IsSelectDetected()) {
            ToastPanel.ClearToast();
            _OnTap();
        }

        if (UnitySingleton<InputManager>.Instance().OnCancel()) {
            ToastPanel.ClearToast();
            ClosePanel();
        }
    }

    /// <summary>
    /// Without stereo input, the point is placed 2 along the normalized ray, so a tap never misses.
    /// Stereo input uses the base hit test, which can return null.
    /// </summary>
    protected override PRIROVEXRaycastHit? _HitTestCursor(Ray oRay) {
        if (!UnitySingleton<InputManager>.Instance().IsStereo()) {
            float fRange = 2.0f;
            return new PRIROVEXRaycastHit() {
                point = oRay.origin + oRay.direction.normalized * fRange,
                distance = fRange
            };
        }
        return base._HitTestCursor(oRay);
    }

    protected virtual void _OnTap() {
        Ray oCameraRay = UnitySingleton<InputManager>.Instance().GetCurrentRay();
        PRIROVEXRaycastHit? pTestResult = _HitTestCursor(oCameraRay);

        if (pTestResult == null) {
            AudioSource.PlayClipAtPoint(m_oAudioClipMiss, UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().position);
            return;
        }

        var sphere = DrawingUtils.CreateSphere(pTestResult.Value.point, Color.yellow, 0.03f);
        // Parenting to this panel makes the markers follow its transform.
        sphere.transform.parent = transform;

        AudioSource.PlayClipAtPoint(m_oAudioClipTap, UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().position);
    }
}
