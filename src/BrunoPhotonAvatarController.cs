/*
 * Drives the networked avatar for one Photon user. The owner writes its camera pose and gaze point
 * relative to the collaboration manager's shared root transform; every other client reads those
 * values and places the avatar, a gaze line and a gaze cursor in its own world through the same
 * root. OnWrite and OnRead must keep the same five-value order. Start loads the cursor and avatar
 * mesh, subscribes to user changes and mutes playback for the owner and local users, and OnDestroy
 * undoes the subscription and destroys the line and cursor.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Vectrosity;
using Brimeto.Core;

public class BrunoPhotonAvatarController : PhotonNetworkEntity
{
	/// <summary>
	/// Destroyed and rebuilt whenever the remote gaze point moves.
	/// </summary>
	VectorLine gazeRayLine;
	Material gazeLineMaterial;
	public Text m_AvatarText;

	public bool HasStarted { get; private set; }

	private BrunoPhotonUser _user;
	private string _currAvatar;
	private byte _currentVersion;

	// The owner's head pose and gaze as last read, relative to the shared root.
	private Vector3 correctPlayerPos;
	private Quaternion correctPlayerRot;
	private Vector3 correctGazePos;
	private Vector3 correctGazeNormal;
	private Vector3 prevGazePosition;

	// The gaze cursor (the default cursor, loaded at start) and the chosen avatar's mesh.
	private GameObject m_GazeCursor;
	private GameObject m_AvatarMeshRoot;

	public BrunoPhotonAvatarController()
	{
		// Until the first read, a remote avatar sits one unit above the root origin with no
		// rotation.
		correctPlayerPos = new Vector3(0, 1.0f, 0);
		correctGazePos = Vector3.zero;
		correctGazeNormal = Vector3.zero;
		correctPlayerRot = Quaternion.identity;
		prevGazePosition = Vector3.zero;
	}

	void Start()
	{
		gazeLineMaterial = getColorMaterial(Color.cyan);

		// The user wrapper comes from the Photon player that owns this view, so the name, avatar
		// id and gaze flag all come from the owner.
		_user = new BrunoPhotonUser(photonView.owner);
		if (m_GazeCursor == null)
		{
			// The cursor is created only if none is set yet, and it is parented to this avatar.
			var resourceObj = Resources.Load("Cursors/DefaultCursor");
			m_GazeCursor = (GameObject)Instantiate(resourceObj);
			m_GazeCursor.transform.SetParent(transform);
		}

		UpdateAvatar();

		UnitySingleton<BrunoCollaborationManager>.Instance().EventUsersChanged += BrunoPhotonAvatarController_EventUsersChanged;
		m_AvatarText.text = _user.VisibleName;

		//Always turn off audio for local player
		bool isLocal = UnitySingleton<BrunoCollaborationManager>.Instance().GetLocalUsers(false, false).Any(u => u.UID == photonView.ownerId);
		if (isMine() || isLocal)
			AudioActive = false;

		HasStarted = true;
	}

	/// <summary>
	/// Ignores which user changed; the mesh is rebuilt only when this avatar's user now has a
	/// different avatar id, while the label is refreshed every time.
	/// </summary>
	private void BrunoPhotonAvatarController_EventUsersChanged(BrunoPhotonUser user)
	{
		if (_user.Avatar != _currAvatar)
			UpdateAvatar();

		m_AvatarText.text = _user.VisibleName;
	}

	/// <summary>
	/// The getter reads only the voice speaker; the setter switches both the speaker and the
	/// AudioSource. Both components must be on this GameObject.
	/// </summary>
	public bool AudioActive
	{
		get
		{
			return GetComponent<PhotonVoiceSpeaker>().enabled;
		}

		set
		{
			bool active = value;
			var speaker = GetComponent<AudioSource>();
			GetComponent<PhotonVoiceSpeaker>().enabled = active;
			speaker.enabled = active;
		}
	}

	public bool MicActive
	{
		get { return GetComponent<PhotonVoiceRecorder>().Transmit; }
		set { GetComponent<PhotonVoiceRecorder>().Transmit = value; }
	}

	void OnDestroy()
	{
		if (gazeRayLine != null)
		{
			UnityEngine.GameObject.Destroy(gazeRayLine.vectorObject);
			gazeRayLine = null;
		}

		if (m_GazeCursor != null)
		{
			UnityEngine.GameObject.Destroy(m_GazeCursor);
			m_GazeCursor = null;
		}

		UnitySingleton<BrunoCollaborationManager>.Instance().EventUsersChanged -= BrunoPhotonAvatarController_EventUsersChanged;
	}

	void FixedUpdate()
	{
		if (!isMine())
			return;
	}

	/// <summary>
	/// The old mesh is destroyed before the new one loads at scale 1.0. It is parented without
	/// keeping world position, and its first child's local rotation is reset, so the loaded avatar
	/// needs at least one child. The recorded id is what the users-changed handler compares
	/// against.
	/// </summary>
	void UpdateAvatar()
	{
		if (m_AvatarMeshRoot != null)
		{
			UnityEngine.Object.Destroy(m_AvatarMeshRoot);
			m_AvatarMeshRoot = null;
		}
		m_AvatarMeshRoot = Singleton<BrunoAvatarManager>.Instance().LoadAvatar(_user.Avatar, 1.0f);
		m_AvatarMeshRoot.transform.SetParent(transform, false);
		m_AvatarMeshRoot.transform.GetChild(0).localRotation = Quaternion.identity;
		_currAvatar = _user.Avatar;
	}

	/// <summary>
	/// The values must be read in exactly the order OnWrite sends them: version, head position,
	/// head rotation, gaze point, gaze normal.
	/// </summary>
	public override void OnRead()
	{
		byte version = (byte)photonStream.ReceiveNext();
		correctPlayerPos = (Vector3)photonStream.ReceiveNext();
		correctPlayerRot = (Quaternion)photonStream.ReceiveNext();
		correctGazePos = (Vector3)photonStream.ReceiveNext();
		correctGazeNormal = (Vector3)photonStream.ReceiveNext();
	}

	/// <summary>
	/// Nothing is written while the shared root is missing.
	/// </summary>
	public override void OnWrite()
	{
		var bcm = UnitySingleton<BrunoCollaborationManager>.Instance();
		var myTransform = bcm.m_RootTransform;
		if (myTransform == null)
			return;

		var playerPosition = Camera.main.transform.position;
		var playerRotation = Camera.main.transform.rotation;

		Ray ray = UnitySingleton<InputManager>.Instance().GetCurrentRay();

		Vector3 gazePos, gazeNormal;
		// Model and mesh layers are raycast up to 1000 units.
		var hitInfo = RaycastUtils.RayCastModel(ray, Singleton<LayerCache>.Instance().m_nRayCastMaskModelAndMesh, Singleton<LayerCache>.Instance().m_nModelLayer, 1000f);
		if (hitInfo.HasValue)
		{
			var hit = hitInfo.Value;
			gazePos = hit.point;
			gazeNormal = hitInfo.Value.normal;
		}
		else
		{
			// On a miss, the gaze point is one unit along the ray and the normal is zero. Example:
			// origin (0,1.6,0) with direction (0,0,2) gives (0,1.6,1).
			gazePos = ray.origin + (ray.direction.normalized * 1.0f);
			gazeNormal = Vector3.zero;
		}
			

		// Points go through the root's InverseTransformPoint, while the head rotation and gaze
		// normal are only multiplied by the inverse root rotation; Update reverses each of these
		// with the root on the receiving side.
		gazePos = myTransform.InverseTransformPoint(gazePos);

		photonStream.SendNext(_currentVersion);
		photonStream.SendNext(myTransform.InverseTransformPoint(playerPosition));		
		var bRotation = Quaternion.Inverse(myTransform.rotation) * playerRotation;
		photonStream.SendNext(bRotation);
		photonStream.SendNext(gazePos);
		photonStream.SendNext(Quaternion.Inverse(myTransform.rotation) * gazeNormal);
	}

	/// <summary>
	/// The avatar is scaled to zero every frame, so the owner never sees its own avatar, and a
	/// remote one stays hidden until a root exists.
	/// </summary>
	public void Update()
	{
		var root = UnitySingleton<BrunoCollaborationManager>.Instance().m_RootTransform;
		transform.localScale = Vector3.zero;
		if (!photonView.isMine)
		{
			if (root == null)
				return;

			transform.position = root.TransformPoint(correctPlayerPos);
			var updatedRotation = (root.rotation * correctPlayerRot);

			// Only yaw is kept, because multiplying the Euler angles by up zeroes x and z: (30,
			// 90, 10) becomes (0, 90, 0).
			transform.rotation = Quaternion.Euler(Vector3Utils.ComponentMultiply(updatedRotation.eulerAngles, Vector3.up));
			transform.localScale = new Vector3(1,1,1);

			//Get in world position
			Vector3 gaze = root.TransformPoint(correctGazePos);
			// The line runs from the head to the gaze point and back. It and the cursor are
			// rebuilt only when the gaze point moves while gaze is shown.
			if (gaze != prevGazePosition && _user.ShowGaze)
			{
				Vector3[] verts = new Vector3[3];
				verts[0] = transform.position;
				verts[1] = gaze;
				verts[2] = transform.position;
				if (gazeRayLine != null)
					GameObject.Destroy(gazeRayLine.vectorObject);

				gazeRayLine = new VectorLine("bbox2", verts, gazeLineMaterial, 2.0f, LineType.Continuous);
				gazeRayLine.Draw3D();

				prevGazePosition = gaze;

				if(m_GazeCursor != null)
				{
					// The cursor's up axis is turned to the gaze normal, expressed in world space.
					var rot = Quaternion.FromToRotation(Vector3.up, root.rotation * correctGazeNormal);
					m_GazeCursor.transform.position = gaze;
					m_GazeCursor.transform.rotation = rot;

					m_GazeCursor.SetActive(true);
				}
			}
			else if(!_user.ShowGaze)
			{
				if(gazeRayLine != null)
				{
					GameObject.Destroy(gazeRayLine.vectorObject);
					gazeRayLine = null;
				}

				if(m_GazeCursor != null)
					m_GazeCursor.SetActive(false);
			}
		}
	}

	Material getColorMaterial(Color color)
	{
		Material material = null;
		// Instantiating a copy means setting the color changes only this avatar's material, not
		// the shared asset.
		material = Instantiate(Resources.Load("Materials/LineMaterial", typeof(Material)) as Material);

		material.color = color;

		return material;
	}
}
