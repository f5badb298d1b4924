using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Small helpers for input over the UI.
/// </summary>
public static class UtilFunctions
{
    /// <summary>
    /// A UI element lies under the pointer (the first touch, else the mouse).
    /// </summary>
    public static bool IsPointerOverUIObject()
    {
        if (EventSystem.current == null)
        {
            return false;
        }
        PointerEventData oPointer = new PointerEventData(EventSystem.current);
        oPointer.position = Input.touchCount > 0 ? Input.GetTouch(0).position : (Vector2)Input.mousePosition;
        List<RaycastResult> oResults = new List<RaycastResult>();
        EventSystem.current.RaycastAll(oPointer, oResults);
        return oResults.Count > 0;
    }
}
