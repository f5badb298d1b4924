using UnityEngine.XR;

/// <summary>
/// The main app's start: starts the state machine and opens, for each state, the panels the
/// state implies. Panels that follow the app's flow are loaded through LoadPanel, which keeps one
/// of each.
/// </summary>
public class GameManager : UnitySingleton<GameManager>
{
    private PanelManager _panels = new PanelManager();

    /// <summary>
    /// Subscribing before Start(SM_STATE.Start) lets the first enter event reach _OnEnterState.
    /// </summary>
    public void Start()
    {
        // The saved settings apply from the start.
        Singleton<RoomSettings>.Instance().Load();

        StateManager.Instance().EnterStateEvent += _OnEnterState;
        StateManager.Instance().LeaveStateEvent += _OnLeaveState;
        StateManager.Instance().Start(SM_STATE.Start);
    }

    /// <summary>
    /// The state manager outlives this object, so the handlers are taken off again.
    /// </summary>
    public void OnDestroy()
    {
        StateManager.Instance().EnterStateEvent -= _OnEnterState;
        StateManager.Instance().LeaveStateEvent -= _OnLeaveState;
    }

    /// <summary>
    /// Loads the panel (from "Panels/" and the type name when the path is null); closePrevious
    /// first closes the one loaded here before.
    /// </summary>
    public T LoadPanel<T>(string panelPath, bool closePrevious, bool bringToTop) where T : PanelBase
    {
        return _panels.LoadPanel<T>(panelPath, closePrevious, bringToTop);
    }

    private void _OnEnterState(SM_STATE nOldState, SM_INPUT nInput, SM_STATE nNewState, object oData)
    {
        switch (nNewState)
        {
            case SM_STATE.Start:
                // Start only chooses the app's flow.
                StateManager.Instance().NotifyDispatched(EmbeddedHelper.IsEmbedded ? SM_INPUT.StartEmbedded : SM_INPUT.StartBruno);
                break;

            case SM_STATE.StartBruno:
                // A VR build waits for its headset unless the user chose to go on without one.
                if (UnifiedCamera.Instance().IsVRBuild() && !XRDevice.isPresent && !WaitingForVRPanel.ContinueWithoutVR)
                {
                    StateManager.Instance().NotifyDispatched(SM_INPUT.VRNotPresent);
                }
                else if (MainWindowPanel.FindPanel<BrunoStartTabs>() == null)
                {
                    MainWindowPanel.Load<TabbedMenuTool>().AttachProvider<BrunoStartTabs>();
                }
                break;

            case SM_STATE.WaitForVRDevice:
                // The panel sends Cancel when it closes, which goes back to Start.
                WaitingForVRPanel.Show();
                break;
        }
    }

    private void _OnLeaveState(SM_STATE nOldState, SM_INPUT nInput, SM_STATE nNewState, object oData)
    {
        switch (nOldState)
        {
            case SM_STATE.StartBruno:
                // A chosen model closes the start tabs.
                if (nNewState != SM_STATE.StartBruno)
                {
                    MainWindowPanel.Close<BrunoStartTabs>();
                }
                break;
        }
    }
}
