/*
 * Holds this device's wall registration and the rooms and participants seen on the network, and
 * maps points and rotations from another device's registration into local coordinates. Rooms are
 * added by UpdateRemoteRoom, filled in through ParticipantInfo.UpdateInfo with retries, and
 * dropped by ClearOldRooms once IsOld. Participants are created or refreshed by
 * UpdateRoomParticipant, filtered by packet timestamp, and removed on timeout, which also clears
 * their gaze in the active remote room. VR mode, scene, layer and roaming changes go directly to
 * local hosts and as "modelstate:" commands to the active remote room. Replies come back through
 * _ProcessNewRemoteRoom and _ApplyRoomState, which dispatch model changes to the UI thread, and
 * both dictionaries are locked on themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;

/// <summary>
/// Manages remote UDP registration while active.  This assumes that
/// users can't physically move, and have two buttons that they'll use
/// to declare "this is where I am".  We then fit the local coordinates
/// to it.  That will be sufficient just to make ray stuff work, plus
/// we'll draw ray visualizations.
/// </summary>
/// <remarks>
/// This will handle both usages of remote registration: One-time
/// syncing of rays, ongoing syncing of rays for multiplayer
/// sessions.
/// </remarks>
public partial class RemoteRegistrationManager : Singleton<RemoteRegistrationManager>
{
	/// <summary>
	/// A discovered room: ParticipantInfo plus room metadata. Fetches are coalesced, so while
	/// IsUpdating is set a further ForceUpdate only queues its callback for the fetch already
	/// running.
	/// </summary>
	public class RemoteRoom : ParticipantInfo
	{
		// callback
		public delegate void RemoteRoomUpdateDelegate (RemoteRoom room);
		public event RemoteRoomUpdateDelegate Updated;
		/// <summary>
		/// One-shot callbacks from ForceUpdate; each runs once at the next RaiseUpdated and is then
		/// dropped.
		/// </summary>
		private List<RemoteRoomUpdateDelegate> _onUpdateCallback = new List<RemoteRoomUpdateDelegate> ();
		/// <summary>
		/// Set by ForceUpdate and cleared at the start of RaiseUpdated; while true no second fetch
		/// chain is started.
		/// </summary>
		internal bool IsUpdating = false;
		/// <summary>
		/// Count of failed attempts in the current fetch chain; reset on success or after giving
		/// up.
		/// </summary>
		private int _retry = 0;

		public string RoomName;
		public byte[] jpegData;
		public int Participants;
		public string ModelDisplayName;
		public string ModelId;
		public byte[] ModelPreview;
		public BrunoModelData.ModelFileType ModelType;
		public string ModelInitialScale;
		public bool AllowsRoaming;
		public bool RoomActive;

		public BrunoModelData DownloadModelData;

		internal void RaiseUpdated ()
		{
			// IsUpdating is cleared before any handler runs, so a handler may call ForceUpdate and
			// start a new fetch.
			IsUpdating = false;
			if (Updated != null) {
				Updated (this);
			}
			// The queue is copied and cleared under the lock and run outside it, so a callback
			// that calls ForceUpdate adds to the fresh list rather than to the one being run.
			RemoteRoomUpdateDelegate[] callbacks;
			lock (_onUpdateCallback) {
				callbacks = _onUpdateCallback.ToArray ();
				_onUpdateCallback.Clear ();
			}
			foreach (RemoteRoomUpdateDelegate callback in callbacks) {
				callback (this);
			}
		}

		public void ForceUpdate (RemoteRoomUpdateDelegate onDone)
		{
			if (onDone != null) {
				lock (_onUpdateCallback) {
					_onUpdateCallback.Add (onDone);
				}
			}
			// A fetch is already running; onDone, queued above, fires when that fetch ends.
			if (IsUpdating) {
				return;
			}
			// Resetting _retry gives each new chain its own budget of attempts.
			IsUpdating = true;
			_retry = 0;
			_DoUpdate ();
		}

		private void _DoUpdate ()
		{
			// On failure the fetch is retried after 500 ms until _retry passes 3, so there are at
			// most four attempts: _retry goes 1, 2, 3 with a retry each time, and at 4 the chain
			// gives up and raises Updated with the fields unchanged. On success RaiseUpdated is
			// not called here; LoadServerInfo calls it once both images have arrived.
			UpdateInfo (delegate(bool success) {
				if (!success) {
					// retry three times
					_retry++;
					if (_retry <= 3) {
						// The sleep blocks whichever thread is running this callback.
						PlatformUtils.Sleep (500); // wait before trying again
						_DoUpdate ();
					} else {
						_retry = 0;
						RaiseUpdated ();
					}
				} else {
					_retry = 0;
				}
			});
		}

		public void DownloadModel (Action<BrunoModelData> onDone = null, Func<float, bool> progress = null)
		{
			// A room whose info never loaded has no ModelId, and then nothing is downloaded.
			if (ModelId == null) {
				return;
			}
			// The display name falls back to the room name, and the data URL points at the room's
			// host.
			DownloadModelData = new BrunoModelData (ModelId, ModelDisplayName ?? RoomName,
				BrunoServer.GetModelDataURL (HostName, ModelId),
				string.Empty, ModelType);
			PlatformUtils.CreateFolder (DownloadManager.GetModelDataFolder (DownloadModelData));
			DownloadModelData.InitialScaleText = ModelInitialScale;
			// Any earlier download file for this model is removed before the new download starts.
			PlatformUtils.DeleteFile (DownloadManager.GetModelDataDownloadFile (DownloadModelData));
			DownloadManager.DownloadModel (DownloadModelData, 
				// done
				delegate(bool success) {
					// The result is saved whether or not the download succeeded. onDone receives
					// the model data only on success and null on failure.
					DownloadModelData.DownloadComplete = success;
                    DownloadManager.SaveModelData(DownloadModelData);
					if (onDone == null) {
						return;
					}
					if (success) {
						onDone (DownloadModelData);	
					} else {
						onDone (null);
					}
				},
				// progress
				delegate(float prog) {
					DownloadModelData.DownloadProgress = prog;
					// Returns whatever the caller's progress callback returns, or false when none
					// was given.
					return progress != null && progress (prog);
			});
			// The preview is written as soon as the download has been started, without waiting for
			// it to finish.
			PlatformUtils.WriteAllBytes(
				DownloadManager.GetModelDataDownloadPreview(DownloadModelData), 
				ModelPreview);
		}

		protected override void LoadServerInfo (JObject serverInfo)
		{
			// The base fields (registration, mode, pose, scene, layers) load first.
			base.LoadServerInfo (serverInfo);

			// The keys name, participants, modelid, modelname, modelinitialscale, modelfiletype
			// and allowsroaming are read with no null checks.
			RoomName = serverInfo ["name"].Value<string> ();
			Participants = serverInfo ["participants"].Value<int> ();
			ModelId = serverInfo["modelid"].Value<string>();
			ModelDisplayName = serverInfo["modelname"].Value<string>();
			ModelInitialScale = serverInfo["modelinitialscale"].Value<string>();
            // The string must be the name of a ModelFileType member, as Enum.Parse matches names.
            ModelType = (BrunoModelData.ModelFileType) Enum.Parse(typeof(BrunoModelData.ModelFileType),
				serverInfo["modelfiletype"].Value<string>());
			AllowsRoaming = serverInfo["allowsroaming"].Value<bool>();
			// A missing "roomactive" key counts as active.
			RoomActive = (serverInfo["roomactive"] == null)
				|| serverInfo["roomactive"].Value<bool>();

			// download the jpg and preview
			UnitySingleton<BrunoServer>.Instance().GetRoomImage (HostName, delegate(byte[] jpeg) {
				if (jpeg != null) {
					jpegData = jpeg;
				}
				UnitySingleton<BrunoServer>.Instance().GetModelPreview(HostName, ModelId,
					delegate(byte[] img) {
						if (img != null) {
							ModelPreview = img;
						}

						// we got it all
						MarkUpdated ();
						RaiseUpdated ();
					});
			});
		}
	}

	/// <summary>
	/// Register moves NotRegistered to Registered, ActivateSession moves Registered to
	/// SessionActive, and LeaveRoom returns to NotRegistered.
	/// </summary>
	public enum RegistrationState {
		// Can't share sessions or add sessions, needs registration
		NotRegistered,		
		// has our location comparatively
		Registered,			
		// have a multiplayer session
		SessionActive		
	}

	/// <summary>
	/// Where a device registered its room: a point on a wall, the wall's normal, and how far the
	/// camera was from the point.
	/// </summary>
	public struct RoomRegistration
	{
		public Vector3 origin;
		public Vector3 normal;
		/// <summary>
		/// Zero unless set. For a participant's reference registration it is set through
		/// SetReferenceDistance.
		/// </summary>
		public float dist;

		public RoomRegistration (Vector3 origin, Vector3 normal)
		{
			this.origin = origin;
			this.normal = normal;
			this.dist = 0.0f;
		}

		/// <summary>
		/// Reads what ToJSON writes; a missing key, or no object at all, leaves that value zero.
		/// </summary>
		public RoomRegistration (JObject json)
		{
			// C# requires every field of a struct to be assigned before the constructor returns,
			// so the zeros are set before the null check.
			origin = Vector3.zero;
			normal = Vector3.zero;
			dist = 0.0f;
			if (json == null) {
				return;
			}
			if (json ["origin"] != null) {
				origin = BrunoServer.Vector3FromString (json ["origin"].Value<string> ());
			}
			if (json ["normal"] != null) {
				normal = BrunoServer.Vector3FromString (json ["normal"].Value<string> ());
			}
			if (json ["dist"] != null) {
				dist = json ["dist"].Value<float> ();
			}
		}

		/// <summary>
		/// Origin and normal are stored as strings through Vector3ToString and dist as a number,
		/// which is the form the JObject constructor reads back.
		/// </summary>
		public JObject ToJSON ()
		{
			JObject ret = new JObject ();
			ret.Add ("origin", BrunoServer.Vector3ToString (origin));
			ret.Add ("normal", BrunoServer.Vector3ToString (normal));
			ret.Add ("dist", new JValue (dist));
			return ret;
		}
	}

	public enum PermissionLevel {
		// Hosts share their model, have full control over the session
		Presenter,	
		// Participants have no control at all
		Participant	
	}

	public partial class ParticipantInfo
	{
		/// <summary>
		/// One device in the room, either reached directly or relayed through a remote room, with
		/// its gaze, avatar and the room state its host last reported.
		/// </summary>
		private string _serverId;
		private string _hostName;
		private Ray _ray;
		private string _avatar;
		/// <summary>
		/// Compared with _avatar in RefreshAvatar to tell when the avatar must be rebuilt.
		/// </summary>
		private string _avatarCreated; // what avatar did we really create ourselves?
		private bool _hideAvatar;
		/// <summary>
		/// RefreshAvatar uses 1 in place of any negative scale.
		/// </summary>
		private float _avatarScale = 1.0f;
		private bool _isRemoteUser;
		private string _userName;
		/// <summary>
		/// Timestamp of the newest accepted packet. UpdateRoomParticipant ignores any packet whose
		/// stamp is not strictly greater.
		/// </summary>
		private int _remoteTimeStamp;
		private string _modelId;
		private string _modelScale = "1:1";
		private string _activeScene;
		private Dictionary<string,bool> _layerVis = new Dictionary<string, bool>();
		private RoomManager.RoomMode _roomMode;
		private Vector3 _modelPos;
		private Quaternion _modelRot = Quaternion.identity;
		private RoomRegistration _registration;
		/// <summary>
		/// The registration the participant's host reported under "reg".
		/// </summary>
		private RoomRegistration _reference;
		private GameObject _avatarGO;
		/// <summary>
		/// Set whenever server info loads.
		/// </summary>
		private DateTime _lastUpdated;
		/// <summary>
		/// Set on any sighting; IsOld and IsStale measure from it.
		/// </summary>
		private DateTime _lastSeen;

		/// <summary>
		/// Starts an asynchronous room-info fetch at once, with no completion callback, so the
		/// server-derived fields fill in later.
		/// </summary>
		public ParticipantInfo (string serverId, string remoteHost, Ray r, string avatar, string userName, bool hideAvatar, bool remoteUser)
		{
			_serverId = serverId;
			_hostName = remoteHost;
			_ray = r;
			_avatar = avatar;
			_hideAvatar = hideAvatar;
			_isRemoteUser = remoteUser;
			_lastSeen = DateTime.Now;
			_userName = userName;
			UpdateInfo (null);
		}

		/// <summary>
		/// Used by RemoteRoom's object initializer. No fetch starts here; ForceUpdate starts one.
		/// </summary>
		protected ParticipantInfo ()
		{
			_lastSeen = DateTime.Now;
		}

		public string ServerId
		{
			get { return _serverId; }
			set { _serverId = value; }
		}

		public string HostName
		{
			get { return _hostName; }
			set { _hostName = value; }
		}

		public Ray GazeRay 
		{ 
			get { return _ray; } 
			// Setting the gaze counts as a sighting, so a participant that keeps sending gazes
			// never times out.
			set { _ray = value; _lastSeen = DateTime.Now;	}
		}

		public string Avatar 
		{ 
			get { return _avatar; } 
			set { _avatar = value; } 
		}

		public bool HideAvatar
		{
			get { return _hideAvatar; }
			set { _hideAvatar = value; }
		}

		public bool IsRemoteUser 
		{
			get { return _isRemoteUser; }
			set { _isRemoteUser = value; } 
		}

		public float AvatarScale 
		{ 
			get { return _avatarScale; } 
			set { _avatarScale = value; } 
		}

		public string UserName 
		{ 
			get { return _userName; }
			set { _userName = value; }
		}

		public int RemoteTimeStamp
		{
			get { return _remoteTimeStamp; }
			set { _remoteTimeStamp = value; }
		}

		public string ModelId
		{
			get { return _modelId; }
			set { _modelId = value; }
		}

		public Vector3 ModelPos { get { return _modelPos; } }
		public Quaternion ModelRot { get { return _modelRot; } }
		public string ModelScale { get { return _modelScale; } }

		public string ActiveScene { get { return _activeScene; } }
		public RoomRegistration Registration { get { return _registration; } }
		public Dictionary<string,bool> LayerVis { get { return _layerVis; } }
		public RoomManager.RoomMode RoomMode { get { return _roomMode; } }

		public RoomRegistration Reference { get { return _reference; } }

		/// <summary>
		/// The field is changed directly because Reference returns a copy of the struct, and a
		/// change made to that copy would be lost.
		/// </summary>
		public void SetReferenceDistance(float dist)
		{
			_reference.dist = dist;
		}

		public DateTime LastUpdated { get { return _lastUpdated; } }

		public void MarkSeen()
		{
			_lastSeen = DateTime.Now;
		}

		protected void MarkUpdated()
		{
			_lastUpdated = DateTime.Now;
		}

		public void UpdateInfo(Action<bool> onDone)
		{
			// A null reply, or one without "modelid", counts as failure and leaves every field
			// untouched. Otherwise the virtual LoadServerInfo runs and then true is reported; for
			// RemoteRoom that happens before its images have finished loading.
			UnitySingleton<BrunoServer>.Instance().GetRoomInfo (_hostName, delegate(JObject serverInfo) {
				if (serverInfo == null || serverInfo["modelid"] == null) {
					if (onDone != null) {
						onDone(false);
					}
					return;
				}
				LoadServerInfo(serverInfo);
				if (onDone != null) {
					onDone(true);
				}
			});
		}

		protected virtual void LoadServerInfo (JObject serverInfo)
		{
			// A missing "reg" gives an all-zero registration.
			_reference = new RoomRegistration (serverInfo ["reg"] as JObject);
			// Only mode 1 means immersive; 0, 2 or any other number gives ExploreMode.
			_roomMode = ((int)serverInfo ["mode"]) == 1 ? RoomManager.RoomMode.ImmersiveMode : RoomManager.RoomMode.ExploreMode;
			_modelPos = BrunoServer.Vector3FromString ((string)serverInfo ["modelpos"]);
			_modelRot = BrunoServer.QuaternionFromString ((string)serverInfo ["modelrot"]);
			_modelScale = serverInfo ["modelscale"].Value<string> ();
			if (serverInfo["modelscene"] != null) {
				_activeScene = (string)serverInfo ["modelscene"];
			}
			// When "modellayers" is present the layer map is replaced as a whole, not merged.
			if (serverInfo ["modellayers"] != null) {
				_layerVis.Clear ();
				foreach (KeyValuePair<string,JToken> pair in (JObject)serverInfo["modellayers"]) {
					_layerVis [pair.Key] = (bool)pair.Value;
				}
			}
			MarkUpdated ();
		}

		public bool IsOld()
		{
			// True once more than RemoteUserTimeout (10 s) has passed since the last sighting:
			// seen at time t, it counts as old from just after t + 10 s.
			return _lastSeen.AddSeconds(RemoteUserTimeout).CompareTo (DateTime.Now) < 0;
		}

		public bool IsStale()
		{
			// Same test with the 2 s RemoteUserStaleTimeout.
			return _lastSeen.AddSeconds(RemoteUserStaleTimeout).CompareTo (DateTime.Now) < 0;
		}

		public void RefreshAvatar()
		{
			// A hidden avatar is destroyed rather than kept invisible.
			if (_hideAvatar) {
				if (_avatarGO != null) {
					GameObject.Destroy(_avatarGO);
				}
				_avatarGO = null;
				return;
			}
			// The avatar name changed since creation, so the old object is discarded and rebuilt
			// below.
			if (_avatarGO != null && (_avatar != _avatarCreated)) {
				GameObject.Destroy(_avatarGO);
				_avatarGO = null;
			}
			if (_avatarGO == null) {
				_avatarGO = Singleton<BrunoAvatarManager>.Instance().LoadAvatar(_avatar, 1.0f);
				// If loading fails, _avatarCreated stays as it was and the next call tries again.
				if (_avatarGO == null) {
					return;
				}
				_avatarCreated = _avatar;
				// Parented under the RoomManager so it moves with the room.
				_avatarGO.transform.parent = UnitySingleton<RoomManager>.Instance().transform;
			}
			// Repositioned on every call from the current gaze ray.
			Singleton<BrunoAvatarManager>.Instance().PositionAvatar (_avatarGO, _ray,
				_avatarScale < 0.0f ? 1.0f : _avatarScale);
		}

		public void Destroy()
		{
			if (_avatarGO != null) {
				GameObject.Destroy (_avatarGO);
				_avatarGO = null;
			}
		}
	}

	public const float RemoteUserTimeout = 10.0f;	// time until we timeout a remote user (in seconds)
	/// <summary>
	/// IsStale uses this value, IsOld the 10 s one above.
	/// </summary>
	public const float RemoteUserStaleTimeout = 2.0f;	// time until we timeout a remote user (in seconds)
	public const float ManipulationLockTime = 1.0f;	// time for a remote user to hog manipulation (in seconds)

	public const float RoomRefreshRate = 5.0f; // how often do we ping for new rooms?

	private RegistrationState _state = RegistrationState.NotRegistered;
	private PermissionLevel _permission = PermissionLevel.Presenter;

	/// <summary>
	/// Keyed by server id; every access locks the dictionary itself.
	/// </summary>
	private Dictionary<string,RemoteRoom> _remoteRooms = new Dictionary<string, RemoteRoom>();
	/// <summary>
	/// Keyed by server id. It never holds this device, which is why GetParticipants adds one.
	/// </summary>
	private Dictionary<string, ParticipantInfo> _roomParticipants = new Dictionary<string, ParticipantInfo>();
	private byte[] _jpegData;
	private RoomRegistration _myRoom;
	private bool _allowRoam;
	private string _roomOwner; // IP address as string of server, null if I'm it
	private string _roomPresenter; // IP address as string of server, null if I'm it
	private string _roomID; // UUID
	/// <summary>
	/// True while a gaze push to the remote room is in flight. Gazes broadcast in the meantime are
	/// not pushed, so at most one push runs at a time.
	/// </summary>
	private bool _isUpdatingRemoteGaze;

	public RegistrationState State {
		get { return _state; }
	}

	public PermissionLevel Permission {
		get { return _permission; }
	}

	public RoomRegistration MyRoom {
		get { return _myRoom; }
	}
	
	public byte[] JPEG {
		get { return _jpegData; }
	}

	public bool IsRoomOwner {
		// An unregistered device counts as owner, as does one with no owner recorded.
		get { return this.State == RegistrationState.NotRegistered || _roomOwner == null; }
	}

	public bool IsRoomPresenter {
		get { return _permission == PermissionLevel.Presenter; }
	}

	public bool AllowRoam { get { return _allowRoam; }}

	/// <summary>
	/// Participants may move only while the presenter allows roaming.
	/// </summary>
	public bool CanMoveAround { get { return IsRoomPresenter || AllowRoam; } }

	public string RoomOwner { get { return _roomOwner; } }

	public string RoomPresenter { get { return _roomPresenter; } }

	public string RoomID { get { return _roomID; } }

	public void SetIsRoomOwner()
	{
		// Each call makes a new room id with the "BR" prefix and resets to presenter with roaming
		// off.
		_roomOwner = null;
		_roomID = BrunoServer.GetUniqueID ("BR");
		_permission = PermissionLevel.Presenter;
		_allowRoam = false;
	}
	public void SetRoomOwner(string serverId)
	{
		// Joining someone else's room makes this device a participant with roaming off.
		_roomOwner = serverId;
		_permission = PermissionLevel.Participant;
		_allowRoam = false;
	}

	public void SetIsRoomPresenter(bool isPresenter)
	{
		if (isPresenter) {
			_permission = PermissionLevel.Presenter;
		} else {
			_permission = PermissionLevel.Participant;
		}
	}

	public void SetAllowRoam(bool allowRoam, bool notifyRemoteServer = true)
	{
		_allowRoam = allowRoam;
		// _ApplyRoomState passes false for notifyRemoteServer, so a value that came from the
		// remote room is not sent back to it.
		NotifyAllowRoam (allowRoam, notifyRemoteServer);
	}

	public JObject MyRegistrationToJSON ()
	{
		// The empty object is read back by the RoomRegistration JSON constructor as all zeros.
		if (_state == RegistrationState.NotRegistered) {
			return new JObject ();
		}
		return _myRoom.ToJSON ();
	}

	// transformation from foreign registration to mine
	private Quaternion GetRotation (RoomRegistration foreignReg)
	{
		// The rotation that turns the foreign wall normal onto ours; identity while unregistered.
		if (_state == RegistrationState.NotRegistered) {
			return Quaternion.identity;
		}
		return Quaternion.FromToRotation (foreignReg.normal, _myRoom.normal);
	}

	private Vector3 GetOffset (RoomRegistration foreignReg)
	{
		if (_state == RegistrationState.NotRegistered) {
			return Vector3.zero;
		}
		// Chosen so the foreign origin lands on ours: R * foreignOrigin + offset = myOrigin. With
		// equal normals R is identity, so a foreign origin (1,0,0) and ours (3,0,2) give an offset
		// of (2,0,2).
		return _myRoom.origin - (GetRotation (foreignReg) * foreignReg.origin);
	}

	public Vector3 GetLocalPoint (Vector3 foreignPt, RoomRegistration foreignReg)
	{
		// Rotate, then shift. Continuing the example, the foreign point (1,1,0) maps to (3,1,2).
		// While unregistered the point comes back unchanged.
		return (GetRotation (foreignReg) * foreignPt) + GetOffset (foreignReg);
	}

	// rotation from foreign registration to mine
	public Quaternion GetLocalRotation (Quaternion foreignRot, RoomRegistration foreignReg)
	{
		// Only the wall-normal rotation applies; offsets do not affect rotations.
		return GetRotation (foreignReg) * foreignRot;
	}
	

	public void Register (Vector3 origin, Vector3 normal, byte[] jpegData)
	{
		_jpegData = jpegData;
		Debug.Log (string.Format ("Room Registered at {0} normal {1}",
						BrunoServer.Vector3ToString(origin), BrunoServer.Vector3ToString(normal)));
		_myRoom = new RoomRegistration (origin, normal);
		// Registering again replaces the earlier wall and image.
		_state = RegistrationState.Registered;
	}

	// Activate the register session, 'room' server is now ready to serve other devices
	public void ActivateSession ()
	{
		// Without a registration the state stays NotRegistered.
		if (_state == RegistrationState.NotRegistered) {
			return; // never got a remote registration
		}
		this._state = RegistrationState.SessionActive;
		// Pulls the remote room's current state as soon as the session is active.
		RefreshActiveRoomState ();
	}

	// leave the room, as we are now!!!
	public void LeaveRoom()
	{
		_state = RegistrationState.NotRegistered;
		// Resets to owner and presenter with a new room id.
		SetIsRoomOwner ();
		Singleton<RemoteRoomManager>.Instance().LeaveRoom ();
	}

	public List<RemoteRoom> GetRemoteRooms ()
	{
		lock (_remoteRooms) {
			// A snapshot list. Expired rooms are not removed here, unlike in FindRemoteRoomByHost
			// and HasRemoteRooms.
			return _remoteRooms.Values.ToList ();
		}
	}

	public RemoteRoom FindRemoteRoomByHost (string hostName)
	{
		ClearOldRooms ();
		lock (_remoteRooms) {
			return _remoteRooms.Values.Where(r => r.HostName == hostName).FirstOrDefault();
		}
	}

	public bool HasRemoteRooms()
	{
		ClearOldRooms ();
		lock (_remoteRooms) {
			foreach (RemoteRoom r in _remoteRooms.Values) {
				// Only rooms whose info has loaded, so that ModelId is set, count.
				if (r.ModelId != null) {
					return true;
				}
			}
		}
		return false;
	}

	// cleanup expired rooms
	private bool ClearOldRooms()
	{
		// Keys are gathered first and removed afterwards, because changing a Dictionary while
		// enumerating it throws. Returns whether any room was dropped.
		bool changed = false;
		lock (_remoteRooms) {
			// clear old rooms
			var toRemove = new LinkedList<string>();
			foreach (KeyValuePair<string, RemoteRoom> room in _remoteRooms) {
				if (room.Value.IsOld ()) {
					changed = true;
					toRemove.AddLast(room.Key);
				}
			}
			foreach (string idx in toRemove) {
				_remoteRooms.Remove (idx);
			}
		}
		return changed;
	}


	// mark a known room as seen, or add and fetch a new one
	public void UpdateRemoteRoom (string serverId, string host)
	{
		lock (_remoteRooms) {
			// A known room only has its sighting time refreshed. A new one is stored at once and
			// its info fetched asynchronously, so it may sit without a ModelId until the fetch
			// succeeds.
			if (_remoteRooms.ContainsKey (serverId)) {
				var room = _remoteRooms [serverId]; 
				room.MarkSeen ();
			} else {
				var newRoom = new RemoteRoom{ ServerId=serverId, HostName=host };
				_remoteRooms [serverId] = newRoom;
				newRoom.ForceUpdate (null);				
			}
		}
	}

	public bool HasRemoteGazes ()
	{
		lock (_roomParticipants) {
			return _roomParticipants.Count > 0;
		}
	}


	public int GetParticipants ()
	{
		lock (_roomParticipants) {
			// Counts this device, which is never in the list.
			return _roomParticipants.Count + 1; // we have one more than is in the list
		}
	}

	public string[] GetLocalHosts ()
	{
		lock (_roomParticipants) {
			// Host names of participants reached directly rather than relayed; the Notify methods
			// send Put calls to these hosts.
			return _roomParticipants.Values.Where (p => !p.IsRemoteUser).Select (p => p.HostName).ToArray ();
		}
	}

	public int GetNumRoomParticipants ()
	{
		lock (_roomParticipants) {
			return _roomParticipants.Count;
		}
	}


	public bool UpdateRoomParticipant (string serverId, string remoteHost, 
		Ray ray, ModelHolder mh, string avatar, string userName, bool hideAvatar, 
		bool isRemoteUser, string remoteModelScale, int remoteTimeStamp)
	{
		bool isNew = false;
		lock (_roomParticipants) {
			// The ray arrives in the space of the model's parent and is turned into world space
			// here.
			var sceneTransform = mh.GetModel().GetRootGameObject().transform.parent;
			var realRay = new Ray (sceneTransform.TransformPoint (ray.origin),
				                   sceneTransform.TransformDirection(ray.direction));

			ParticipantInfo info;
			// A new entry starts its own info fetch through the constructor. isNew stays true even
			// if the checks below discard the packet's data.
			if (!_roomParticipants.TryGetValue (serverId, out info)) {
				// is noew, recreate it for future (ray changes will cause us to recreate the avatar)
				_roomParticipants [serverId] = info = new ParticipantInfo (serverId, remoteHost, 
					realRay, avatar, userName, hideAvatar, isRemoteUser);			
				isNew = true;
			}
			// Once an entry is marked remote, packets with isRemoteUser false are ignored for it.
			if (info.IsRemoteUser && !isRemoteUser) { // don't let remote users take over this, only real UDP can
				return isNew;
			}
			// A new entry starts with stamp 0, so a first packet stamped 0 or lower creates the
			// entry but changes nothing more.
			if (info.RemoteTimeStamp >= remoteTimeStamp) { // don't let old packages do anything
				return isNew;
			}

			// Once set, the remote flag is never cleared.
			info.IsRemoteUser |= isRemoteUser;
			info.GazeRay = realRay;
			info.Avatar = avatar;
			info.UserName = userName;
			// The avatar is hidden only when the sender asks for it and roaming is off.
			info.HideAvatar = hideAvatar && !AllowRoam;
			// Local model scale divided by the sender's scale; a local 2.0 against a sender's 0.5
			// gives an avatar scale of 4.0.
			info.AvatarScale = mh.GetModelScale () / ScaleUtils.ScaleTextToFloat (remoteModelScale);
			// The id stored is the local model's, not one sent by the participant.
			info.ModelId = mh.GetModel ().ModelID;
			info.RemoteTimeStamp = remoteTimeStamp;
		}
		return isNew;
	}

	public void RemoveRoomParticipant (string serverId)
	{
		lock (_roomParticipants) {
			// serverId must be present, because the dictionary indexer throws for a missing key.
			string userName = _roomParticipants [serverId].UserName;

			// The toast is dispatched to the UI thread because this can be called outside it.
			UnitySingleton<UiDispatcher>.Instance ().Dispatch (
				// to do this in UI thread, because we get it callback outside of it
				(System.Action)(() => ToastPanel.Toast (string.Format(SM.T("{0} has left"), userName), Color.white, 3.0f)));
							
			_roomParticipants [serverId].Destroy ();
			_roomParticipants.Remove (serverId);

			// Sends a null gaze for this id to the remote room.
			_RemoveRemoteRoomGaze (serverId);
		}
	}


	private bool ClearOldParticipants ()
	{
		bool changed = false;
		// RemoveRoomParticipant takes the same lock again while this one is held; C# locks are
		// reentrant, so this does not deadlock.
		lock (_roomParticipants) {
			// clear old rooms
			var toRemove = new LinkedList<string>();
			foreach (KeyValuePair<string, ParticipantInfo> part in _roomParticipants) {
				if (part.Value.IsOld ()) {
					changed = true;
					toRemove.AddLast(part.Key);
				}
			}
			foreach (string serverId in toRemove) {
				RemoveRoomParticipant (serverId);
			}
		}
		return changed;
	}

	public ParticipantInfo[] GetRoomParticipants ()
	{
		// Timed-out participants are removed before any other check.
		ClearOldParticipants ();
		if (this.State != RegistrationState.SessionActive) { // not important
			return null;
		}
		lock (_roomParticipants) {
			// The owner has dropped out of a local room (there is no remote room and this device
			// is not the owner), so the room is cleared and null returned.
			if (Singleton<RemoteRoomManager>.Instance ().ActiveRemoteRoom == null &&
				_roomOwner != null && !_roomParticipants.ContainsKey (_roomOwner)) {
				ToastPanel.Toast (SM.T("Room organizer has left the room"), Color.red, 4.0f);
				StateManager.Instance ().NotifyDispatched (SM_INPUT.RoomCleared, null);
				return null;
			}
			return _roomParticipants.Values.ToArray ();
		}
	}



	public ParticipantInfo GetParticipant (string serverId)
	{
		lock (_roomParticipants) {
			ParticipantInfo ret = null;
			// Null for an unknown id.
			_roomParticipants.TryGetValue (serverId, out ret);
			return ret;
		}
	}

	public ParticipantInfo GetParticipantByHost (string host)
	{
		lock (_roomParticipants) {
			return _roomParticipants.Values.Where (r => r.HostName == host).FirstOrDefault ();
		}
	}

	public void NotifyChangeVRMode(bool inVR, string modelId, float transitionTime, bool notifyRemoteServer)
	{
		// Local hosts are told directly only when this device presents and roaming is off.
		if (IsRoomPresenter && !AllowRoam) {
			foreach (string localHost in GetLocalHosts()) {
				UnitySingleton<BrunoServer>.Instance().PutRoomVR (localHost, modelId, 
					inVR, transitionTime, null);
			}
		}
		if (Singleton<RemoteRoomManager>.Instance ().ActiveRemoteRoom != null) {
			if (notifyRemoteServer) {
				// The value is a JSON string holding "ison" and "transition", the form
				// _ApplyRoomState parses.
				var cmds = new List<JObject> ();
				var cmd = new JObject ();
				var forVR = new JObject ();
				forVR ["ison"] = new JValue (inVR);
				forVR ["transition"] = new JValue (transitionTime);
				cmd ["modelstate:" + modelId + ":immersive"] = forVR.ToString ();
				cmds.Add (cmd);

				Singleton<RemoteRoomManager>.Instance ().UpdateActiveRoomState (UnitySingleton<BrunoServer>.Instance ().ServerId, 
					null, cmds, _ProcessNewRemoteRoom);
			}
		}
	}

	public void NotifySceneChange(string modelId, string sceneName, 
		Vector3 finalModelPosition, Quaternion finalModelRotation, string finalModelScale,
		RoomManager.RoomMode newMode, float transitionTime, 
		bool notifyRemoteServer)
	{
		// Same two paths as NotifyChangeVRMode: a direct Put to local hosts, then a remote-room
		// command.
		if (IsRoomPresenter && !AllowRoam) {
			foreach (string localHost in GetLocalHosts()) {
				UnitySingleton<BrunoServer>.Instance().PutModelScene (localHost, modelId, 
					sceneName, finalModelPosition, finalModelRotation, finalModelScale, newMode,
					transitionTime, null);
			}
		}
		if (Singleton<RemoteRoomManager>.Instance ().ActiveRemoteRoom != null) {
			if (notifyRemoteServer) {
				var cmds = new List<JObject> ();
				var cmd = new JObject ();
				var forScene = new JObject ();
				forScene ["name"] = sceneName;
				forScene ["transition"] = new JValue (transitionTime);
				cmd ["modelstate:" + modelId + ":scene"] = forScene.ToString ();
				cmds.Add (cmd);
				Singleton<RemoteRoomManager>.Instance ().UpdateActiveRoomState (UnitySingleton<BrunoServer>.Instance ().ServerId, 
					null, cmds, _ProcessNewRemoteRoom);
			}
		}
	}

	public void NotifyLayerChange(string modelId, string layerName, bool visible, bool notifyRemoteServer)
	{
		if (IsRoomPresenter && !AllowRoam) {
			foreach (string localHost in GetLocalHosts()) {
				UnitySingleton<BrunoServer>.Instance().PutModelLayer (localHost, modelId, 
					layerName, visible, null);
			}
		}
		if (Singleton<RemoteRoomManager>.Instance ().ActiveRemoteRoom != null) {
			if (notifyRemoteServer) {
				var cmds = new List<JObject> ();
				var cmd = new JObject ();
				// Unlike the immersive and scene commands, a layer value is a plain bool, not a
				// JSON string.
				cmd["modelstate:" + modelId + ":layer:" + layerName] = new JValue(visible);
				cmds.Add (cmd);
				Singleton<RemoteRoomManager>.Instance ().UpdateActiveRoomState (UnitySingleton<BrunoServer>.Instance ().ServerId, 
					null, cmds, _ProcessNewRemoteRoom);
			}
		}
	}

	public void NotifyAllowRoam(bool allowRoam, bool notifyRemoteServer)
	{
		// Local hosts hear about roaming whenever this device presents, whether or not roaming is
		// on.
		if (IsRoomPresenter) {
			foreach (string localHost in GetLocalHosts()) {
				UnitySingleton<BrunoServer>.Instance().PutRoomRoam (localHost, allowRoam, null);
			}
		}
		if (Singleton<RemoteRoomManager>.Instance ().ActiveRemoteRoom != null) {
			if (notifyRemoteServer) {
				var cmds = new List<JObject> ();
				var cmd = new JObject ();
				cmd ["allowroaming"] = new JValue(allowRoam);
				cmds.Add (cmd);
				Singleton<RemoteRoomManager>.Instance ().UpdateActiveRoomState (UnitySingleton<BrunoServer>.Instance ().ServerId, 
					null, cmds, _ProcessNewRemoteRoom);
			}
		}
	}

	public void NotifyNewRoomPresenter (string serverId)
	{
		// Only the owner picks the presenter; a null serverId makes the owner the presenter.
		if (IsRoomOwner) {
			_roomPresenter = serverId;
			this.SetIsRoomPresenter (serverId == null);

			// Returns null outside an active session, and then nobody is told.
			var participants = this.GetRoomParticipants ();
			if (participants == null) {
				return;
			}
			foreach (var part in participants) {
				if (part.IsRemoteUser) {
					continue;
				}
				// Each directly reached participant learns whether it is now the presenter.
				UnitySingleton<BrunoServer>.Instance().PutRoomPresenter(
					part.HostName, part.ServerId == serverId, null);
			}
		}
	}

	// send our gazes everywhere so we can all see
	public void BroadcastGaze (Ray ray, string modelId, string modelScale)
	{
		// Broadcast on the local network first, then pushed to the remote room if one is active.
		UnitySingleton<BrunoServer>.Instance ().BroadcastGaze (ray, modelId, 
			modelScale, null);
		_DoRemoteServerUpdateGazes(ray, modelId, modelScale);

	}

	private void _DoRemoteServerUpdateGazes (Ray ray, string modelId, string modelScale)
	{
		var remoteRoom = Singleton<RemoteRoomManager>.Instance ().ActiveRemoteRoom;
		if (remoteRoom == null) {
			return;
		}
		if (_isUpdatingRemoteGaze) {
			return;
		}
		// Set before the push and cleared only after its reply has been processed, which blocks
		// overlapping pushes.
		_isUpdatingRemoteGaze = true;

		var userData = new JObject();
		lock (_roomParticipants) {
			foreach (KeyValuePair<string, ParticipantInfo> part in _roomParticipants) {
				// Relayed participants are skipped, so their gazes are not sent back to the remote
				// room.
				if (part.Value.IsRemoteUser) { // only yourself will do it all
					continue;
				}
				userData[part.Key] = 
					UnitySingleton<BrunoServer>.Instance().BuildGazeJSON (part.Value.GazeRay, part.Value.ModelId, 
						part.Value.ModelScale,
						part.Value.ServerId, part.Value.Avatar, part.Value.UserName).ToString ();
			}
		}
		// This device's own gaze, under its own server id, using the avatar and name from
		// RoomSettings.
		userData [UnitySingleton<BrunoServer>.Instance ().ServerId] = 
			UnitySingleton<BrunoServer>.Instance().BuildGazeJSON (ray, modelId, modelScale,
					UnitySingleton<BrunoServer>.Instance ().ServerId, 
					Singleton<RoomSettings>.Instance().Avatar, Singleton<RoomSettings>.Instance().DefaultUserName).ToString ();

		Singleton<RemoteRoomManager>.Instance ().UpdateActiveRoomState (UnitySingleton<BrunoServer>.Instance ().ServerId, 
			userData, null, delegate(RemoteRoomManager.RemoteRoomData newRoom) {
				_ProcessNewRemoteRoom (newRoom);
				UnitySingleton<UiDispatcher>.Instance ().Dispatch (
					(System.Action)(() => {
					_isUpdatingRemoteGaze = false;
				}));
		});
	}
	private void _RemoveRemoteRoomGaze (string serverId)
	{
		var userData = new JObject();
		// A null value for the id marks that user's gaze for removal in the remote room's data.
		userData[serverId] = null;
		Singleton<RemoteRoomManager>.Instance ().UpdateActiveRoomState (UnitySingleton<BrunoServer>.Instance ().ServerId, 
			userData, null,  _ProcessNewRemoteRoom);
	}

	private void _ProcessNewRemoteRoom (RemoteRoomManager.RemoteRoomData newRoom)
	{
		// A null reply is ignored.
		if (newRoom == null) {
			return;
		}
		_BroadcastRemoteGazes (newRoom.RemoteGazes);
		_ProcessRemoteCommands (newRoom.RemoteCommands);
	}

	private void _BroadcastRemoteGazes (JObject gazes)
	{
		if (gazes == null) {
			return;
		}
		// Each value is a gaze JSON string. It is parsed, marked "remote" = true and broadcast
		// over UDP to local devices.
		foreach (var user in gazes) {
			// remote = true to not reinterpret this in the remote room
			var json = JObject.Parse (user.Value.Value<string>());
			json["remote"] = new JValue(true);
			// broadcast the remote user's gazes to all local users
			UnitySingleton<HTTPServer>.Instance ().BroadcastUDP (json);
		}
	}

	private void _ProcessRemoteCommands (JArray newCommands)
	{
		if (newCommands == null || newCommands.Count == 0) {
			return;
		}

		foreach (JObject cmd in newCommands) {
			// Incremental commands keep their transition times.
			_ApplyRoomState (cmd, true);
		}
	}

	public void SendActiveRoomCurrentState ()
	{
		var remoteRoom = Singleton<RemoteRoomManager>.Instance ().ActiveRemoteRoom;
		if (remoteRoom == null) {
			return;
		}

		// The snapshot covers only the first model holder.
		var mh = UnitySingleton<RoomManager>.Instance().GetFirstModelHolder();
		if (mh == null) {
			return;
		}
		// Sends roaming, immersive mode, the current scene and every layer's visibility.
		var cmds = new List<JObject> ();
		JObject cmd = new JObject ();
		cmd.Add ("allowroaming", new JValue (_allowRoam));
		cmds.Add (cmd);
		string modelId = mh.GetModel().ModelID;

		cmd = new JObject ();
		bool isVR = UnitySingleton<RoomManager>.Instance ().Mode == RoomManager.RoomMode.ImmersiveMode;
		var forVR = new JObject ();
		forVR ["ison"] = new JValue (isVR);
		forVR ["transition"] = new JValue (Singleton<RoomSettings>.Instance ().SceneTransitionTime);
		cmd ["modelstate:" + modelId + ":immersive"] = forVR.ToString ();
		cmds.Add (cmd);

		// If reading the scene throws, only the scene command is left out.
		try {
			cmd = new JObject ();
			var forScene = new JObject ();
			forScene ["name"] = mh.GetModel().GetCurrentSceneName();;
			forScene ["transition"] = new JValue (Singleton<RoomSettings>.Instance ().SceneTransitionTime);
			cmd ["modelstate:" + modelId + ":scene"] = forScene.ToString ();
			cmds.Add (cmd);
		} catch (Exception) {
			// ignore exceptions, just don't send this please :(
		}

		// If listing the layers throws partway, the layer commands already added are still sent.
		try {
			// set all the layer info
			foreach (string layer in mh.GetModel().GetLayerNames()) {
				bool isShowing = mh.GetModel().GetLayerVisibility(layer);
				cmd = new JObject ();
				cmd ["modelstate:" + modelId + ":layer:" + layer] = new JValue (isShowing);
				cmds.Add (cmd);
			}
		} catch (Exception) {
			// ignore exceptions, just don't send this please :(
		}

		Singleton<RemoteRoomManager>.Instance ().UpdateActiveRoomState (UnitySingleton<BrunoServer>.Instance ().ServerId, 
			null, cmds, _ProcessNewRemoteRoom);
	}

	// push updates from the network into the local system
	public void RefreshActiveRoomState ()
	{
		// Without an active remote room there is nothing to refresh.
		var remoteRoom = Singleton<RemoteRoomManager>.Instance ().ActiveRemoteRoom;
		if (remoteRoom == null) {
			return;
		}

		// so state isn't the right word, but less of a the latest 'state' command
		remoteRoom.Refresh (delegate(RemoteRoomManager.RemoteRoomData newRoom) {
			if (newRoom == null) {
				return;
			}

			// apply  the new state without transition, we are just getting it over the whole time!
			_ApplyRoomState(newRoom.CurrentState, false);
		});
	}

	private void _ApplyRoomState(JObject cmd, bool honorTransition)
	{
		if (cmd["allowroaming"] != null) {
			// false keeps the value from being sent back to the remote room.
			SetAllowRoam (cmd ["allowroaming"].Value<bool> (), false);
		}
		foreach (KeyValuePair<string,JToken> pair in cmd) {
			if (pair.Key.StartsWith("modelstate:")) {
				// allows 'role changes'
				string rest = pair.Key.Substring("modelstate:".Length);
				string modelId = rest.Substring(0, rest.IndexOf(":"));
				string remaining = rest.Substring(modelId.Length + ":".Length);

				var cmdModels = UnitySingleton<RoomManager>.Instance().GetModelHolders (modelId);
				// Commands for models that are not loaded here are skipped.
				if (cmdModels == null || cmdModels.Count == 0) {
					continue; // nothing changed, that model doesn't exist
				}

				if (remaining.StartsWith("layer:")) {
					// Only the first holder of the model is changed. The values are captured
					// before the UI-thread dispatch.
					var mh = cmdModels[0];
					string layerName = remaining.Substring("layer:".Length);
					bool isOn = pair.Value.Value<bool>();
					UnitySingleton<UiDispatcher>.Instance().Dispatch((Action)(()=> {
						mh.SetModelLayer(layerName, isOn, false);
					}));
				} else if (remaining == "immersive") {
					JObject values = JObject.Parse(pair.Value.Value<string>());
					bool isImmersive = values["ison"].Value<bool>();
					float transitionTime = values["transition"].Value<float>();
					if (!honorTransition) {
						// A snapshot should land at once, so its transitions are zeroed.
						transitionTime = 0.0f;
					}
					UnitySingleton<UiDispatcher>.Instance().Dispatch((Action)(()=> {
						if (isImmersive) {
							UnitySingleton<RoomManager>.Instance ().StartVRMode (cmdModels[0], transitionTime, false);
						} else {
							UnitySingleton<RoomManager>.Instance ().LeaveVRMode (transitionTime, false);
						}
					}));
				} else if (remaining == "scene") {
					var mh = cmdModels[0];
					JObject values = JObject.Parse(pair.Value.Value<string>());
					string sceneName = values["name"].Value<string>();
					float transitionTime = values["transition"].Value<float>();
					if (!honorTransition) {
						transitionTime = 0.0f;
					}
					UnitySingleton<UiDispatcher>.Instance().Dispatch((Action)(()=> {
						mh.SetModelScene (sceneName, transitionTime, false);
					}));
				}
			}
		}
	}

	// called by model holder
	public void BroadcastModelUpdate(ModelHolder mh)
	{
		// only get to do this if you are the presenter, and sharing your world
		if (this.IsRoomPresenter && !this.AllowRoam) {
			// Only a presenter with roaming off shares model changes, and MyRoom is sent along
			// with the model holder.
			UnitySingleton<BrunoServer>.Instance().BroadcastModelUpdate (mh, this.MyRoom);
		}
	}
}
