using UnityEngine;

/// <summary>
/// Shows which stage a placement cursor is in, by showing the one look made for it: tracking a
/// surface, over a place that can be picked, or over one that cannot; none when not tracking.
/// </summary>
public class CursorStageShowBehaviour : MonoBehaviour
{
    public enum eState
    {
        eNone,
        eTracking,
        eTrackPicked,
        eInvalid
    }

    public GameObject TrackingCursor;
    public GameObject PickedCursor;
    public GameObject InvalidCursor;

    public void Show(eState nState)
    {
        _SetActive(TrackingCursor, nState == eState.eTracking);
        _SetActive(PickedCursor, nState == eState.eTrackPicked);
        _SetActive(InvalidCursor, nState == eState.eInvalid);
    }

    private static void _SetActive(GameObject oCursor, bool bActive)
    {
        if (oCursor != null)
        {
            oCursor.SetActive(bActive);
        }
    }
}
