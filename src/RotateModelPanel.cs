using System;
using UnityEngine;

/// <summary>
/// Turns the attached model about the vertical axis in steps; links to the move and scale panels.
/// </summary>
public class RotateModelPanel : PanelBase
{
    public float m_fStepDegrees = 15f;

    public event Action EventButtonRotationComplete;
    public event Action EventButtonMove;
    public event Action EventButtonScale;

    protected ModelHolder m_oHolder;

    public void Attach(ModelHolder oHolder)
    {
        // Must be called before any rotate button, since they use m_oHolder.
        m_oHolder = oHolder;
    }

    public void OnButtonRotateLeft()
    {
        _Rotate(-m_fStepDegrees);
    }

    public void OnButtonRotateRight()
    {
        _Rotate(m_fStepDegrees);
    }

    public void OnButtonDone()
    {
        ClosePanel();
        EventButtonRotationComplete?.Invoke();
    }

    public void OnButtonMove()
    {
        ClosePanel();
        EventButtonMove?.Invoke();
    }

    public void OnButtonScale()
    {
        ClosePanel();
        EventButtonScale?.Invoke();
    }

    protected void _Rotate(float fDegrees)
    {
        // The step multiplies from the left, so the model turns about the world up axis, not its
        // own. 24 presses of 15 degrees make a full turn.
        m_oHolder.SetModelRotation(Quaternion.AngleAxis(fDegrees, Vector3.up) * m_oHolder.GetModelRotation(), true);
    }
}
