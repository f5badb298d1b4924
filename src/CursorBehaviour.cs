/*
 * Places and shows one of two cursor objects, for the tapped and the pressed finger state, at a
 * given position and rotation. Both setters go through setCursorActive, so with showCursor off the
 * cursor is still moved but stays inactive.
 */
using UnityEngine;

public partial class CursorBehaviour : MonoBehaviour
{
    public bool showCursor = true;
    public bool supportsOrientation = true;

    // The cursors shown while the finger is up (tapped) and while it is pressed
    public GameObject fingerTappedCursorType;
    public GameObject fingerPressedCursorType;

    public virtual void setFingerTappedCursorposition(Vector3 position, Quaternion orientation, PRIROVEXRaycastHit hit)
    {
        setCursorActive(fingerTappedCursorType, true);
        fingerTappedCursorType.transform.position = position;
        // With supportsOrientation off, the cursor ignores the given orientation and keeps the
        // identity rotation.
        fingerTappedCursorType.transform.rotation = supportsOrientation ? orientation : Quaternion.identity;
    }

    public virtual void setCursorActive(GameObject cursor, bool isActive)
    {
        // isActive only takes effect while showCursor is true.
        cursor.SetActive(showCursor ? isActive : false);
    }

    public virtual void setFingerPressedCursorPosition(Vector3 position, Quaternion orientation, PRIROVEXRaycastHit hit)
    {
        setCursorActive(fingerPressedCursorType, true);

        fingerPressedCursorType.transform.position = position;
        fingerPressedCursorType.transform.rotation = supportsOrientation ? orientation : Quaternion.identity;
    }
}
