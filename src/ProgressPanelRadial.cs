/*
 * A radial progress panel: a filled image and a percentage label show known progress, while a
 * negative percentage switches to a spinning three-quarter ring. SetProgress updates the display
 * and returns the cancel flag, which OnCancel or CancelOperation sets. ClosePanel clears the
 * static active panel held by ProgressPanel. Each frame Update runs the OnUpdate callback, checks
 * the L key for low-memory content and turns the ring while indeterminate.
 */
using System.Collections.Generic; // IEnumerator, List
using Brimeto.Core;
using UnityEngine;
using UnityEngine.UI; // For progression UI

public class ProgressPanelRadial : PanelBase, IProgressPanel
{
    public Image ProgressImage;
    public Text ProgressText;
    public Text ProgressPercentage;

    private bool _didCancel = false;
    public bool DidCancel { get { return _didCancel; } }
    public event UpdateEventDelegate OnUpdate;
    private bool _didContinueLowMem = false;

    private bool _isIndeterminate = false;

    public override void Start()
    {
        base.Start();
        _SetNormalActive();
        TouchScreenPanel touchPanel = GetComponent<TouchScreenPanel>();
        if (touchPanel != null)
            touchPanel.HonorInsetBars = false;

        AnalyticsManager.RecordScreen("ProgressPanel");
    }

    public override void Update()
    {
        base.Update();

        _CheckMem();
        if (OnUpdate != null)
        {
            OnUpdate(this);
        }

        // Spins the ring 10 degrees about its z axis per frame, so speed follows frame rate: 36
        // frames make one turn.
        if ( _isIndeterminate )
            ProgressImage.transform.localRotation = Quaternion.Euler(ProgressImage.transform.localRotation.eulerAngles + Vector3.forward * 10);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
    }

    public void OnCancel()
    {
        _didCancel = true;

        if (this != null && ProgressText != null)
            ProgressText.text = SM.T("Cancelling...");
    }

    public void CancelOperation()
    {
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
        // Returns early if the panel or either content object has been destroyed, using Unity's
        // overloaded null checks.
        if( this == null || this.gameObject == null || NormalContent == null || LowMemContent == null)
            return;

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

        if (Input.GetKeyDown(KeyCode.L))
        {
            _SetLowMemActive();
        }
    }
    //******
    // api
    //******
    public bool SetProgress(string message, float perc)
    {
        // A destroyed panel or missing widgets leave the display untouched but still report the
        // cancel flag.
        if (this == null || ProgressText == null || ProgressImage == null)
            return _didCancel;

        if (!_didCancel && !string.IsNullOrEmpty(message))
            ProgressText.text = message;

        if (perc >= 0.0f)
        {
            // Clamped to 0..1, then the label truncates: 0.456 shows 45 %, and 1.7 shows 100 %.
            perc = Mathf.Clamp01(perc);
            ProgressImage.fillAmount = perc;
            // Rotation resets so a ring left turned by indeterminate mode lines up again.
            ProgressImage.transform.localRotation = Quaternion.identity;

            ProgressPercentage.text = ((int)(perc * 100)).ToString() + " %";

            _isIndeterminate = false;
        }
        else
        { 
            _isIndeterminate = true;
            // A fixed three-quarter fill leaves a gap in the ring so the rotation in Update can be
            // seen; the label is blank because there is no number.
            ProgressImage.fillAmount = 0.75f;

            ProgressPercentage.text = string.Empty;
        }

        return _didCancel;
    }

    public override void ClosePanel()
    {
        // Clears ProgressPanel's static active panel so a later Show or Close does not reach this
        // closed panel.
        ProgressPanel._ClearActivePanel();
        base.ClosePanel();
    }
}
