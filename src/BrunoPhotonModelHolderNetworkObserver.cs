/*
 * Keeps one model holder in sync across a Photon room. The owner streams the model's position and
 * rotation relative to the shared root, its scale text, the room mode, the current scene name and
 * a bitmask of layer visibility; other clients read these values and apply them in Update. Attach
 * must be called first, since OnRead, OnWrite and Update do nothing without a holder. The owner
 * also raises a room-cached load event naming the model path and network id, and
 * DeleteNetworkInstances asks other clients to drop their copies.
 */
using System.Text;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Brimeto.Core;

public class BrunoPhotonModelHolderNetworkObserver : PhotonNetworkEntity
{
	BrunoModelHolder m_ModelHolder;
	string modelRelativePath;

	public float SmoothingDelay = 5;
	byte _currentVersion;
	Vector3 correctPlayerPos;
	Quaternion correctPlayerRot;
	string correctPlayerScale;
	RoomManager.RoomMode correctMode;
	string correctScene;
	byte[] correctLayers;

	/// <summary>
	/// With a null scene and null layers, a reader changes neither until the first read arrives.
	/// </summary>
	public BrunoPhotonModelHolderNetworkObserver()
	{
		correctPlayerPos = Vector3.zero;
		correctPlayerScale = "1:1";
		correctPlayerRot = Quaternion.identity;
		correctMode = RoomManager.RoomMode.None;
	}

	/// <summary>
	/// If the holder is not a BrunoModelHolder, the cast yields null and the observer stays
	/// inactive.
	/// </summary>
	public void Attach(ModelHolder holder, string path)
	{
		m_ModelHolder = holder as BrunoModelHolder;
		modelRelativePath = path;
	}

	public override void Start()
	{
		base.Start();

        if (isMine())
            SendLoadModelEvent(networkId);
    }

    public void DeleteNetworkInstances()
    {
		// Targets others only, so the caller's own holder is left alone.
		photonView.RPC("DeleteModelHolderOnNetwork", PhotonTargets.Others);
    }

    [PunRPC]
    private void DeleteModelHolderOnNetwork()
    {
        // When this is the last model, the room-cleared input is raised instead of removing the
        // holder. The reference is then cleared, so a repeated call does nothing.
        if (m_ModelHolder != null)
        {
			//If this is the only holder left it isn't necessarily host - it may have been forced back to a single model session
			if(UnitySingleton<RoomManager>.Instance().GetModelCount() == 1)
				StateManager.Instance().NotifyDispatched(SM_INPUT.RoomCleared);
			else
				UnitySingleton<RoomManager>.Instance().RemoveModelHolder(m_ModelHolder);
			
			m_ModelHolder = null;
        }
    }

	public override void OnRead()
	{
		if (m_ModelHolder == null)
			return;

		// Seven values are read in the order OnWrite sends them; the mode arrives as an int.
		byte version = (byte)photonStream.ReceiveNext();
		correctPlayerPos = (Vector3)photonStream.ReceiveNext();
		correctPlayerRot = (Quaternion)photonStream.ReceiveNext();
		correctPlayerScale = (string)photonStream.ReceiveNext();
		correctMode = (RoomManager.RoomMode)((int)photonStream.ReceiveNext());
		correctScene = (string)photonStream.ReceiveNext();
		correctLayers = (byte[])photonStream.ReceiveNext();
	}

	public override void OnWrite()
	{
		if (m_ModelHolder == null || m_ModelHolder.GetRotateGameObject() == null || m_ModelHolder.GetScaleGameObject() == null)
			return;

		var myTransform = UnitySingleton<BrunoCollaborationManager>.Instance().m_RootTransform;
		if (myTransform == null)
			return;

		var playerPosition = m_ModelHolder.GetModelPosition();
		var playerRotation = m_ModelHolder.GetModelRotation();

		photonStream.SendNext(_currentVersion);
		photonStream.SendNext(myTransform.InverseTransformPoint(playerPosition));
		var bRotation = (Quaternion.Inverse(myTransform.rotation) * playerRotation);
		photonStream.SendNext(bRotation);
		photonStream.SendNext(m_ModelHolder.GetModelScaleText());
		photonStream.SendNext((int)UnitySingleton<RoomManager>.Instance().Mode);
		// The owner fills in the scene name and layer bits; any exception leaves them null, and a
		// null value makes readers keep their current scene and layers.
		string sceneName = null;
		try
		{
			if (isMine())
				sceneName = m_ModelHolder.GetCurrentSceneName();
		}
		catch (Exception) { }

		photonStream.SendNext(sceneName);

		byte[] layerStates = null;
		try
		{
			if (isMine())
			{
				var model = m_ModelHolder.GetModel();		
				List<string> layerNames = model.GetLayerNames();
				layerNames.Sort();
				// The byte count is the layer count divided by eight, rounded up: 10 layers give 2
				// bytes, and 16 layers give 2.
				int byteLength = layerNames.Count / 8 + (layerNames.Count % 8 == 0 ? 0 : 1);
				layerStates = new byte[byteLength];


				// A visible layer i sets bit i%8 of byte i/8, so layer 9 sets value 2 in byte 1.
				// The names are sorted so that both sides index layers in the same order.
				for (int i = 0; i < layerNames.Count; i++)
				{
					if (model.GetLayerVisibility(layerNames[i]))
						layerStates[i / 8] = (byte)(layerStates[i / 8] | (byte)(1 << i % 8));
				}
			}
		}
		catch (Exception) { }

		photonStream.SendNext(layerStates);
	}

	public void Update()
	{
		if (m_ModelHolder == null)
			return;

		// When this client is host but not owner, it takes ownership, re-announces the model and
		// skips applying the stream for that frame.
		if(!isMine())
		{
			//If your host leaves and you inherit their room they could have not been owner of this observer, thus the need to steal
			if(UnitySingleton<BrunoCollaborationManager>.Instance().isHost())
			{
				photonView.TransferOwnership(0);	//Host ownerId is always 0 in Photon
				SendLoadModelEvent(networkId);
				_wasMine = true;
				return;
			}

			var root = UnitySingleton<BrunoCollaborationManager>.Instance().m_RootTransform;
			if (root == null)
				return;

			Vector3 playerPosition = root.TransformPoint(correctPlayerPos);
			Quaternion playerRotation = (root.rotation * correctPlayerRot);
			string playerScale = correctPlayerScale;
			// A pending scene change takes precedence; the mode is applied only in a frame where
			// no scene change is needed.
			if(!string.IsNullOrEmpty(correctScene) && correctScene != m_ModelHolder.GetCurrentSceneName())
				m_ModelHolder.SetModelScene(correctScene, Singleton<RoomSettings>.Instance().SceneTransitionTime, false);
			else if(correctMode != UnitySingleton<RoomManager>.Instance().Mode)
			{
				UnitySingleton<RoomManager>.Instance()._CollabSetRoomMode(correctMode);
			}
			ApplyCorrectLayers();

			// Pose and scale are reapplied every frame; the scale is skipped if it is null.
			m_ModelHolder.SetModelPosition(playerPosition, false);
			m_ModelHolder.SetModelRotation(playerRotation, false);
			if(playerScale != null)
				m_ModelHolder.SetModelScale(playerScale, false);
		}
		else if(!_wasMine)
		{
			SendLoadModelEvent(networkId);
		}

		_wasMine = isMine();
	}

	/// <summary>
	/// Holds last frame's ownership so that a change to owner can be detected.
	/// </summary>
	bool _wasMine = false;

	void ApplyCorrectLayers()
	{
		if (ArrayHelper.IsNullOrEmpty(correctLayers))
			return;

		var model = m_ModelHolder.GetModel();		
		List<string> layerNames = model.GetLayerNames();
		layerNames.Sort();
		// Only layers covered by both sides are applied: 12 local layers with 1 received byte
		// apply 8 and leave the other 4 unchanged.
		int layerCount = Math.Min(layerNames.Count, correctLayers.Length * 8);
		for (int i = 0; i < layerCount; i++)
		{
			bool layerState = (correctLayers[i / 8] & ((byte)(1 << i % 8))) != 0;
			model.SetLayerVisibility(layerNames[i], layerState);
		}
	}

	/// <summary>
	/// Sends "path;id" reliably as event code 0 and adds it to the room cache. The local session
	/// manager's model-load queue is cleared first.
	/// </summary>
	public void SendLoadModelEvent(int networkID)
	{
		StringBuilder builder = new StringBuilder();
		builder.Append(modelRelativePath);
		builder.Append(";");
		builder.Append(networkID);

		//Clean our queue each time we change scenes in Observers...
		var sessionMgr = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr;
		if(sessionMgr != null)
			sessionMgr.ClearModelLoad();

		byte eventCode = 0;
		object content = builder.ToString();
		bool sendReliable = true;
		RaiseEventOptions options = new RaiseEventOptions { CachingOption = EventCaching.AddToRoomCache };
		PhotonNetwork.RaiseEvent(eventCode, content, sendReliable, options);
	}
}
