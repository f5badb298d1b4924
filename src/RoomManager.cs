/*
 * Runs the room scene: a queue of requested model loads, the per-format loaders that turn a file
 * into a model holder, the registry of loaded holders keyed by model ID, and the switch between
 * explore and immersive modes. AddModel and UpdateModel only queue a LoadInfo. Update starts the
 * head of the queue each frame, first starting a cloud upload when hosting, and LoadModel's
 * coroutines all end in LoadComplete or LoadCancelled. LoadComplete registers the holder, then
 * waits for a pending upload and any open intro carousel before LoadAndUploadCompleteImpl raises
 * the network event and the caller's callback. Each frame Update also picks the visible cursor,
 * routes select input by mode, and broadcasts gaze and manipulation to an active session.
 * StartVRMode saves the pre-VR pose and scale in fields that LeaveVRMode and
 * SaveLastTabletopToRoom read back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Brimeto.Core;
using PRIROVEX.Collaboration;
using UnityEngine;
using Debug = UnityEngine.Debug;

public partial class RoomManager : UnitySingleton<RoomManager>
{
    private partial class LoadInfo
    {
        /// <summary>
        /// Data of the model to load; its file type and internal file path decide which loader
        /// LoadModel runs, and the archive branches rewrite both.
        /// </summary>
        public BrunoModelData modelData;
        /// <summary>
        /// Requested placement passed to the holder's SetModelPosition; LoadSKP replaces it when
        /// the SKP model reports a preview position.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation;
        /// <summary>
        /// Scale as text, such as the "1:1" default in UpdateModel; LoadComplete ignores it when
        /// the model supplies its own preview scale.
        /// </summary>
        public string scale;
        /// <summary>
        /// AddModel always sets this; UpdateModel clears it when it replaced at least one existing
        /// holder of the same ID.
        /// </summary>
        public bool newInstance;
        /// <summary>
        /// Optional callback, given the new holder on success or null from LoadCancelled.
        /// </summary>
        public Action<BrunoModelHolder> loadComplete;
    }

    /// <summary>
    /// ExploreMode is the startup and reset value and ImmersiveMode is set by StartVRMode; None is
    /// only reached through _CollabSetRoomMode, and Update routes no input in it.
    /// </summary>
    public enum RoomMode
    {
        ExploreMode,
        ImmersiveMode,
        None
    }

    /// <summary>
    /// Signature of EventAddNetWorkObserver, raised by RaiseAddNetwork with the model's network ID
    /// and its uploaded file ID, or its model ID when there is no upload ID.
    /// </summary>
    public delegate void onCollaborationNeeded(
        ModelHolder modelHolder,
        int networkId,
        string relativePath);

    /// <summary>
    /// Signature of EventDeleteNetworkEntities, raised while the holder is still intact, before its
    /// model is cleared and its object destroyed.
    /// </summary>
    public delegate void onDeleteNetWorkEntity(ModelHolder modelHolder);

    public const float SceneTransitionTime = 1.0f;

    /// <summary>
    /// Exposed through Mode; StartVRMode and LeaveVRMode change it along with holder poses, while
    /// _CollabSetRoomMode and ResetRoom change it without moving any holder.
    /// </summary>
    private RoomMode _roomMode = RoomMode.ExploreMode;
    /// <summary>
    /// Loaded holders grouped by model ID, so one ID can have several holders. RemoveModelHolder
    /// can leave an ID with an empty list, which is why the count and first-holder lookups skip
    /// empty lists.
    /// </summary>
    private Dictionary<string, List<BrunoModelHolder>> _activeModels = new();
    /// <summary>
    /// While non-null, the room cursor stays hidden and BroadcastManipulation sends this model to
    /// an active session every frame.
    /// </summary>
    private ModelHolder _manipulatedModel;
    /// <summary>
    /// Pending loads, appended by AddModel and UpdateModel and drained one entry per Update; every
    /// access locks on the list itself.
    /// </summary>
    private List<LoadInfo> _modelsToLoad = new();
    private bool _hideRoomCursor;
    /// <summary>
    /// Static, so the Model_N names keep counting across instances; only LoadComplete increments
    /// it.
    /// </summary>
    private static int nextModelID;
    /// <summary>
    /// Index of the "Model" layer, resolved in Start; applied to each loaded holder tree and used
    /// as the mask for the tap raycast.
    /// </summary>
    private int _modelLayer;
    private int _modelLayerMask;
    private int _meshLayer;
    private RoomCursor _roomCursor;
    private RoomCursorBehavior _roomBehavior;
    private ModelKeyBoardControls _keyboardControls;
    /// <summary>
    /// Set by DidTransitionToExplore and kept until a frame with no select input, so the select
    /// that caused the transition is not also read as a room tap or a menu press.
    /// </summary>
    private bool _didJustTransitionToExplore;
    private float _lastTapTime;
    private float _fingerDownTime;
    private float _fingerDownDistance;
    /// <summary>
    /// The holder shown in immersive mode; its model ID is reported when leaving, and it is null
    /// outside immersive mode.
    /// </summary>
    private BrunoModelHolder _vrModel;
    /// <summary>
    /// Set by TrackingRestored while immersive; the next LeaveVRMode then restores with zero
    /// transition time and asks for the model to be anchored again.
    /// </summary>
    private bool _preVRIsDirty;
    private string _preVRScaleString;
    /// <summary>
    /// Null when the pre-VR scale was uniform, so LeaveVRMode restores from the scale text; holds
    /// the full vector only for a non-uniform scale.
    /// </summary>
    private Vector3? _preVRScaleFull;
    private Quaternion _preVRRotation;
    private Vector3 _preVRPos;
    /// <summary>
    /// Written every frame by ApplyImmersiveStepMultiplier.
    /// </summary>
    private Vector3 _lastCameraPos;
    /// <summary>
    /// The cursor manager's default cursor, captured once it exists, so Update can switch back to
    /// it whenever the room cursor is not shown.
    /// </summary>
    private GameObject _defaultCursor;

    /// <summary>
    /// The object every loaded model's holder is placed under.
    /// </summary>
    public GameObject ModelRoot;

    public event onCollaborationNeeded EventAddNetWorkObserver;

    public event onDeleteNetWorkEntity EventDeleteNetworkEntities;

    public RoomMode Mode => _roomMode;

    public ModelHolder ManipulatedModel
    {
        get => _manipulatedModel;
        set => _manipulatedModel = value;
    }

    /// <summary>
    /// When set, a tap that misses UI reaches the explore and immersive handlers even while the
    /// room cursor is inactive.
    /// </summary>
    public bool TapToDismissMenu { get; set; }

    /// <summary>
    /// Keeps the room cursor hidden in Update; ResetRoom clears it.
    /// </summary>
    public bool HideRoomCursor
    {
        get => _hideRoomCursor;
        set => _hideRoomCursor = value;
    }

    #region Collaboration Event Handling

    /// <summary>
    /// Subscribes to the session manager's model load event once collaboration is ready and
    /// unsubscribes when collaboration is disrupted; refreshed sessions change nothing.
    /// </summary>
    void RoomManager_EventCollaborationStatus(CollaborationConstants.CollaborationStatus status)
    {
        var sm = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr;
        switch (status)
        {
            case CollaborationConstants.CollaborationStatus.kCollaborationReady:
                if (sm != null)
                {
                    // Removing before adding keeps a repeated ready status from subscribing the
                    // handler twice.
                    sm.ModelLoadEvent -= SessionMgr_ModelLoadEvent;
                    sm.ModelLoadEvent += SessionMgr_ModelLoadEvent;
                }

                break;

            case CollaborationConstants.CollaborationStatus.kCollaborationSessionsRefreshed:
                break;

            case CollaborationConstants.CollaborationStatus.kCollaborationDisrupted:
                if (sm != null)
                {
                    sm.ModelLoadEvent -= SessionMgr_ModelLoadEvent;
                }

                break;
        }
    }

    /// <summary>
    /// Brackets the session with one analytics event; leaving the session while a model is loaded
    /// also sends the state machine a room-cleared input.
    /// </summary>
    void RoomManager_EventSessionStatus(CollaborationConstants.SessionStatus status)
    {
        switch (status)
        {
            case CollaborationConstants.SessionStatus.kSessionCreated:
                AnalyticsManager.StartEvent("CollabSessionJoined");
                break;

            case CollaborationConstants.SessionStatus.kSessionJoined:
                AnalyticsManager.StartEvent("CollabSessionJoined");
                break;

            case CollaborationConstants.SessionStatus.kSessionLeft:
                AnalyticsManager.EndEvent("CollabSessionJoined");
                if (GetFirstModelHolder() != null)
                {
                    AnalyticsManager.RecordEvent("CollabSessionLeftReturnHome");
                    StateManager.Instance().NotifyDispatched(SM_INPUT.RoomCleared);
                }

                break;
        }
    }

    /// <summary>
    /// Subscribed in Start; takes no action.
    /// </summary>
    void RoomManager_EventUsersChanged(BrunoPhotonUser user)
    {
    }

    #endregion

    /// <summary>
    /// Handles a request from the session to load a model by its uploaded file ID. It returns early
    /// when a holder is registered under that ID or any holder's data already carries it as its
    /// uploaded file ID. Otherwise it clears the room and sends the state machine the text
    /// "modelId;networkId", for example "abc;7" for ID "abc" and network ID 7.
    /// </summary>
    void SessionMgr_ModelLoadEvent(string modelId, int networkId)
    {
        // don't load unless the user doesn't already have the model loaded
        if (GetFirstModelHolder(modelId) != null)
        {
            return;
        }

        // check if we're reloading the same model
        foreach (var mh in GetAllModelHolders())
        {
            if (mh != null && mh.Data != null && mh.Data.UploadedFileId == modelId)
            {
                return;
            }
        }

        // allow collab session to continue
        var eventType = modelId + ";" + networkId;
        // The room is emptied before the pick is dispatched, so the incoming model replaces
        // whatever was shown.
        ClearRoom();
        StateManager.Instance().NotifyDispatched(SM_INPUT.ModelPicked, eventType);
    }

    #region Model Management

    /// <summary>
    /// Queues a new instance and leaves existing holders of the same model alone; nothing loads
    /// until a later Update takes the entry. Throws on null data.
    /// </summary>
    public void AddModel(
        BrunoModelData md,
        Vector3 pos,
        Quaternion rot,
        string initialScale,
        Action<BrunoModelHolder> loadDone = null)
    {
        if (md == null)
        {
            throw new ArgumentNullException(nameof(md));
        }

        // Same lock as Update takes while draining the queue.
        lock (_modelsToLoad)
        {
            _modelsToLoad.Add(
                new LoadInfo
                {
                    modelData = md,
                    position = pos,
                    rotation = rot,
                    scale = initialScale,
                    loadComplete = loadDone,
                    newInstance = true,
                });
        }
    }

    /// <summary>
    /// Replaces every holder of md.ID with one freshly loaded holder. Pose and scale come from the
    /// last holder visited, or the origin, identity rotation and "1:1" when none exists, in which
    /// case the entry is flagged as a new instance. Throws on null data.
    /// </summary>
    public void UpdateModel(BrunoModelData md, Action<BrunoModelHolder> loadDone = null)
    {
        if (md == null)
        {
            throw new ArgumentNullException(nameof(md));
        }

        var pos = Vector3.zero;
        var rot = Quaternion.identity;
        var scale = "1:1";
        var newInstance = true;
        // GetModelHolders returns null for an unknown ID, and the empty list makes the loop run
        // zero times.
        foreach (var mholder in GetModelHolders(md.ID) ?? new List<BrunoModelHolder>())
        {
            newInstance = false;
            pos = mholder.GetModelPosition();
            rot = mholder.GetModelRotation();
            scale = mholder.GetModelScaleText();

            // Destroying does not remove the holder from the list being iterated; the whole ID
            // entry is dropped after the loop.
            DestroyModelHolder(mholder);
        }

        // this is to fix the issue where the manipulation panel
        // has a reference to a destroyed model holder and the user
        // attempts to upload the same (now destroyed) model.
        HideManipulationPanel();
        // With the ID removed, LoadComplete starts a fresh list for the reloaded holder.
        _activeModels.Remove(md.ID);
        lock (_modelsToLoad)
        {
            _modelsToLoad.Add(
                new LoadInfo
                {
                    modelData = md,
                    position = pos,
                    rotation = rot,
                    scale = scale,
                    loadComplete = loadDone,
                    newInstance = newInstance,
                });
        }
    }

    /// <summary>
    /// Notifies network subscribers first, then clears the model and destroys the holder object.
    /// Leaves _activeModels unchanged, so callers must update the registry themselves.
    /// </summary>
    void DestroyModelHolder(ModelHolder mh)
    {
        if (EventDeleteNetworkEntities != null)
        {
            EventDeleteNetworkEntities(mh);
        }

        mh.ClearModel();
        Destroy(mh.gameObject);
    }

    /// <summary>
    /// Destroys every holder, empties the registry and drops the manipulated model; mode and cursor
    /// flags are left as they are, unlike ResetRoom.
    /// </summary>
    public void ClearRoom()
    {
        _vrModel = null;
        foreach (var mholder in GetAllModelHolders())
        {
            DestroyModelHolder(mholder);
        }

        _activeModels.Clear();
        _manipulatedModel = null;
        HideManipulationPanel();
    }

    /// <summary>
    /// Returns to explore mode without LeaveVRMode's pose restore or remote notification, then
    /// clears the room and closes all pinned panels.
    /// </summary>
    public void ResetRoom()
    {
        _roomMode = RoomMode.ExploreMode;
        _vrModel = null;
        _hideRoomCursor = false;
        ClearRoom();
        PinnablePanel.CloseAllPinnedPanels();
    }

    /// <summary>
    /// Sums holders across all IDs; for example two holders under one ID and one under another give
    /// 3.
    /// </summary>
    public int GetModelCount()
    {
        var count = 0;
        foreach (var lst in _activeModels.Values)
        {
            count += lst.Count;
        }

        return count;
    }

    /// <summary>
    /// Only IDs with at least one holder, so entries emptied by RemoveModelHolder are left out.
    /// </summary>
    public string[] GetActiveModelIds()
    {
        return _activeModels
            .Where(kv => kv.Value.Count > 0)
            .Select(kv => kv.Key)
            .ToArray();
    }

    /// <summary>
    /// Returns the registry's own list, not a copy, or null for an unknown ID; a caller that
    /// changes the list changes the registry.
    /// </summary>
    public List<BrunoModelHolder> GetModelHolders(string modelId)
    {
        if (!_activeModels.ContainsKey(modelId))
        {
            return null;
        }

        return _activeModels[modelId];
    }

    /// <summary>
    /// Yields lazily and skips null lists; because it walks the dictionary, keys must not be added
    /// or removed while a caller is still iterating.
    /// </summary>
    public IEnumerable<BrunoModelHolder> GetAllModelHolders()
    {
        foreach (var modelHolderList in _activeModels)
        {
            if (modelHolderList.Value == null)
            {
                continue;
            }

            foreach (var mh in modelHolderList.Value)
            {
                yield return mh;
            }
        }
    }

    /// <summary>
    /// Takes the first ID that has a non-empty list, in dictionary enumeration order, and returns
    /// its first holder; null when nothing is loaded.
    /// </summary>
    public BrunoModelHolder GetFirstModelHolder()
    {
        var ids = GetActiveModelIds();
        if (ids.Length == 0)
        {
            return null;
        }

        return GetModelHolders(ids[0])[0];
    }

    /// <summary>
    /// Null both for an unknown ID and for an ID whose list is empty.
    /// </summary>
    public BrunoModelHolder GetFirstModelHolder(string modelId)
    {
        var lst = GetModelHolders(modelId);
        if (lst == null || lst.Count == 0)
        {
            return null;
        }

        return lst[0];
    }

    /// <summary>
    /// Same non-empty test as GetActiveModelIds, for a single model; md must not be null.
    /// </summary>
    public bool HasActiveModel(BrunoModelData md)
    {
        return _activeModels.ContainsKey(md.ID) && _activeModels[md.ID].Count > 0;
    }

    public void DidTransitionToExplore()
    {
        _didJustTransitionToExplore = true;
    }

    /// <summary>
    /// Decided once in Start: true only when embedded, on a touch screen, and collaboration is
    /// unsupported. When true, ShowMainMenuPanel toggles the manipulation menu instead of opening
    /// the room tabs.
    /// </summary>
    public bool UseSingleToolPanel { get; private set; }

    #endregion

    #region RoomMode Update

    #region MonoBehavior Methods

    /// <summary>
    /// Resolves the layers, creates the room cursor under this object and a cursor behavior on the
    /// cursor manager's object, disables keyboard controls until Update enables them, and
    /// subscribes to collaboration events.
    /// </summary>
    void Start()
    {
        _modelLayer = LayerMask.NameToLayer("Model");
        _modelLayerMask = LayerMask.GetMask("Model");
        _meshLayer = LayerMask.NameToLayer("SurfaceMesh");
        if (EmbeddedHelper.IsEmbedded && UnitySingleton<InputManager>.Instance().IsTouchScreen &&
            !UnitySingleton<BrunoCollaborationManager>.Instance().IsSupported)
        {
            UseSingleToolPanel = true;
        }
        else
        {
            UseSingleToolPanel = false;
        }

        var roomCursor = Resources.Load<GameObject>("Cursors/RoomCursor");
        var cursorAsset = Instantiate(roomCursor);
        _roomCursor = cursorAsset.GetComponent<RoomCursor>();
        cursorAsset.transform.SetParent(transform, false);
        // Kept hidden until Update finds every condition for showing it.
        _roomCursor.gameObject.SetActive(false);
        _roomBehavior = UnitySingleton<CursorManager>.Instance().gameObject.AddComponent<RoomCursorBehavior>();
        _roomBehavior.fingerPressedCursorType = _roomBehavior.fingerTappedCursorType = _roomCursor.gameObject;
        // The ModelKeyBoardControls component is expected on this object, because the next line
        // uses it unchecked.
        _keyboardControls = GetComponent<ModelKeyBoardControls>();
        _keyboardControls.enabled = false;

        // collaboration events
        UnitySingleton<BrunoCollaborationManager>.Instance().EventCollaborationStatus +=
            RoomManager_EventCollaborationStatus;
        UnitySingleton<BrunoCollaborationManager>.Instance().EventSessionStatus +=
            RoomManager_EventSessionStatus;
        UnitySingleton<BrunoCollaborationManager>.Instance().EventUsersChanged +=
            RoomManager_EventUsersChanged;
    }

    /// <summary>
    /// Runs every frame: captures the default cursor, starts at most one queued load, picks the
    /// cursor, routes select and menu input, then broadcasts to the session.
    /// </summary>
    void Update()
    {
        // Retried every frame until the cursor manager reports a default cursor; the
        // ScaleByDistance added here is updated in LateUpdate.
        if (_defaultCursor == null)
        {
            _defaultCursor = UnitySingleton<CursorManager>.Instance().defaultCursor;
            if (_defaultCursor != null)
            {
                _defaultCursor.AddComponent<ScaleByDistance>();
            }
        }

        lock (_modelsToLoad)
        {
            // Only the head of the queue is handled per frame. It is removed once LoadModel
            // returns, while the load itself goes on in coroutines, or after a failure was
            // handled.
            if (_modelsToLoad.Count > 0)
            {
                var modelLoading = _modelsToLoad[0];

                var progressPanel = ProgressPanel.Show();
                try
                {
                    if (UnitySingleton<BrunoCollaborationManager>.Instance().isHost())
                    {
                        // Drop the file ID during upload to indicate it's not yet ready to download
                        modelLoading.modelData.UploadedFileId = string.Empty;

                        // Add the model to the collaboration cloud
                        Singleton<BrunoCollaborationModelMgr>.Instance().AddModel(modelLoading.modelData,
                            (res, fileId) =>
                            {
                                // The upload result is applied through the UI dispatcher. A null
                                // ID after failure or cancel stops WaitForUploadToFinish, and
                                // RaiseAddNetwork then treats the host as unable to finish room
                                // setup.
                                UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
                                {
                                    if (!res.Failed() && !progressPanel.DidCancel)
                                    {
                                        modelLoading.modelData.UploadedFileId = fileId;
                                    }
                                    else
                                    {
                                        modelLoading.modelData.UploadedFileId = null;
                                        progressPanel.CancelOperation();
                                    }
                                });
                            });
                    }

                    LoadModel(modelLoading, progressPanel);
                }
                catch (Exception ex)
                {
                    // An exception thrown while starting the upload or the load is shown as a
                    // toast and handled through the same cancel path as a failed load.
                    Debug.LogException(ex);
                    StatusPanelManager.Toast(SM.T("Load failed", "Loading the model failed"), Color.red, 3.0f);
                    LoadCancelled(modelLoading, null, progressPanel);
                }

                _modelsToLoad.RemoveAt(0);
            }
        }

        var currentStateIsExplore = StateManager.Instance().GetCurrentState() == SM_STATE.Explore;
        var isHandVisible = UnitySingleton<InputManager>.Instance().IsHandVisible();
        // The sprite shows when a hand is visible or no session is joined, and the room cursor is
        // eligible when the sprite is off or a hand is visible. For example, joined with no hand
        // gives sprite off and cursor eligible; not joined with no hand gives sprite on and cursor
        // hidden.
        _roomCursor.ShowSpriteImage = isHandVisible || !UnitySingleton<BrunoCollaborationManager>.Instance().IsJoined;
        var showRoomCursor = !_roomCursor.ShowSpriteImage || isHandVisible;
        GameObject hitObject = null;
        // The room cursor also needs no manipulated model, the hide flag off, the explore state,
        // and a current ray that hits no UI panel on the panel cursor layer.
        _roomCursor.gameObject.SetActive(showRoomCursor &&
                                         _manipulatedModel == null &&
                                         _hideRoomCursor == false &&
                                         currentStateIsExplore &&
                                         RaycastUtils.RayCastUiPanel(
                                             UnitySingleton<InputManager>.Instance().GetCurrentRay(),
                                             Singleton<LayerCache>.Instance().m_nPanelCursorLayer,
                                             out hitObject) == null);

        // bruno cursor
        _roomBehavior.showCursor = true;

        // Keyboard controls follow the first holder only in the explore state and are paused while
        // an input field is active.
        if (_keyboardControls != null)
        {
            if (GetFirstModelHolder() != null && currentStateIsExplore)
            {
                _keyboardControls.enabled = !PRIROVEXInputField.IsInputFieldActive;
                _keyboardControls.Attach(GetFirstModelHolder());
            }
            else
            {
                _keyboardControls.enabled = false;
            }
        }

        // Room Tab cursor
        if (_roomCursor.gameObject.activeInHierarchy)
        {
            // While the room cursor is shown it becomes the cursor manager's default cursor;
            // otherwise the captured default cursor is put back.
            UnitySingleton<CursorManager>.Instance().defaultCursor = _roomCursor.gameObject;
        }
        else if (_defaultCursor != null)
        {
            // The fallback cursor is shown when any room-cursor condition fails (hide flag off,
            // explore state, no UI panel hit) or while a model is being manipulated.
            _roomBehavior.showCursor = !(!_hideRoomCursor && currentStateIsExplore &&
                                         RaycastUtils.RayCastUiPanel(
                                             UnitySingleton<InputManager>.Instance().GetCurrentRay(),
                                             Singleton<LayerCache>.Instance().m_nPanelCursorLayer,
                                             out hitObject) == null)
                                       || _manipulatedModel != null;
            UnitySingleton<CursorManager>.Instance().defaultCursor = _defaultCursor;
        }

        // Finger press and tap cursors follow whichever default cursor was chosen this frame.
        _roomBehavior.fingerPressedCursorType = _roomBehavior.fingerTappedCursorType =
            UnitySingleton<CursorManager>.Instance().defaultCursor;

        // Select input is routed only when not just transitioned, when a tap that misses UI may
        // dismiss a menu or the room cursor is active, and when the sprite image is on.
        if (!_didJustTransitionToExplore)
        {
            if ((TapToDismissMenu && !UnitySingleton<CursorManager>.Instance().IsUIHit) ||
                _roomCursor.gameObject.activeInHierarchy)
            {
                if (_roomCursor.ShowSpriteImage)
                {
                    switch (Mode)
                    {
                        case RoomMode.ExploreMode:
                            CheckExploreActions();
                            break;
                        case RoomMode.ImmersiveMode:
                            CheckImmersiveActions();
                            break;
                    }
                }
            }
        }

        // The menu button toggles the manipulation menu in the explore state, also skipped right
        // after a transition.
        if (!_didJustTransitionToExplore && currentStateIsExplore && UnitySingleton<InputManager>.Instance().IsMenuPressed())
        {
            ToggleMainMenuPanel<ManipulateTabs>();
        }

        // The flag clears only on a frame with no select detected, so a select still held from the
        // transition is ignored until released.
        if (_didJustTransitionToExplore && !UnitySingleton<InputManager>.Instance().IsSelectDetected())
        {
            _didJustTransitionToExplore = false;
        }

        // These run every frame; each broadcast checks the session state itself.
        ApplyImmersiveStepMultiplier();
        BroadcastGaze();
        BroadcastManipulation();
    }

    /// <summary>
    /// Runs after Update's cursor changes, rescaling the default cursor when it carries
    /// ScaleByDistance.
    /// </summary>
    void LateUpdate()
    {
        if (_defaultCursor != null && _defaultCursor.GetComponent<ScaleByDistance>())
        {
            _defaultCursor.GetComponent<ScaleByDistance>().UpdateScale();
        }
    }

    #endregion

    #region Non-Scene Gesture Module Interplay

    // NOTE: this is a bad dependency but the Gesture Modules don't
    // have any framework for managing events like this

    private void CheckExploreActions()
    {
        // A select that misses UI in explore mode goes to the tabletop hit test.
        if (UnitySingleton<InputManager>.Instance().IsSelectDetected() &&
            !UnitySingleton<CursorManager>.Instance().IsUIHit)
        {
            OnSelectTabletop();
        }
    }

    /// <summary>
    /// In immersive mode any select that misses UI opens manipulation for the first holder, with no
    /// hit test.
    /// </summary>
    private void CheckImmersiveActions()
    {
        if (UnitySingleton<InputManager>.Instance().IsSelectDetected() &&
            !UnitySingleton<CursorManager>.Instance().IsUIHit)
        {
            StartManipulation(GetFirstModelHolder());
        }
    }

    #endregion

    /// <summary>
    /// Puts go and all its descendants on the layer and adds a MeshCollider to each descendant
    /// whose mesh has vertices and a triangle first submesh, and which has no collider and no
    /// SKPEntityBehavior. The object passed in gets the layer only.
    /// </summary>
    void SetLayerRecursively(GameObject go, int layer)
    {
        go.layer = layer;

        for (var i = 0; i < go.transform.childCount; i++)
        {
            var child = go.transform.GetChild(i).gameObject;

            var meshFilter = child.GetComponent<MeshFilter>();
            if (meshFilter != null
                && meshFilter.sharedMesh != null
                && meshFilter.sharedMesh.subMeshCount > 0
                && meshFilter.sharedMesh.vertexCount > 0
                && meshFilter.sharedMesh.GetTopology(0) == MeshTopology.Triangles
                && child.GetComponent<Collider>() == null
                && child.GetComponent<SKPEntityBehavior>() == null)
            {
                // Gives the child a collider for raycasts against the model layer.
                var meshCollider = child.AddComponent<MeshCollider>();
            }

            SetLayerRecursively(child, layer);
        }
    }

    /// <summary>
    /// After tracking recovers in immersive mode, restores the first holder's position and marks
    /// the saved pre-VR pose as stale for LeaveVRMode.
    /// </summary>
    public void TrackingRestored()
    {
        if (Mode == RoomMode.ImmersiveMode)
        {
            UnitySingleton<GameManager>.Instance().RestoreModelPosition(GetFirstModelHolder());
            _preVRIsDirty = true;
        }
    }

    /// <summary>
    /// Does nothing when already in newMode; any target other than ImmersiveMode leaves VR.
    /// </summary>
    public void TransitionToRoomMode(BrunoModelHolder mh, RoomMode newMode, float transitionTime)
    {
        if (Mode != newMode)
        {
            if (newMode == RoomMode.ImmersiveMode)
            {
                StartVRMode(mh, transitionTime);
            }
            else
            {
                LeaveVRMode(transitionTime);
            }
        }
    }

    /// <summary>
    /// Falls back to the first holder when none is given and returns when there is none. The chosen
    /// holder's bounding box is disabled, its anchored pose and scale are saved, and it is animated
    /// to 1:1 and lowered; all other holders are hidden.
    /// </summary>
    public void StartVRMode(BrunoModelHolder modelHolder, float transitionTime, bool notifyRemoteServer = true)
    {
        if (modelHolder == null)
        {
            modelHolder = GetFirstModelHolder();
        }

        if (modelHolder == null)
        {
            return;
        }

        modelHolder.GetBoundBox().enabled = false;
        foreach (var lst in _activeModels.Values)
        {
            foreach (var mh in lst)
            {
                if (mh == modelHolder)
                {
                    _preVRScaleString = mh.GetModelScaleText();
                    _preVRScaleFull = mh.GetModelScaleFull();
                    // A uniform scale is kept only as text; for example (2,2,2) sets the full
                    // value to null while (1,2,1) keeps it.
                    if (_preVRScaleFull.Value.x == _preVRScaleFull.Value.y &&
                        _preVRScaleFull.Value.y == _preVRScaleFull.Value.z)
                    {
                        _preVRScaleFull = null;
                    }

                    _preVRRotation = mh.GetAnchoredModelRotation();
                    _preVRPos = mh.GetAnchoredModelPosition();
                    // Runs after the pre-VR fields are set, because it saves those fields to the
                    // room.
                    SaveLastTabletopToRoom();
                    mh.TransitionModelScale("1:1", transitionTime);
                    // Keeps x and z and sets y to camera height minus eye height; a camera at 1.7
                    // with eye height 1.6 puts the model at 0.1.
                    mh.TransitionModelPosition(
                        new Vector3(_preVRPos.x,
                            UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition().y -
                            Singleton<RoomSettings>.Instance().GetEyeHeight(),
                            _preVRPos.z),
                        transitionTime);
                }
                else
                {
                    mh.gameObject.SetActive(false);
                }
            }
        }

        _roomMode = RoomMode.ImmersiveMode;
        _vrModel = modelHolder;
        // Reports the change with the VR model's ID; notifyRemoteServer is passed through
        // unchanged.
        Singleton<RemoteRegistrationManager>.Instance()
            .NotifyChangeVRMode(true, _vrModel.GetModel().ModelID, transitionTime, notifyRemoteServer);
        TourGuide.DismissActionTooltip(TourGuideTip.MultiTouchGestures);
    }

    /// <summary>
    /// Puts each visible holder back into a tabletop pose and shows the hidden ones. As host with a
    /// saved scale, the pose comes from the room's last tabletop, mapped through the collaboration
    /// root transform when it exists; otherwise it comes from the pre-VR fields mapped through the
    /// holder's anchored transform.
    /// </summary>
    public void LeaveVRMode(float transitionTime, bool notifyRemoteServer = true)
    {
        // A pose made stale by tracking recovery is applied at once instead of animated.
        if (_preVRIsDirty)
        {
            transitionTime = 0.0f;
        }

        foreach (var lst in _activeModels.Values)
        {
            foreach (var mh in lst)
            {
                if (mh.gameObject.activeInHierarchy)
                {
                    Vector3? tabletopPos = null;
                    Quaternion? tabletopRot = null;
                    string tabletopScale = null;
                    Vector3? tabletopScaleFull = null;
                    var sessionMgr = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr;
                    if (sessionMgr != null && sessionMgr.CurrentSession != null && sessionMgr.isHost())
                    {
                        var room = sessionMgr.CurrentSession as BrunoPhotonRoom;
                        room.GetLastTabletop(out tabletopPos, out tabletopRot, out tabletopScale);
                        if (tabletopScale != null)
                        {
                            var rootTransform = UnitySingleton<BrunoCollaborationManager>.Instance().m_RootTransform;
                            if (rootTransform != null)
                            {
                                tabletopPos = rootTransform.TransformPoint(tabletopPos.Value);
                                tabletopRot = rootTransform.rotation * tabletopRot.Value;
                            }
                        }
                    }

                    // If any part of the saved tabletop is missing, all values come from the
                    // pre-VR fields, including the full scale.
                    if (tabletopScale == null || !tabletopRot.HasValue || !tabletopPos.HasValue)
                    {
                        tabletopScale = _preVRScaleString;
                        tabletopScaleFull = _preVRScaleFull;
                        tabletopRot = mh.GetAnchoredTransform().rotation * _preVRRotation;
                        tabletopPos = mh.GetAnchoredTransform().TransformPoint(_preVRPos);
                    }

                    mh.TransitionModelRotation(tabletopRot.Value, transitionTime);
                    // A non-uniform pre-VR scale is restored as a vector, a uniform one from its
                    // text.
                    if (tabletopScaleFull.HasValue)
                    {
                        mh.TransitionModelScaleFull(tabletopScaleFull.Value, transitionTime);
                    }
                    else
                    {
                        mh.TransitionModelScale(tabletopScale, transitionTime);
                    }

                    mh.TransitionModelPosition(tabletopPos.Value, transitionTime);

                    // The pre-VR fields are reset after use, and those reset values are then saved
                    // to the room.
                    _preVRScaleString = null;
                    _preVRRotation = Quaternion.identity;
                    _preVRPos = Vector3.zero;
                    SaveLastTabletopToRoom();
                }
                else
                {
                    mh.gameObject.SetActive(true);
                }
            }
        }

        _roomMode = RoomMode.ExploreMode;
        if (_vrModel != null)
        {
            Singleton<RemoteRegistrationManager>.Instance()
                .NotifyChangeVRMode(false, _vrModel.GetModel().ModelID, transitionTime, notifyRemoteServer);
        }

        _vrModel = null;

        // After a tracking-related exit, anchoring is asked for again: through the tracking-lost
        // panel if it is visible, or by showing it and dispatching its restored call.
        if (_preVRIsDirty)
        {
            _preVRIsDirty = false;
            if (TrackingLostPanel.IsVisible)
            {
                TrackingLostPanel.ForceNeedsAnchor();
            }
            else
            {
                TrackingLostPanel.Show();
                UnitySingleton<UiDispatcher>.Instance().Dispatch(() => TrackingLostPanel.TrackingRestored(true));
            }
        }
    }

    /// <summary>
    /// Sets the mode for collaboration without moving, hiding or showing any holder.
    /// </summary>
    public void _CollabSetRoomMode(RoomMode newMode)
    {
        _roomMode = newMode;
    }

    /// <summary>
    /// As host in a session, stores the pre-VR scale text and pose in the room; without a
    /// collaboration root transform the pose is stored as origin and identity.
    /// </summary>
    public void SaveLastTabletopToRoom()
    {
        var sessionMgr = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr;
        if (sessionMgr != null && sessionMgr.CurrentSession != null && sessionMgr.isHost())
        {
            var room = sessionMgr.CurrentSession as BrunoPhotonRoom;
            var scale = _preVRScaleString;
            var pos = Vector3.zero;
            var rot = Quaternion.identity;
            var rootTransform = UnitySingleton<BrunoCollaborationManager>.Instance().m_RootTransform;
            if (rootTransform != null)
            {
                pos = _preVRPos;
                rot = _preVRRotation;
            }

            room.SaveLastTabletop(pos, rot, scale);
        }
    }

    #endregion

    /// <summary>
    /// Only records the camera position in _lastCameraPos.
    /// </summary>
    void ApplyImmersiveStepMultiplier()
    {
        var camera = UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition();
        _lastCameraPos = camera;
    }

    /// <summary>
    /// Marks the data opened and saves it, then picks a loader by file type. Collada/KMZ and HoloZ
    /// files are first extracted, and the extracted path and narrower type are saved back, so a
    /// later open goes straight to the DAE or HoloZU branch. Each branch ends in LoadComplete or
    /// LoadCancelled.
    /// </summary>
    private void LoadModel(LoadInfo li, IProgressPanel progressPanel)
    {
        AnalyticsManager.StartEvent("LoadingModel");
        // A model opened into the room, from any source, is dated (its details page, "Recent").
        li.modelData.MarkOpened();
        DownloadManager.SaveModelData(li.modelData);
        var zFile = li.modelData.InternalDataFile;
        var modelType = li.modelData.OpenFileType;
        switch (modelType)
        {
            case BrunoModelData.ModelFileType.Collada:
            case BrunoModelData.ModelFileType.KMZ:
                progressPanel.SetProgress(SM.T("Opening file", "We are reading the file"), 0);
                // Extraction runs through StartCoroutineSync; a null path cancels the load.
                UnityUtils.StartCoroutineSync(ColladaLoader.ExtractAndFindFile(zFile, ".dae", (daeFile) =>
                {
                    if (daeFile == null)
                    {
                        LoadCancelled(li, null, progressPanel);
                        return;
                    }

                    li.modelData.InternalDataFile = daeFile;
                    li.modelData.OpenFileType = BrunoModelData.ModelFileType.DAE;
                    DownloadManager.SaveModelData(li.modelData);
                    LoadCollada(daeFile, li, progressPanel);
                }, progressPanel.SetProgress));
                break;
            case BrunoModelData.ModelFileType.DAE:
                LoadCollada(zFile, li, progressPanel);
                break;
            case BrunoModelData.ModelFileType.HoloZ:
                progressPanel.SetProgress(SM.T("Opening file", null), 0);
                // Times the extraction for the log line in the callback.
                var sw = Stopwatch.StartNew();
                StartCoroutine(ColladaLoader.ExtractAndFindFile(zFile, ".z", (extractedZuFile) =>
                {
                    Debug.Log($"ExtractAndFindFile: {sw.ElapsedMilliseconds}ms");
                    if (extractedZuFile == null)
                    {
                        LoadCancelled(li, null, progressPanel);
                        return;
                    }

                    li.modelData.InternalDataFile = extractedZuFile;
                    li.modelData.OpenFileType = BrunoModelData.ModelFileType.HoloZU;
                    DownloadManager.SaveModelData(li.modelData);
                    StartCoroutine(LoadHoloZU(extractedZuFile, li, progressPanel));
                }, progressPanel.SetProgress));
                break;
            case BrunoModelData.ModelFileType.HoloZU:
                var zuFile = li.modelData.InternalDataFile;
                StartCoroutine(LoadHoloZU(zuFile, li, progressPanel));
                break;
            case BrunoModelData.ModelFileType.SKP:
                var skpFile = li.modelData.InternalDataFile;
                StartCoroutine(LoadSKP(skpFile, li, progressPanel));
                break;
            case BrunoModelData.ModelFileType.BSQ:
                var bsqFile = li.modelData.InternalDataFile;
                StartCoroutine(LoadBSQ(bsqFile, li, progressPanel));
                break;
            case BrunoModelData.ModelFileType.PTS:
                var ptsFile = li.modelData.InternalDataFile;
                StartCoroutine(LoadPointCloud(ptsFile, li, progressPanel));
                break;
        }
    }

    /// <summary>
    /// The loader's result callback goes straight to LoadComplete.
    /// </summary>
    private void LoadCollada(string modelFile, LoadInfo li, IProgressPanel progressPanel)
    {
        var model = new ColladaLoader();
        StartCoroutine(model.LoadBackground(modelFile, res => LoadComplete(res, li, model, progressPanel), progressPanel.SetProgress));
    }

    /// <summary>
    /// Loads with the SKP entity prefab and materials, then attaches each direct child entity,
    /// merges children, tags entities drawn with the transparent shader, and broadcasts
    /// SKPLoadComplete before LoadComplete.
    /// </summary>
    private IEnumerator LoadBSQ(string file, LoadInfo li, IProgressPanel progressPanel)
    {
        progressPanel.SetProgress(SM.T("Loading file", null), 0);
        yield return null;

        // The instance's shader is kept so transparent entities can be recognized after the merge.
        var transMat = Instantiate(Resources.Load<Material>("SKPModel/TransparentMaterial"));
        var transMatShader = transMat.shader;
        var model = new BSQModel(
            false,
            Instantiate(Resources.Load<GameObject>("SKPModel/Entity")),
            Instantiate(Resources.Load<Material>("SKPModel/DefaultMaterial")),
            transMat,
            true,
            true);

        // Stays Cancelled unless the loader reports a result.
        var result = Result.Cancelled;
        yield return StartCoroutine(model.LoadModel(file, res => result = res, progressPanel.SetProgress));
        if (result.Failed())
        {
            LoadComplete(result, li, model, progressPanel);
            yield break;
        }

        var root = model.GetRootGameObject().transform;
        progressPanel.SetProgress(SM.T("Processing", "We are processing the model"), 0);
        var sw = Stopwatch.StartNew();
        // Yields once more than 30 ms have passed since the last yield, bounding the work per
        // frame; progress is child index over child count, so child 50 of 200 reports 0.25.
        for (long i = 0; i < root.childCount; i++)
        {
            var smallEntity = root.GetChild((int) i).GetComponent<SKPEntityBehavior>();
            if (smallEntity != null)
            {
                // Index is i + 1, so the first child gets 1.
                smallEntity.AttachBasic(i + 1);
            }

            progressPanel.SetProgress(null, (float) i / root.childCount);
            if (sw.ElapsedMilliseconds > 30)
            {
                yield return null;
                sw.Restart();
            }
        }

        yield return null;

        yield return StartCoroutine(SKPEntityBehavior.AttemptChildMerge(model.GetRootGameObject(), transMatShader));

        yield return null;

        var entities = root.GetComponentsInChildren<SKPEntityBehavior>();
        for (var i = 0; i < entities.Length; i++)
        {
            var entity = entities[i];
            var meshRenderer = entity.GetComponent<MeshRenderer>();
            if (meshRenderer == null)
            {
                continue;
            }

            // Tagged when any shared material uses the transparent material's shader.
            if (meshRenderer.sharedMaterials.Where(m => m.shader == transMatShader).Count() > 0)
            {
                entity.gameObject.AddComponent<SKPTransMesh>();
            }
        }

        root.BroadcastMessage("SKPLoadComplete", SendMessageOptions.DontRequireReceiver);

        LoadComplete(result, li, model, progressPanel);
    }

    /// <summary>
    /// Point cloud load with no preview argument; its result goes to LoadComplete unchanged.
    /// </summary>
    private IEnumerator LoadPointCloud(string file, LoadInfo li, IProgressPanel progressPanel)
    {
        progressPanel.SetProgress("Loading file", 0);
        yield return null;

        var model = new PCModel();

        var result = Result.Cancelled;
        yield return StartCoroutine(model.LoadModel(file, null, res => result = res, progressPanel.SetProgress));

        LoadComplete(result, li, model, progressPanel);
    }

    /// <summary>
    /// Reads the model file, then one layer file per model layer from a folder named after the file
    /// without its extension, then an optional entityinfo.json, and passes all of it to the model
    /// loader. A failed model or layer read cancels the whole load.
    /// </summary>
    private IEnumerator LoadHoloZU(string zFile, LoadInfo li, IProgressPanel progressPanel)
    {
        var settings = new ValnoTecSettings();
        var model = new ValnoTecModel(settings);

        ValnotecDownloadData suData = new ValnotecDownloadData();
        suData.m_sModelFilename = zFile;

        progressPanel.SetProgress(SM.T("Loading file", null), 0);
        yield return null;

        if (ValnotecModelIO.LoadModel(zFile, out suData.m_oValnotecModel).Failed())
        {
            LoadCancelled(li, model, progressPanel);
            yield break;
        }

        yield return null;

        progressPanel.SetProgress(
            SM.T("Loading layers", "We are loading the layers from the file"), 0);
        yield return null;

        suData.m_oValnotecLayers = new List<ValnotecLayer>();
        var pos = 0;
        foreach (var oValnotecLayer in suData.m_oValnotecModel.m_oLayers)
        {
            progressPanel.SetProgress(null, (float) pos / suData.m_oValnotecModel.m_oLayers.Count);
            // For "/d/house.zu" and layer 3 named "Roof" this gives "/d/house/3_Roof.l".
            var sLayerFilename = Path.Combine(Path.Combine(Path.GetDirectoryName(zFile),
                    Path.GetFileNameWithoutExtension(zFile)),
                oValnotecLayer.m_nEntityID + "_" + oValnotecLayer.m_sEntityName + ".l");
            // Path.Combine uses backslashes on Windows; these are turned into forward slashes.
            sLayerFilename = sLayerFilename.Replace("\\", "/");
            ValnotecLayer oDownloadedLayer = null;
            if (ValnotecModelIO.LoadLayer(sLayerFilename, out oDownloadedLayer).Failed())
            {
                LoadCancelled(li, model, progressPanel);
                yield break;
            }

            suData.m_oValnotecLayers.Add(oDownloadedLayer);
            pos++;
            yield return null;
        }

        var entityInfoFileName = Path.Combine(Path.Combine(Path.GetDirectoryName(zFile),
            Path.GetFileNameWithoutExtension(zFile)), "entityinfo.json");
        // Entity info is optional: a missing file, a failed read or invalid JSON leaves it unset,
        // and loading continues.
        if (PlatformUtils.DoesFileExist(entityInfoFileName))
        {
            try
            {
                var content = string.Empty;
                if (!PlatformUtils.ReadAllText(entityInfoFileName, out content).Failed())
                {
                    suData.m_oEntityInfo = JObject.Parse(content);
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        var oResult = Result.Cancelled;
        yield return StartCoroutine(model.LoadModel(suData, zFile, res => oResult = res,
            progressPanel.SetProgress));
        // The holder from LoadComplete, or null on failure, is stored on the model.
        model.ModelViewer = LoadComplete(oResult, li, model, progressPanel);
    }

    /// <summary>
    /// Passes the stored scale text as the preview scale, along with the downloaded preview.
    /// </summary>
    private IEnumerator LoadSKP(string zFile, LoadInfo li, IProgressPanel progressPanel)
    {
        var skpModel = new SKPModel();
        skpModel.PreviewScale = li.scale;

        var oResult = Result.Cancelled;
        yield return StartCoroutine(skpModel.LoadModel(zFile,
            DownloadManager.GetModelDataDownloadPreview(li.modelData), res => oResult = res,
            progressPanel.SetProgress));
        // A preview position replaces the requested position before LoadComplete places the
        // holder.
        if (skpModel.PreviewModelPosition != null)
        {
            li.position = skpModel.PreviewModelPosition.Value;
        }

        // On success the model's length unit becomes the room's display unit; unlisted units leave
        // the setting unchanged.
        if (oResult == Result.Success)
        {
            switch (skpModel.ModelLengthUnit)
            {
                case SKPModel.LengthUnit.Centimeters:
                    Singleton<RoomSettings>.Instance().DimensionUnits = DimensionUtils.DisplayUnits.Centimeters;
                    break;
                case SKPModel.LengthUnit.Inches:
                    Singleton<RoomSettings>.Instance().DimensionUnits = DimensionUtils.DisplayUnits.Inches;
                    break;
                case SKPModel.LengthUnit.Feet:
                    Singleton<RoomSettings>.Instance().DimensionUnits = DimensionUtils.DisplayUnits.Feet;
                    break;
                case SKPModel.LengthUnit.Millimeters:
                    Singleton<RoomSettings>.Instance().DimensionUnits = DimensionUtils.DisplayUnits.Millimeters;
                    break;
                case SKPModel.LengthUnit.Meters:
                    Singleton<RoomSettings>.Instance().DimensionUnits = DimensionUtils.DisplayUnits.Meters;
                    break;
                default:
                    break;
            }
        }

        skpModel.ModelViewer = LoadComplete(oResult, li, skpModel, progressPanel);
    }

    /// <summary>
    /// On failure cancels and returns null. Otherwise creates a Model_N object with a holder,
    /// places it, parents it under ModelRoot, moves it to the model layer and registers it under
    /// the model ID, then either waits for a pending upload or finishes directly.
    /// </summary>
    private BrunoModelHolder LoadComplete(Result loadResult, LoadInfo li, IModel model, IProgressPanel progressPanel)
    {
        if (loadResult.Failed())
        {
            LoadCancelled(li, model, progressPanel);
            return null;
        }

        // Post-increment, so the first holder is Model_0.
        var id = nextModelID++;

        var se = new GameObject($"Model_{id}", typeof(BrunoModelHolder));
        var mh = se.GetComponent<BrunoModelHolder>();
        mh.Data = li.modelData;
        mh.SetModel(model);
        var s = li.scale;
        // A model that supplies its own preview scale overrides the requested scale text.
        if (model is IPreviewScaleProvider)
        {
            s = (model as IPreviewScaleProvider).PreviewScale;
        }
        mh.SetModelPosition(li.position, li.rotation, s);

        // ModelRoot must be assigned before any load completes.
        mh.transform.parent = ModelRoot.transform;

        // Applied to the holder and everything under it at this point.
        SetLayerRecursively(se, _modelLayer);

        model.GetRootGameObject().SetActive(true);

        mh.LoadComplete();

        // A list is created for the first holder of an ID.
        if (!_activeModels.ContainsKey(li.modelData.ID))
        {
            _activeModels[li.modelData.ID] = new List<BrunoModelHolder>();
        }

        _activeModels[li.modelData.ID].Add(mh);

        model.ModelID = li.modelData.ID;

        // An empty, non-null file ID means a host upload is still pending; null or a real ID
        // finishes at once.
        if (li.modelData.UploadedFileId != null && li.modelData.UploadedFileId.Length == 0)
        {
            progressPanel.SetProgress(SM.T("Waiting for room to be ready...", null), -1);
            StartCoroutine(WaitForUploadToFinish(mh, li, model, progressPanel));
        }
        else
        {
            LoadAndUploadComplete(mh, li, model, progressPanel);
        }

        return mh;
    }

    /// <summary>
    /// Polls each frame until the upload callback sets a real ID or null. A cancelled panel removes
    /// the just-registered holder and cancels the load.
    /// </summary>
    private IEnumerator WaitForUploadToFinish(BrunoModelHolder modelHolder, LoadInfo li, IModel model,
        IProgressPanel progressPanel)
    {
        while (li.modelData.UploadedFileId != null && li.modelData.UploadedFileId.Length == 0)
        {
            if (progressPanel.DidCancel)
            {
                RemoveModelHolder(modelHolder);
                LoadCancelled(li, model, progressPanel);
                yield break;
            }

            yield return null;
        }

        LoadAndUploadComplete(modelHolder, li, model, progressPanel);
    }

    /// <summary>
    /// Polls while the intro carousel is open, closing the progress panel once the carousel says
    /// the model should show. A cancelled panel then clears the whole room, not just this holder.
    /// </summary>
    private IEnumerator WaitForCarouselToClose(BrunoModelHolder modelHolder, LoadInfo li, IModel model,
        IProgressPanel progressPanel)
    {
        while (IntroCarouselPanel.IsCarouselOpen)
        {
            if (IntroCarouselPanel.ShouldShowModel)
            {
                progressPanel.ClosePanel();
            }

            yield return null;
        }

        if (progressPanel.DidCancel)
        {
            ClearRoom();
            LoadCancelled(li, model, progressPanel);
        }
        else
        {
            LoadAndUploadCompleteImpl(modelHolder, li, model, progressPanel);
        }
    }

    /// <summary>
    /// Completion waits until the intro carousel closes.
    /// </summary>
    private void LoadAndUploadComplete(BrunoModelHolder modelHolder, LoadInfo li, IModel model,
        IProgressPanel progressPanel)
    {
        if (IntroCarouselPanel.IsCarouselOpen)
        {
            StartCoroutine(WaitForCarouselToClose(modelHolder, li, model, progressPanel));
        }
        else
        {
            LoadAndUploadCompleteImpl(modelHolder, li, model, progressPanel);
        }
    }

    /// <summary>
    /// Final success step: closes progress, announces the holder to the network, calls the caller's
    /// callback and ends the analytics event.
    /// </summary>
    private void LoadAndUploadCompleteImpl(BrunoModelHolder modelHolder, LoadInfo li, IModel model,
        IProgressPanel progressPanel)
    {
        progressPanel.ClosePanel();

        RaiseAddNetwork(modelHolder, li.modelData);

        if (li.loadComplete != null)
        {
            li.loadComplete(modelHolder);
        }

        AnalyticsManager.EndEvent("LoadingModel");
    }

    /// <summary>
    /// Shared failure path: closes the carousel and progress panel, destroys the model's root
    /// object, notifies the state machine, calls the callback with null and ends the analytics
    /// event. model and progressPanel may be null.
    /// </summary>
    private void LoadCancelled(LoadInfo loadInfo, IModel model, IProgressPanel progressPanel)
    {
        IntroCarouselPanel.CloseActivePanel();

        if (progressPanel != null)
        {
            progressPanel.ClosePanel();
        }

        if (model != null && model.GetRootGameObject() != null)
        {
            Destroy(model.GetRootGameObject());
        }

        // A joined guest that cannot load the model leaves the session; a host stays.
        if (UnitySingleton<BrunoCollaborationManager>.Instance().IsJoined &&
            !UnitySingleton<BrunoCollaborationManager>.Instance().isHost())
        {
            var sessionMgr = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr;
            if (sessionMgr != null)
            {
                sessionMgr.LeaveSession();
            }
        }

        // Embedded builds report the unload and clear the room straight away; otherwise a cancel
        // input is dispatched.
        if (EmbeddedHelper.IsEmbedded)
        {
            EmbeddedHelper.ModelUnloaded();
            StateManager.Instance().Notify(SM_INPUT.RoomCleared);
        }
        else
        {
            StateManager.Instance().NotifyDispatched(SM_INPUT.Cancel);
        }

        if (loadInfo != null && loadInfo.loadComplete != null)
        {
            loadInfo.loadComplete(null);
        }

        AnalyticsManager.EndEvent("LoadingModel");
    }

    /// <summary>
    /// Does nothing without subscribers. A host whose upload ended with a null ID gets a toast and
    /// leaves the session; otherwise subscribers get the uploaded file ID, or the model ID when
    /// there is no upload ID.
    /// </summary>
    public void RaiseAddNetwork(BrunoModelHolder modelHolder, BrunoModelData modelData)
    {
        if (EventAddNetWorkObserver != null)
        {
            if (UnitySingleton<BrunoCollaborationManager>.Instance().isHost() && modelData.UploadedFileId == null)
            {
                ToastPanel.Toast(SM.T("Unable to complete room initialization", null), Color.red, 3.0f);
                var sessionMgr = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr;
                if (sessionMgr != null)
                {
                    UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr.LeaveSession();
                }
            }
            else
            {
                EventAddNetWorkObserver(modelHolder, modelData.NetworkId,
                    modelData.UploadedFileId ?? modelData.ID);
            }
        }
    }

    /// <summary>
    /// Disables every holder's bounding box and reports whether any was enabled; each holder's
    /// model root is expected to carry a BoundBoxes_BoundBox.
    /// </summary>
    private bool ClearSelection()
    {
        var ret = false;
        foreach (var lst in _activeModels.Values)
        {
            foreach (var mh in lst)
            {
                var boundBox = mh.GetModel().GetRootGameObject().GetComponent<BoundBoxes_BoundBox>();
                ret |= boundBox.enabled;
                boundBox.enabled = false;
            }
        }

        return ret;
    }

    /// <summary>
    /// Hit test for an explore-mode tap. A model hit, when moving around is allowed, starts
    /// manipulation on the hit holder; otherwise the main menu opens unless the tap just deselected
    /// a box.
    /// </summary>
    private void OnSelectTabletop()
    {
        // This resets the bounding box rollover state
        var deselected = ClearSelection();

        var ray = UnitySingleton<InputManager>.Instance().GetCurrentRay();
        // 1 << _modelLayer turns the layer index into a one-layer mask; layer 8 gives 256.
        var hit = RaycastUtils.RayCastModel(ray, 1 << _modelLayer, _modelLayer);
        if (Singleton<RemoteRegistrationManager>.Instance().CanMoveAround && hit != null)
        {
            var box = hit.Value.transform.gameObject.GetComponentInParent<BoundBoxes_BoundBox>();
            if (box != null)
            {
                // With more than one model loaded, the hit model's box is switched off.
                if (GetModelCount() > 1)
                {
                    box.enabled = false;
                }

                StartManipulation(box.gameObject.GetComponentInParent<BrunoModelHolder>());
            }
        }
        else if (!deselected)
        {
            ShowMainMenuPanel();
        }
    }

    /// <summary>
    /// With the room tabs open, runs their global back action; otherwise opens the manipulation
    /// menu for the model unless one is already open.
    /// </summary>
    private void ShowManipulationPanel(BrunoModelHolder selectedModel)
    {
        var selectionPanel = MainWindowPanel.FindPanel<BrunoRoomTabs>();
        var modelPanel = MainWindowPanel.FindPanel<ManipulateTabs>();
        if (selectionPanel != null)
        {
            selectionPanel.OnGlobalBackSelected();
        }
        else if (modelPanel == null)
        {
            MainWindowPanel.Load<TabbedMenuTool>().AttachProvider<ManipulateTabs>().Attach(selectedModel);
        }
    }

    /// <summary>
    /// Closes the room tabs if they are open. If the manipulation menu is open, in side tagalong
    /// mode it closes when in view and is brought to the front otherwise, and any other mode
    /// changes nothing. With neither open, opens a menu of MenuType attached to the first holder.
    /// </summary>
    private void ToggleMainMenuPanel<MenuType>() where MenuType : Component, ITabbedMenuProvider, IModelHolderAttachment
    {
        {
            var selectionPanel = MainWindowPanel.FindPanel<BrunoRoomTabs>();
            if (selectionPanel != null)
            {
                selectionPanel.TabMenu.ClosePanel();
                return;
            }
        }
        {
            var modelPanel = MainWindowPanel.FindPanel<ManipulateTabs>();
            if (modelPanel != null)
            {
                // Perform a "back" from Edit/Done Editing info
                var carousel = modelPanel.GetComponentInParent<LazyTagalong>();
                if (carousel != null)
                {
                    if (carousel.TagalongMode == LazyTagalong.TagMode.OffToSide && carousel.SideState == LazyTagalong.StatesToSide.InView)
                    {
                        modelPanel.TabMenu.ClosePanel();
                        return;
                    }
                    if (carousel.TagalongMode == LazyTagalong.TagMode.OffToSide && carousel.SideState != LazyTagalong.StatesToSide.InView)
                    {
                        carousel.BringToFront();
                        return;
                    }
                }

                return;
            }
        }

        if (!HideManipulationPanel())
        {
            var menu = MainWindowPanel.Load<TabbedMenuTool>().AttachProvider<MenuType>();
            menu.Attach(GetFirstModelHolder());
        }
    }

    /// <summary>
    /// Closes the room tabs, or else the manipulation menu, and returns whether one was closed.
    /// </summary>
    public bool HideManipulationPanel()
    {
        var selectionPanel = MainWindowPanel.FindPanel<BrunoRoomTabs>();
        var modelPanel = MainWindowPanel.FindPanel<ManipulateTabs>();
        if (selectionPanel != null)
        {
            selectionPanel.TabMenu.ClosePanel();
            return true;
        }

        if (modelPanel != null)
        {
            modelPanel.TabMenu.ClosePanel();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Without the single tool panel, forwards to an open manipulation menu, or opens the room tabs
    /// for the first holder when neither is open.
    /// </summary>
    private void ShowMainMenuPanel()
    {
        if (UseSingleToolPanel)
        {
            ToggleMainMenuPanel<ManipulateTabs>();
        }
        else
        {
            var selectionPanel = MainWindowPanel.FindPanel<BrunoRoomTabs>();
            var modelOptionsPanel = MainWindowPanel.FindPanel<ManipulateTabs>();
            if (modelOptionsPanel != null)
            {
                modelOptionsPanel.OnMenuSelected();
            }
            else if (selectionPanel == null)
            {
                MainWindowPanel.Load<TabbedMenuTool>().AttachProvider<BrunoRoomTabs>().Attach(GetFirstModelHolder());
            }
        }
    }

    /// <summary>
    /// Opening is dispatched through the UI dispatcher instead of running inline.
    /// </summary>
    public void StartManipulation(BrunoModelHolder selectedModel)
    {
        UnitySingleton<UiDispatcher>.Instance().Dispatch(() => { ShowManipulationPanel(selectedModel); });
    }

    #region manipulation

    /// <summary>
    /// Removes the holder from every ID list and leaves the key, possibly with an empty list; then
    /// notifies the network and destroys it as DestroyModelHolder does.
    /// </summary>
    private void ModelOptions_OnModelDeleted(ModelHolder model)
    {
        foreach (var lst in _activeModels.Values)
        {
            lst.Remove(model as BrunoModelHolder);
        }

        if (EventDeleteNetworkEntities != null)
        {
            EventDeleteNetworkEntities(model);
        }

        model.ClearModel();
        Destroy(model.gameObject);
    }

    public void RemoveModelHolder(ModelHolder model)
    {
        ModelOptions_OnModelDeleted(model);
    }

    #endregion

    #region Collaborate

    /// <summary>
    /// While a session is active, sends the gaze ray in the first model's parent space along with
    /// its ID and scale text, on a random share of frames. The chance is 1 in max(3, participants):
    /// 1/3 with two participants, 1/5 with five.
    /// </summary>
    private void BroadcastGaze()
    {
        if (Singleton<RemoteRegistrationManager>.Instance().State == RemoteRegistrationManager.RegistrationState
                .SessionActive &&
            (int) (Mathf.Max(3, Singleton<RemoteRegistrationManager>.Instance().GetNumRoomParticipants()) *
                   UnityEngine.Random.value) == 0)
        {
            var hit = GetFirstModelHolder();
            if (hit != null)
            {
                var gazeRay = UnitySingleton<InputManager>.Instance().GetCurrentRay();
                // Converting into the model root's parent space makes the ray relative to the
                // model's placement instead of world space.
                var modelSpaceRoot = hit.GetModel().GetRootGameObject().transform.parent;
                Singleton<RemoteRegistrationManager>.Instance().BroadcastGaze(
                    new Ray(modelSpaceRoot.InverseTransformPoint(gazeRay.origin),
                        modelSpaceRoot.InverseTransformDirection(gazeRay.direction)),
                    hit.GetModel().ModelID,
                    hit.GetModelScaleText());
            }
        }
    }

    /// <summary>
    /// Sends the manipulated model's state every frame while a session is active.
    /// </summary>
    private void BroadcastManipulation()
    {
        if (_manipulatedModel != null && Singleton<RemoteRegistrationManager>.Instance()
                .State == RemoteRegistrationManager.RegistrationState.SessionActive)
        {
            Singleton<RemoteRegistrationManager>.Instance().BroadcastModelUpdate(_manipulatedModel);
        }
    }

    #endregion
}
