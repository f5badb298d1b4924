using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

/// <summary>
/// Finger (touch or mouse) state of the current frame, the pointer ray, the multi-touch gestures
/// and the controller buttons, in one place for every platform. On a touch screen the ray follows
/// the finger; there is no joystick, touch pad or menu button. The state is sampled once per frame
/// (in Update, or by the first query of the frame), so every script sees the same values whatever
/// order it runs in.
/// </summary>
public class InputManager : UnitySingleton<InputManager>
{
    /// <summary>
    /// What drives the pointer ray.
    /// </summary>
    public enum INPUTMODE
    {
        /// <summary>
        /// The head (the camera's forward), or the finger on a touch screen.
        /// </summary>
        Gaze
    }

    public INPUTMODE m_nInputMode = INPUTMODE.Gaze;

    /// <summary>
    /// Distance from the camera, in metres, at which a finger on the screen is placed in the
    /// world: about where a hand would be.
    /// </summary>
    public float m_nFingerDistance = 0.5f;

    /// <summary>
    /// Pixels a finger may move between touching down and lifting and still make a tap (about a
    /// finger's width).
    /// </summary>
    public float m_nTapSlop = 10f;

    private bool m_bMouseWasDown;
    private bool m_bMouseReleased;
    private int m_nSampledFrame = -1;

    private bool m_bMultiTouchDisabled;
    private Dictionary<int, Vector2> m_oLastTouches = new Dictionary<int, Vector2>();
    private bool m_bTwoFingerGesture;
    private bool m_bTapCandidate;
    private Vector2 m_oTapStart;
    private bool m_bTapDetected;
    private float m_nScaleDelta = 1f;
    private Vector2 m_oTwoFingerDelta;
    private Vector2 m_oOneFingerDelta;

    /// <summary>
    /// A tracked hand controller, or null when there is none (always here).
    /// </summary>
    public GameObject TrackedObject { get; set; }

    /// <summary>
    /// Input comes from a touch screen (no headset on).
    /// </summary>
    public bool IsTouchScreen
    {
        get { return Input.touchSupported && !XRDevice.isPresent; }
    }

    /// <summary>
    /// Multi-touch gestures (one finger turns, two move, pinch scales) are on: on a touch screen,
    /// unless a tool turned them off with DisableMultiTouchGestures.
    /// </summary>
    public bool EnableMultiTouchGestures
    {
        get { return IsTouchScreen && !m_bMultiTouchDisabled; }
    }

    /// <summary>
    /// The tracking space's floor is at y = 0 (a room-scale headset). A screen's camera starts at
    /// eye level at the origin instead.
    /// </summary>
    public bool FloorIsZero
    {
        get { return XRDevice.isPresent; }
    }

    public void Update()
    {
        _SampleFrame();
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
        _SampleFrame();
        return m_bMouseReleased || _HasTouch(TouchPhase.Ended);
    }

    /// <summary>
    /// A select (a tap) completed this frame.
    /// </summary>
    public bool IsSelectDetected()
    {
        return IsFingerReleased();
    }

    /// <summary>
    /// A finger (or the pointer's hand) is seen: here, a finger is on the screen or just lifted.
    /// </summary>
    public bool IsHandVisible()
    {
        return GetFingerPosition() != null;
    }

    /// <summary>
    /// The finger in the world: the point m_nFingerDistance from the camera towards it, while it
    /// is down and on the frame it lifts; null otherwise.
    /// </summary>
    public Vector3? GetFingerPosition()
    {
        Camera oCamera = Camera.main;
        if (oCamera == null || (!IsFingerDown() && !IsFingerReleased()))
        {
            return null;
        }
        Ray oRay = oCamera.ScreenPointToRay(GetFirstTouchPosition());
        return oCamera.transform.position + oRay.direction * m_nFingerDistance;
    }

    /// <summary>
    /// Screen position (pixels) of the first finger, or of the mouse when no finger touches.
    /// </summary>
    public Vector2 GetFirstTouchPosition()
    {
        if (Input.touchCount > 0)
        {
            return Input.GetTouch(0).position;
        }
        return Input.mousePosition;
    }

    /// <summary>
    /// The pointer ray from the main camera: through the finger (or mouse) on a touch screen,
    /// otherwise the gaze along the camera's forward.
    /// </summary>
    public Ray GetCurrentRay()
    {
        if (IsTouchScreen && Camera.main != null)
        {
            return Camera.main.ScreenPointToRay(GetFirstTouchPosition());
        }
        UnifiedCamera oCamera = UnitySingleton<UnifiedCamera>.Instance();
        return new Ray(oCamera.GetCameraPosition(), oCamera.GetCameraForward());
    }

    /// <summary>
    /// The view is rendered per eye (a headset).
    /// </summary>
    public bool IsStereo()
    {
        return UnitySingleton<UnifiedCamera>.Instance() != null && UnitySingleton<UnifiedCamera>.Instance().IsStereo();
    }

    /// <summary>
    /// Cancel (Escape, the phone's back button) was pressed this frame.
    /// </summary>
    public bool IsCancelPressed()
    {
        return Input.GetKeyDown(KeyCode.Escape);
    }

    /// <summary>
    /// Same as IsCancelPressed.
    /// </summary>
    public bool OnCancel()
    {
        return IsCancelPressed();
    }

    /// <summary>
    /// A controller's menu button was pressed this frame. A touch screen has none: the menus are
    /// opened from the UI.
    /// </summary>
    public bool IsMenuPressed()
    {
        return false;
    }

    /// <summary>
    /// Controller touch pads and joysticks come with headsets; a touch screen has none, so these
    /// report no pad, no stick, no press and a centred axis.
    /// </summary>
    public bool HasTouchPad()
    {
        return false;
    }

    public bool IsTouchPadClicked()
    {
        return false;
    }

    public bool IsTouchPadPressed()
    {
        return false;
    }

    public bool IsTouchPadDown()
    {
        return false;
    }

    public bool HasJoystick()
    {
        return false;
    }

    public bool HasMovementJoystick()
    {
        return false;
    }

    /// <summary>
    /// The stick (bMovement: the movement stick; bTouchPad: the touch pad) in -1..1 on each axis.
    /// </summary>
    public Vector2 GetJoystickXYAxis(bool bMovement = false, bool bTouchPad = false)
    {
        return Vector2.zero;
    }

    /// <summary>
    /// Turns the multi-touch gestures off, e.g. while a tool uses single-finger drags.
    /// </summary>
    public void DisableMultiTouchGestures()
    {
        m_bMultiTouchDisabled = true;
    }

    /// <summary>
    /// Puts the multi-touch gestures back to their default: on for a touch screen.
    /// </summary>
    public void ResetMultiTouchGestures()
    {
        m_bMultiTouchDisabled = false;
    }

    /// <summary>
    /// Pinch this frame as a factor: the distance between the first two fingers now over their
    /// distance last frame (1 with fewer than two fingers).
    /// </summary>
    public float GetMultiTouchScaleDelta()
    {
        _SampleFrame();
        return m_nScaleDelta;
    }

    /// <summary>
    /// Two-finger drag this frame, in pixels: the midpoint of the first two fingers last frame
    /// minus now (so a drag to the right gives a negative x).
    /// </summary>
    public Vector3 GetMultiTouchTwoFingerDelta()
    {
        _SampleFrame();
        return m_oTwoFingerDelta;
    }

    /// <summary>
    /// One-finger drag this frame, in pixels: last frame's position minus now. Zero once a second
    /// finger joined the gesture, until all fingers lift.
    /// </summary>
    public Vector2 GetMultiTouchOneFingerDelta()
    {
        _SampleFrame();
        return m_oOneFingerDelta;
    }

    /// <summary>
    /// A single finger lifted this frame after touching down and moving less than m_nTapSlop, with
    /// no second finger meanwhile.
    /// </summary>
    public bool IsMultiTouchTapDetected()
    {
        _SampleFrame();
        return m_bTapDetected;
    }

    private void _SampleFrame()
    {
        if (m_nSampledFrame == Time.frameCount)
        {
            return;
        }
        m_nSampledFrame = Time.frameCount;

        bool bMouseDown = Input.GetMouseButton(0);
        m_bMouseReleased = m_bMouseWasDown && !bMouseDown;
        m_bMouseWasDown = bMouseDown;

        _SampleGestures();
    }

    private void _SampleGestures()
    {
        Touch[] rgTouches = Input.touches;
        Vector2 oLast;
        Vector2 oLast2;

        m_nScaleDelta = 1f;
        m_oTwoFingerDelta = Vector2.zero;
        m_oOneFingerDelta = Vector2.zero;
        m_bTapDetected = false;

        if (rgTouches.Length == 0)
        {
            m_bTwoFingerGesture = false;
            m_bTapCandidate = false;
        }
        else if (rgTouches.Length == 1)
        {
            Touch oTouch = rgTouches[0];
            if (oTouch.phase == TouchPhase.Began)
            {
                m_bTapCandidate = !m_bTwoFingerGesture;
                m_oTapStart = oTouch.position;
            }
            else if (!m_bTwoFingerGesture && m_oLastTouches.TryGetValue(oTouch.fingerId, out oLast))
            {
                m_oOneFingerDelta = oLast - oTouch.position;
            }

            if (Vector2.Distance(m_oTapStart, oTouch.position) > m_nTapSlop || oTouch.phase == TouchPhase.Canceled)
            {
                m_bTapCandidate = false;
            }
            if (oTouch.phase == TouchPhase.Ended)
            {
                m_bTapDetected = m_bTapCandidate;
                m_bTapCandidate = false;
            }
        }
        else
        {
            m_bTwoFingerGesture = true;
            m_bTapCandidate = false;

            Touch oFirst = rgTouches[0];
            Touch oSecond = rgTouches[1];
            if (m_oLastTouches.TryGetValue(oFirst.fingerId, out oLast) && m_oLastTouches.TryGetValue(oSecond.fingerId, out oLast2))
            {
                m_oTwoFingerDelta = (oLast + oLast2) * 0.5f - (oFirst.position + oSecond.position) * 0.5f;

                float nLastDistance = Vector2.Distance(oLast, oLast2);
                if (nLastDistance > 0f)
                {
                    m_nScaleDelta = Vector2.Distance(oFirst.position, oSecond.position) / nLastDistance;
                }
            }
        }

        m_oLastTouches.Clear();
        foreach (Touch oTouch in rgTouches)
        {
            m_oLastTouches[oTouch.fingerId] = oTouch.position;
        }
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
