/*
 * Drives the collaboration tab. It connects to the collaboration service when the tab is selected,
 * lists joinable rooms, lets the user create, join or leave a session, and shows participants with
 * microphone, gaze and presenter controls once joined. OnTabSelected subscribes to the
 * collaboration manager's status, session and user events and starts setup, and the three handlers
 * then switch the panels between the waiting, room-list and active-session views. Room security
 * (Public, Restricted, Private) and the PIN live in _currSecurity and RoomPINText while no session
 * exists, are passed to CreateSession when one starts, and are written to the current room by
 * _SaveRoomSecurity afterwards. Static helpers run spatial registration, so co-located users share
 * an anchor, and reapply a placed model's position from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using PRIROVEX.Collaboration;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Acts both as a tab in the tab bar and as the data delegate of the AdvancedImageList, which shows
/// joinable rooms before a session and participants during one.
/// </summary>
public class CollaborationTab : TabItemBase, IAdvancedImageListDelegate
{
  /// <summary>
  /// Shared list: rooms while outside a session, participants inside one.
  /// </summary>
  public AdvancedImageList RoomDisplay;
  public NumPadInputField RoomPinInput;

  public TabItemButton PublicTabButton;
  public TabItemButton PrivateTabButton;

  public Text ConnectionError;
  public Toggle RoomSecurityPublicToggle;
  public Toggle RoomSecurityRestrictedToggle;
  public Toggle RoomSecurityPrivateToggle;
  public Text RegisterRoomText;

  public Text RoomPINText;

  public Sprite MicrophoneOnImage;
  public Sprite MicrophoneOffImage;
  public Image MicrophoneImage;

  public Sprite GazeOnImage;
  public Sprite GazeOffImage;
  public Image GazeImage;

  /// <summary>
  /// Overlay input for the PIN, used both to join a Restricted room and to set this room's own PIN.
  /// </summary>
  public NumPadInputField PINOverlayInput;
  public Text PINOverlayActionButtonText;

  public Text RegeneratePINText;

  public PRIROVEXInputField UsernameInputField;
  public Image AvatarImage;
  public Button RequestPresenter;
  public Toggle ValnoTecPermissionToggle;

  // The tab's areas, shown and hidden as the connection and the session change.
  public GameObject InitilizationWait;
  public GameObject FirstCompactPanel;
  public GameObject SecondCompactPanel;
  public GameObject SettingsButton;
  public GameObject BackButton;
  public GameObject ActiveSessionControls;
  public GameObject InactiveSessionControls;
  public GameObject MyRoomHeader;
  public GameObject MyRoomRow;
  public GameObject RoomInfoHeader;
  public GameObject NoRoomMessage;
  public GameObject PINOverlay;
  public GameObject RoomRegistrationArea;
  public GameObject PublicTabControls;
  public GameObject PrivateTabControls;
  public GameObject RoomSecurityArea;
  public GameObject RoomPINArea;

  #region Private Variables
  /// <summary>
  /// Filter labels, in the same order as the FilterMode bits: Local is bit 0 and Remote is bit 1.
  /// </summary>
  private string[] _filterCategories = new string[] {
    SM.T("Local", "Show only local users"),
    SM.T("Remote", "Show only remote users"),
  };

  /// <summary>
  /// Sort labels, in the same order as the SortMode values 0 to 3, so the list's selected index
  /// casts straight to SortMode in Compare.
  /// </summary>
  private string[] _sortOptions = new string[] {
    SM.T("Title A-Z", "Sort by title ascending"),
    SM.T("Title Z-A", "Sort by title descending"),
    SM.T("Recent (Old to New)", "Sort by recent usage older to newer"),
    SM.T("Recent (New to Old)", "Sort by recent usage newer to older"),
  };
  /// <summary>
  /// Bit flags, so both filters can be on at once; DefaultFilter combines them as 1 | 2 = 3.
  /// </summary>
  [Flags]
  enum FilterMode
  {
    None = 0,
    Local = 1 << 0,
    Remote = 1 << 1,
  }
  enum SortMode
  {
    TitleAZ = 0,
    TitleZA = 1,
    RecentOldNew,
    RecentNewOld,
  }
  private Transform _originalSessionControlParent;
  private bool _isCompactView = false;
  private BrunoModelHolder _activeModel;
  private int _lastNumRooms = -1;
  /// <summary>
  /// Minimum and maximum are both 4, so every PIN check accepts exactly four characters and the
  /// toasts show only MinPINLength.
  /// </summary>
  private const int MinPINLength = 4;
  private const int MaxPINLength = 4;
  /// <summary>
  /// Security chosen for the room, Private until a toggle changes it. It drives PIN generation, the
  /// Set PIN or Regenerate label, and the security passed to CreateSession.
  /// </summary>
  private BrunoPhotonRoom.RoomSecurityType _currSecurity = BrunoPhotonRoom.RoomSecurityType.Private;
  /// <summary>
  /// Non-null only while a reconnect attempt is pending, so repeated disruptions start at most one
  /// coroutine at a time.
  /// </summary>
  private Coroutine _reconnectCoroutine = null;
  /// <summary>
  /// UID of the Restricted room whose PIN overlay is open. ValidateSelectedRoomPin looks the room
  /// up again by this ID, so the PIN is checked against the current session list.
  /// </summary>
  private int _selectedRoomID;

  #endregion

  #region UnityMessages

  /// <summary>
  /// Wires the sub-tab buttons to OnPublicTab and OnPrivateTab, and sets the display flags
  /// inherited from TabItemBase.
  /// </summary>
  private void Awake()
  {
    PreserveIconColor = true;
    ShouldDisableOnSelect = false;
    ShouldGrowPaletteWidth = true;
    PublicTabButton.OnClick += OnPublicTab;
    PrivateTabButton.OnClick += OnPrivateTab;
    _originalSessionControlParent = ActiveSessionControls.transform.parent;
  }

  /// <summary>
  /// Starts on the Public sub-tab and hides the list's paging bar and header.
  /// </summary>
  private void Start()
  {
    OnPublicTab();
    RoomDisplay.Control.ShowScrollNextPageBar = false;
    RoomDisplay.Control.ShowListHeader = false;
  }

  /// <summary>
  /// LoadImage resizes the 1x1 placeholder to the decoded preview. The sprite then uses the upper
  /// half of the image, because texture rows count from the bottom: a 256x256 preview gives the
  /// rect (0, 128, 256, 128), with its pivot at the bottom-left.
  /// </summary>
  private void UpdateAvatarPreviewImage()
  {
    var data = Singleton<BrunoAvatarManager>.Instance().LoadAvatarPreview(Singleton<RoomSettings>.Instance().Avatar);
    var playerTexture = new Texture2D(1, 1);
    playerTexture.LoadImage(data);
    AvatarImage.sprite = Sprite.Create(playerTexture, new Rect(0.0f, playerTexture.height / 2, playerTexture.width, playerTexture.height / 2), Vector2.zero);
  }

  public void Attach(BrunoModelHolder modelHolder)
  {
    _activeModel = modelHolder;
  }

  /// <summary>
  /// Copies the saved name, the avatar and this device's HTTP server address onto the local user,
  /// if the manager already has one; it is called when collaboration reports ready.
  /// </summary>
  private void _SetupMyPlayer()
  {
    var me = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
    if (me != null)
    {
      me.VisibleName = Singleton<RoomSettings>.Instance().DefaultUserName;
      me.Avatar = Singleton<RoomSettings>.Instance().Avatar;
      me.LocalIP = UnitySingleton<HTTPServer>.Instance().HostIPAddress;
    }
  }

  /// <summary>
  /// Chooses what panels are appropriate to show based on state after signal is reponded to.
  /// </summary>
  /// <param name="status">Type of signal received from the server.</param>
  private void CollaborationTab_EventCollaborationStatus(CollaborationConstants.CollaborationStatus status)
  {
    // Only three statuses are handled; any other value leaves the view unchanged.
    switch (status)
    {
      case CollaborationConstants.CollaborationStatus.kCollaborationReady:
      {
        InitilizationWait.SetActive(false);
        FirstCompactPanel.SetActive(true);
        // The second panel is shown beside the first only when the layout has a full-size header;
        // in compact layouts OnSettings swaps to it.
        SecondCompactPanel.SetActive(!GetComponentInParent<MainWindowPanel>().LayoutHasSmallHeader);
        _SetupMyPlayer();
        // When already joined, the view is rebuilt from the current room, so the security toggles,
        // the PIN and the ValnoTec permission match what the room holds.
        if (UnitySingleton<BrunoCollaborationManager>.Instance().IsJoined)
        {
          _SessionStarted();
          //check Security status
          BrunoPhotonRoom ourRoom = UnitySingleton<BrunoCollaborationManager>.Instance().CurrentSession();
          if (ourRoom != null)
          {
            _currSecurity = ourRoom.RoomSecurity;
            RoomPINText.text = ourRoom.RoomPin;

            // if a private room doesn't have a pin, we were the one who made it, then just gen a pin at this point
            if (_currSecurity != BrunoPhotonRoom.RoomSecurityType.Public && string.IsNullOrEmpty(RoomPINText.text))
            {
              DoRegeneratePin();
            }

            // While this is set, OnPublic, OnProtected, OnPrivate and OnAllowValnoTecJoinSession
            // return early, so restoring the toggles from code does not run their logic once per
            // toggle. _OnSecurityChanged then runs once after the flag is cleared.
            _ignoreToggleEvents = true;
            RoomSecurityPublicToggle.isOn = false;
            RoomSecurityRestrictedToggle.isOn = false;
            RoomSecurityPrivateToggle.isOn = false;
            switch (_currSecurity)
            {
              case BrunoPhotonRoom.RoomSecurityType.Public:
              {
                RoomSecurityPublicToggle.isOn = true;
                break;
              }
              case BrunoPhotonRoom.RoomSecurityType.Restricted:
              {
                RoomSecurityRestrictedToggle.isOn = true;
                break;
              }
              case BrunoPhotonRoom.RoomSecurityType.Private:
              {
                RoomSecurityPrivateToggle.isOn = true;
                break;
              }
            }

            ValnoTecPermissionToggle.isOn = ourRoom.AllowValnoTecJoin;
            _ignoreToggleEvents = false;
            _OnSecurityChanged();
          }
        }
        else
        {
          // Outside a session the net effect is this: Private always gets a fresh PIN, either
          // directly or through RegeneratePrivateRoomPIN. Restricted gets one only if none is set,
          // and Public keeps whatever text is there.
          if (_currSecurity != BrunoPhotonRoom.RoomSecurityType.Public && string.IsNullOrEmpty(RoomPINText.text))
          {
            DoRegeneratePin();
          }
          else
          {
            // if we're in the room list, so we can refresh the pin
            RegeneratePrivateRoomPIN();
          }
          _ReloadRooms();
        }
        break;
      }
      case CollaborationConstants.CollaborationStatus.kCollaborationSessionsRefreshed:
      {
        _ReloadRooms();
        break;
      }
      // Shows the wait panel and the error text and schedules one reconnect attempt; a later
      // disrupted status can start another once that attempt has run.
      case CollaborationConstants.CollaborationStatus.kCollaborationDisrupted:
      {
        InitilizationWait.SetActive(true);
        FirstCompactPanel.SetActive(false);
        SecondCompactPanel.SetActive(false);
        ConnectionError.gameObject.SetActive(true);
        if (_reconnectCoroutine == null)
        {
          _reconnectCoroutine = StartCoroutine(_Reconnect());
        }
        break;
      }
    }
  }

  /// <summary>
  /// Waits one second, reconnects, then clears the handle so a later disruption can schedule a new
  /// attempt. OnTabDeselected stops it if the tab closes during the wait.
  /// </summary>
  private IEnumerator _Reconnect()
  {
    yield return new WaitForSeconds(1);
    UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr.ConnectToServer();
    _reconnectCoroutine = null;
  }

  private void CollaborationTab_EventSessionStatus(CollaborationConstants.SessionStatus status)
  {
    switch (status)
    {
      // The creator registers itself as host with its own Photon player ID before _SessionCreated
      // uploads the model and checks the PIN.
      case CollaborationConstants.SessionStatus.kSessionCreated:
      {
        _SessionStarted();
        UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr.SetHost(PhotonNetwork.player.ID);
        _SessionCreated();
        break;
      }
      case CollaborationConstants.SessionStatus.kSessionJoined:
      {
        _SessionStarted();

        break;
      }
      // Leaving returns to the room list, and a Private PIN is replaced so the next room starts
      // with a new one.
      case CollaborationConstants.SessionStatus.kSessionLeft:
      {
        _SessionStopped();

        //Randomize PIN on this exit
        RegeneratePrivateRoomPIN();
        break;
      }
    }
  }

  /// <summary>
  /// User changes refresh the list only while joined; before that the list holds rooms, not
  /// participants.
  /// </summary>
  private void CollaborationTab_EventUsersChanged(BrunoPhotonUser user)
  {
    if (UnitySingleton<BrunoCollaborationManager>.Instance().IsJoined)
    {
      _UpdateParticipants();
    }
  }

  /// <summary>
  /// Runs for the session creator. It shares the first loaded model, makes sure a Private PIN is
  /// not shared with another Private room, then saves the tabletop.
  /// </summary>
  private void _SessionCreated()
  {
    BrunoModelHolder loadedModel = UnitySingleton<RoomManager>.Instance().GetFirstModelHolder();
    if (loadedModel != null)
    {
      // The upload callback records the uploaded file ID on the model data and resets its
      // NetworkId to -1. It then raises the network add through UiDispatcher rather than calling
      // RoomManager directly from the callback.
      Singleton<BrunoCollaborationModelMgr>.Instance().AddModel(loadedModel.Data, (result, fileId) =>
      {
        BrunoModelData modelData = loadedModel.Data;
        modelData.UploadedFileId = fileId;
        modelData.NetworkId = -1;
        UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
        {
          UnitySingleton<RoomManager>.Instance().RaiseAddNetwork(loadedModel, modelData);
        });
      });
    }

    // If this room is private, we need to make sure that the PIN isn't already being used by another room
    BrunoPhotonRoom ourRoom = UnitySingleton<BrunoCollaborationManager>.Instance().CurrentSession();
    if (ourRoom != null)
    {
      if (ourRoom.RoomSecurity == BrunoPhotonRoom.RoomSecurityType.Private)
      {
        List<SessionEntity> roomsList = GetValidRemoteRooms();

        // All of the session entities in "roomsList" should be BrunoPhotonRooms
        // We know that our room is a BrunoPhotonRoom but the other private rooms might not be
        // Check that the room is actually a BrunoPhotonRoom before asking it's RoomSecurity & RoomPin
        foreach (SessionEntity entity in roomsList)
        {
          if (entity.UID == ourRoom.UID)
          {
            // Skip us
            continue;
          }

          if (entity is BrunoPhotonRoom brunoRoom)
          {
            if (brunoRoom.RoomSecurity == BrunoPhotonRoom.RoomSecurityType.Private &&
                brunoRoom.RoomPin == ourRoom.RoomPin)
            {
              // One regeneration is enough: _GeneratePIN rejects any PIN already used by a listed
              // room, so the loop stops at the first clash.
              DoRegeneratePin();
              break;
            }
          }
        }
      }
    }

    // This starts an auto-save of the model, this will set PendingUpdate in CollaborationManager,
    // so we need to make sure that we choose "Create New model" when we join the room
    UnitySingleton<RoomManager>.Instance().SaveLastTabletopToRoom();
  }

  /// <summary>
  /// Reshapes the tab for small-header layouts. Both panels get anchorMax (1,1) with zero offset
  /// and size delta, so each spans from its anchorMin to the parent's top-right corner. Only the
  /// first is shown, with Settings and Back buttons to switch between them. MyRoomHeader moves to
  /// the top of the first panel, and the room row grows to at least 80 units tall.
  /// </summary>
  private void _SetCompactView()
  {
    _isCompactView = true;
    var first = FirstCompactPanel.transform as RectTransform;
    var second = SecondCompactPanel.transform as RectTransform;
    first.anchorMax = Vector2.one;
    first.anchoredPosition = Vector2.zero;
    first.sizeDelta = Vector2.zero;
    second.anchorMax = Vector2.one;
    second.anchoredPosition = Vector2.zero;
    second.sizeDelta = Vector2.zero;

    SecondCompactPanel.SetActive(false);
    SettingsButton.SetActive(true);
    BackButton.SetActive(true);

    MyRoomHeader.transform.SetParent(FirstCompactPanel.transform, false);
    MyRoomHeader.transform.SetAsFirstSibling();
    MyRoomRow.GetComponent<LayoutElement>().minHeight = 80f;
  }

  /// <summary>
  /// Each selection resets the tab to the waiting view and restarts collaboration setup; the panels
  /// return when the ready status reaches CollaborationTab_EventCollaborationStatus.
  /// </summary>
  public override void OnTabSelected(ITabItem previousTab)
  {
    AnalyticsManager.RecordScreen("CollaborationTab");
    MainWindowPanel mw = GetComponentInParent<MainWindowPanel>();
    if (mw.LayoutHasSmallHeader)
    {
      _SetCompactView();
    }

    // The session controls are shown from the manager's joined flag before any status event
    // arrives, and the microphone icon is refreshed only when they are active in the hierarchy.
    ActiveSessionControls.SetActive(UnitySingleton<BrunoCollaborationManager>.Instance().IsJoined);
    if (ActiveSessionControls.activeInHierarchy)
    {
      _UpdateSessionMicrophone();
    }
    _UpdateRegisterText();

    // Update view with relevant info
    UsernameInputField.text = Singleton<RoomSettings>.Instance().DefaultUserName;
    UpdateAvatarPreviewImage();
    if (_activeModel != null)
    {
      _tabMenu.SetMenuIcon(TabMenuIcon.Back);
    }

    // The local Photon player's name is set to this server's ID, the same ID that setup is started
    // with below.
    PhotonNetwork.player.name = UnitySingleton<BrunoServer>.Instance().ServerId;

    FirstCompactPanel.SetActive(false);
    SecondCompactPanel.SetActive(false);
    InitilizationWait.SetActive(true);
    ConnectionError.gameObject.SetActive(false);
    PINOverlay.SetActive(false);
    RoomRegistrationArea.SetActive(!UnitySingleton<UnifiedCamera>.Instance().IsVRDevice());

    // Prepare to Subscribe to events and start the setup process
    UnitySingleton<BrunoCollaborationManager>.Instance().EventCollaborationStatus += CollaborationTab_EventCollaborationStatus;
    UnitySingleton<BrunoCollaborationManager>.Instance().EventSessionStatus += CollaborationTab_EventSessionStatus;
    UnitySingleton<BrunoCollaborationManager>.Instance().EventUsersChanged += CollaborationTab_EventUsersChanged;
    UnitySingleton<BrunoCollaborationManager>.Instance().StartCollaborationSetup(UnitySingleton<BrunoServer>.Instance().ServerId);
  }

  /// <summary>
  /// Detaches the handlers and cancels a pending reconnect. The manager is shut down only when not
  /// in a session, so leaving the tab keeps a joined session running.
  /// </summary>
  public override void OnTabDeselected(ITabItem newTab)
  {
    _RemoveEventHandlers();
    if (_reconnectCoroutine != null)
    {
      StopCoroutine(_reconnectCoroutine);
      _reconnectCoroutine = null;
    }
    // Insurance against being stuck in different states
    if (!UnitySingleton<BrunoCollaborationManager>.Instance().IsJoined)
    {
      UnitySingleton<BrunoCollaborationManager>.Instance().ShutDown();
    }
  }

  void _RemoveEventHandlers()
  {

    UnitySingleton<BrunoCollaborationManager>.Instance().EventCollaborationStatus -= CollaborationTab_EventCollaborationStatus;
    UnitySingleton<BrunoCollaborationManager>.Instance().EventSessionStatus -= CollaborationTab_EventSessionStatus;
    UnitySingleton<BrunoCollaborationManager>.Instance().EventUsersChanged -= CollaborationTab_EventUsersChanged;
  }

  private void OnDestroy()
  {
    _RemoveEventHandlers();
  }
  #endregion

  #region AdvancedImageList Delegate Methods
  /// <summary>
  /// Answers to the list delegate: no popout, folder or title editing; search on, thumbnails off.
  /// </summary>
  public string[] FilterCategories { get { return _filterCategories; } }
  public string[] SortOptions { get { return _sortOptions; } }
  /// <summary>
  /// Both filter bits are on (1 | 2 = 3); PassesFilter accepts every item in any case.
  /// </summary>
  public int DefaultFilter { get { return (int)(FilterMode.Local | FilterMode.Remote); } }
  /// <summary>
  /// RecentNewOld has the value 3, which is the fourth sort label.
  /// </summary>
  public int DefaultSort { get { return (int)SortMode.RecentNewOld; } }
  public bool CanPopout { get { return false; } }
  public bool CanSearch { get { return true; } }
  public bool HasFolderOption { get { return false; } }
  public bool TitleIsEditable { get { return false; } }
  public void OnNewTitle(string newTitle) { }
  public void OnFolder() { }

  /// <summary>
  /// Key under which OnSearch stores queries and RecentSearches reads them back.
  /// </summary>
  private const string SEARCH_KEY = "joinroom";
  public bool SearchIsFilter { get { return true; } }
  public bool HasThumbnails { get { return false; } }
  public string[] RecentSearches { get { return Singleton<RoomSettings>.Instance().GetRecentSearches(SEARCH_KEY); } }
  #endregion

  #region Public Methods

  /// <summary>
  /// List entry for a joinable room. The shown name falls back from RoomName to the host's visible
  /// name, then to the room's Name. The ID is the room UID as text.
  /// </summary>
  public class RoomPreview : IPreviewProvider
  {
    private string _dispName;
    private string _id;
    private byte[] _previewImg;
    private Action<bool> _previewDone;
    private BrunoPhotonRoom _room;

    public RoomPreview(BrunoPhotonRoom room)
    {
      _room = room;
      _dispName = room.RoomName;
      if (string.IsNullOrEmpty(_dispName) && room.GetHostUser() != null)
      {
        _dispName = (room.GetHostUser() as BrunoPhotonUser).VisibleName;
      }

      if (string.IsNullOrEmpty(_dispName))
      {
        _dispName = room.Name;
      }

      _id = room.UID.ToString();
    }

    public string DisplayName
    {
      get { return _dispName; }
    }

    public string ID
    {
      get { return _id; }
    }

    public Stream PreviewStream
    {
      get { return new MemoryStream(_previewImg); }
    }

    /// <summary>
    /// With a stored image the callback fires at once with true; otherwise the callback is kept in
    /// _previewDone.
    /// </summary>
    public void DownloadPreview(Action<bool> onDone)
    {
      if (ArrayHelper.IsNullOrEmpty(_previewImg))
      {
        _previewDone = onDone;
      }
      else
      {
        onDone(true);
      }
    }

    public BrunoPhotonRoom Room
    {
      get { return _room; }
    }

    public GameObject PreviewGameObject
    {
      get
      {
        return null;
      }
    }

    private void RoomUpdated(SessionEntity room)
    {
    }
  }

  /// <summary>
  /// List entry for a participant. The host's name gets a "* " prefix, and the title sort in
  /// Compare includes that prefix.
  /// </summary>
  public class PlayerInfo : IPreviewProvider
  {
    public PlayerInfo(BrunoPhotonUser user)
    {
      _user = user;
    }

    public string DisplayName
    {
      get { return (_user.IsHost() ? "* " : string.Empty) + _user.VisibleName; }
    }

    public string ID
    {
      get { return _user.UID.ToString(); }
    }

    public GameObject PreviewGameObject
    {
      get
      {
        return null;
      }

    }

    public Stream PreviewStream
    {
      get { return null; }
    }

    /// <summary>
    /// Participants have no preview, so the callback reports false at once.
    /// </summary>
    public void DownloadPreview(Action<bool> onDone)
    {
      onDone(false);
    }
    public BrunoPhotonUser User
    {
      get { return _user; }
    }
    private BrunoPhotonUser _user;
  }

  /// <summary>
  /// Returns the session manager's full list, which can include this device's own room, so callers
  /// filter by UID or security themselves.
  /// </summary>
  private List<SessionEntity> GetValidRemoteRooms()
  {
    return UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr.GetSessionsList();
  }

  /// <summary>
  /// Rebuilds the room list from the session list. Private rooms are left out; they can be joined
  /// only by PIN through OnRemoteRoomJoin. Each row gets an action button wired to
  /// RoomDisplay_ItemSelected, and either the list or the empty message is shown, depending on
  /// whether any rooms remain.
  /// </summary>
  private void _ReloadRooms()
  {
    // Load and display the rooms
    List<RoomPreview> roomPreviews = new List<RoomPreview>();
    foreach (SessionEntity room in GetValidRemoteRooms())
    {
      var photonRoom = room as BrunoPhotonRoom;
      // skip displaying private rooms
      if (photonRoom.RoomSecurity == BrunoPhotonRoom.RoomSecurityType.Private)
      {
        continue;
      }

      roomPreviews.Add(new RoomPreview(photonRoom));
    }

    bool hasItems = roomPreviews.Count != 0;
    {
      RoomDisplay.HeaderText = SM.T("Rooms", "Title text above a list of collaboration rooms");
      RoomDisplay.LoadData(roomPreviews.Cast<IPreviewProvider>(), false, item =>
      {
        var cip = item as CollabItemPreview;
        cip.ShowActionButton = true;
        cip.ActionClicked += RoomDisplay_ItemSelected;
      });
      RoomDisplay.gameObject.SetActive(hasItems);
      NoRoomMessage.gameObject.SetActive(!hasItems);
    }
  }

  /// <summary>
  /// Replaces the list contents with the current room's users. The host cannot request the
  /// presenter role and is the only viewer shown remove buttons. The presenter badge marks the row
  /// whose user is host.
  /// </summary>
  private void _UpdateParticipants()
  {
    if (RoomDisplay == null)
    {
      return; // hasn't been awoken yet
    }
    var isOwner = UnitySingleton<BrunoCollaborationManager>.Instance().isHost();
    SelectableExtension.SetInteractable(RequestPresenter, !isOwner);
    RoomDisplay.gameObject.SetActive(true);
    NoRoomMessage.gameObject.SetActive(false);
    List<IPreviewProvider> roomPreviews = new List<IPreviewProvider>();
    BrunoPhotonRoom room = UnitySingleton<BrunoCollaborationManager>.Instance().CurrentSession();
    if (room != null)
    {
      foreach (var entity in room.GetUsersList())
      {
        roomPreviews.Add(new PlayerInfo(entity as BrunoPhotonUser));
      }
    }
    RoomDisplay.HeaderText = SM.T("Participants", "Show the participants in this collaboration room");
    RoomDisplay.LoadData(roomPreviews, false, item =>
    {
      var cip = item as CollabItemPreview;
      if (cip.ModelData is PlayerInfo)
      {
        var bpu = (cip.ModelData as PlayerInfo).User;
        cip.ShowActionButton = false;
        cip.ShowMicrophoneButton = true;
        cip.ShowRemoveButton = isOwner;
        cip.MicrophoneClicked += Cip_MicrophoneClicked;
        cip.RemoveClicked += Cip_RemoveClicked;
        cip.IsPresenter = bpu.IsHost();
        var avatarController = bpu.FindAvatarController();
        if (avatarController != null)
        {
          cip.MicrophoneOn = avatarController.AudioActive;
        }

        // On the "remote" side we usually don't know who is local and who isn't until they are displayed on someone's machine
        var cipCapture = cip;
        // The row is captured in its own variable for the callback. When the locality answer
        // arrives, the row's IsLocal is set and the microphone state is read again from the
        // avatar, if one exists by then.
        UnitySingleton<BrunoCollaborationManager>.Instance().CheckIsLocalUser(bpu, true, isLocal =>
        {
          cipCapture.IsLocal = isLocal;
          var localAvatarController = (cipCapture.ModelData as PlayerInfo).User.FindAvatarController();
          if (localAvatarController != null)
          {
            cipCapture.MicrophoneOn = localAvatarController.AudioActive;
          }
        });
      }
    });
    // After the rebuild, the user's own microphone icon is refreshed.
    _UpdateSessionMicrophone();
  }

  /// <summary>
  /// Asks Photon to close that user's connection; remove buttons are shown only when the viewer is
  /// host.
  /// </summary>
  void Cip_RemoveClicked(IPreviewProvider itemClicked)
  {
    PhotonNetwork.CloseConnection((itemClicked as PlayerInfo).User.Player);
  }

  /// <summary>
  /// Toggles whether another participant's audio is active. The row state flips even if the avatar
  /// is not loaded, and the avatar's AudioActive is set when it is. The local user's own microphone
  /// goes through OnSessionMicrophone instead.
  /// </summary>
  private void Cip_MicrophoneClicked(AdvancedImageListItemPreview itemClicked)
  {
    // Skip changing this on ourselves...
    var bpu = (itemClicked.ModelData as PlayerInfo).User;
    if (bpu.UID == UnitySingleton<BrunoCollaborationManager>.Instance().Me().UID)
    {
      return;
    }

    var cip = itemClicked as CollabItemPreview;
    bool checkValue = !cip.MicrophoneOn;
    cip.MicrophoneOn = checkValue;          // what we should change the avatar to...
    var avatarController = bpu.FindAvatarController();
    if (avatarController != null)     // but the avatar might not be loaded yet.
    {
      avatarController.AudioActive = checkValue;
    }
  }

  /// <summary>
  /// Overlay callback for Restricted rooms. Its return value decides in OnPINOverlayJoin whether
  /// the overlay closes, so a wrong PIN keeps it open for another try. The room is looked up by
  /// _selectedRoomID in the current list, so a room that has disappeared also counts as invalid.
  /// </summary>
  private bool ValidateSelectedRoomPin(string pin)
  {
    // Validate pin matches selected room's pin
    // Then give room to session manager for joining
    var targetRoom = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr.GetSessionsList().Where(s => s.UID == _selectedRoomID).FirstOrDefault();

    bool valid = targetRoom != null && pin == (targetRoom as BrunoPhotonRoom).RoomPin;

    if (!valid)
    {
      StatusPanelManager.Toast(SM.T("Room PIN Invalid", "The Private Identification Number for this room was not valid"), Color.red, 3.0f);
    }
    else
    {
      UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr.JoinSession(targetRoom);
    }

    return valid;
  }

  #endregion

  #region private methods
  /// <summary>
  /// Public rooms are joined at once. Restricted rooms open the PIN overlay with the Join label and
  /// remember the room's UID. Private rooms never reach here, because _ReloadRooms leaves them out.
  /// Any other item just refreshes the active-session view.
  /// </summary>
  private void RoomDisplay_ItemSelected(IPreviewProvider item)
  {
    if (item is RoomPreview)
    {
      var room = (item as RoomPreview).Room;
      if (room.RoomSecurity == BrunoPhotonRoom.RoomSecurityType.Restricted)
      {
        _selectedRoomID = room.UID;
        PINOverlayActionButtonText.text = SM.T("Join", "Action button to join a collaboration session");
        ShowPinOverlay(ValidateSelectedRoomPin);
      }
      else
      {
        UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr.JoinSession(room);
      }
    }
    else
    {
      _SessionStarted();
    }
  }

  /// <summary>
  /// Switches to the active-session view. A username typed but not yet committed is saved first, so
  /// the room and the local user carry the name shown in the field.
  /// </summary>
  private void _SessionStarted()
  {
    var currentRoom = UnitySingleton<BrunoCollaborationManager>.Instance().CurrentSession();

    if (currentRoom != null)
    {
      AnalyticsManager.RecordEvent("CollabSessionStarted", currentRoom.RoomSecurity.ToString(), null);
    }
    else
    {
      AnalyticsManager.RecordEvent("CollabSessionStarted");
    }

    if (UsernameInputField.text != Singleton<RoomSettings>.Instance().DefaultUserName)
    {
      OnUpdateUsername();
    }

    _UpdateParticipants();

    InactiveSessionControls.SetActive(false);
    ActiveSessionControls.SetActive(true);
    RoomInfoHeader.SetActive(false);
    OnPublicTab();
    _UpdateGazeIcon();
  }

  /// <summary>
  /// Returns to the room list and the inactive controls.
  /// </summary>
  private void _SessionStopped()
  {
    AnalyticsManager.RecordEvent("CollabSessionLeft");
    _ReloadRooms();
    InactiveSessionControls.SetActive(true);
    ActiveSessionControls.SetActive(false);
    RoomInfoHeader.SetActive(true);
  }

  /// <summary>
  /// Searches only Private rooms for a PIN equal to the typed text; Restricted rooms are joined
  /// through the overlay instead. If several rooms match, the first in the list is joined. Example:
  /// typing "042" fails the length check before any search.
  /// </summary>
  public void OnRemoteRoomJoin()
  {
    //Attempt to join a private room with the given pin
    string pin = RoomPinInput.text;
    //Sanity Checks
    if (pin.Length < MinPINLength || pin.Length > MaxPINLength)
    {
      StatusPanelManager.Toast(string.Format(SM.T("PIN must be {0} digits"), MinPINLength), Color.black, 3.0f);
      return;
    }

    //Check for room by pin
    BrunoPhotonRoom engageRoom = null;
    foreach (var entity in UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr.GetSessionsList())
    {
      var room = entity as BrunoPhotonRoom;
      if (room != null && room.RoomSecurity == BrunoPhotonRoom.RoomSecurityType.Private && room.RoomPin == pin)
      {
        engageRoom = room;
        break;
      }
    }

    if (engageRoom == null)
    {
      StatusPanelManager.Toast(SM.T("Room PIN Invalid"), Color.red, 3.0f);
      return;
    }

    //Found the room, engage
    OnPublicTab();
    UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr.JoinSession(engageRoom);
  }
  #endregion

  /// <summary>
  /// Runs with the entered PIN; returning true closes the overlay.
  /// </summary>
  delegate bool PinOverlayCallback(string pin);
  PinOverlayCallback _onPINDone = null;
  private void ShowPinOverlay(PinOverlayCallback pinDone)
  {
    _onPINDone = pinDone;
    PINOverlayInput.text = string.Empty;
    PINOverlay.SetActive(true);
  }

  public void OnPINOverlayCancel()
  {
    PINOverlay.SetActive(false);
  }

  /// <summary>
  /// A PIN of any length other than four is rejected with a toast, and the overlay stays open. With
  /// no callback the overlay simply closes; otherwise it closes, and the callback is cleared, only
  /// when the callback returns true.
  /// </summary>
  public void OnPINOverlayJoin()
  {
    if (PINOverlayInput.text.Length < MinPINLength || PINOverlayInput.text.Length > MaxPINLength)
    {
      StatusPanelManager.Toast(string.Format(SM.T("PIN must be {0} digits"), MinPINLength), Color.black, 3.0f);
      return;
    }

    if (_onPINDone == null || _onPINDone(PINOverlayInput.text))
    {
      PINOverlay.SetActive(false);
      _onPINDone = null;
    }
  }

  /// <summary>
  /// Records the query in recent searches under SEARCH_KEY.
  /// </summary>
  public bool OnSearch(string searchQuery)
  {
    Singleton<RoomSettings>.Instance().AddSearchItem(SEARCH_KEY, searchQuery);
    return false;   // override any filtering that was provided
  }

  public bool PassesFilter(int currFilter, AdvancedImageListItemPreview item)
  {
    return true;
  }

  /// <summary>
  /// Only participant rows are ordered; if either item is not a PlayerInfo, the pair compares as
  /// equal. The recent sorts compare the ID, which is the UID as text, using string comparison.
  /// </summary>
  public int Compare(int currSort, AdvancedImageListItemPreview a, AdvancedImageListItemPreview b)
  {
    SortMode sort = (SortMode)currSort;
    var aa = a.ModelData as PlayerInfo;
    var bb = b.ModelData as PlayerInfo;
    if (aa == null || bb == null)
    {
      return 0;
    }
    switch (sort)
    {
      case SortMode.TitleAZ:
        return aa.DisplayName.CompareTo(bb.DisplayName);
      case SortMode.TitleZA:
        return bb.DisplayName.CompareTo(aa.DisplayName);
      case SortMode.RecentOldNew:
        return aa.ID.CompareTo(bb.ID);
      case SortMode.RecentNewOld:
        return bb.ID.CompareTo(aa.ID);
    }
    return aa.DisplayName.CompareTo(bb.DisplayName);
  }

  public void LoadMoreResults()
  {
  }

  /// <summary>
  /// Highlights the Public sub-tab button and shows its controls; OnPrivateTab mirrors this.
  /// </summary>
  public void OnPublicTab()
  {
    PublicTabButton.ForegroundTheme = ActiveTheme.ThemeElement.TabBarSelectedForeground;
    PublicTabButton.BackgroundTheme = ActiveTheme.ThemeElement.TabBarSelectedBackground;
    PrivateTabButton.ForegroundTheme = ActiveTheme.ThemeElement.TabBarForeground;
    PrivateTabButton.BackgroundTheme = ActiveTheme.ThemeElement.TabBarBackground;

    PublicTabControls.SetActive(true);
    PrivateTabControls.SetActive(false);
  }

  public void OnPrivateTab()
  {
    PrivateTabButton.ForegroundTheme = ActiveTheme.ThemeElement.TabBarSelectedForeground;
    PrivateTabButton.BackgroundTheme = ActiveTheme.ThemeElement.TabBarSelectedBackground;
    PublicTabButton.ForegroundTheme = ActiveTheme.ThemeElement.TabBarForeground;
    PublicTabButton.BackgroundTheme = ActiveTheme.ThemeElement.TabBarBackground;

    PrivateTabControls.SetActive(true);
    PublicTabControls.SetActive(false);
  }

  /// <summary>
  /// `this == null` uses Unity's destroyed-object check. The icon changes only once the avatar has
  /// started; the parent's theme is CollabMuteOff while the mic is active and CollabMuteOn while it
  /// is muted.
  /// </summary>
  private void _UpdateSessionMicrophone()
  {
    if (this == null || MicrophoneImage == null)
      return;

    var myInfo = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
    if (myInfo != null)
    {
      var avatarController = myInfo.FindAvatarController();
      if (avatarController != null && avatarController.HasStarted)
      {
        MicrophoneImage.sprite = avatarController.MicActive ? MicrophoneOnImage : MicrophoneOffImage;
        MicrophoneImage.transform.parent.GetComponent<ThemeObject>().SetElementType(avatarController.MicActive ? ActiveTheme.ThemeElement.CollabMuteOff : ActiveTheme.ThemeElement.CollabMuteOn);
      }
    }
  }

  private float _lastUpdate = 0;
  /// <summary>
  /// The security and PIN areas are re-evaluated every frame, while the microphone icon is polled
  /// on a one-second interval.
  /// </summary>
  private void Update()
  {
    // Example: after a refresh at 10.0 s, frames at 10.2 s and 10.9 s skip the refresh, and the
    // frame at 11.05 s refreshes.
    if (Time.time - _lastUpdate > 1.0f)
    {
      _UpdateSessionMicrophone();
      _lastUpdate = Time.time;
    }

    // Security can be changed before joining or by the host; the PIN area is also hidden for
    // Public rooms.
    RoomSecurityArea.SetActive(CanChangeSecurity());
    RoomPINArea.SetActive(CanChangeSecurity() && _currSecurity != BrunoPhotonRoom.RoomSecurityType.Public);
  }

  /// <summary>
  /// Toggles the user's own microphone; nothing happens until the avatar controller exists.
  /// </summary>
  public void OnSessionMicrophone()
  {
    var myInfo = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
    if (myInfo != null)
    {
      var avatarController = myInfo.FindAvatarController();
      if (avatarController != null)
      {
        avatarController.MicActive = !avatarController.MicActive;
        _UpdateSessionMicrophone();
      }
    }
  }

  /// <summary>
  /// Toggles whether the local user's gaze is shown; the icon uses the same theme pair as the
  /// microphone.
  /// </summary>
  public void OnSessionCursor()
  {
    var myInfo = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
    if (myInfo != null)
    {
      myInfo.ShowGaze = !myInfo.ShowGaze;
      _UpdateGazeIcon();
    }
  }

  private void _UpdateGazeIcon()
  {
    var myInfo = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
    if (myInfo != null)
    {
      GazeImage.sprite = myInfo.ShowGaze ? GazeOnImage : GazeOffImage;
      GazeImage.transform.parent.GetComponent<ThemeObject>().SetElementType(myInfo.ShowGaze ? ActiveTheme.ThemeElement.CollabMuteOff : ActiveTheme.ThemeElement.CollabMuteOn);
    }
  }

  /// <summary>
  /// Requests the presenter role; _UpdateParticipants disables this button for the current host.
  /// </summary>
  public void OnSessionContact()
  {
    AnalyticsManager.RecordEvent("CollabRequestPresenter");
    UnitySingleton<BrunoCollaborationManager>.Instance().RequestHostOwnership();
    StatusPanelManager.Toast(SM.T("Requesting presenter role"), Color.black, 2.0f);
  }

  /// <summary>
  /// With a model loaded, the host chooses between ending the session for everyone (yes) and
  /// leaving alone (no), while other users confirm first. With no model, the session is left at
  /// once.
  /// </summary>
  public void OnSessionStop()
  {
    if (UnitySingleton<RoomManager>.Instance().GetFirstModelHolder() != null)
    {
      if (UnitySingleton<BrunoCollaborationManager>.Instance().isHost())
      {
        var msg = SM.T("Shutdown the collaboration session for all attendees (yes)? Or just leave the room (no)?");
        MessageBoxPanel.ShowYesNoCancel(null, msg, () =>
        {
          var sessionMgr = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr;
          if (sessionMgr != null)
          {
            sessionMgr.LeaveSessionAll();
          }

        }, () =>
        {
          var sessionMgr = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr;
          if (sessionMgr != null)
          {
            sessionMgr.LeaveSession();
          }
        });
      }
      else
      {
        var msg = SM.T("Leaving a collaboration session will close the model and return you to the home screen.  Continue?");
        MessageBoxPanel.ShowYesNo(null, msg, () =>
        {
          UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr.LeaveSession();
        });
      }
    }
    else
    {
      UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr.LeaveSession();
    }
  }

  public void OnSettings()
  {
    SecondCompactPanel.SetActive(true);
    FirstCompactPanel.SetActive(false);
  }

  /// <summary>
  /// Creates a room from the current settings: a unique ID with the ROOM prefix, the default user
  /// name as the room name, _currSecurity, the PIN text and the ValnoTec toggle. On failure the
  /// toast wording depends on the returned error code. On success, a non-VR user with no
  /// registration yet is offered to register.
  /// </summary>
  public void OnStartSession()
  {
    Brimeto.Core.Result failReason = Brimeto.Core.Result.Cancelled;
    SessionEntity session = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr.CreateSession(
            BrunoServer.GetUniqueID("ROOM"), Singleton<RoomSettings>.Instance().DefaultUserName, 0, _currSecurity, RoomPINText.text, ValnoTecPermissionToggle.isOn, out failReason);
    if (session == null)
    {
      var msg = SM.T("Error creating session.");
      if (failReason.m_nError == 183)
      {
        msg = SM.T("Error - Session already created.");
      }
      StatusPanelManager.Toast(msg, Color.red, 2.0f);
    }
    else
    {
      // be sure we are registered
      BrunoPhotonUser u = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
      if (u != null && u.RegistrationNormal == null)
      {
        var registered = u.RegistrationNormal != null;
        if (!registered && !UnitySingleton<UnifiedCamera>.Instance().IsVRDevice())
        {
          MessageBoxPanel.ShowYesNo(null, SM.T("Would you like to register this room so co-located attendees can see the model in the same location?"), OnRegister);
        }
      }
    }
  }

  public void OnReturn()
  {
    FirstCompactPanel.SetActive(true);
    SecondCompactPanel.SetActive(false);
    OnPINOverlayCancel();
  }
  /// <summary>
  /// Switches the label to Un-register only when the local user has a registration thumbnail;
  /// otherwise the label is left as it is.
  /// </summary>
  void _UpdateRegisterText()
  {
    BrunoPhotonUser u = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
    if (u != null && u.RegistrationThumbnail != null)
    {
      RegisterRoomText.text = SM.T("Un-register");
    }
  }

  /// <summary>
  /// Opens the registration panel and reports through onComplete whether an anchor was set. Local
  /// users with a thumbnail are keyed by that thumbnail, so users sharing one count once, and the
  /// first supplies the reference thumbnail and distance. On a pick, the point is registered with
  /// RemoteRegistrationManager. A new JPEG is uploaded and its file name becomes the local user's
  /// thumbnail; without one, the reference values are copied to the local user.
  /// </summary>
  public static void PerformRegistration(Action<bool> onComplete)
  {
    BrunoPhotonUser me = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
    Dictionary<string, BrunoPhotonUser> localUsers = new Dictionary<string, BrunoPhotonUser>();
    foreach (var p in UnitySingleton<BrunoCollaborationManager>.Instance().GetLocalUsers(false, false))
    {
      var trim = p.RegistrationThumbnail;
      if (trim != null)
      {
        localUsers[trim] = p;
      }
    }

    //Need to find someone to be the 'nearby user' that we register too
    string registerThumbnail = null;
    float? registerDist = null;

    if (localUsers.Count == 1)
    {
      // if there's only one local user with a thumbnail, then they must be the registered user
      BrunoPhotonUser u = localUsers.Values.First();
      registerThumbnail = u.RegistrationThumbnail;
      registerDist = u.RegistrationThumbnailDistance;
    }
    else if (localUsers.Count > 1)
    {
      // should be only one - hmm...  but lets just take the first one until we can store it in the room
      BrunoPhotonUser u = localUsers.Values.First();
      registerThumbnail = u.RegistrationThumbnail;
      registerDist = u.RegistrationThumbnailDistance;
    }

    // Get to the registration panel
    RegisterPanel panel = UnitySingleton<GameManager>.Instance().LoadPanel<RegisterPanel>(null, true, true);
    panel.EventAnchorPicked += (pos, normal, jpeg) =>
    {
      panel.ClosePanel();
      // The LAN room is registered at the same point; its session starts once the model is placed.
      Singleton<RemoteRegistrationManager>.Instance().Register(pos, normal, jpeg);
      if (jpeg != null)
      {
        // Distance from the camera to the anchor at pick time, stored with the thumbnail.
        var posDist = Vector3.Distance(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(), pos);
        // upload the thumbnail first
        Singleton<BrunoCollaborationModelMgr>.Instance().AddRaw(jpeg, (result, fileName) =>
        {
          // The upload result is handled through UiDispatcher. The local user is looked up again
          // here rather than through me, and onComplete receives the upload's success.
          UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
          {
            if (!result.Failed())
            {
              BrunoPhotonUser u = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
              if (u != null)
              {
                Debug.Log("Setting registration thumbnail to " + fileName);
                u.RegistrationPos = pos;
                u.RegistrationNormal = normal;
                u.RegistrationThumbnail = fileName;
                u.RegistrationThumbnailDistance = posDist;
              }

              onComplete(true);
            }
            else
            {
              onComplete(false);
            }
          });
        });
      }
      else
      {
        // Without a new image, me from the start of the call gets the reference thumbnail and
        // distance; both are null when no local user had a thumbnail.
        if (me != null)
        {
          me.RegistrationNormal = normal;
          me.RegistrationPos = pos;
          // prolly should check first - be sure we have a distance?
          me.RegistrationThumbnail = registerThumbnail;
          me.RegistrationThumbnailDistance = registerDist;
        }

        onComplete(true);
      }
    };
    // Cancelling closes the panel and reports failure, which OnRegister turns into the Register
    // label and a toast.
    panel.EventAnchorCancelled += (anchor) =>
    {
      panel.ClosePanel();
      onComplete(false);
    };

    // A RemoteRoom is built only when a reference thumbnail exists; otherwise the panel is shown
    // for null.
    RemoteRegistrationManager.RemoteRoom useRoom = null;
    if (registerThumbnail != null)
    {
      useRoom = new RemoteRegistrationManager.RemoteRoom();
      useRoom.SetReferenceDistance(registerDist.Value);
    }

    panel.ShowPanelForRoom(useRoom);

    // get the thumbnail
    if (registerThumbnail != null)
    {
      // The reference image is downloaded after the panel opens. When it arrives, it is set on the
      // RemoteRoom and the panel's texture is refreshed through UiDispatcher.
      Singleton<BrunoCollaborationModelMgr>.Instance().DownloadRaw(registerThumbnail, (res, jpegData) =>
      {
        if (panel == null) return; // went away in the meantime?

        if (!res.Failed() && jpegData != null)
        {
          useRoom.jpegData = jpegData;
          UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
          {
            panel.RefreshRoomTexture();
          });
        }
      });
    }
  }

  /// <summary>
  /// Moves the model to where userPlaced put it, converting that user's stored placement into this
  /// device's coordinates. It then records the result as the local user's placement and attaches
  /// the manager to the model. Does nothing if either argument is null.
  /// </summary>
  public static void ApplyModelPosition(BrunoModelHolder modelHolder, BrunoPhotonUser userPlaced)
  {
    if (modelHolder == null || userPlaced == null)
    {
      return;
    }

    var pos = UnitySingleton<BrunoCollaborationManager>.Instance().GetLocalPoint((Vector3)userPlaced.PlacementPos, userPlaced);
    var rot = UnitySingleton<BrunoCollaborationManager>.Instance().GetLocalRotation((Quaternion)userPlaced.PlacementRot, userPlaced);

    modelHolder.SetModelPosition(pos, false);
    modelHolder.SetModelRotation(rot, false);

    // keep a record as me - so we know we have already placed the model, even tho the thumbnail is already on the remote system
    var me = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
    if (me != null)
    {
      me.PlacementPos = pos;
      me.PlacementRot = rot;
    }
    UnitySingleton<BrunoCollaborationManager>.Instance().AttachToModel(modelHolder);
  }

  /// <summary>
  /// Returns the first local user who has placed a model and has both a placement position and a
  /// rotation, or null.
  /// </summary>
  public static BrunoPhotonUser GetLocallyPlacedUser()
  {
    var localUsers = UnitySingleton<BrunoCollaborationManager>.Instance().GetLocalUsers(false, true);
    return localUsers.Where(u => u.PlacedModel != null && u.PlacedModel.Value && u.PlacementPos != null && u.PlacementRot != null).FirstOrDefault();
  }

  /// <summary>
  /// Toggles registration, ignoring taps while the label reads Registering.... If already
  /// registered, the four registration fields are cleared. Otherwise the parent LazyTagalong moves
  /// off to the side during registration and is restored when it finishes.
  /// </summary>
  public void OnRegister()
  {
    if (RegisterRoomText.text == SM.T("Registering..."))
    {
      return;
    }

    BrunoPhotonUser u = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
    bool registered = u != null && u.RegistrationNormal != null;
    if (registered)
    {
      RegisterRoomText.text = SM.T("Register");
      u.RegistrationNormal = null;
      u.RegistrationPos = null;
      u.RegistrationThumbnail = null;
      u.RegistrationThumbnailDistance = null;
    }
    else
    {
      var lazyFollow = GetComponentInParent<LazyTagalong>();
      var oldMode = lazyFollow.TagalongMode;
      lazyFollow.TagalongMode = LazyTagalong.TagMode.OffToSide;
      PerformRegistration(success =>
      {
        // The callback can arrive after the tab or its parent is gone, so lazyFollow and
        // RegisterRoomText are null-checked with Unity's check before use.
        if (lazyFollow != null)
        {
          lazyFollow.TagalongMode = oldMode;
        }
        if (success)
        {
          if (RegisterRoomText != null)
          {
            RegisterRoomText.text = SM.T("Un-register");
          }

          // if we own a model instance and someone has registered with us, then maybe we need to move it?
          if ( UnitySingleton<RoomManager>.Instance().GetFirstModelHolder() != null)
          {
            var localPlaced = GetLocallyPlacedUser();
            if (localPlaced != null)
            {
              // On yes, the model is repositioned from the locally placed user, who is looked up
              // again when the answer comes.
              MessageBoxPanel.ShowYesNo(null, SM.T("Update model position with new registration?"), () =>
              {
                ApplyModelPosition(UnitySingleton<RoomManager>.Instance().GetFirstModelHolder(), GetLocallyPlacedUser());
              });
            }
          }
        }
        else
        {
          if (RegisterRoomText != null)
          {
            RegisterRoomText.text = SM.T("Register");
          }
          StatusPanelManager.Toast(SM.T("Registration failed"), Color.red, 3.0f);
        }
      });
    }
  }

  /// <summary>
  /// Private gets a new random PIN at once; otherwise the overlay opens so the user can type a PIN,
  /// which ValidateNewRoomPin accepts.
  /// </summary>
  public void OnRegeneratePIN()
  {
    // For private, re-create PIN
    if (_currSecurity == BrunoPhotonRoom.RoomSecurityType.Private)
    {
      DoRegeneratePin();

      AnalyticsManager.RecordEvent("CollabRegeneratePin");
    }
    else
    {
      // For restricted, set PIN with validation
      PINOverlayActionButtonText.text = SM.T("OK");

      AnalyticsManager.RecordEvent("CollabSetPin");

      ShowPinOverlay(ValidateNewRoomPin);
    }
  }

  /// <summary>
  /// Accepts any entry that passed the overlay's four-character check, shows it, and saves it to
  /// the current room.
  /// </summary>
  private bool ValidateNewRoomPin(string pin)
  {
    RoomPINText.text = pin;
    _SaveRoomSecurity();
    return true;
  }

  /// <summary>
  /// Regenerates only for Private rooms; a Restricted PIN is chosen by the user and kept.
  /// </summary>
  private void RegeneratePrivateRoomPIN()
  {
    if (_currSecurity == BrunoPhotonRoom.RoomSecurityType.Private)
    {
      DoRegeneratePin();
    }
  }

  /// <summary>
  /// Puts a new PIN in RoomPINText, the field that CreateSession and _SaveRoomSecurity read the PIN
  /// from, and pushes it to the current room if there is one.
  /// </summary>
  private void DoRegeneratePin()
  {
    string pin = _GeneratePIN();

    RoomPINText.text = pin;
    _SaveRoomSecurity();
  }

  private static string GENERATING = SM.T("Generating...");
  private static string FAILED = SM.T("Failed, try regenerating again");

  /// <summary>
  /// Draws four bytes from the crypto RNG, reads them as an unsigned 32-bit value, keeps the
  /// remainder by 10000 and pads it to four digits: 123456789 gives 6789, and 42 gives 0042. A PIN
  /// equal to any listed room's PIN, whatever its security, is drawn again. Without a session
  /// manager the list is empty, so the first draw is used.
  /// </summary>
  string _GeneratePIN()
  {
    BrunoPhotonSessionManager mgr = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr;
    bool generating = false;
    string generatedPIN = null;

    List<SessionEntity> rooms = (mgr != null) ? mgr.GetSessionsList() : new List<SessionEntity>();

    using (var rng = new RNGCryptoServiceProvider())
    {
      byte[] randomBytes = new byte[4];
      do
      {
        rng.GetBytes(randomBytes);
        generatedPIN = (BitConverter.ToUInt32(randomBytes, 0) % 10000).ToString("0000");
        generating = false;
        foreach (var entity in rooms)
        {
          var room = entity as BrunoPhotonRoom;
          if (room != null && room.RoomPin == generatedPIN)
          {
            //Collision, try again
            generating = true;
            break;
          }
        }
      }
      while (generating);
    }
    return generatedPIN;
  }

  /// <summary>
  /// Keeps a Private room supplied with a PIN, labels the PIN button Set PIN for Restricted or
  /// Regenerate for Private, and saves. Public leaves the label unchanged.
  /// </summary>
  private void _OnSecurityChanged()
  {
    //Ensure a pin exists (in case we change private to something else w/e).  When you go back to private, we'll regenerate and save anyhow
    if (string.IsNullOrEmpty(RoomPINText.text) && _currSecurity == BrunoPhotonRoom.RoomSecurityType.Private)
    {
      DoRegeneratePin();
    }

    switch (_currSecurity)
    {
      case BrunoPhotonRoom.RoomSecurityType.Public:
      {
        break;
      }
      case BrunoPhotonRoom.RoomSecurityType.Restricted:
      {
        RegeneratePINText.text = SM.T("Set PIN");
        break;
      }
      case BrunoPhotonRoom.RoomSecurityType.Private:
      {
        RegeneratePINText.text = SM.T("Regenerate");
        break;
      }
    }

    _SaveRoomSecurity();
  }

  /// <summary>
  /// Writes the security and the PIN to the current room and saves it. Before a session exists this
  /// does nothing, and the values wait for OnStartSession.
  /// </summary>
  private void _SaveRoomSecurity()
  {
    BrunoPhotonRoom brunoRoom = UnitySingleton<BrunoCollaborationManager>.Instance().CurrentSession();

    if (brunoRoom != null)
    {
      brunoRoom.RoomSecurity = _currSecurity;
      brunoRoom.RoomPin = RoomPINText.text;
      brunoRoom.Save();
    }
  }

  /// <summary>
  /// True before joining, or while joined as host.
  /// </summary>
  private bool CanChangeSecurity()
  {
    return !UnitySingleton<BrunoCollaborationManager>.Instance().IsJoined || UnitySingleton<BrunoCollaborationManager>.Instance().isHost();
  }

  /// <summary>
  /// The toggle handlers below do nothing while this is set.
  /// </summary>
  bool _ignoreToggleEvents = false;
  public void OnPublic()
  {
    if (_ignoreToggleEvents == false)
    {
      _currSecurity = BrunoPhotonRoom.RoomSecurityType.Public;
      _OnSecurityChanged();
    }
  }

  public void OnProtected()
  {
    if (_ignoreToggleEvents == false)
    {
      _currSecurity = BrunoPhotonRoom.RoomSecurityType.Restricted;
      _OnSecurityChanged();
    }
  }

  /// <summary>
  /// Coming from another mode, blanking the PIN makes _OnSecurityChanged generate a random one, so
  /// a PIN typed for Restricted is not carried into Private. Staying in Private keeps the current
  /// PIN.
  /// </summary>
  public void OnPrivate()
  {
    if (_ignoreToggleEvents == false)
    {
      // Only blank the PIN if we previously weren't in Private mode
      if (_currSecurity != BrunoPhotonRoom.RoomSecurityType.Private)
      {
        RoomPINText.text = string.Empty;
      }
      _currSecurity = BrunoPhotonRoom.RoomSecurityType.Private;
      _OnSecurityChanged();
    }
  }

  /// <summary>
  /// Cycles to the next avatar and wraps around: with three avatars, index 2 goes to 0, and an
  /// avatar that is not found (index -1) becomes the first. The choice is saved and pushed to the
  /// local user before the preview is redrawn.
  /// </summary>
  public void OnSelectAvatar()
  {
    int idx = Array.FindIndex(Singleton<BrunoAvatarManager>.Instance().Avatars, a => a == Singleton<RoomSettings>.Instance().Avatar);
    var newAvatar = Singleton<BrunoAvatarManager>.Instance().Avatars[(idx + 1) % Singleton<BrunoAvatarManager>.Instance().Avatars.Length];
    Singleton<RoomSettings>.Instance().Avatar = newAvatar;
    Singleton<RoomSettings>.Instance().Save();

    var myInfo = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
    if (myInfo != null)
    {
      myInfo.Avatar = Singleton<RoomSettings>.Instance().Avatar;
    }
    UpdateAvatarPreviewImage();
  }

  /// <summary>
  /// An empty name is rejected, and the field is reset to the saved name. Otherwise the name is
  /// saved and becomes both the current room's RoomName, which RoomPreview shows first, and the
  /// local user's visible name.
  /// </summary>
  public void OnUpdateUsername()
  {
    if (UsernameInputField.text.Length < 1)
    {
      StatusPanelManager.Toast(SM.T("Username cannot be empty"), Color.black, 3.0f);
      UsernameInputField.text = Singleton<RoomSettings>.Instance().DefaultUserName;
      // reset to default
      return;
    }
    Singleton<RoomSettings>.Instance().DefaultUserName = UsernameInputField.text;
    Singleton<RoomSettings>.Instance().Save();

    BrunoPhotonRoom brunoRoom = UnitySingleton<BrunoCollaborationManager>.Instance().CurrentSession();
    if (brunoRoom != null)
    {
      brunoRoom.RoomName = Singleton<RoomSettings>.Instance().DefaultUserName;
      brunoRoom.Save();
    }

    var myInfo = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
    if (myInfo != null)
    {
      myInfo.VisibleName = Singleton<RoomSettings>.Instance().DefaultUserName;
    }
  }

  #region breadcrumbs

  public void OnBreadcrumb(int idx)
  {
  }
  #endregion

  #region allow valnotec
  /// <summary>
  /// Stores the toggle on the current room; with no session, OnStartSession reads the toggle later.
  /// </summary>
  private void _SaveAllowValnoTecJoin()
  {
    BrunoPhotonRoom brunoRoom = UnitySingleton<BrunoCollaborationManager>.Instance().CurrentSession();
    if (brunoRoom != null)
    {
      brunoRoom.AllowValnoTecJoin = ValnoTecPermissionToggle.isOn;
      brunoRoom.Save();
    }
  }
  /// <summary>
  /// Turning the permission on needs confirmation: yes saves it, while no switches the toggle back
  /// off, says who can still join and saves false. Turning it off saves directly.
  /// </summary>
  public void OnAllowValnoTecJoinSession()
  {
    if (_ignoreToggleEvents == false)
    {
      if (ValnoTecPermissionToggle.isOn)
      {
        MessageBoxPanel.ShowYesNo(null, SM.T("ValnoTec users who join your session will have full read/write access to the model. Continue?"), () =>
        {
          _SaveAllowValnoTecJoin();
        }, () =>
        {
          ValnoTecPermissionToggle.isOn = false;
          StatusPanelManager.Toast(SM.T("Okay, only ValnoTec Viewer attendees will be able to join"), Color.black, 3.0f);
          _SaveAllowValnoTecJoin();
        });
      }
      else
      {
        _SaveAllowValnoTecJoin();
      }
    }
  }
  #endregion
}
