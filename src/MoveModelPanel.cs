/*
 * Moves an attached holder's model by one fixed step per button press, along the right or up axis,
 * and hands over to other panels by closing itself and then raising the matching event. Attach
 * must be called before any move button is pressed.
 */
using System;
using UnityEngine;

/// <summary>
/// Moves the attached model in steps; links to the rotate and scale panels.
/// </summary>
public class MoveModelPanel : PanelBase
{
    /// <summary>
    /// Distance moved per press; with 0.1, OnButtonLeft takes the position's x from 1.0 to 0.9.
    /// </summary>
    public float m_fStep = 0.1f;

    public event Action EventButtonMoveComplete;
    public event Action EventButtonRotate;
    public event Action EventButtonScale;

    protected ModelHolder m_oHolder;

    public void Attach(ModelHolder oHolder)
    {
        m_oHolder = oHolder;
    }

    public void OnButtonLeft()
    {
        _Move(-Vector3.right);
    }

    public void OnButtonRight()
    {
        _Move(Vector3.right);
    }

    public void OnButtonUp()
    {
        _Move(Vector3.up);
    }

    public void OnButtonDown()
    {
        _Move(-Vector3.up);
    }

    public void OnButtonDone()
    {
        // The panel closes first, so the handlers run after it has closed.
        ClosePanel();
        EventButtonMoveComplete?.Invoke();
    }

    public void OnButtonRotate()
    {
        ClosePanel();
        EventButtonRotate?.Invoke();
    }

    public void OnButtonScale()
    {
        ClosePanel();
        EventButtonScale?.Invoke();
    }

    protected void _Move(Vector3 vDirection)
    {
        m_oHolder.SetModelPosition(m_oHolder.GetModelPosition() + vDirection * m_fStep, true);
    }
}
