/*
 * A progress panel with a slider and message text that reports whether the user cancelled, plus
 * static helpers that keep one active progress panel at a time. Show closes any current panel,
 * loads the radial panel prefab and remembers it in a static field. ClosePanel here and in the
 * radial panel clear that field, and CancelActivePanel marks whichever of the two types is active
 * as cancelled. Callers drive the panel through SetProgress and stop when it returns true.
 * Pressing L swaps in low-memory content until OnContinue is called.
 */
using System.Collections.Generic; // IEnumerator, List
using Brimeto.Core;
using UnityEngine;
using UnityEngine.UI; // For progression UI

public class ProgressPanel : PanelBase, IProgressPanel
{
    public Slider ProgressSlider;
    public Text ProgressText;

    private bool _didCancel = false;
    public bool DidCancel { get { return _didCancel; } }
    public event UpdateEventDelegate OnUpdate;

    private bool _didContinueLowMem = false;

    /// <summary>
    /// Shared with ProgressPanelRadial, which clears it through _ClearActivePanel when it closes.
    /// </summary>
    private static IProgressPanel _activePanel = null;

    public override void Start()
    {
        base.Start();
        _SetNormalActive();
    }

    public override void Update()
    {
        base.Update();
        _CheckMem();
        if (OnUpdate != null)
        {
            OnUpdate(this);
        }
    }

    public void OnCancel() 
    {
        _didCancel = true;
        // this != null uses Unity's overloaded equality, so a destroyed panel skips the text
        // update.
        if (this != null && ProgressText != null)
            ProgressText.text = SM.T("Cancelling...", "This operation is being stopped");
    }

    public void CancelOperation()
    {
        // Cancellation is queued through UiDispatcher rather than run here; CancelActivePanel
        // calls OnCancel directly instead.
        UnitySingleton<UiDispatcher>.Instance().Dispatch(OnCancel);
    }

    //******************************
    //low memory 
    //******************************
    private void _SetNormalActive()
    {
        NormalContent.SetActive(true);
        LowMemContent.SetActive(false);
    }
    private void _SetLowMemActive()
    {
        NormalContent.SetActive(false);
        LowMemContent.SetActive(true);
    }
    public void OnContinue() 
    {
        _didContinueLowMem = true;
        _SetNormalActive();
    }

    private void _CheckMem()
    {
        if (_didContinueLowMem)
            return;

        if (Input.GetKeyDown(KeyCode.L)) {
            _SetLowMemActive();
        }
    }
    //******
    // api
    //******
    public bool SetProgress(string message, float perc)
    {
        // After cancelling, new messages are ignored so the cancelling text stays visible.
        if (!_didCancel && !string.IsNullOrEmpty(message))
            ProgressText.text = message;

        if (perc >= 0.0f)
            ProgressSlider.value = perc;
        else
        {
            // A negative percentage means unknown progress: each call advances the slider by 0.01
            // and wraps it to 0 at 1, so about 100 calls make one sweep.
            ProgressSlider.value += .01f;
            if (ProgressSlider.value >= 1.0f)
                ProgressSlider.value = 0.0f;
        }
        return _didCancel;
    }

    public static IProgressPanel Show()
    {
        if (_activePanel != null)
            _activePanel.ClosePanel();

        // The radial prefab is loaded, so the returned panel is its PanelBase cast to
        // IProgressPanel; the result is null if loading fails or the cast does not apply.
        string panelName = "Panels/ProgressPanelRadial";
        PanelBase panel = LoadPanel<PanelBase>(panelName);

        if (panel != null)
           panel.ShowPanel(true);

        _activePanel = panel as IProgressPanel;
        return _activePanel;
    }
    public static void Close()
    {
        if (_activePanel != null)
            _activePanel.ClosePanel();
    }
    public override void ClosePanel()
    {
        _activePanel = null;
        base.ClosePanel();
    }

    public static void _ClearActivePanel()
    {
        _activePanel = null;
    }

    public static void CancelActivePanel()
    {
        if (_activePanel != null)
        {
            if (_activePanel is ProgressPanel)
                (_activePanel as ProgressPanel).OnCancel();
            else if (_activePanel is ProgressPanelRadial)
                (_activePanel as ProgressPanelRadial).OnCancel();
        }
    }       
}
