/*
 * Runs a Photon-based collaboration session for a Unity scene singleton: it creates and tears down
 * a BrunoPhotonSessionManager, receives its callbacks through ICollaborationNotifier, and
 * re-raises them as collaboration-status, session-status and user-change events.
 * StartCollaborationSetup must run first, because it wires the RoomManager network-entity events
 * and the users-changed handler that keeps the local-user scan current. A peer counts as local
 * when a server reached at its LocalIP reports a serverid equal to the peer's Name. These results
 * are cached per IP and shared between network callbacks and the UI thread under locks. The class
 * also maps points and rotations from another user's registration frame into the local one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;
using PRIROVEX;
using PRIROVEX.Collaboration;
using UnityEngine;

/// <summary>
/// Acts as the notifier passed to each new session manager, so the On* methods below are its
/// callbacks.
/// </summary>
public class BrunoCollaborationManager : UnitySingleton<BrunoCollaborationManager>, ICollaborationNotifier {
    public bool AllowCollaboration = true;
    /// <summary>
    /// Set to this object's transform by AttachToModel and cleared by DetachFromModel.
    /// </summary>
    public Transform m_RootTransform;
    BrunoPhotonSessionManager m_SessionMgr;

    public delegate void OnCollaborationSetupEvent(CollaborationConstants.CollaborationStatus status);

    public event OnCollaborationSetupEvent EventCollaborationStatus;

    public delegate void OnSessionStatusEvent(CollaborationConstants.SessionStatus status);

    public event OnSessionStatusEvent EventSessionStatus;
    /// <summary>
    /// Starts as disrupted, so a disruption reported before any ready or refreshed status shows no
    /// toast.
    /// </summary>
    private CollaborationConstants.CollaborationStatus _previousState = CollaborationConstants.CollaborationStatus.kCollaborationDisrupted;

    public BrunoPhotonSessionManager SessionMgr {
        get { return m_SessionMgr; }
        set { m_SessionMgr = value; }
    }

    public bool IsConnected {
        get { return SessionMgr != null && SessionMgr.IsConnected(); }
    }

    public bool IsJoined {
        get { return SessionMgr != null && SessionMgr.CurrentSession != null; }
    }

    public bool IsSupported {
        get { return AllowCollaboration; }
    }

    /// <summary>
    /// If already connected, it reports ready at once and keeps the current manager. Otherwise any
    /// old manager is shut down and a new one starts connecting, and readiness arrives later
    /// through OnCollaborationSetupReady.
    /// </summary>
    public void StartCollaborationSetup(string OwnerName) {
        if (IsConnected) {
            OnCollaborationSetupReady();
        } else {
            // ShutDown also removes the RoomManager and user handlers, which are added again
            // below.
            if (SessionMgr != null)
                ShutDown();
            SessionMgr = new BrunoPhotonSessionManager(this);
            SessionMgr.hostName = OwnerName;
            SessionMgr.ConnectToServer();
        }
        // Removing each handler before adding it keeps repeated setup calls from stacking
        // duplicate subscriptions.
        SessionMgr.HandleEventRecieved -= HandleCollaborationEvent;
        SessionMgr.HandleEventRecieved += HandleCollaborationEvent;
        UnitySingleton<RoomManager>.Instance().EventAddNetWorkObserver -= AddModelNetWorkOberserver;
        UnitySingleton<RoomManager>.Instance().EventAddNetWorkObserver += AddModelNetWorkOberserver;
        UnitySingleton<RoomManager>.Instance().EventDeleteNetworkEntities -= DeleteModelNetworkObserver;
        UnitySingleton<RoomManager>.Instance().EventDeleteNetworkEntities += DeleteModelNetworkObserver;

        EventUsersChanged -= BrunoCollaborationManager_EventUsersChanged;
        EventUsersChanged += BrunoCollaborationManager_EventUsersChanged;
    }

    public void ShutDown() {
        // SessionMgr is cleared before session.ShutDown runs, so a disruption callback raised
        // during shutdown sees no manager and skips its toast.
        var session = SessionMgr;
        if (session != null) {
            session.HandleEventRecieved -= HandleCollaborationEvent;
            SessionMgr = null;
            session.ShutDown();
        }
        UnitySingleton<RoomManager>.Instance().EventAddNetWorkObserver -= AddModelNetWorkOberserver;
        UnitySingleton<RoomManager>.Instance().EventDeleteNetworkEntities -= DeleteModelNetworkObserver;

        EventUsersChanged -= BrunoCollaborationManager_EventUsersChanged;

    }

    public void RequestHostOwnership() {
        // Needs a manager created by StartCollaborationSetup.
        SessionMgr.RequestHostOwnership();
    }

    public bool CheckIsPresenter(ModelHolder holder) {
        // With no manager, every holder counts as presented by us.
        return SessionMgr == null || SessionMgr.checkIsPresenter(holder);
    }

    public bool isHost() {
        return SessionMgr != null && SessionMgr.isHost();
    }

    public bool CanManipulateModel() {
        // Outside a session anyone may act; inside one, only the host may.
        return !IsJoined || isHost();
    }

    public bool CanLoadModel() {
        return !IsJoined || isHost();
    }

    public void sendCollaborationEvent(CollaborationConstants.CollaborationEvents collaborationEvent, object metaData, bool isReliable, RaiseEventOptions options) {
        if (SessionMgr != null) {
            // With no manager the event is dropped without error.
            SessionMgr.sendCollaborationEvent(collaborationEvent, metaData, isReliable, options);
        }
    }

    // MARK: - Collaboration Create Model
    void AddModelNetWorkOberserver(ModelHolder modelHolder, int networkID, string modelPath) {
        // Network entities are created only while in a session, but deletion needs only a manager,
        // so it also runs between sessions.
        if (IsJoined) {
            SessionMgr.CreateModelNetworkEntity(modelHolder, networkID, modelPath);
        }
    }

    void DeleteModelNetworkObserver(ModelHolder holder) {
        if (SessionMgr != null) {
            SessionMgr.DeleteModelNetworkEntity(holder);
        }
    }

    // MARK: - Collaboration Events
    bool _isShowingRequestPrompt = false;
    /// <summary>
    /// For kChangeHost, values[0] is shown as the requester's name and values[1] is cast to int and
    /// passed to SetHost. Only one prompt is shown at a time, and requests arriving while it is
    /// open are dropped rather than queued. Both buttons clear the flag. Event types other than
    /// these two are ignored.
    /// </summary>
    void HandleCollaborationEvent(CollaborationConstants.CollaborationEvents eventType, params object[] values) {
        switch (eventType) {
            case CollaborationConstants.CollaborationEvents.kChangeHost:
                if (!_isShowingRequestPrompt) {
                    _isShowingRequestPrompt = true;

                    MessageBoxPanel.ShowYesNo(null, string.Format(SM.T("Presenter Request from {0}. Change presenter?", "The placeholder will be a username"), values[0].ToString()), delegate {
                                                  var result = SessionMgr.SetHost((int)values[1]);
                                                  _isShowingRequestPrompt = false;
                                              }, delegate {
                                                  _isShowingRequestPrompt = false;
                                              });
                }
                break;
            case CollaborationConstants.CollaborationEvents.kSayHello:
                MessageBoxPanel.ShowOK(null, string.Format(SM.T("Message from Presenter: {0}", null), values[0].ToString()), null);
                break;
        }
    }

    public void OnCollaborationSetupReady() {
        if (EventCollaborationStatus != null) {
            EventCollaborationStatus(CollaborationConstants.CollaborationStatus.kCollaborationReady);
        }
        _previousState = CollaborationConstants.CollaborationStatus.kCollaborationReady;
    }

    /// <summary>
    /// The toast appears only with a live manager and a previous state of ready or refreshed, so
    /// back-to-back disruptions produce one toast. The session is reset before listeners hear of
    /// the disruption.
    /// </summary>
    public void OnCollbaorationSetupDisrupted() {
        if (SessionMgr != null) {
            if (_previousState == CollaborationConstants.CollaborationStatus.kCollaborationReady || _previousState == CollaborationConstants.CollaborationStatus.kCollaborationSessionsRefreshed) {
                StatusPanelManager.Toast(SM.T("Collaboration Setup Disrupted", null), Color.red, 2.0f);
            }
        }
        _ResetSession();

        if (EventCollaborationStatus != null) {
            EventCollaborationStatus(CollaborationConstants.CollaborationStatus.kCollaborationDisrupted);
        }
        _previousState = CollaborationConstants.CollaborationStatus.kCollaborationDisrupted;
    }

    public void OnSessionListRefreshed() {
        if (EventCollaborationStatus != null) {
            EventCollaborationStatus(CollaborationConstants.CollaborationStatus.kCollaborationSessionsRefreshed);
        }
        _previousState = CollaborationConstants.CollaborationStatus.kCollaborationSessionsRefreshed;
    }

    /// <summary>
    /// SetCurrentSession runs before the avatar is created and before _RefreshLocalUsers, which
    /// does nothing unless a current session is set.
    /// </summary>
    public void OnSessionJoined() {
        StatusPanelManager.Toast(SM.T("You have joined the room", "Here room is a collaboration session"), Color.green, 2.0f);
        SessionMgr.SetCurrentSession();
        SessionMgr.CreateAvatar();
        if (EventSessionStatus != null) {
            EventSessionStatus(CollaborationConstants.SessionStatus.kSessionJoined);
        }

        _RefreshLocalUsers();
    }

    /// <summary>
    /// Clears our placement, drops the current session, returns this object to the origin and
    /// empties the local-scan caches, so the next session scans every IP again.
    /// </summary>
    void _ResetSession() {
        var me = Me();
        if (me != null) {
            me.PlacementPos = null;
            me.PlacementRot = null;
            me.PlacedModel = null;
        }

        var sessionMgr = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr;
        if (sessionMgr != null) {
            sessionMgr.CurrentSession = null;
        }
        DetachFromModel();

        _scannedIps.Clear();
        _isScanning.Clear();
    }

    public void OnSessionLeft() {
        StatusPanelManager.Toast(SM.T("You have left the room", null), Color.red, 2.0f);
        _ResetSession();
        if (EventSessionStatus != null) {
            EventSessionStatus(CollaborationConstants.SessionStatus.kSessionLeft);
        }
    }

    /// <summary>
    /// Listeners get kSessionLeft here too, so a destroyed room and a left room look the same to
    /// them.
    /// </summary>
    public void OnSessionDestroyed() {
        StatusPanelManager.Toast(SM.T("Room Destroyed", "The room no longer exists"), Color.red, 2.0f);

        _ResetSession();

        if (EventSessionStatus != null) {
            EventSessionStatus(CollaborationConstants.SessionStatus.kSessionLeft);
        }
    }

    public void OnSessionCreated() {
        StatusPanelManager.Toast(SM.T("Room Created", null), Color.green, 2.0f);

        if (EventSessionStatus != null) {
            EventSessionStatus(CollaborationConstants.SessionStatus.kSessionCreated);
        }
    }

    public event Action<BrunoPhotonUser> EventUsersChanged;

    public void OnUserJoined(PRIROVEX.Collaboration.UserEntity user) {
        Debug.Log("Player joined " + user.Name + "-" + user.UID);
        var cs = CurrentSession();
        if (cs != null) {
            cs.GetUsersList();
        }

        if (EventUsersChanged != null) {
            // Subscribers receive null if the user is not a BrunoPhotonUser.
            EventUsersChanged(user as BrunoPhotonUser);
        }
    }

    public void OnUserLeft(PRIROVEX.Collaboration.UserEntity user) {
        Debug.Log("Player Left " + user.Name + "-" + user.UID);

        // Removing the departed user's IP from both caches forces a fresh scan if that address
        // appears again.
        var bUser = user as BrunoPhotonUser;
        if (bUser.LocalIP != null) {
            lock (_scannedIps) {
                _scannedIps.Remove(bUser.LocalIP);
            }
            lock (_isScanning) {
                _isScanning.Remove(bUser.LocalIP);
            }
        }
        var session = CurrentSession();
        // If the leaving user had placed the model, the remaining users that share its
        // RegistrationThumbnail and have a placement pose are sorted by UID, and the lowest one
        // takes over. For example, if UID 3 leaves and users 7 and 5 qualify, the order is 5 then
        // 7, and only user 5 sets PlacedModel if it is us.
        if (bUser.PlacedModel.HasValue) {
            if (bUser.PlacedModel.Value) {
                if (session != null) {
                    var placedUsers = session.GetUsersList().Cast<BrunoPhotonUser>().Where(u => u.RegistrationThumbnail != null && u.RegistrationThumbnail == bUser.RegistrationThumbnail && u.UID != bUser.UID && u.PlacementPos != null && u.PlacementRot != null).ToList();
                    placedUsers.Sort((a, b) => a.UID.CompareTo(b.UID));
                    if (placedUsers.Count > 0 && placedUsers[0].UID == Me().UID) {
                        Me().PlacedModel = true;
                    }
                }
            }
        }

        if (EventUsersChanged != null) {
            EventUsersChanged(bUser);
        }
    }

    public void OnUserChanged(PRIROVEX.Collaboration.UserEntity user) {
        Debug.Log("Player changed " + user.Name + "-" + user.UID);

        if (EventUsersChanged != null) {
            EventUsersChanged(user as BrunoPhotonUser);
        }
    }

    public void OnHostChanged(PRIROVEX.Collaboration.UserEntity user) {
      // The third format argument has no placeholder and does not appear in the text.
      StatusPanelManager.Toast(
        string.Format(SM.T("{0} is now the Presenter.", null), (user as BrunoPhotonUser).VisibleName, "The placeholder will be a username, and presenter refers to someone who has control of the collaboration session"),
        Color.green, 2.0f);

        if (EventUsersChanged != null) {
            EventUsersChanged(user as BrunoPhotonUser);
        }
    }

    public BrunoPhotonRoom CurrentSession() {
        if (SessionMgr == null) {
            return null;
        }
        return SessionMgr.CurrentSession as BrunoPhotonRoom;
    }

    // MARK: - Derived Methods
    public BrunoPhotonUser Me() {
        if (SessionMgr == null) {
            var p = PhotonNetwork.player;
            var us = new BrunoPhotonUser(p);
            return us;
        }
        return SessionMgr.Me() as BrunoPhotonUser;
    }

    /// <summary>
    /// Maps an IP to whether its server's serverid matched the user's Name when it was last
    /// scanned.
    /// </summary>
    Dictionary<string, bool> _scannedIps = new Dictionary<string, bool>();
    /// <summary>
    /// IPs with a server request in flight. A second scan of the same IP waits for the first to
    /// finish.
    /// </summary>
    HashSet<string> _isScanning = new HashSet<string>();
    /// <summary>
    /// Callbacks waiting for a result, keyed by user UID. One result answers all of them at once.
    /// </summary>
    Dictionary<int, List<Action<bool>>> _callbackRequests = new Dictionary<int, List<Action<bool>>>();
    /// <summary>
    /// A null callback only triggers the scan. reScan asks the server again even when a cached
    /// answer is given first.
    /// </summary>
    public void CheckIsLocalUser(BrunoPhotonUser user, bool reScan, Action<bool> isLocalResult) {
        if (isLocalResult != null) {
            List<Action<bool>> requests;
            if (!_callbackRequests.TryGetValue(user.UID, out requests)) {
                requests = new List<Action<bool>>();
            }
            requests.Add(isLocalResult);
            _callbackRequests[user.UID] = requests;
        }

        _CheckIsLocalUserImpl(user, reScan);
    }

    /// <summary>
    /// Every queued callback for the UID gets the same result, and the list is then removed, so
    /// each callback fires at most once.
    /// </summary>
    void _CheckDone(BrunoPhotonUser user, bool result) {
        List<Action<bool>> requests;
        if (_callbackRequests.TryGetValue(user.UID, out requests)) {
            requests.ForEach(delegate(Action<bool> callback) { callback(result); });
        }
        _callbackRequests.Remove(user.UID);
    }

    /// <summary>
    /// Users without an IP answer false at once. A cached IP answers from the cache and stops
    /// unless reScan is set. If a request for the IP is already in flight, this call returns, and
    /// queued callbacks wait for a later _CheckDone for this UID.
    /// </summary>
    void _CheckIsLocalUserImpl(BrunoPhotonUser user, bool reScan) {
        bool hasScanned = false;
        string ip = user.LocalIP;
        if (ip == null) {
            _CheckDone(user, false);
            return;
        }
        var prevResult = false;
        lock (_scannedIps) {
            hasScanned = _scannedIps.ContainsKey(ip);
            if (hasScanned) {
                prevResult = _scannedIps[ip];
            }
        }
        if (hasScanned) {
            _CheckDone(user, prevResult);
            if (!reScan) {
                return;
            }
        }

        lock (_isScanning) {
            if (_isScanning.Contains(user.LocalIP)) {
                return;
            }
            _isScanning.Add(user.LocalIP);
        }

        var userName = user.Name;
        UnitySingleton<BrunoServer>.Instance().GetServerInfo(user.LocalIP, delegate(JObject resp) {
            // If the IP left _isScanning while the request was out, for example because the user
            // left or the session was reset, the response is ignored.
            lock (_isScanning) {
                if (!_isScanning.Contains(user.LocalIP)) {
                    return;
                }
            }
            // The IP is removed from the in-flight set on the UI thread, so another scan of it
            // cannot start until that dispatch runs.
            UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate {
                lock (_isScanning) {
                    _isScanning.Remove(user.LocalIP);
                }
            });

            var result = false;
            // A missing or mismatched serverid on a rescan keeps the cached value and ends without
            // calling _CheckDone, because callers already received the cached answer.
            if (resp == null || resp["serverid"] == null || resp["serverid"].Value<string>() != userName) {
                if (hasScanned) {
                    return;
                }
                result = false;
            } else {
                result = true;
            }

            lock (_scannedIps) {
                _scannedIps[ip] = result;
            }

            UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate {
                // The avatar is muted only when the user newly turns out to be local. hs false or
                // pr false with r true mutes the avatar, while hs true, pr true leaves the audio
                // alone.
                if (!hasScanned || !prevResult) {
                    if (result) {
                        Debug.Log(string.Format("{3} result: hs: {0} pr {1} r {2}", hasScanned, prevResult, result, ip));
                        // if this is a result and we thought it was cloud, mute them first
                        var controller = user.FindAvatarController();
                        if (controller != null) {
                            controller.AudioActive = false;
                        }
                    }
                }
                _CheckDone(user, result);
            });
        });
    }

    /// <summary>
    /// Any user join, leave, change or host change rescans every user in the session.
    /// </summary>
    void BrunoCollaborationManager_EventUsersChanged(BrunoPhotonUser user) {
        _RefreshLocalUsers();
    }

    void _RefreshLocalUsers() {
        if (IsJoined) {
            var cs = CurrentSession();
            foreach (PRIROVEX.Collaboration.UserEntity u in cs.GetUsersList()) {
                var user = u as BrunoPhotonUser;
                CheckIsLocalUser(user, true, null);
            }
        }
    }

    /// <summary>
    /// Returns only users whose IP has a cached true result, so users not yet scanned are left out.
    /// Our own entry is excluded by matching Name, and onlyRegistered drops users without a
    /// RegistrationThumbnail.
    /// </summary>
    public BrunoPhotonUser[] GetLocalUsers(bool includeMe, bool onlyRegistered) {
        List<BrunoPhotonUser> users = new List<BrunoPhotonUser>();
        var session = CurrentSession();
        if (session != null) {
            var me = Me();
            foreach (PRIROVEX.Collaboration.UserEntity u in session.GetUsersList()) {
                var user = u as BrunoPhotonUser;
                if (!includeMe && user.Name == me.Name) {
                    continue;
                }
                if (onlyRegistered && user.RegistrationThumbnail == null) {
                    continue;
                }

                lock (_scannedIps) {
                    var result = false;
                    if (user.LocalIP != null && _scannedIps.TryGetValue(user.LocalIP, out result)) {
                        if (result) {
                            users.Add(user);
                        }
                    }
                }
            }
        }

        // Hosts come first, then users in VisibleName order. For example, non-host "Bo", host "Cy"
        // and non-host "Al" sort as Cy, Al, Bo.
        users.Sort((a, b) => a.IsHost() && !b.IsHost() ? -1 : b.IsHost() && !a.IsHost() ? 1 : a.VisibleName.CompareTo(b.VisibleName));
        return users.ToArray();
    }

    public void AttachToModel(ModelHolder model) {
        // Does nothing if the model or its move object is missing. Otherwise this object takes the
        // model's pose, becomes the root and the tabletop is saved.
        if (model != null && model.GetMoveGameObject() != null) {
            gameObject.transform.position = model.GetModelPosition();
            gameObject.transform.rotation = model.GetModelRotation();

            m_RootTransform = gameObject.transform;
            UnitySingleton<RoomManager>.Instance().SaveLastTabletopToRoom();
        }
    }

    /// <summary>
    /// Also called from _ResetSession, so leaving a session puts this object back at the origin.
    /// </summary>
    public void DetachFromModel() {
        transform.position = Vector3.zero;
        transform.rotation = Quaternion.identity;
        m_RootTransform = null;
    }

    /// <summary>
    /// The rotation turns the foreign registration normal onto ours. Both users must have
    /// RegistrationNormal set.
    /// </summary>
    Quaternion GetRotation(BrunoPhotonUser foreignReg) {
        var local = Me();
        if (local == null) {
            return Quaternion.identity;
        }
        return Quaternion.FromToRotation(foreignReg.RegistrationNormal.Value, local.RegistrationNormal.Value);
    }

    /// <summary>
    /// The offset is chosen so the foreign registration point lands on ours: R * fp + (lp - R * fp)
    /// equals lp.
    /// </summary>
    Vector3 GetOffset(BrunoPhotonUser foreignReg) {
        var local = Me();
        if (local == null) {
            return Vector3.zero;
        }
        return local.RegistrationPos.Value - GetRotation(foreignReg) * foreignReg.RegistrationPos.Value;
    }

    /// <summary>
    /// Transforms a point in anothers space to a point in our space based on our registration points and rotations.
    /// </summary>
    /// <returns>Our Point Equivalent.</returns>
    /// <param name="foreignPt">Point from anothers Space.</param>
    /// <param name="foreignReg">Foriegn reg.</param>
    public Vector3 GetLocalPoint(Vector3 foreignPt, BrunoPhotonUser foreignReg) {
        // Each call fetches Me() and computes the rotation twice, once directly and once inside
        // GetOffset.
        return GetRotation(foreignReg) * foreignPt + GetOffset(foreignReg);
    }

    /// <summary>
    /// Transforms a rotation in anothers space to a rotation in our space based on our registration points and rotations.
    /// </summary>
    /// <returns>Our Rotation Equivalent.</returns>
    /// <param name="foreignRot">Foriegn Quaternion.</param>
    /// <param name="foreignReg">Foriegn reg.</param>
    public Quaternion GetLocalRotation(Quaternion foreignRot, BrunoPhotonUser foreignReg) {
        // The registration rotation is multiplied on the left of foreignRot.
        return GetRotation(foreignReg) * foreignRot;
    }
}
