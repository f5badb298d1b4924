/*
 * Draws one attention marker: a circle over a target RectTransform and a line from the circle to
 * the nearest point of the guide box, rotated to match. Attach must run before SetAttentionTarget,
 * because the geometry uses the guide's GuideBox. When the guide does not require Got it, pressing
 * on the circle closes it.
 */
using UnityEngine;
using UnityEngine.UI;

public class TourGuideAttention : MonoBehaviour 
{
    public RectTransform AttentionCircle;
    public RectTransform AttentionLine;
    public bool LinePointsToCircle = true;

    TourGuide _parent;
    Canvas _canvas;
    /// <summary>
    /// The line starts this distance from the circle's centre, in local units.
    /// </summary>
    const float CircleRadius = 61.5f;

    public RectTransform rectTransform { get { return transform as RectTransform; } }

    public void Attach(TourGuide parent)
    {
        _parent = parent;
        _canvas = parent.GetComponentInParent<Canvas>();
    }

    Vector3 ClosestPointOnParent(Vector3 localPos)
    {
	    // The guide box is treated as a rectangle of size sizeDelta centred on its localPosition.
	    Bounds parentBounds = new Bounds(_parent.GuideBox.localPosition, _parent.GuideBox.sizeDelta);
	    return parentBounds.ClosestPoint(localPos);
    }

    public void SetAttentionTarget(RectTransform rt)
    {
        AttentionCircle.position = rt.position;
        Vector3 ptOnCircle = AttentionCircle.transform.localPosition;
        Vector3 ptOnParent = ClosestPointOnParent(ptOnCircle);
        // Unit direction from the circle's centre towards the nearest point on the box.
        Vector3 normal = (ptOnParent - ptOnCircle).normalized;
	    Vector3 ptOnParentPoint = normal * CircleRadius + ptOnCircle;
	    if (!LinePointsToCircle)
	    {
		    // The line instead starts at the edge of a rectangle the size of the target, centred
		    // on the circle.
		    Bounds bounds = new Bounds(ptOnCircle, rt.rect.size);
		    ptOnParentPoint = bounds.ClosestPoint(ptOnParent);
	    }
        float lineDist = Vector3.Distance(ptOnParentPoint, ptOnParent);
        
		// The line is centred between its ends, and its height is set to their distance: ends at
		// (0,0) and (0,100) give localPosition (0,50) and height 100.
		AttentionLine.localPosition = (ptOnParentPoint + ptOnParent) * 0.5f;
		AttentionLine.sizeDelta = new Vector2(AttentionLine.sizeDelta.x, lineDist);

		const float rad2Deg = Mathf.Rad2Deg;
        // Atan2 measures the angle from +x, and 90 minus that angle turns the vertical line onto
        // the normal: a normal of (1,0) gives a z rotation of -90, which lays the line horizontal.
        Vector3 lineEulers = Vector3.back * (90 - rad2Deg * Mathf.Atan2(normal.y, normal.x));
        AttentionLine.localEulerAngles = lineEulers;
    }

    void Update()
    {
        // When the guide needs no Got it, a press that lands on the circle counts as Got it.
        if (!_parent.RequireGotIt &&
            UnitySingleton<InputManager>.Instance().IsFingerPressed() && 
            RaycastUtils.RaycastUIRectTransform(AttentionCircle).HasValue)
        {
            _parent.OnGotIt();
        }
    }
}
