/*
 * Snaps the finger tap and press cursor positions to model features. Each hit goes through
 * SnapUtils.SnapRaycast with the allowed SnapMode, which records the snap kind and points in the
 * public fields. The hit is then projected onto a fixed line while LineSnapMode is Edge. AttachTo
 * adds the behaviour at most once per object, with its own cursor from a prefab that is destroyed
 * along with the behaviour.
 */
using UnityEngine;

partial class SnapCursorBehavior : CursorBehaviour {
	
	[Tooltip("Determines which snap targets are allowed.")]
	public SnapUtils.SnapMode SnapMode = SnapUtils.SnapMode.Point | SnapUtils.SnapMode.Edge;

	/// <summary>
	/// Kind of snap found by the most recent SnapRaycast, written through its out parameter.
	/// </summary>
	public SnapUtils.SnapMode LastSnap;
	
	public SnapUtils.SnapMode LineSnapMode;

	// The corner, or the ends of the edge, of the last snap (world space)
	public Vector3 SnapPt1;
	public Vector3 SnapPt2;

	// While LineSnapMode is Edge, hits are moved onto this line (a point on it and its direction)
	public Vector3 LineSnapEdgePos;
	public Vector3 LineSnapEdgeDir;

	// The cursor made by AttachTo
	private GameObject _cursor;

	/// <summary>
	/// An existing behaviour is returned untouched. Only a newly added one gets a cursor, so repeat
	/// calls create no extra cursors.
	/// </summary>
	public static SnapCursorBehavior AttachTo(GameObject go) {
		SnapCursorBehavior snapBehavior = go.GetComponent<SnapCursorBehavior>();
		if(snapBehavior == null) {
			snapBehavior = go.AddComponent<SnapCursorBehavior>();
			
			GameObject prefab = UnityEngine.Resources.Load<GameObject>("Cursors/DefaultCursor");
			
			snapBehavior._cursor = GameObject.Instantiate(prefab);
			
			snapBehavior._cursor.AddComponent<ScaleByDistance>();
			
			// One cursor object serves both tapped and pressed states.
			snapBehavior.fingerTappedCursorType = snapBehavior.fingerPressedCursorType = snapBehavior._cursor;
		}
		return snapBehavior;
	}

	public override void setFingerTappedCursorposition(Vector3 position, Quaternion orientation, PRIROVEXRaycastHit hit)
	{
		PRIROVEXRaycastHit hit2 = _OverrideSetPosition(hit, ref position);

		// Call base
		base.setFingerTappedCursorposition(position, orientation, hit2);
	}

	public override void setFingerPressedCursorPosition(Vector3 position, Quaternion orientation, PRIROVEXRaycastHit hit)
	{
		PRIROVEXRaycastHit hit2 = _OverrideSetPosition(hit, ref position);

		// Call base
		base.setFingerPressedCursorPosition(position, orientation, hit2);
	}

	private PRIROVEXRaycastHit _OverrideSetPosition(PRIROVEXRaycastHit hitInfo, ref Vector3 position) {
		PRIROVEXRaycastHit newHit = OverrideHit(hitInfo);

		// The snapped point replaces the caller's position only when the new hit has a
		// simpleMeshCollider. The overridden hit is passed on either way.
		position = newHit.simpleMeshCollider != null
			? newHit.point
			: position;
		return newHit;
	}

	/// <summary>
	/// Both setters go through this, so an override changes snapping for taps and presses alike.
	/// </summary>
	public virtual PRIROVEXRaycastHit OverrideHit(PRIROVEXRaycastHit hitInfo) {
		return SnapRaycast(hitInfo).Value;
	}

	public PRIROVEXRaycastHit? SnapRaycast(PRIROVEXRaycastHit? hitInfo) {
		PRIROVEXRaycastHit? newHit = SnapUtils.SnapRaycast(hitInfo, SnapMode, out LastSnap, out SnapPt1, out SnapPt2);
		if(newHit != null && LineSnapMode == SnapUtils.SnapMode.Edge) {
			// Moves the snapped hit onto the line given by LineSnapEdgePos and LineSnapEdgeDir.
			newHit = SnapUtils.SnapToPointAlongLine(newHit.Value, LineSnapEdgePos, LineSnapEdgeDir).Value;
		}
		return newHit;
	}
	
	private void OnDestroy() {
		if(_cursor != null) {
			Destroy(_cursor);
			_cursor = null;
		}
	}
}
