using UnityEngine;

/// <summary>
/// Picks where to anchor content in the room: once StartAnchorTracking is called, a select on a
/// surface raises EventAnchorPicked with that point, turned to face the user, and closes the panel.
/// A select that hits no surface keeps the panel tracking. The found surfaces show while it tracks.
/// </summary>
public class PlacementPanel : PanelBase
{
    public delegate void AnchorPicked(Vector3 position, Quaternion rotation);
    public event AnchorPicked EventAnchorPicked;

    private bool m_bTracking;

    public void StartAnchorTracking()
    {
        m_bTracking = true;
        UnitySingleton<SurfaceObserverManager>.Instance().SetSpotlightModeOn();
    }

    public override void Update()
    {
        base.Update();
        InputManager oInput = UnitySingleton<InputManager>.Instance();
        if (!m_bTracking || oInput == null || !oInput.IsSelectDetected())
        {
            return;
        }

        Ray oRay = oInput.GetCurrentRay();
        PRIROVEXRaycastHit? oHit = RaycastUtils.RayCastMesh(oRay, Singleton<LayerCache>.Instance().m_nRayCastMaskMesh);
        if (oHit == null)
        {
            return;
        }

        Vector3 vPosition = oHit.Value.point;
        Vector3 vToUser = oRay.origin - vPosition;
        vToUser.y = 0f;
        Quaternion qRotation = vToUser.sqrMagnitude > 0f ? Quaternion.LookRotation(vToUser.normalized, Vector3.up) : Quaternion.identity;

        m_bTracking = false;
        UnitySingleton<SurfaceObserverManager>.Instance().SetRenderModeOff();
        if (EventAnchorPicked != null)
        {
            EventAnchorPicked(vPosition, qRotation);
        }
        ClosePanel();
    }
}
