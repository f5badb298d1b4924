/*
 * Keeps at most one tracking-lost panel through a static reference alongside a static tracking
 * flag. Show clears the flag and opens the panel, or resets one already open; TrackingRestored
 * sets the flag and lets the panel either close or ask whether to re-anchor. While the main menu's
 * leave prompt is up, restore handling is deferred, and Update retries it each frame once that
 * prompt is gone. ClosePanel drops the static reference so the next Show loads a fresh panel.
 */
using UnityEngine;
using UnityEngine.XR;

public class TrackingLostPanel : PanelBase
{
    private static TrackingLostPanel _activePanel;

    private bool _needsAnchor;
    private bool _needsRestorePrompt;

    private MessageBoxPanel _restorePrompt;

    private static bool _isTrackingGood = true;
    public static bool IsTrackingGood {  get { return _isTrackingGood; } }

    public static void Show()
    {
        // The flag is cleared even when the carousel stops the panel from showing, so
        // IsTrackingGood still reports lost tracking.
        _isTrackingGood = false;

        // Don't show if intro carousel is showing
        if(IntroCarouselPanel.IsCarouselOpen)
        {
            return;
        }
        if (_activePanel == null)
        {
            _activePanel = LoadPanel<TrackingLostPanel>("Panels/TrackingLostPanel");
        }
        else
        {
            _activePanel.HandleTrackingLostAgain();
        }
    }

    public static void TrackingRestored(bool needsAnchor)
    {
        _isTrackingGood = true;
        if(_activePanel != null && _activePanel.gameObject.activeInHierarchy)
        {
            // needsAnchor can only be raised here, never cleared, so a restore that does not need
            // anchoring, following one that did, still prompts.
            if(needsAnchor && !_activePanel._needsAnchor)
            {
                _activePanel._needsAnchor = needsAnchor;
            }

            _activePanel.HandleTrackingRestored();
        }
    }

    public static bool IsVisible
    {
        get { return _activePanel != null && _activePanel.gameObject.activeInHierarchy; }
    }

    public static bool IsPromptingReanchor
    {
        get { return IsVisible && _activePanel._restorePrompt != null; }
    }

    // Used when on the yellow "DELAYED" model and we're waiting per-scene for the transition to the blue "ANCHORED" model (or the user's decision to delay)
    public static void ForceNeedsAnchor()
    {
        // Unlike TrackingRestored, this does not run the restore handling, so the panel stays open
        // until a later restore or close.
        _isTrackingGood = true;
        if (_activePanel != null && _activePanel.gameObject.activeInHierarchy)
        {
            _activePanel._needsAnchor = true;
        }
    }

    public override void Start()
    {
        base.Start();
        AnalyticsManager.RecordScreen("TrackingLost");
    }

    public override void Update()
    {
        base.Update();

        // An open re-anchor prompt is withdrawn when immersive mode takes over the restore, when
        // the carousel opens, or when the leave prompt appears; the last case queues the prompt
        // again.
        if (_restorePrompt != null)
        {
            bool closePrompt = false;

            if(UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ImmersiveMode)
            {
                UnitySingleton<RoomManager>.Instance().TrackingRestored();
                closePrompt = true;
            }
            if (IntroCarouselPanel.IsCarouselOpen)
            {
                closePrompt = true;
            }
            if(MainMenuTab.IsLeavePromptDisplayed)
            {
                closePrompt = true;
                _needsRestorePrompt = true;
            }

            if (closePrompt)
            {
                _restorePrompt.ClosePanel();
                _restorePrompt = null;
            }
        }

        if(IntroCarouselPanel.IsCarouselOpen)
        {
            ClosePanel();
        }

        // Retries the deferred restore once the leave prompt closes; HandleTrackingRestored defers
        // again if it is still up.
        if(_needsRestorePrompt && !MainMenuTab.IsLeavePromptDisplayed)
        {
            HandleTrackingRestored();
        }
    }

    private void OnFinishClose(bool anchor)
    {
        _restorePrompt = null;      // Mark so we dont need to uncheck in update
        ClosePanel();

        if (anchor)
        {
            StateManager.Instance().NotifyDispatched(SM_INPUT.ReAnchor, UnitySingleton<RoomManager>.Instance().GetFirstModelHolder());
        }
    }

    private void HandleTrackingLostAgain()
    {
        // Losing tracking again withdraws any open re-anchor question and cancels a deferred one,
        // keeping the panel open.
        if(_restorePrompt != null)
        {
            _restorePrompt.ClosePanel();
            _restorePrompt = null;
        }

        _needsRestorePrompt = false;
    }

    private void HandleTrackingRestored()
    {
        if(MainMenuTab.IsLeavePromptDisplayed)
        {
            _needsRestorePrompt = true;
            return;
        }

        _needsRestorePrompt = false;

        // Without a pending anchor the panel just closes; otherwise the first matching case wins:
        // carousel open, state not Explore, immersive mode, or no prompt yet shown.
        if (!_needsAnchor)
        {
            ClosePanel();
            return;
        }

        // Don't show if intro carousel is showing
        if (IntroCarouselPanel.IsCarouselOpen)
        {
            ClosePanel();
        }
        else if (StateManager.Instance().GetCurrentState() != SM_STATE.Explore)
        {
            ClosePanel();
            // If we're not in Explore or Immersive mode, close the panel.
            // If they re-enter, the anchor will be taken when they return, because we are in EXPLORE_MODE still.
        }
        else if (UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ImmersiveMode)
        {
            UnitySingleton<RoomManager>.Instance().TrackingRestored();
            ClosePanel();
        }
        else if (_restorePrompt == null)
        {
            _restorePrompt = MessageBoxPanel.ShowYesNo(
                null,
                SM.T("Tracking Restored, but model may have drifted, re-anchor?"),
                () => { OnFinishClose(true); },
                () => { OnFinishClose(false); }
                );
        }
    }

    public override void ClosePanel()
    {
        _activePanel = null;
        base.ClosePanel();
    }
}
