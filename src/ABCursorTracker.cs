using UnityEngine;

/// <summary>
/// A cursor that follows the surface under the gaze or finger ray: each frame it casts against
/// what its cast mode names and moves itself to the hit, lying on the surface (its up along the
/// surface normal), snapped to corners and edges as SnapMode allows. With no hit it stays where it
/// was and reports no collider and an upward normal.
/// </summary>
public class ABCursorTracker : MonoBehaviour
{
    public enum eCastMode
    {
        /// <summary>The spatial (surface) mesh.</summary>
        eSRMesh
    }

    public eCastMode m_eCastMode = eCastMode.eSRMesh;

    public SnapUtils.SnapMode SnapMode = SnapUtils.SnapMode.None;

    /// <summary>
    /// Cast along the camera's forward direction instead of the input ray (the finger's, on a
    /// touch screen).
    /// </summary>
    public bool m_ForceUseCameraForward;

    /// <summary>
    /// The collider last hit, or null when the ray found no surface.
    /// </summary>
    public Collider m_oHitCollider;

    public Vector3 HitNormal { get; private set; }

    public ABCursorTracker()
    {
        HitNormal = Vector3.up;
    }

    void Update()
    {
        Ray oRay = m_ForceUseCameraForward
            ? new Ray(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(), UnitySingleton<UnifiedCamera>.Instance().GetCameraForward())
            : UnitySingleton<InputManager>.Instance().GetCurrentRay();

        PRIROVEXRaycastHit? oHit = null;
        switch (m_eCastMode)
        {
            case eCastMode.eSRMesh:
                oHit = RaycastUtils.RayCastMesh(oRay, Singleton<LayerCache>.Instance().m_nRayCastMaskMesh);
                break;
        }

        if (oHit == null)
        {
            m_oHitCollider = null;
            HitNormal = Vector3.up;
            return;
        }

        SnapUtils.SnapMode eSnapped;
        Vector3 oSnap1, oSnap2;
        PRIROVEXRaycastHit oSnappedHit = SnapUtils.SnapRaycast(oHit, SnapMode, out eSnapped, out oSnap1, out oSnap2).Value;

        m_oHitCollider = oSnappedHit.collider;
        HitNormal = oSnappedHit.normal;
        transform.position = oSnappedHit.point;
        transform.rotation = Quaternion.FromToRotation(Vector3.up, oSnappedHit.normal);
    }
}
