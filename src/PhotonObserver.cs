/*
 * Bridges Photon's PUN callbacks to the collaboration layer and wraps a Photon room as a session.
 * PhotonObserver logs each callback and forwards it to the notifier given through SetupData,
 * skipping the forward while that notifier is null. Player callbacks first wrap the PhotonPlayer
 * in a user through CreateUser. PhotonRoom answers connect, leave, size and user queries from
 * PhotonNetwork and from any RoomInfo it carries, and rebuilds its user list and host on each user
 * query.
 */
using UnityEngine;
using System.Collections.Generic;
using PRIROVEX.Collaboration;

public class PhotonObserver : Photon.PunBehaviour
{
    #region MEMBERVARIABLES
    private PRIROVEX.Collaboration.SessionManager m_Manager;
    private PRIROVEX.Collaboration.ICollaborationNotifier m_notifier;
    #endregion

    /// <summary>
    /// AddComponent makes the observer with the parameterless constructor, so components made that
    /// way must call SetupData directly.
    /// </summary>
    public PhotonObserver()
    {
    }

    public PhotonObserver(PRIROVEX.Collaboration.SessionManager manager, PRIROVEX.Collaboration.ICollaborationNotifier notifier)
    {
        SetupData(manager, notifier);
    }

    public void SetupData(PRIROVEX.Collaboration.SessionManager manager, PRIROVEX.Collaboration.ICollaborationNotifier notifier)
    {
        m_Manager = manager;
        m_notifier = notifier;
    }

    /// <summary>
    /// Each callback forwards only when a notifier is set; before SetupData runs, they just log.
    /// </summary>
    public override void OnCreatedRoom()
    {
        Debug.Log("OnCreatedRoom called");
        if (m_notifier != null)
        {
            m_notifier.OnSessionCreated();
        }
    }

    public override void OnLeftRoom()
    {
        Debug.Log("OnLeftRoom called");
        if (m_notifier != null)
        {
            m_notifier.OnSessionLeft();
        }
    }

    public override void OnReceivedRoomListUpdate()
    {
        Debug.Log("OnReceivedRoomListUpdate called");
        if (m_notifier != null)
        {
            m_notifier.OnSessionListRefreshed();
        }
    }

    /// <summary>
    /// Connecting to the master server and joining a lobby both report that setup is ready.
    /// </summary>
    public override void OnConnectedToMaster()
    {
        Debug.Log("OnConnectedToMaster() was called by PUN. Now this client is connected and could join a room. Calling: PhotonNetwork.JoinRandomRoom();");

        if (m_notifier != null)
        {
            m_notifier.OnCollaborationSetupReady();
        }
    }

    public override void OnJoinedRoom()
    {
        Debug.Log("OnJoined Room called");

        if (m_notifier != null)
        {
            m_notifier.OnSessionJoined();
        }
    }

    /// <summary>
    /// A failed connection and a disconnect both report that setup is disrupted; the cause is not
    /// passed on.
    /// </summary>
    public override void OnFailedToConnectToPhoton(DisconnectCause cause)
    {
        Debug.Log("OnFailedToConnectToPhoton called");

        if (m_notifier != null)
        {
            m_notifier.OnCollbaorationSetupDisrupted();
        }
    }

    public override void OnDisconnectedFromPhoton()
    {
        Debug.Log("DIsconnected from Photon called");

        if (m_notifier != null)
        {
            m_notifier.OnCollbaorationSetupDisrupted();
        }
    }

    public override void OnJoinedLobby()
    {
        Debug.Log("On Joined Lobby called");

        if (m_notifier != null)
        {
            m_notifier.OnCollaborationSetupReady();
        }
    }

    /// <summary>
    /// Virtual so that a subclass can supply its own user type for every player callback.
    /// </summary>
    public virtual PRIROVEX.Collaboration.UserEntity CreateUser(PhotonPlayer player)
    {
        return new PhotonUser(player);
    }

    public override void OnPhotonPlayerConnected(PhotonPlayer newPlayer)
    {
        Debug.Log("Player joined " + newPlayer.name);
        PRIROVEX.Collaboration.UserEntity user = CreateUser(newPlayer);
        if (m_notifier != null)
        {
            m_notifier.OnUserJoined(user);
        }
    }

    public override void OnMasterClientSwitched(PhotonPlayer newMasterClient)
    {
        Debug.Log("Host changed " + newMasterClient.name);
        PRIROVEX.Collaboration.UserEntity user = CreateUser(newMasterClient);
        if (m_notifier != null)
        {
            m_notifier.OnHostChanged(user);
        }
    }

    public override void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer)
    {
        Debug.Log("Player left " + otherPlayer.name);
        PRIROVEX.Collaboration.UserEntity user = CreateUser(otherPlayer);
        if (m_notifier != null)
        {
            m_notifier.OnUserLeft(user);
        }
    }

    /// <summary>
    /// The first array element is taken as the player; the changed properties are not passed on.
    /// </summary>
    public override void OnPhotonPlayerPropertiesChanged(object[] playerAndUpdatedProps)
    {
        PhotonPlayer player = playerAndUpdatedProps[0] as PhotonPlayer;
        Debug.Log("Player changed " + player.name);
        PRIROVEX.Collaboration.UserEntity user = CreateUser(player);
        //notify the room manager about this user. which will in take notify to the  UI elements.
        if (m_notifier != null)
        {
            m_notifier.OnUserChanged(user);
        }
    }
}//~class

//class to hold the room information.
public class PhotonRoom : PRIROVEX.Collaboration.SessionEntity
{
    #region MEMBERVARIABLES
    private object photonMetaData;
    #endregion

    /// <summary>
    /// A null room leaves the metadata, name and UID unset; otherwise the UID is the room name's
    /// hash code, so equal names give equal UIDs.
    /// </summary>
    public PhotonRoom(RoomInfo room)
    {
        if (room != null)
        {
            PhotonMetaData = room;
            Name = room.name;
            UID = room.name.GetHashCode();
        }
    }

    public object PhotonMetaData
    {
        get { return photonMetaData; }
        set { photonMetaData = value; }
    }

    public override bool ConnectSession()
    {
        // Joins the Photon room by Name, not by RoomName.
        bool success = PhotonNetwork.JoinRoom(Name);
        return success;
    }

    public override bool LeaveSession()
    {
        bool success = PhotonNetwork.LeaveRoom();
        return success;
    }

    public override int GetUsersCount()
    {
        // Counts the list as it was last rebuilt, so the count is current only after GetUsersList
        // or GetHostUser has run.
        return m_Users.Count;
    }

    public override int GetMaxUsersCount()
    {
        RoomInfo info = photonMetaData as RoomInfo;
        // Rooms built without a RoomInfo, such as the one CreateSession returns, fall back to the
        // stored maximum.
        return info != null ? info.maxPlayers : base.GetMaxUsersCount();
    }

    public virtual PRIROVEX.Collaboration.UserEntity CreateUser(PhotonPlayer player)
    {
        return new PhotonUser(player);
    }

    public override List<PRIROVEX.Collaboration.UserEntity> GetUsersList()
    {
        // Rebuilds the same list instance from PhotonNetwork.playerList on every call, so a caller
        // holding an earlier result sees it change.
        m_Users.Clear();
        PhotonPlayer[] photonPlayers = PhotonNetwork.playerList;

        //iterate over the photon players
        foreach (PhotonPlayer player in photonPlayers)
        {
            PRIROVEX.Collaboration.UserEntity user = CreateUser(player);
            // The master client becomes the host; if no player is master, the previous host stays.
            if (player.isMasterClient)
            {
                m_HostUser = user;
            }
            m_Users.Add(user);
        }
        return m_Users;
    }//~func

    public override PRIROVEX.Collaboration.UserEntity GetHostUser()
    {
        //since host user can change make sure to update users list
        GetUsersList();
        return m_HostUser;
    }
}//~class
