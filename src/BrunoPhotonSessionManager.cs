/*
 * Connects to Photon and Photon Voice, creates or joins rooms with lobby-visible custom
 * properties, and tracks the current session. It also routes incoming Photon events by code to
 * model-load listeners, host switching, anchor realignment and a callout manager. BrunoPhotonUser
 * keeps per-player state as Photon custom properties: each setter writes one key into the player's
 * property table and pushes the table back. CollabCalloutMgr turns entity-info events into an
 * entity info panel, opened in a coroutine, and then raycasts the model to select the reported
 * face. ConnectToServer registers OnEventRaised and ShutDown removes it, so no event is handled
 * before the first call or after the second. Host switching takes two steps: RequestHostOwnership
 * raises kChangeHost, and only the current master client's DecideHostOwnership reports the switch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Core;
using UnityEngine;

public class BrunoPhotonSessionManager : PRIROVEX.Collaboration.SessionManager
{
	/// <summary>
	/// Event codes start at 100 and each later member adds one, so kDimensionLineHide is 106. They
	/// share the switch in OnEventRaised with CollaborationEvents codes, so an equal value would be
	/// rejected by the compiler as a duplicate case label.
	/// </summary>
	public enum BrunoCollaborationConstants : byte
	{
		kLeaveAll = 100,
		kAnchorPointChanged,
		kEntityInfoDisplay,
		kDimensionLineStart,
		kDimensionLineUpdate,
		kDimensionLineFinish,
		kDimensionLineHide
	};
	
	/// <summary>
	/// Receives the two halves of a kModelLoad payload "modelId;networkId"; networkId is -1 when
	/// the second half does not parse as an int.
	/// </summary>
	public delegate void ModelLoadDelegate(string modelId, int networkId);
	public event ModelLoadDelegate ModelLoadEvent;
	
	/// <summary>
	/// The component lives on the collaboration manager's game object and is destroyed in ShutDown.
	/// </summary>
	private BrunoPhotonObserver m_photonObserver = null;
	private CollabCalloutMgr _calloutMgr;
	
	/// <summary>
	/// Each construction adds another BrunoPhotonObserver component, and SetupData hands it this
	/// manager and the notifier.
	/// </summary>
	public BrunoPhotonSessionManager(PRIROVEX.Collaboration.ICollaborationNotifier notifier)
	{
		this._calloutMgr = new CollabCalloutMgr();
		m_photonObserver = UnitySingleton<BrunoCollaborationManager>.Instance().gameObject.AddComponent<BrunoPhotonObserver>();
		m_photonObserver.SetupData(this, notifier);
	}

	public override bool ConnectToServer()
	{
		// Joined with the loaded level index to form the game version string, e.g. "1.2" while
		// level 2 is loaded. Photon keeps players with different version strings apart.
		byte version = 1;
		PhotonVoiceNetwork.Connect();
		// Quick resend timeout in case Wifi blacks out for 3 sec. then sends back.
		PhotonNetwork.QuickResends = 3;
		PhotonNetwork.playerName = hostName;
		// Removing before adding keeps repeated ConnectToServer calls from registering the handler
		// twice, which would handle every event twice.
		PhotonNetwork.OnEventCall -= this.OnEventRaised;
		PhotonNetwork.OnEventCall += this.OnEventRaised;
		// #Critical, we must first and foremost connect to Photon Online Server.
		return PhotonNetwork.ConnectUsingSettings( version + "." + Application.loadedLevel );
	}
	
	public override void ShutDown()
	{
		// The session is left before the handler is removed and the connections closed, so the
		// leave request goes out while still connected.
		if (CurrentSession != null)
		{
			CurrentSession.LeaveSession();
			CurrentSession = null;
		}
		PhotonNetwork.OnEventCall -= this.OnEventRaised;
		UnityEngine.Object.Destroy(m_photonObserver);
		PhotonVoiceNetwork.Disconnect();
		PhotonNetwork.Disconnect();
		base.ShutDown();
	}

	public override PRIROVEX.Collaboration.SessionEntity CreateSession(string uniqueRoomId, string name, int maxPlayersCount, out Result result)
	{
		// Defaults: a public room, no PIN and allowValnoTecUsers false.
		return CreateSession( uniqueRoomId, name, maxPlayersCount, BrunoPhotonRoom.RoomSecurityType.Public, null, false, out result);
	}

	public PRIROVEX.Collaboration.SessionEntity CreateSession(string uniqueRoomId, string name, int maxPlayersCount, BrunoPhotonRoom.RoomSecurityType roomSecurity,
	                                                     string roomPin, bool allowValnoTecUsers, out Result result)
	{
		// Stays Cancelled when JoinOrCreateRoom returns false, in which case null is returned.
		result = Result.Cancelled;

		// GetSessionsList rebuilds the list from the lobby room list, so only rooms the lobby
		// currently reports are caught as duplicates.
		if (GetSessionsList().Find(s => s.Name.Equals(uniqueRoomId)) != null)
		{
			StatusPanelManager.Toast(SM.T("Room Already Exists"), Color.red, 2);
			result = new Result(WINERROR.ERROR_ALREADY_EXITS, "Room Already exixts");
			return null;
		}

		// Listing these keys in customRoomPropertiesForLobby makes Photon send them with the
		// RoomInfo that clients browsing the lobby receive.
		ExitGames.Client.Photon.Hashtable roomProperties = new ExitGames.Client.Photon.Hashtable();
		roomProperties[ "RN" ] = name;
		roomProperties[ "RP" ] = roomPin;
		roomProperties[ "RS" ] = (int?)roomSecurity;
		roomProperties[ "SJ" ] = (bool?)allowValnoTecUsers;
		string[] roomPropsInLobby = new string[]{ "RN", "RP", "RS", "SJ" };
		string roomId = uniqueRoomId;
		// maxPlayersCount is cast to byte, so values above 255 wrap around, e.g. 300 becomes 44.
		RoomOptions roomOptions = new RoomOptions() { isVisible = true, isOpen = true, maxPlayers = (byte)maxPlayersCount, customRoomProperties = roomProperties, customRoomPropertiesForLobby = roomPropsInLobby  };
        // The session object is built from the local arguments as soon as the call returns true,
        // before any room callback arrives.
        if(PhotonNetwork.JoinOrCreateRoom( roomId, roomOptions, TypedLobby.Default))
		{
			result = Result.Success;
			BrunoPhotonRoom session = new BrunoPhotonRoom(null);
			session.Name = uniqueRoomId;
			session.UID = uniqueRoomId.GetHashCode();
			session.RoomName = name;
			session.RoomPin = roomPin;
			session.RoomSecurity = roomSecurity;
			session.AllowValnoTecJoin = allowValnoTecUsers;
			session.Save();
			CurrentSession = session;
            return session;
        }
        return null;
    }

    public override List<PRIROVEX.Collaboration.SessionEntity> GetSessionsList()
    {
        // m_Sessions is cleared and refilled on every call, so entities returned by an earlier
        // call are not updated.
        m_Sessions.Clear();
        RoomInfo[] roomList = PhotonNetwork.GetRoomList();

        foreach (RoomInfo info in roomList)
        {
			PRIROVEX.Collaboration.SessionEntity room = new BrunoPhotonRoom(info);
			m_Sessions.Add(room);
			
			//At app start CurrentSession is null.
			//Check if Photon is currently in a room, and assign CurrentSession to it.
			if (PhotonNetwork.room != null && PhotonNetwork.room.name.Equals(info.name) )
			{
				// If no listed room matches the joined room, CurrentSession keeps its previous
				// value.
				CurrentSession = room;
			}
        }
        return base.GetSessionsList();
    }
	
	public override bool SetHost(int playerID)
	{
		// Returns false for an unknown player id; otherwise it returns whatever SetMasterClient
		// returns.
		PhotonPlayer player = PhotonPlayer.Find(playerID);
		if (player == null)
			return false;
		return PhotonNetwork.SetMasterClient(player);
	}

	public override PRIROVEX.Collaboration.UserEntity Me()
	{
		// A new wrapper is built on every call and replaces m_currentUser, so two results should
		// be compared by UID, not by reference.
		PhotonPlayer player = PhotonNetwork.player;
		m_currentUser = new BrunoPhotonUser(player);
		return m_currentUser;
	}

    public override bool IsConnected()
    {
        return PhotonNetwork.connectedAndReady;
    }
	
	
	public override void CreateAvatar ()
	{
		BrunoPhotonUser player = Me () as BrunoPhotonUser;
		BrunoPhotonAvatarController modelController = player.FindAvatarController();
		
		// Spawns an avatar only when no PhotonView owned by the local player carries an avatar
		// controller, so repeated calls do not spawn a second one.
		if (modelController == null) {
			player.CreateAvatar();
		}
	}
	
	public override void RequestHostOwnership()
	{
		// #.Host
		// Make clients aware of this change.
		// We are not setting ourself as master immediately, as we need to wait the Switch Event. (An Event because a client can raise this event while holding Host)
		// Event Masterclient switch will occur in Photon after this event request, so clients will be above to make the switch too.

		PRIROVEX.Collaboration.UserEntity player = Me();
		if (player != null)
		{
			// The payload is the UID as a string; OnEventRaised on receivers turns it back into an
			// int with int.Parse.
			PhotonNetwork.RaiseEvent( (byte)PRIROVEX.Collaboration.CollaborationConstants.CollaborationEvents.kChangeHost, player.UID.ToString(), true, RaiseEventOptions.Default);
		}
	}
	
	public override void SetCurrentSession()
	{
		Room session = PhotonNetwork.room;
		// When not in a room, CurrentSession is left unchanged.
		if (session != null)
		{
			PRIROVEX.Collaboration.SessionEntity current = new BrunoPhotonRoom(session);
			CurrentSession = current;
		}
		
	}
	
	public override void sendCollaborationEvent(PRIROVEX.Collaboration.CollaborationConstants.CollaborationEvents collaborationEvent,  object metaData, bool isReliable, RaiseEventOptions options)
	{
		// The enum value goes out as the byte event code and metaData as the payload.
		PhotonNetwork.RaiseEvent((byte)collaborationEvent, metaData, true, options);
	}
	
	
	//Photon Event system
	#region IPhotonEventCallback  implementation
	public void OnEventRaised(byte eventCode, object content, int senderID)
	{
		Debug.Log("Received Event");
		switch (eventCode )
		{
		case (byte)PRIROVEX.Collaboration.CollaborationConstants.CollaborationEvents.kModelLoad:
			string modelLoad = content == null ? null : content.ToString();
			if ( ! string.IsNullOrEmpty(modelLoad) && ModelLoadEvent != null )
			{
				// E.g. "chair;1001" raises ModelLoadEvent("chair", 1001). The empty payload sent
				// by ClearModelLoad is filtered out by the IsNullOrEmpty check above.
				string[] parts = modelLoad.Split(';');
				int networkId = -1;
				int.TryParse(parts[1], out networkId);
				ModelLoadEvent(parts[0], networkId);
			}
			break;
		case (byte)BrunoCollaborationConstants.kLeaveAll:
			LeaveSession();
			break;
		case (byte)BrunoCollaborationConstants.kAnchorPointChanged:
			BrunoPhotonUser placedUser = CollaborationTab.GetLocallyPlacedUser();
			BrunoModelHolder holder = UnitySingleton<RoomManager>.Instance().GetFirstModelHolder();
			BrunoPhotonUser currentUser = (Me() as BrunoPhotonUser);
			// The model is realigned only when the local user has a registration position and the
			// same registration thumbnail as the locally placed user.
			if (placedUser != null && holder != null)
			{
				if (currentUser.RegistrationPos.HasValue && currentUser.RegistrationThumbnail == placedUser.RegistrationThumbnail)
				{
					CollaborationTab.ApplyModelPosition(holder, placedUser);
				}
			}
			break;

			case (byte)BrunoCollaborationConstants.kEntityInfoDisplay:
				// The table is built by ShowEntityInfo. Values read with as on nullable types come
				// out null when a key is missing or holds another type.
				ExitGames.Client.Photon.Hashtable data = content as ExitGames.Client.Photon.Hashtable;
				if (data != null)
				{
					_calloutMgr.OnEntityInfoDisplay(data[EntityInfoIDKey] as long?, data[EntityInfoPosKey] as Vector3?, data[EntityInfoOriginKey] as Vector3?);
				}
			break;
			
		//Handled in Photon
		case (byte)PRIROVEX.Collaboration.CollaborationConstants.CollaborationEvents.kChangeHost:
			// Only the master client acts on this; see DecideHostOwnership.
			DecideHostOwnership( int.Parse(content.ToString()) );
			break;
		case (byte)PRIROVEX.Collaboration.CollaborationConstants.CollaborationEvents.kSayHello:
			string mssg = content == null ? null : content.ToString();
			if ( ! string.IsNullOrEmpty(mssg) )
			{
				// The text is forwarded to the base callback as a one-element array.
				sendEventRecievedCallBack(PRIROVEX.Collaboration.CollaborationConstants.CollaborationEvents.kSayHello, new object[] { mssg });
			}
			break;
		}
	}
	#endregion
	
	public void DecideHostOwnership(int playerID)
	{
		// Only the current master client reports the switch, so each request is reported once.
		// This method does not call SetMasterClient itself.
		if (! PhotonNetwork.player.isMasterClient) 
		{
			return;
		}
		
		PhotonPlayer newHost = PhotonPlayer.Find(playerID);
		if ( newHost != null)
		{
			// Unknown player ids are ignored. The callback receives the visible name and the id.
			BrunoPhotonUser player = new BrunoPhotonUser(newHost);
			// #.Host
			// Switch Host to whoever tells us to do so.
			// Because the one holding Host has put his request, first (on previous step),
			// then, depending on the Host, Photon will modify the MasterClient and let all clients know about it,
			// by this kChangeChange event.
			sendEventRecievedCallBack(PRIROVEX.Collaboration.CollaborationConstants.CollaborationEvents.kChangeHost, new object[]{ player.VisibleName,  playerID});
		}
	}

	public override void CreateModelNetworkEntity(ModelHolder modelHolder, int networkID, string modelPath)
	{
		// When not connected, nothing is created or attached.
		if (PhotonNetwork.connected)
		{
			GameObject instance = null;
			//We dont have an instance create one
			if (networkID == -1)
			{
				// #. Photon Basic -  Instantiate synchronized game objects over photon
				// Instantiate network entity in all clients.
				instance = PhotonNetwork.InstantiateSceneObject("Collaboration/BrunoNetworkModelHolder", Vector3.zero, Quaternion.identity, 0, null);
			}
			else // We already have instances, just look for the game object
			{
				PhotonView view = PhotonView.Find(networkID);
				instance = view.gameObject;
			}
			if (instance != null)
			{
				// #.Setup. Locally attach instance to model holder
				instance.transform.SetParent(modelHolder.gameObject.transform);
				BrunoPhotonModelHolderNetworkObserver modelHolderNetwork = instance.GetComponent<BrunoPhotonModelHolderNetworkObserver>();
				if (modelHolderNetwork != null)
				{
					//#. Attach model and model holder dependencies to network entity, on all clients.
					modelHolderNetwork.Attach(modelHolder, modelPath);
				}
			}
		}
	}
	
	public override void DeleteModelNetworkEntity(ModelHolder holder)
	{
		GameObject gameObject = holder.gameObject;
		// The observer is searched among the holder's children because CreateModelNetworkEntity
		// parents the network instance under the holder.
		BrunoPhotonModelHolderNetworkObserver modelHolderNetwork = gameObject.GetComponentInChildren<BrunoPhotonModelHolderNetworkObserver>();
		if (modelHolderNetwork != null)
		{
			//#. Only owner is allowed to delete the network object
			if (! modelHolderNetwork.photonView.isMine)
				return;
			
			modelHolderNetwork.DeleteNetworkInstances();
			
			//load model event must be cleared in order to allow future loads
			ClearModelLoad();
		}
	}

	public override bool checkIsPresenter (ModelHolder holder) 
	{ 
		GameObject gameObject = holder.gameObject;
		BrunoPhotonModelHolderNetworkObserver modelHolderNetwork = gameObject.GetComponentInChildren<BrunoPhotonModelHolderNetworkObserver>();
		// Returns true when the holder has no network observer or the local client owns its view;
		// otherwise it shows a toast and returns false.
		if (modelHolderNetwork != null && ! modelHolderNetwork.photonView.isMine)
		{
			StatusPanelManager.Toast( SM.T("You are not the presenter. Request presenter access from the host"), Color.green, 2);
			return false;
		}
		return true;
	}
	
	
	public override bool isHost () 
	{ 
		PRIROVEX.Collaboration.UserEntity user = Me();
		// False when Me returns null.
		return user != null && user.IsHost();
	}
	
	public void ClearModelLoad()
	{
		// An empty kModelLoad raised with RemoveFromRoomCache removes cached kModelLoad events
		// from the room cache, so players who join later do not replay an old load. Receivers skip
		// the empty payload itself.
		if (isHost())
		{
            // #. Clear cache, otherwise currentlyloaded won't fire for new connections, right away
            PhotonNetwork.RaiseEvent((byte)PRIROVEX.Collaboration.CollaborationConstants.CollaborationEvents.kModelLoad, string.Empty, true, new RaiseEventOptions() { CachingOption = EventCaching.RemoveFromRoomCache });
		}
	}

	public virtual bool LeaveSessionAll()
	{
		// Only a host inside a session tells the others to leave through kLeaveAll and then
		// leaves; receivers call LeaveSession in OnEventRaised.
		if (CurrentSession != null && isHost())
		{
			PhotonNetwork.RaiseEvent((byte)BrunoCollaborationConstants.kLeaveAll, string.Empty, true, RaiseEventOptions.Default);
			return CurrentSession.LeaveSession();
		}
		return false;
	}
	
	public virtual void NotifyAnchorPointChanged()
	{
		// The payload is empty; each receiver checks its own registration in OnEventRaised to
		// decide whether to realign.
		PhotonNetwork.RaiseEvent((byte)BrunoCollaborationConstants.kAnchorPointChanged, string.Empty, true, RaiseEventOptions.Default);
	}

	/// <summary>
	/// These keys are shared between ShowEntityInfo, which writes the table, and OnEventRaised,
	/// which reads it.
	/// </summary>
	private const string EntityInfoIDKey = "EI";
	private const string EntityInfoPosKey = "EP";
	private const string EntityInfoOriginKey = "EO";

	private const string DimensionLineIDKey = "DI";
	private const string DimensionLinePosKey = "DP";

	/// <summary>
	/// A null entityID makes receivers close their entity info panel; see OnEntityInfoDisplayCo.
	/// </summary>
	public virtual void ShowEntityInfo(long? entityID, Vector3? pos, Vector3? origin)
	{
		ExitGames.Client.Photon.Hashtable eventArg = new ExitGames.Client.Photon.Hashtable();
		eventArg[EntityInfoIDKey] = entityID;
		eventArg[EntityInfoPosKey] = pos;
		eventArg[EntityInfoOriginKey] = origin;
		PhotonNetwork.RaiseEvent((byte)BrunoCollaborationConstants.kEntityInfoDisplay, eventArg, true, RaiseEventOptions.Default);
	}
}

/// <summary>
/// Per-player state lives in Photon custom properties under short string keys. RP and RN also
/// appear as room property keys, but those live in a separate room table.
/// </summary>
public class BrunoPhotonUser : PhotonUser
{
	public const string UserGaze =	"GZ";
	public const string UserName = "UN";
	public const string UserAvatar = "AV";
	public const string UserLocalIP = "UI";
	public const string UserRegistrationPos = "RP";
	public const string UserRegistrationNormal = "RN";
	public const string UserRegistrationThumbnail = "RT";
	public const string UserRegistrationThumbnailDist = "RD";
	public const string UserPlacementPos =	"PP";
	public const string UserPlacementRot =	"PR";
    public const string UserPlaced = "UP";

    public BrunoPhotonUser(PhotonPlayer player) : base(player){}

	public override void CreateAvatar()
	{
		//Start at the floor (floor detection gets fired only after model is placed)
		Vector3 initPos = Vector3.zero;
		Vector3 jump = UnityEngine.Random.insideUnitSphere;
		initPos.y = Camera.main.transform.position.y;
		roboHeadAvatar = PhotonNetwork.Instantiate( "Collaboration/BrunoAvatar", initPos, Quaternion.identity, 0);
	}

	public PhotonView FindPhotonView()
	{
		// Scans every PhotonView in the scene and keeps the first one owned by this user that has
		// an avatar controller.
		return UnityEngine.Object.FindObjectsOfType<PhotonView>().Where(view => view.ownerId == UID && view.GetComponent<BrunoPhotonAvatarController>() != null).FirstOrDefault();
	}
	
	public BrunoPhotonAvatarController FindAvatarController()
	{
		var photonView = FindPhotonView();
		if (photonView != null) {
			return photonView.GetComponent<BrunoPhotonAvatarController>();
		}
		return null;
	}

	public bool ShowGaze
	{
		get 
		{ 
			// Defaults to true when the property is missing or is not a bool.
			bool? gaze = _player.customProperties[UserGaze] as bool?;
			return  gaze == null || (gaze != null && gaze.Value);
		}
		set 
		{ 
			// Every setter follows this pattern. It passes the whole table back, so every key
			// already in it is sent again along with the changed one.
			ExitGames.Client.Photon.Hashtable playerProps = _player.customProperties;
			playerProps[UserGaze] = value;
			_player.SetCustomProperties(playerProps);
		}
	}
	
	public string Avatar
	{
		// Falls back to "Steve" when no avatar name is stored.
		get { return _player.customProperties[UserAvatar] as string ?? "Steve"; }
		set 
		{ 
			ExitGames.Client.Photon.Hashtable playerProps = _player.customProperties;
			playerProps[UserAvatar] = value;
			_player.SetCustomProperties(playerProps);
		}
	}

	public string VisibleName
	{
		// Falls back to the base Name when no visible name is stored.
		get { return _player.customProperties[UserName] as string ?? Name; }
		set { 
			ExitGames.Client.Photon.Hashtable playerProps = _player.customProperties;
			playerProps[UserName] = value;
			_player.SetCustomProperties(playerProps);
		}
	}

	public string LocalIP
	{
		get { return _player.customProperties[UserLocalIP] as string; }
		set
		{
			ExitGames.Client.Photon.Hashtable playerProps = _player.customProperties;
			playerProps[UserLocalIP] = value;
			_player.SetCustomProperties(playerProps);
		}
	}
	
	public string RegistrationThumbnail
	{
		get { return _player.customProperties[UserRegistrationThumbnail] as string; }
		set 
		{ 
			ExitGames.Client.Photon.Hashtable playerProps = _player.customProperties;
			playerProps[UserRegistrationThumbnail] = value;
			_player.SetCustomProperties(playerProps);
		}
	}

	public float? RegistrationThumbnailDistance
	{
		// A stored number of another boxed type, such as double, reads as null.
		get { return _player.customProperties[UserRegistrationThumbnailDist] as float?; }
		set 
		{ 
			ExitGames.Client.Photon.Hashtable playerProps = _player.customProperties;
			playerProps[UserRegistrationThumbnailDist] = value;
			_player.SetCustomProperties(playerProps);
		}
	}

	public bool? PlacedModel
	{
		get { return _player.customProperties[UserPlaced] as bool?; }
		set { 
			ExitGames.Client.Photon.Hashtable playerProps = _player.customProperties;
			playerProps[UserPlaced] = value;
			_player.SetCustomProperties(playerProps);
		}
	}
	
	public Vector3? RegistrationPos
	{
		get { return _player.customProperties[UserRegistrationPos] as Vector3?; }
		set 
		{ 
			ExitGames.Client.Photon.Hashtable playerProps = _player.customProperties;
			playerProps[UserRegistrationPos] = value;
			_player.SetCustomProperties(playerProps);
		}
	}
	
	public Vector3? RegistrationNormal
	{
		get { return _player.customProperties[UserRegistrationNormal] as Vector3?; }
		set 
		{ 
			ExitGames.Client.Photon.Hashtable playerProps = _player.customProperties;
			playerProps[UserRegistrationNormal] = value;
			_player.SetCustomProperties(playerProps);
		}
	}

	public Vector3? PlacementPos
	{
		get { return _player.customProperties[UserPlacementPos] as Vector3?; }
		set 
		{ 
			ExitGames.Client.Photon.Hashtable playerProps = _player.customProperties;
			playerProps[UserPlacementPos] = value;
			_player.SetCustomProperties(playerProps);
		}
	}
	
	public Quaternion? PlacementRot
	{
		get { return _player.customProperties[UserPlacementRot] as Quaternion?; }
		set 
		{ 
			ExitGames.Client.Photon.Hashtable playerProps = _player.customProperties;
			playerProps[UserPlacementRot] = value;
			_player.SetCustomProperties(playerProps);
		}
	}




}

public partial class CollabCalloutMgr
{
    #region Fields

    
	/// <summary>
	/// The last requested entity and position, used to skip a repeat of the same request.
	/// </summary>
	long? _activeEntityID;
	Vector3? _activeEntityPos;

	EntityInfoTab _entityInfoCollab;
    /// <summary>
    /// _modelLayer comes from the layer cache, while _modelCache is a bitmask built from the
    /// "Model" layer name; both are passed to RayCastModel.
    /// </summary>
    int _modelLayer;
    int _modelCache;

    #endregion

    #region Implementation

    public CollabCalloutMgr()
    {
        _modelLayer = Singleton<LayerCache>.Instance().m_nModelLayer;
        _modelCache = LayerMask.GetMask("Model");
    }

	public virtual void OnEntityInfoDisplay( long? entityID, Vector3? pos, Vector3? origin)
	{
		// A request is skipped only when both the id and the position equal the last ones. A null
		// id never matches, so a close request always goes through.
		if (_activeEntityID != null  && entityID != null  && _activeEntityID.Value == entityID.Value  &&
		    _activeEntityPos != null && pos != null       && _activeEntityPos.Value == pos.Value       )
		{
			return; // already showing
		}

		UnitySingleton<UiDispatcher>.Instance().StartCoroutine(OnEntityInfoDisplayCo(entityID, pos, origin));
	}
    private IEnumerator OnEntityInfoDisplayCo(long? entityID, Vector3? pos, Vector3? origin)
    {
	    // Recorded before any yield, so a repeat that arrives while the panel is still loading is
	    // skipped.
	    _activeEntityID = entityID;
	    _activeEntityPos = pos;
	    
		if (entityID == null)
		{
			if (_entityInfoCollab != null)
			{
		        // The whole parent MainWindowPanel is destroyed, not just the tab.
		        GameObject.Destroy(_entityInfoCollab.GetComponentInParent<MainWindowPanel>().gameObject);
				_entityInfoCollab = null;
			}
			yield break;
		}
	    
		BrunoModelHolder activeModel = UnitySingleton<RoomManager>.Instance().GetFirstModelHolder();

		if (activeModel == null)
			yield break;

		// The panel is created once; later events reuse it and only load a new hit.
		if (_entityInfoCollab == null && entityID != null && pos != null && origin != null) 
		{
			_entityInfoCollab = ToolBase.LoadTool<EntityInfoTab>(null, true);
	        MainWindowPanel.LoadPopout<TabbedMenuTool>().AttachSingleProvider(_entityInfoCollab);
			_entityInfoCollab.TabMenu.SelectTab(_entityInfoCollab);

			// Waits one frame after loading before the panel's tabs are reloaded and the model
			// attached.
			yield return null;
			_entityInfoCollab.ReloadTabs();
			_entityInfoCollab.HideInstructions();
			_entityInfoCollab.Attach(activeModel);
		}

		// Waits until the panel is ready; the loop ends early if a close event destroyed the panel
		// in the meantime.
		while(_entityInfoCollab != null && ! _entityInfoCollab.IsReady)
		{
			yield return null;
		}

		if (_entityInfoCollab == null)
			yield break;

		if (entityID != null && pos != null && origin != null)
		{
			Transform modelTransform = activeModel.GetModel().GetRootGameObject().transform;

			// Get the point on the face, assume the face normal is indicating which way the face is facing.
			Vector3 faceOrgin = modelTransform.TransformPoint(origin.Value);
			Vector3 faceNormal = (modelTransform.TransformPoint(pos.Value) - faceOrgin ).normalized;
			Ray rayIn = new Ray(faceOrgin, faceNormal);

			// Casts up to 1000 units; when nothing is hit, the panel keeps what it showed before.
			PRIROVEXRaycastHit? hit = RaycastUtils.RayCastModel(rayIn, _modelCache, _modelLayer, 1000f);

			if (hit != null)
			{
				_entityInfoCollab.LoadHit(hit.Value);
			}

		}


    }

    #endregion
}
