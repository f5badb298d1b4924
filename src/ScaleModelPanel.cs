using System;

/// <summary>
/// Scales the attached model up or down in steps; links to the move and rotate panels.
/// </summary>
public class ScaleModelPanel : PanelBase
{
    public float m_fStepFactor = 1.25f;

    public event Action EventButtonScaleComplete;
    public event Action EventButtonMove;
    public event Action EventButtonRotate;

    protected ModelHolder m_oHolder;

    public void Attach(ModelHolder oHolder)
    {
        m_oHolder = oHolder;
    }

    public void OnButtonBigger()
    {
        // Bigger and Smaller multiply and divide by the same factor, so one of each returns to the
        // start up to float rounding: 1 to 1.25 to 1. A factor of 1 does nothing.
        m_oHolder.SetModelScale(m_oHolder.GetModelScale() * m_fStepFactor, true);
    }

    public void OnButtonSmaller()
    {
        m_oHolder.SetModelScale(m_oHolder.GetModelScale() / m_fStepFactor, true);
    }

    public void OnButtonDone()
    {
        ClosePanel();
        EventButtonScaleComplete?.Invoke();
    }

    public void OnButtonMove()
    {
        ClosePanel();
        EventButtonMove?.Invoke();
    }

    public void OnButtonRotate()
    {
        ClosePanel();
        EventButtonRotate?.Invoke();
    }
}
