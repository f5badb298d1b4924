using UnityEngine;
using System;
using System.Collections.Generic;
using Photon;
using Brimeto.Core;
using PRIROVEX.Collaboration;

//light implementation for PhotonRoomManager.
public class PhotonRoomManager : PRIROVEX.Collaboration.SessionManager
{
    #region MEMBERVARIABLES
    private PhotonObserver m_photonObserver; //use this to observe the photon events.
    #endregion

    /// <summary>
    /// Adds the observer to the singleton's GameObject. The component's constructor does not run,
    /// so SetupData sets it up.
    /// </summary>
    public PhotonRoomManager(PRIROVEX.Collaboration.ICollaborationNotifier notifier)
    {
        m_photonObserver = CollaborationManager.Instance().gameObject.AddComponent<PhotonObserver>();
        m_photonObserver.SetupData(this, notifier);
    }

    //override this . its Not a delegate to keep this method always on top
    public override bool ConnectToServer()
    {
        // The game version string is "1." followed by the scene index. Clients only match with
        // others on the same scene index.
        byte version = 1;

        PhotonVoiceNetwork.Connect();
        PhotonNetwork.QuickResends = 3;
        PhotonNetwork.playerName = hostName;
        PhotonNetwork.OnEventCall -= this.OnEventRaised;
        PhotonNetwork.OnEventCall += this.OnEventRaised;
        // Voice connects before the main network does.
        return PhotonNetwork.ConnectUsingSettings(version + "." + Application.loadedLevel);
    }

    public override void ShutDown()
    {
        //Exit the room if user is already in one.
        if (CurrentSession != null)
        {
            CurrentSession.LeaveSession();
            CurrentSession = null;
        }

        //destory objects
        PhotonNetwork.OnEventCall -= this.OnEventRaised;
        UnityEngine.Object.Destroy(m_photonObserver);
        PhotonVoiceNetwork.Disconnect();
        PhotonNetwork.Disconnect();
        base.ShutDown();
    }

    public override PRIROVEX.Collaboration.SessionEntity CreateSession(string uniqueRoomId, string name, int maxPlayersCount, out Result result)
    {
        result = Result.Cancelled;
        // Only catches rooms in the last fetched list. The lookup is by name, while Photon uses
        // the unique id.
        SessionEntity existingRoom = GetSessionsList().Find((SessionEntity s) => { return s.Name.Equals(name); });
        if (existingRoom != null)
        {
            ToastPanel.Toast("Room Already Exists", Color.red, 2);
            result = new Result(WINERROR.ERROR_ALREADY_EXITS, "Room Already exixts");
            return null;
        }

        RoomOptions roomOption = new RoomOptions();
        roomOption.isVisible = true;
        roomOption.isOpen = true;
        // The cast wraps values above 255.
        roomOption.maxPlayers = (byte)maxPlayersCount;

        string roomid = uniqueRoomId;

        // Success only means the request was queued. OnCreatedRoom confirms the room later.
        bool success = PhotonNetwork.CreateRoom(roomid, roomOption, TypedLobby.Default);
        if (success)
        {
            result = Result.Success;
            // No RoomInfo exists yet, so GetMaxUsersCount uses the base value until the list is
            // refreshed.
            PhotonRoom createdRoom = new PhotonRoom(null);
            createdRoom.Name = uniqueRoomId;
            createdRoom.RoomName = name;
            CurrentSession = createdRoom;
            return createdRoom;
        }
        return null;
    }

    public override List<SessionEntity> GetSessionsList()
    {
        // Rebuilds from Photon's cached lobby list. Sessions held elsewhere become stale objects.
        m_Sessions.Clear();
        RoomInfo[] rooms = PhotonNetwork.GetRoomList();

        //iterate over the photon rooms to create session entity for each of them.
        for (int i = 0; i < rooms.Length; i++)
        {
            RoomInfo room = rooms[i];
            PhotonRoom roomEntity = new PhotonRoom(room);
            m_Sessions.Add(roomEntity);

            //update current sesion if already in one
            if (PhotonNetwork.room != null && PhotonNetwork.room.name.Equals(room.name))
            {
                CurrentSession = roomEntity;
            }
        }
        return base.GetSessionsList();
    }

    public override bool SetHost(int playerID)
    {
        PhotonPlayer player = PhotonPlayer.Find(playerID);
        // Only the master client is allowed to set a new master. A player id that is not found
        // gives false.
        return player != null ? PhotonNetwork.SetMasterClient(player) : false;
    }

    public override PRIROVEX.Collaboration.UserEntity Me()
    {
        //assuming that photon has already intialzed the user.
        PhotonPlayer player = PhotonNetwork.player;
        // A new wrapper is built on every call. It throws if PhotonNetwork.player is null.
        m_currentUser = new PhotonUser(player);
        return m_currentUser;
    }

    public override bool IsConnected()
    {
        return PhotonNetwork.connectedAndReady;
    }

    public override void CreateAvatar()
    {
        Me();
        m_currentUser.CreateAvatar();
    }

    //Request Host Ownership
    public override void RequestHostOwnership()
    {
        PRIROVEX.Collaboration.UserEntity me = Me();
        if (me != null)
        {
            // The player id is sent as a string, and the receiver parses it back.
            string player = me.UID.ToString();
            PhotonNetwork.RaiseEvent(CollaborationConstants.REQ_HOST_EVENT, player, true, RaiseEventOptions.Default);
        }
    }

    public override void SetCurrentSession()
    {
        Room room = PhotonNetwork.room;
        if (room != null)
        {
            PhotonRoom currentSession = new PhotonRoom(room);
            CurrentSession = currentSession;
        }
    }

    //Send An Collaboration Event
    public override void sendCollaborationEvent(CollaborationConstants.CollaborationEvents collaborationEvent, object metaData, bool isReliable, RaiseEventOptions options)
    {
        // isReliable is ignored here, and events are always sent reliably.
        PhotonNetwork.RaiseEvent((byte)collaborationEvent, metaData, true, options);
    }

    /**
     * You would have to set the Application Version in PUN Wizard to make connections seperate for different versions.
     */
    public void OnEventRaised(byte eventCode, object content, int senderID)
    {
        Debug.Log("Received Event");
        switch (eventCode)
        {
            case CollaborationConstants.MODEL_SELECT_EVENT:
                {
                    string modelName = content == null ? null : content.ToString();
                    if (modelName != null && modelName.Length > 0)
                    {
                        SampleStateManager.Instance().Notify(SM_INPUT2.ModelSelected, modelName);
                    }
                }
                break;

            //Hsot Change Request . This request is recived from the client who wants to be the presenter
            case CollaborationConstants.REQ_HOST_EVENT:
                {
                    int playerID;
                    // Content that cannot be parsed as an integer is dropped silently.
                    if (content != null && int.TryParse(content.ToString(), out playerID))
                    {
                        DecideHostOwnership(playerID);
                    }
                }
                break;
            //User Joined What ever
            case CollaborationConstants.HELLO_MSG_EVENT:
                {
                    string user_Name = content == null ? null : content.ToString();
                    if (user_Name != null && user_Name.Length > 0)
                    {
                        sendEventRecievedCallBack(CollaborationConstants.CollaborationEvents.kSayHello, user_Name);
                    }
                }
                break;
            //CubeSelected
            case CollaborationConstants.CUBE_SELECT_EVENT:
                {
                    // The event content is ignored.
                    SampleStateManager.Instance().Notify(SM_INPUT2.CubeSelected, string.Empty);
                }
                break;
            default:
                break;
        }
    }//~func


    public void DecideHostOwnership(int playerID)
    {
        //If this client is not the master dont do anything.

        if (!PhotonNetwork.player.isMasterClient)
            return;

        PhotonPlayer newHost = PhotonPlayer.Find(playerID);
        if (newHost != null)
        {
            // Hands the request to subscribers with the name and the id. The master switch itself
            // happens elsewhere.
            sendEventRecievedCallBack(CollaborationConstants.CollaborationEvents.kChangeHost, newHost.name, playerID);
        }
    }//~func

    /**
     * This would create a networkmodelHolder.
     * If networkId is -1 it has not been created yet. So create it once. 
     * Next if networkID != -1 we use it from already created network.
     * */
    public override void CreateModelNetworkEntity(ModelHolder modelHolder, int networkID, string modelPath)
    {
        if (PhotonNetwork.connected)
        {
            GameObject modelArea = null;

            //if this is the first or presenter instantiate the object using the photon
            if (networkID == -1)
            {
                modelArea = PhotonNetwork.InstantiateSceneObject(Constants.Collaboration.kNetworkModelName, Vector3.zero, Quaternion.identity, 0, null);

            }
            //else if this is the attendee or not the presenter we find the object betweenting with presenter.
            else
            {
                PhotonView view = PhotonView.Find(networkID);
                // Throws if no view exists for this id.
                modelArea = view.gameObject;
            }

            if (modelArea != null)
            {
                // Parented under the holder so it follows the holder's transform.
                modelArea.transform.SetParent(modelHolder.gameObject.transform);

                PhotonModelHolderNetworkObserver network = modelArea.GetComponent<PhotonModelHolderNetworkObserver>();
                if (network != null)
                {
                    network.Attach(modelHolder, modelPath);
                }
            }
        }
    }

    public override void DeleteModelNetworkEntity(ModelHolder holder)
    {
        GameObject modelObject = holder.gameObject;
        PhotonModelHolderNetworkObserver network = modelObject.GetComponentInChildren<PhotonModelHolderNetworkObserver>();

        if (network != null)
        {
            //if the model isn't mine return. and show toast that collaboration is in progress and leave the model
            if (!network.photonView.isMine)
            {
                MessageBox.ShowError(null, "Collaboration In Progress.", null, "Error");
                return;
            }
            network.DeleteNetworkInstances();
        }
    }

    public override bool checkIsPresenter(ModelHolder holder)
    {
        GameObject modelObject = holder.gameObject;
        PhotonModelHolderNetworkObserver network = modelObject.GetComponentInChildren<PhotonModelHolderNetworkObserver>();

        // A holder with no network observer counts as presenter.
        if (network != null && !network.photonView.isMine)
        {
            ToastPanel.Toast("You aren't the presenter. Request the host to make you presenter", Color.green, 2);
            return false;
        }
        return true;
    }

    public override bool isHost()
    {
        PRIROVEX.Collaboration.UserEntity user = Me();
        return user != null ? user.IsHost() : false;
    }
}//~class
