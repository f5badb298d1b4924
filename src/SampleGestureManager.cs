/*
 * Animates a 3D cursor found under "PanelCursor(Clone)" and turns its ring and sphere toward
 * finger movement. Assigning GestureState looks up the cursor hierarchy
 * 3D_Cursor/Cntrl_Ring/Cntrl_Sphere/Sphere again and plays the clip for the new state.
 * ChangeCursorDirection uses m_RingCtrl and m_sphereCtrl, which only that lookup sets. So at least
 * one GestureState assignment has to come before the first direction change.
 */
using UnityEngine;

public partial class SampleGestureManager : UnitySingleton<SampleGestureManager>
{
    public enum E_GestureState
    {
        E_HandIn,
        E_HandOut,
        E_ImmersiveIn,
        E_ImmersiveOut,
        E_Normal,
        E_None
    };
    protected Animation m_CurosrAnimationCtrl = null;
    protected GameObject m_PanelCursor;
    protected GameObject m_PanelCursorAnimationCtrl;
    protected GameObject m_RingCtrl;
    protected GameObject m_sphereCtrl;
    protected GameObject m_sphere;
    protected bool m_IsForwardAxis = false;
    /// <summary>
    /// Writing this field directly plays no animation; only the GestureState setter triggers
    /// ChangeGestureState.
    /// </summary>
    [HideInInspector]
    public E_GestureState m_GestureState = E_GestureState.E_None;
    public E_GestureState GestureState
    {
        get
        {
            return m_GestureState;
        }
        set
        {
            m_GestureState = value;
            ChangeGestureState();
        }
    }
    /// <summary>
    /// GameObject.Find returns null when no active object has that name, and the next line then
    /// throws. Each transform.Find below likewise requires the named child to exist.
    /// </summary>
    protected void Intilize()
    {
        m_PanelCursor = GameObject.Find("PanelCursor(Clone)");
        m_PanelCursorAnimationCtrl = m_PanelCursor.transform.Find("3D_Cursor").gameObject;
        m_CurosrAnimationCtrl = m_PanelCursorAnimationCtrl.GetComponent<Animation>();
        m_RingCtrl = m_PanelCursorAnimationCtrl.transform.Find("Cntrl_Ring").gameObject;
        m_sphereCtrl = m_RingCtrl.transform.Find("Cntrl_Sphere").gameObject;
        m_sphere = m_sphereCtrl.transform.Find("Sphere").gameObject;


    }
    /// <summary>
    /// The hierarchy is looked up again on every state change. E_None plays nothing, so whatever
    /// clip is running continues.
    /// </summary>
    protected void ChangeGestureState()
    {

        Intilize();
        switch (m_GestureState)
        {
            case E_GestureState.E_HandIn:

                m_CurosrAnimationCtrl.Play("Cursor_FingerDetect_On");
                break;
            case E_GestureState.E_HandOut:

                m_CurosrAnimationCtrl.Play("Cursor_FingerDetect_Off");
                break;
            case E_GestureState.E_ImmersiveIn:
                m_CurosrAnimationCtrl.Play("Cursor_Navi_On");

                break;
            case E_GestureState.E_ImmersiveOut:

                m_CurosrAnimationCtrl.Play("Cursor_Navi_Off");
                break;
            case E_GestureState.E_Normal:

                m_CurosrAnimationCtrl.Play("Normal");
                break;
            case E_GestureState.E_None:
                break;
        }
    }
    /// <summary>
    /// Classifies the move from the tap point to the current finger point by testing the unit
    /// direction against up, then right, then forward, using a ±0.05 dot-product threshold at each
    /// step. Only a forward or backward result sets m_IsForwardAxis.
    /// </summary>
    public void ChangeCursorDirection(Vector3 fingerTapPosition, Vector3 fingerPosition_)
    {
        Vector3 normal_ = fingerPosition_ - fingerTapPosition;
        normal_.Normalize();
        float dotValue = Vector3.Dot(normal_, Vector3.up);
        // The distance test comes after normalizing, but a move under 0.001 returns before any
        // rotation, so the direction from a near-zero offset is never applied.
        if (Vector3.Distance(fingerTapPosition, fingerPosition_) < 0.001f)
        {
            Debug.Log("No movement");
            return;
        }
        else if (dotValue >= 0.05f)
        {
            Debug.Log("Up");
            m_IsForwardAxis = false;
        }
        else if (dotValue <= -0.05f)
        {
            m_IsForwardAxis = false;
            Debug.Log("Down");
        }
        else
        {
            dotValue = Vector3.Dot(normal_, Vector3.right);
            if (dotValue >= 0.05f)
            {
                Debug.Log("Right");
                m_IsForwardAxis = false;
            }
            else if (dotValue <= -0.05f)
            {
                Debug.Log("Left");
                m_IsForwardAxis = false;
            }
            else
            {
                // Forward or backward is reached only when the direction lies within ±0.05 of zero
                // on both the up and right axes, which means the move is almost purely along z.
                dotValue = Vector3.Dot(normal_, Vector3.forward);
                if (dotValue >= 0.05f)
                {
                    m_IsForwardAxis = true;
                    Debug.Log("forward");
                }
                else if (dotValue <= -0.05f)
                {
                    m_IsForwardAxis = true;
                    Debug.Log("backward");
                }
                else
                {
                    m_IsForwardAxis = false;
                }
            }
        }
        Vector3 sampleDirection = fingerPosition_ - fingerTapPosition;
        // The angle uses only x and y and is mapped into 0 to 360. For example, a move of (0, 0.1,
        // 0) gives 90, and the Up branch then sets the sphere's z rotation to 90 + 270 = 360.
        float angle = Mathf.Atan2(sampleDirection.y, sampleDirection.x) * Mathf.Rad2Deg;

        if (angle < 0)
        {

            angle += 360;
        }
        // Forward moves tilt the ring 45 degrees on x and add 90 rather than 270 to the angle. The
        // sphere's x and y rotation copy this object's own rotation.
        if (m_IsForwardAxis)
        {
            m_RingCtrl.transform.eulerAngles = new Vector3(45f, 0f, 0f);
            m_sphereCtrl.transform.eulerAngles = new Vector3(this.transform.eulerAngles.x, this.transform.eulerAngles.y, angle + 90);
        }
        else
        {
            m_RingCtrl.transform.eulerAngles = new Vector3(0f, 0f, 0f);
            m_sphereCtrl.transform.eulerAngles = new Vector3(this.transform.eulerAngles.x, this.transform.eulerAngles.y, angle + 270);
        }
    }
}
