using UnityEngine;

/// <summary>
/// Finger (touch or mouse) state of the current frame.
/// </summary>
public class InputManager : UnitySingleton<InputManager>
{
    private bool m_bMouseWasDown;
    private bool m_bMouseReleased;

    public void Update()
    {
        bool bMouseDown = Input.GetMouseButton(0);
        m_bMouseReleased = m_bMouseWasDown && !bMouseDown;
        m_bMouseWasDown = bMouseDown;
    }

    /// <summary>
    /// A finger touched down this frame.
    /// </summary>
    public bool IsFingerPressed()
    {
        return Input.GetMouseButtonDown(0) || _HasTouch(TouchPhase.Began);
    }

    /// <summary>
    /// A finger is down.
    /// </summary>
    public bool IsFingerDown()
    {
        return Input.GetMouseButton(0) || (Input.touchCount > 0 && !IsFingerReleased());
    }

    /// <summary>
    /// A finger lifted this frame.
    /// </summary>
    public bool IsFingerReleased()
    {
        return m_bMouseReleased || _HasTouch(TouchPhase.Ended);
    }

    /// <summary>
    /// A select (a tap) completed this frame.
    /// </summary>
    public bool IsSelectDetected()
    {
        return IsFingerReleased();
    }

    private bool _HasTouch(TouchPhase nPhase)
    {
        for (int i = 0; i < Input.touchCount; i++)
        {
            if (Input.GetTouch(i).phase == nPhase)
            {
                return true;
            }
        }
        return false;
    }
}
