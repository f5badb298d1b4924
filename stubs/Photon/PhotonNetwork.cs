// Stand-in for Photon PUN classic's PhotonNetwork (no Photon cloud here): the local client of the
// in-process server (PhotonServer.cs). Connecting succeeds at once; as with PUN, answers come
// back on a later frame (PhotonHandler's Update) as callbacks called by name on the scene's
// MonoBehaviours (OnJoinedLobby, OnJoinedRoom, OnPhotonPlayerConnected, ...), events reach
// OnEventCall, RPCs reach [PunRPC] methods, and every frame the owner's OnPhotonSerializeView
// writes are kept for the others and the others' are read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using UnityEngine;
using UnityStandIn;
using Object = UnityEngine.Object;

/// <summary>
/// PhotonNetwork's static members all read and drive one LocalClient held in a static field.
/// Reaching it through Client also creates the PhotonMono scene object, whose Update first runs the
/// queued answers and then serializes views. A room operation counts as pending from the call until
/// its queued answer runs, so connectedAndReady stays false until then. Forget destroys that scene
/// object and drops both the client and OnEventCall, so the next use starts from a fresh,
/// disconnected client.
/// </summary>
public static class PhotonNetwork
{
    public delegate void EventCallback(byte eventCode, object content, int senderId);

    /// <summary>Called for every event another player raises in the room (and the cached ones on
    /// joining).</summary>
    public static EventCallback OnEventCall;

    static LocalClient s_client = new LocalClient();

    internal static LocalClient Client
    {
        get
        {
            s_client.EnsureHandler();
            return s_client;
        }
    }

    /// <summary>The client without making its scene object (for a view being made or destroyed).</summary>
    internal static LocalClient Peek
    {
        get { return s_client; }
    }

    internal static void Forget()
    {
        if (s_client.m_handler != null)
        {
            Object.Destroy(s_client.m_handler.gameObject);
        }
        s_client = new LocalClient();
        OnEventCall = null;
    }

    /// <summary>Kept for the caller; the in-process server never loses a message.</summary>
    public static int QuickResends { get; set; }

    public static string playerName
    {
        get { return player.name; }
        set { player.name = value; }
    }

    public static PhotonPlayer player
    {
        get { return Client.m_player; }
    }

    public static bool connected
    {
        get { return Client.m_connected; }
    }

    /// <summary>Connected and no room operation waiting for its answer.</summary>
    public static bool connectedAndReady
    {
        get { return Client.m_connected && Client.m_pending == 0; }
    }

    public static Room room
    {
        get { return Client.m_room == null ? null : Client.m_room.RoomObject; }
    }

    /// <summary>The players of the room in actor order; only the local player outside a room.</summary>
    public static PhotonPlayer[] playerList
    {
        get
        {
            ServerRoom r = Client.m_room;
            return r == null ? new[] { Client.m_player } : r.Players.OrderBy(p => p.ID).ToArray();
        }
    }

    /// <summary>
    /// gameVersion is ignored here, unlike PUN, which uses it to keep players of different versions
    /// apart. No server is contacted: the only failure is calling while already connected or
    /// connecting.
    /// </summary>
    public static bool ConnectUsingSettings(string gameVersion)
    {
        LocalClient c = Client;
        if (c.m_connected || c.m_connecting)
        {
            Debug.LogWarning("ConnectUsingSettings() failed. Can only connect while disconnected.");
            return false;
        }
        c.m_connecting = true;
        c.Later(() =>
        {
            if (!c.m_connecting)
            {
                return;
            }
            c.m_connecting = false;
            c.m_connected = true;
            c.Send("OnConnectedToPhoton");
            c.EnterLobby();
        });
        return true;
    }

    public static void Disconnect()
    {
        LocalClient c = Client;
        if (!c.m_connected && !c.m_connecting)
        {
            return;
        }
        bool wasInRoom = c.m_room != null;
        c.LeaveServerRoom();
        PhotonServer.Disconnect(c);
        c.m_connected = false;
        c.m_connecting = false;
        c.Later(() =>
        {
            if (wasInRoom)
            {
                c.Send("OnLeftRoom");
            }
            c.Send("OnDisconnectedFromPhoton");
        });
    }

    /// <summary>The visible rooms the server holds, with the properties listed for the lobby.</summary>
    public static RoomInfo[] GetRoomList()
    {
        return Client.m_connected ? PhotonServer.Listings().ToArray() : new RoomInfo[0];
    }

    /// <summary>
    /// typedLobby is not passed on for any of the room calls, unlike PUN, which uses it to pick the
    /// lobby the room belongs to.
    /// </summary>
    public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
    {
        return Client.RoomOperation(roomName, roomOptions, true, false);
    }

    public static bool JoinOrCreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
    {
        return Client.RoomOperation(roomName, roomOptions, true, true);
    }

    public static bool JoinRoom(string roomName)
    {
        return Client.RoomOperation(roomName, null, false, true);
    }

    public static bool LeaveRoom()
    {
        LocalClient c = Client;
        if (c.m_room == null)
        {
            Debug.LogWarning("PhotonNetwork.LeaveRoom() failed: not in a room.");
            return false;
        }
        c.LeaveServerRoom();
        c.Later(() =>
        {
            c.Send("OnLeftRoom");
            c.EnterLobby();
        });
        return true;
    }

    /// <summary>Only the master client may name another master.</summary>
    public static bool SetMasterClient(PhotonPlayer masterClientPlayer)
    {
        LocalClient c = Client;
        if (c.m_room == null || !c.m_player.isMasterClient)
        {
            Debug.LogWarning("SetMasterClient() failed: only the master client in a room can do this.");
            return false;
        }
        return PhotonServer.SetMaster(c, masterClientPlayer);
    }

    /// <summary>The master client removes another player from the room.</summary>
    public static bool CloseConnection(PhotonPlayer kickPlayer)
    {
        if (!PhotonServer.Kick(Client, kickPlayer))
        {
            Debug.LogWarning("CloseConnection() failed: only the master client can remove another player of its room.");
            return false;
        }
        return true;
    }

    /// <summary>Sends an event to the other players of the room; false outside a room.</summary>
    public static bool RaiseEvent(byte eventCode, object eventContent, bool sendReliable, RaiseEventOptions options)
    {
        LocalClient c = Client;
        if (c.m_room == null)
        {
            Debug.LogWarning("RaiseEvent() failed. Your event is not being sent! Check if your are in a Room.");
            return false;
        }
        // sendReliable and every option except CachingOption are dropped, so Receivers and
        // TargetActors have no effect in this stub, unlike PUN, which delivers only to the
        // receivers they name.
        return PhotonServer.RaiseEvent(c, eventCode, eventContent, (options ?? RaiseEventOptions.Default).CachingOption);
    }

    /// <summary>Makes the prefab from Resources on every client, owned by the local player.</summary>
    public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, int group)
    {
        // group is not passed on, unlike PUN, which uses it to pick the interest group. This
        // overload takes no instantiation data, so null is sent.
        return Client.Instantiate(prefabName, position, rotation, false, null);
    }

    /// <summary>Makes the prefab from Resources on every client as a room object (the master
    /// client's); only the master client may.</summary>
    public static GameObject InstantiateSceneObject(string prefabName, Vector3 position, Quaternion rotation, int group, object[] data)
    {
        if (Client.m_room != null && !Client.m_player.isMasterClient)
        {
            Debug.LogError("Failed to InstantiateSceneObject prefab: " + prefabName + ". Client is not the MasterClient in this room.");
            return null;
        }
        return Client.Instantiate(prefabName, position, rotation, true, data);
    }

    /// <summary>Destroys a networked object on every client; only its owner (or the master client
    /// for a room object) may.</summary>
    public static void Destroy(GameObject targetGo)
    {
        PhotonView view = targetGo == null ? null : targetGo.GetComponent<PhotonView>();
        if (view == null)
        {
            Debug.LogError("Destroy(targetGo) failed: targetGo is null or has no PhotonView.");
            return;
        }
        if (!view.isMine)
        {
            Debug.LogError("Failed to Destroy " + targetGo.name + ": it is not this client's.");
            return;
        }
        LocalClient c = Client;
        if (c.m_room != null)
        {
            PhotonServer.Destroy(c, view.viewID);
        }
        c.m_objects.RemoveAll(o => o.go == targetGo);
        Object.Destroy(targetGo);
    }
}

/// <summary>The local client's side of the in-process server.</summary>
internal sealed class LocalClient : IPhotonEndpoint
{
    internal readonly PhotonPlayer m_player = new PhotonPlayer(true, "");
    internal PhotonHandler m_handler;
    internal bool m_connected;
    internal bool m_connecting;
    internal int m_pending;
    internal ServerRoom m_room;
    internal readonly Dictionary<int, PhotonView> m_views = new Dictionary<int, PhotonView>();
    internal readonly List<(NetObject obj, GameObject go)> m_objects = new List<(NetObject, GameObject)>();
    readonly List<Action> m_queue = new List<Action>();

    public PhotonPlayer Player
    {
        get { return m_player; }
    }

    internal void EnsureHandler()
    {
        if (m_handler == null)
        {
            var go = new GameObject("PhotonMono");
            m_handler = go.AddComponent<PhotonHandler>();
            m_handler.m_client = this;
        }
    }

    /// <summary>Runs on a later frame, as an answer from the server would.</summary>
    internal void Later(Action action)
    {
        m_queue.Add(action);
    }

    internal void RunQueued()
    {
        Action[] batch = m_queue.ToArray();
        m_queue.Clear();
        foreach (Action a in batch)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    /// <summary>A PUN callback called by name on every MonoBehaviour of the scene that has it.</summary>
    internal void Send(string method, params object[] args)
    {
        foreach (MonoBehaviour mb in Object.FindObjectsOfType<MonoBehaviour>())
        {
            MethodInfo m = FindMethod(mb.GetType(), method, args.Length);
            if (m == null)
            {
                continue;
            }
            try
            {
                m.Invoke(mb, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }

    static MethodInfo FindMethod(Type type, string name, int argc)
    {
        for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            MethodInfo m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length == argc);
            if (m != null)
            {
                return m;
            }
        }
        return null;
    }

    internal void EnterLobby()
    {
        if (!m_connected || m_room != null)
        {
            return;
        }
        PhotonServer.EnterLobby(this);
        Send("OnJoinedLobby");
        Send("OnReceivedRoomListUpdate");
    }

    internal bool RoomOperation(string roomName, RoomOptions options, bool create, bool join)
    {
        if (!m_connected || m_room != null || m_pending > 0)
        {
            Debug.LogWarning("Room operation failed: the client must be connected, in the lobby and not joining.");
            return false;
        }
        if (roomName == null)
        {
            if (!create || join)
            {
                Debug.LogError("A room name is needed to join a room.");
                return false;
            }
            roomName = Guid.NewGuid().ToString();
        }
        m_pending++;
        Later(() =>
        {
            m_pending--;
            if (!m_connected)
            {
                return;
            }
            string error;
            ServerRoom room = join ? PhotonServer.Find(roomName) : null;
            if (room != null || (join && !create))
            {
                room = PhotonServer.Join(this, roomName, out error);
                if (room == null)
                {
                    Debug.LogWarning("JoinRoom failed: " + error);
                    Send("OnPhotonJoinRoomFailed", new object[] { new object[] { (short)32758, error } });
                    return;
                }
                m_room = room;
                Send("OnJoinedRoom");
            }
            else
            {
                room = PhotonServer.Create(this, roomName, options, out error);
                if (room == null)
                {
                    Debug.LogWarning("CreateRoom failed: " + error);
                    Send("OnPhotonCreateRoomFailed", new object[] { new object[] { (short)32766, error } });
                    return;
                }
                m_room = room;
                Send("OnCreatedRoom");
                Send("OnJoinedRoom");
            }
            PhotonServer.SendCache(this, room);
        });
        return true;
    }

    /// <summary>Leaves the server's room and destroys the networked objects here, as PUN does.</summary>
    internal void LeaveServerRoom()
    {
        if (m_room == null)
        {
            return;
        }
        PhotonServer.Leave(this);
        m_room = null;
        foreach (var o in m_objects)
        {
            if (o.go != null)
            {
                Object.Destroy(o.go);
            }
        }
        m_objects.Clear();
        m_views.Clear();
    }

    internal GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, bool scene, object[] data)
    {
        if (m_room == null)
        {
            Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". Client should be in a room.");
            return null;
        }
        GameObject prefab = Resources.Load<GameObject>(prefabName);
        if (prefab == null)
        {
            Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". Verify the Prefab is in a Resources folder.");
            return null;
        }
        int views = prefab.GetComponentsInChildren<PhotonView>(true).Length;
        NetObject obj = PhotonServer.Instantiate(this, prefabName, position, rotation, views, scene, data);
        return Materialize(obj, prefab);
    }

    GameObject Materialize(NetObject obj, GameObject prefab)
    {
        prefab = prefab ?? Resources.Load<GameObject>(obj.Prefab);
        if (prefab == null)
        {
            Debug.LogError("Failed to Instantiate prefab: " + obj.Prefab + ". Verify the Prefab is in a Resources folder.");
            return null;
        }
        GameObject go = (GameObject)Object.Instantiate(prefab, obj.Position, obj.Rotation);
        PhotonView[] views = go.GetComponentsInChildren<PhotonView>(true);
        for (int i = 0; i < views.Length && i < obj.ViewIds.Length; i++)
        {
            views[i].m_ownerId = PhotonServer.OwnerOf(m_room, obj.ViewIds[i]);
            views[i].viewID = obj.ViewIds[i];
        }
        m_objects.Add((obj, go));
        return go;
    }

    internal void Register(PhotonView view, int oldId)
    {
        if (oldId != 0 && m_views.TryGetValue(oldId, out PhotonView old) && old == view)
        {
            m_views.Remove(oldId);
        }
        if (view.viewID != 0)
        {
            m_views[view.viewID] = view;
        }
    }

    internal void Unregister(PhotonView view)
    {
        if (m_views.TryGetValue(view.viewID, out PhotonView known) && ReferenceEquals(known, view))
        {
            m_views.Remove(view.viewID);
        }
    }

    /// <summary>Every frame in a room: the owner's views write, the others read what their owner
    /// last wrote.</summary>
    internal void Serialize()
    {
        if (m_room == null)
        {
            return;
        }
        // Views are written and read on every frame with no rate limit, unlike PUN, which calls
        // OnPhotonSerializeView at its sendRateOnSerialize rate. The owner's output is sent only
        // when it wrote at least one value.
        foreach (PhotonView view in m_views.Values.ToArray())
        {
            if (view == null || !view.gameObject.activeInHierarchy)
            {
                continue;
            }
            if (view.isMine)
            {
                var stream = new PhotonStream(true, null);
                view.Serialize(stream, new PhotonMessageInfo());
                if (stream.Count > 0)
                {
                    PhotonServer.Send(this, view.viewID, stream.ToArray());
                }
            }
            else
            {
                Serialized data = PhotonServer.Received(m_room, view.viewID);
                if (data != null && data.Sender != m_player.ID && data.Sequence != view.m_lastRead)
                {
                    view.m_lastRead = data.Sequence;
                    view.Serialize(new PhotonStream(false, data.Values), new PhotonMessageInfo());
                }
            }
        }
    }

    // IPhotonEndpoint: what the server tells this client, answered on the next frame.

    public void RoomListChanged()
    {
        if (m_queue.Any(a => a.Method.Name.Contains("ListUpdate")))
        {
            return;
        }
        Later(ListUpdate);
    }

    void ListUpdate()
    {
        if (m_connected && m_room == null)
        {
            Send("OnReceivedRoomListUpdate");
        }
    }

    public void PlayerJoined(PhotonPlayer player)
    {
        Later(() => Send("OnPhotonPlayerConnected", player));
    }

    public void PlayerLeft(PhotonPlayer player)
    {
        Later(() => Send("OnPhotonPlayerDisconnected", player));
    }

    public void MasterSwitched(PhotonPlayer master)
    {
        Later(() => Send("OnMasterClientSwitched", master));
    }

    public void PlayerPropertiesChanged(PhotonPlayer player, Hashtable changed)
    {
        Later(() => Send("OnPhotonPlayerPropertiesChanged", new object[] { new object[] { player, changed } }));
    }

    public void RoomPropertiesChanged(Hashtable changed)
    {
        Later(() => Send("OnPhotonCustomRoomPropertiesChanged", changed));
    }

    public void Event(byte code, object content, int sender)
    {
        Later(() =>
        {
            if (PhotonNetwork.OnEventCall != null)
            {
                PhotonNetwork.OnEventCall(code, content, sender);
            }
        });
    }

    public void Rpc(int viewId, string method, object[] args, int sender)
    {
        Later(() =>
        {
            PhotonView view;
            if (!m_views.TryGetValue(viewId, out view) || view == null)
            {
                Debug.LogWarning("Received RPC \"" + method + "\" for viewID " + viewId + " but this PhotonView does not exist!");
                return;
            }
            view.Execute(method, args, new PhotonMessageInfo());
        });
    }

    public void Instantiated(NetObject obj)
    {
        ServerRoom room = m_room;
        Later(() =>
        {
            if (m_room == room && room != null && !m_objects.Any(o => o.obj == obj))
            {
                Materialize(obj, null);
            }
        });
    }

    public void Destroyed(NetObject obj)
    {
        Later(() =>
        {
            foreach (var o in m_objects.Where(o => o.obj == obj).ToArray())
            {
                m_objects.Remove(o);
                if (o.go != null)
                {
                    Object.Destroy(o.go);
                }
            }
        });
    }

    public void OwnerChanged(int viewId, int ownerId)
    {
        Later(() =>
        {
            PhotonView view;
            if (m_views.TryGetValue(viewId, out view) && view != null)
            {
                view.m_ownerId = ownerId;
            }
        });
    }

    public void Kicked()
    {
        m_room = null;
        foreach (var o in m_objects)
        {
            if (o.go != null)
            {
                Object.Destroy(o.go);
            }
        }
        m_objects.Clear();
        m_views.Clear();
        m_connected = false;
        PhotonServer.Disconnect(this);
        Later(() =>
        {
            Send("OnLeftRoom");
            Send("OnDisconnectedFromPhoton");
        });
    }
}

/// <summary>The object PUN keeps in the scene to run the client each frame.</summary>
internal sealed class PhotonHandler : MonoBehaviour
{
    internal LocalClient m_client;

    void Update()
    {
        if (m_client == null)
        {
            return;
        }
        m_client.RunQueued();
        m_client.Serialize();
    }
}
