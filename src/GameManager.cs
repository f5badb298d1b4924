using System.Collections;
using UnityEngine;
using UnityEngine.XR;

/// <summary>
/// The main app's start: starts the state machine and opens, for each state, the panels the
/// state implies. Panels that follow the app's flow are loaded through LoadPanel, which keeps one
/// of each.
/// </summary>
public class GameManager : UnitySingleton<GameManager>
{
    /// <summary>
    /// Distance in metres in front of the viewer at which a new model is loaded for placing.
    /// </summary>
    private const float ModelLoadDistance = 1.5f;

    private PanelManager _panels = new PanelManager();
    private IProgressPanel _downloadPanel;
    private bool _isTracking = true;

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
    /// Watches the AR device's tracking: a loss shows the tracking-lost panel; on its return a
    /// placed model needs anchoring again (the panel asks, or re-anchors it in immersive mode).
    /// </summary>
    public void Update()
    {
        bool isTracking = GoogleARCore.Session.Status == GoogleARCore.SessionStatus.Tracking;
        if (isTracking != _isTracking)
        {
            _isTracking = isTracking;
            if (isTracking)
            {
                TrackingLostPanel.TrackingRestored(RoomManager.Instance().GetFirstModelHolder() != null);
            }
            else
            {
                TrackingLostPanel.Show();
            }
        }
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

    /// <summary>
    /// Puts the model back where it was last anchored.
    /// </summary>
    public void RestoreModelPosition(BrunoModelHolder modelHolder)
    {
        if (modelHolder != null)
        {
            modelHolder.LoadAnchorOffset();
        }
    }

    private void _OnEnterState(SM_STATE nOldState, SM_INPUT nInput, SM_STATE nNewState, object oData)
    {
        switch (nNewState)
        {
            case SM_STATE.Start:
                // Start chooses the app's flow; a cleared room (leaving the model or the session)
                // gives up its models first.
                if (nInput == SM_INPUT.RoomCleared)
                {
                    RoomManager.Instance().ClearRoom();
                }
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

            case SM_STATE.WaitForDownload:
                // The model's tab downloads it; the download is shown here until it is complete.
                StartCoroutine(_WaitForDownload(oData as BrunoModelData));
                break;

            case SM_STATE.LoadRemoteModel:
            case SM_STATE.PlaceModel:
                _LoadAndPlace(oData);
                break;

            case SM_STATE.Explore:
                if (MainWindowPanel.FindPanel<BrunoRoomTabs>() == null && MainWindowPanel.FindPanel<ManipulateTabs>() == null)
                {
                    MainWindowPanel.Load<TabbedMenuTool>().AttachProvider<BrunoRoomTabs>().Attach(RoomManager.Instance().GetFirstModelHolder());
                }
                break;

            case SM_STATE.ManipulateModel:
                RoomManager.Instance().StartManipulation(RoomManager.Instance().GetFirstModelHolder());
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

            case SM_STATE.WaitForDownload:
                StopAllCoroutines();
                if (_downloadPanel != null)
                {
                    _downloadPanel.ClosePanel();
                    _downloadPanel = null;
                }
                break;
        }
    }

    /// <summary>
    /// Shows the download's progress; sends ModelReceived once the model's tab has it, and Cancel
    /// when the user cancels. A failed download is sent by the tab itself.
    /// </summary>
    private IEnumerator _WaitForDownload(BrunoModelData md)
    {
        _downloadPanel = ProgressPanel.Show();
        while (!md.DownloadComplete)
        {
            if (_downloadPanel.DidCancel)
            {
                md.DownloadCancelled = true;
                StateManager.Instance().Notify(SM_INPUT.Cancel);
                yield break;
            }
            _downloadPanel.SetProgress(SM.T("Downloading model..."), md.DownloadProgress);
            yield return null;
        }
        StateManager.Instance().Notify(SM_INPUT.ModelReceived, md);
    }

    /// <summary>
    /// Loads the model (downloading a shared one first) into the room in front of the viewer, then
    /// places it with the anchor tool. A model already in the room (re-anchoring) is placed again
    /// as it is.
    /// </summary>
    private void _LoadAndPlace(object oData)
    {
        BrunoModelHolder holder = oData as BrunoModelHolder;
        if (holder != null)
        {
            ToolPalette.Create<PlaceModelPalette>().AttachAndShow(holder);
            return;
        }

        string shared = oData as string;
        if (shared != null)
        {
            // A model shared in a collaboration room: "fileId;networkId".
            string[] parts = shared.Split(';');
            Singleton<BrunoCollaborationModelMgr>.Instance().DownloadModel(ProgressPanel.Show(), parts[0], (res, received) =>
            {
                UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
                {
                    if (received == null)
                    {
                        StateManager.Instance().Notify(SM_INPUT.Cancel);
                        return;
                    }
                    received.NetworkId = int.Parse(parts[1]);
                    _AddAndPlace(received);
                });
            });
            return;
        }

        BrunoModelData md = oData as BrunoModelData;
        if (md != null)
        {
            _AddAndPlace(md);
        }
    }

    private void _AddAndPlace(BrunoModelData md)
    {
        UnifiedCamera view = UnifiedCamera.Instance();
        Vector3 forward = view.GetCameraForward();
        forward.y = 0;
        Vector3 position = view.GetCameraPosition() + forward.normalized * ModelLoadDistance;
        RoomManager.Instance().AddModel(md, position, Quaternion.LookRotation(forward.normalized, Vector3.up), md.InitialScaleText, loaded =>
        {
            // A cancelled load reports null and sends its own Cancel.
            if (loaded != null)
            {
                ToolPalette.Create<PlaceModelPalette>().AttachAndShow(loaded);
            }
        });
    }
}
