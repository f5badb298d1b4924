/*
 * Acts as a hub that opens move, rotate and scale tool panels for one model holder. Attach must be
 * called first, because each button hands m_Holder to the tool panel it opens. Each tool panel's
 * other two buttons are wired back to this hub, so the user can switch tools directly. Every
 * button press loads a new tool panel with fresh subscriptions, and ShowPanel receives this hub as
 * its argument.
 */
using Brimeto.Core;
using UnityEngine;
using UnityEngine.UI;
using PRIROVEX.Collaboration;

public class SampleMoveRotateScale : PanelBase
{

    protected ModelHolder m_Holder;
    public override void Start()
    {
        base.Start();
    }

    public void Attach(ModelHolder holder)
    {
        m_Holder = holder;
    }

    /// <summary>
    /// The scene manager clears every loaded model before the base close, not only the attached
    /// holder.
    /// </summary>
    public override void ClosePanel()
    {
        UnitySingleton<ModelSceneManager>.Instance().ClearAllModels();
        base.ClosePanel();
    }

    public void OnButtonMove()
    {
        MoveModelPanel _panel = PanelBase.LoadPanel<MoveModelPanel>("Panels/MoveModelPanel");
        _panel.EventButtonMoveComplete += OnOperationComplete;
        _panel.EventButtonRotate += OnButtonRotate;
        _panel.EventButtonScale += OnButtonScale;
        _panel.Attach(m_Holder);
        _panel.ShowPanel(this);
      
    }

    public virtual void  OnButtonRotate()
    {
        RotateModelPanel _panel = PanelBase.LoadPanel<RotateModelPanel>("Panels/RotateModelPanel");
        _panel.EventButtonRotationComplete += OnOperationComplete;
        _panel.EventButtonMove += OnButtonMove;
        _panel.EventButtonScale += OnButtonScale;
        _panel.Attach(m_Holder);
        _panel.ShowPanel(this);
    }

    public virtual void OnButtonScale()
    {
        ScaleModelPanel _panel = PanelBase.LoadPanel<ScaleModelPanel>("Panels/ScaleModelPanel");
        _panel.EventButtonScaleComplete += OnOperationComplete;
        _panel.EventButtonMove += OnButtonMove;
        _panel.EventButtonRotate += OnButtonRotate;
        _panel.Attach(m_Holder);
        _panel.ShowPanel(this);
    }

    /// <summary>
    /// Completion events from all three tool panels arrive here, and no action is taken.
    /// </summary>
    public void OnOperationComplete()
    {
    }
}
