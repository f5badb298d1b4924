/*
 * Overrides the finger tap and press cursor placement. When the default cursor carries a
 * RoomCursor, that cursor object's own position replaces the given one. When showCursor is set,
 * its rotation replaces the given orientation, so RoomCursor's placement wins.
 */
using PRIROVEX;
using UnityEngine;

class RoomCursorBehavior : CursorBehaviour
{
	public override void setFingerTappedCursorposition(Vector3 position, Quaternion orientation, PRIROVEXRaycastHit hit) {
		base.setFingerTappedCursorposition(UnitySingleton<CursorManager>.Instance().defaultCursor.GetComponent<RoomCursor>() != null ? fingerTappedCursorType.transform.position : position, showCursor ? fingerTappedCursorType.transform.rotation : orientation, hit);
	}

	public override void setFingerPressedCursorPosition(Vector3 position, Quaternion orientation, PRIROVEXRaycastHit hit) {
		base.setFingerPressedCursorPosition(UnitySingleton<CursorManager>.Instance().defaultCursor.GetComponent<RoomCursor>() != null ? fingerPressedCursorType.transform.position : position, showCursor ? fingerPressedCursorType.transform.rotation : orientation, hit);
	}
}
