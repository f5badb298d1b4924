// A simulated participant of the Photon stand-in's in-process server (no second device here), for
// the host and the tests: it creates or joins rooms, raises events, sets its properties, makes
// networked objects, sends RPCs and serialized data, and keeps what the room sent it.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;

namespace UnityStandIn
{
    public sealed class PhotonPeer : IPhotonEndpoint
    {
        readonly PhotonPlayer m_player;

        /// <summary>Events received: (code, content, sender actor).</summary>
        public readonly List<(byte code, object content, int sender)> Events = new List<(byte, object, int)>();

        /// <summary>RPCs received: (view id, method, arguments, sender actor).</summary>
        public readonly List<(int viewId, string method, object[] args, int sender)> Rpcs = new List<(int, string, object[], int)>();

        public bool WasKicked { get; private set; }

        public PhotonPeer(string name)
        {
            m_player = new PhotonPlayer(false, name);
        }

        public PhotonPlayer Player
        {
            get { return m_player; }
        }

        public int ID
        {
            get { return m_player.ID; }
        }

        public string RoomName
        {
            get { return m_player.m_room == null ? null : m_player.m_room.Name; }
        }

        public bool CreateRoom(string name, RoomOptions options)
        {
            string error;
            return PhotonServer.Create(this, name, options, out error) != null;
        }

        /// <summary>Joins a room; the room's objects and cached events are received as on joining.</summary>
        public bool JoinRoom(string name)
        {
            string error;
            ServerRoom room = PhotonServer.Join(this, name, out error);
            if (room == null)
            {
                return false;
            }
            PhotonServer.SendCache(this, room);
            return true;
        }

        public void LeaveRoom()
        {
            PhotonServer.Leave(this);
        }

        public bool RaiseEvent(byte code, object content, EventCaching caching = EventCaching.DoNotCache)
        {
            return PhotonServer.RaiseEvent(this, code, content, caching);
        }

        public void SetCustomProperties(Hashtable properties)
        {
            m_player.SetCustomProperties(properties);
        }

        public bool SetMasterClient(PhotonPlayer player)
        {
            return PhotonServer.SetMaster(this, player);
        }

        /// <summary>Makes a networked object in the room, owned by this participant (or the room's
        /// when scene); gives its view ids.</summary>
        public int[] Instantiate(string prefabName, Vector3 position, Quaternion rotation, bool scene = false)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabName);
            int views = prefab == null ? 1 : prefab.GetComponentsInChildren<PhotonView>(true).Length;
            return PhotonServer.Instantiate(this, prefabName, position, rotation, views, scene, null).ViewIds;
        }

        public void Destroy(int viewId)
        {
            PhotonServer.Destroy(this, viewId);
        }

        /// <summary>Calls a [PunRPC] method of a view on the other clients.</summary>
        public void RPC(int viewId, string method, params object[] args)
        {
            PhotonServer.Rpc(this, viewId, method, args);
        }

        /// <summary>Sends what this participant's OnPhotonSerializeView would write for a view.</summary>
        public void Serialize(int viewId, params object[] values)
        {
            PhotonServer.Send(this, viewId, values);
        }

        public void TransferOwnership(int viewId, int ownerId)
        {
            PhotonServer.TransferOwnership(this, viewId, ownerId);
        }

        /// <summary>What the owner of a view in this participant's room last sent of it, or null.</summary>
        public object[] Received(int viewId)
        {
            Serialized data = PhotonServer.Received(m_player.m_room, viewId);
            return data == null ? null : data.Values;
        }

        void IPhotonEndpoint.RoomListChanged()
        {
        }

        void IPhotonEndpoint.PlayerJoined(PhotonPlayer player)
        {
        }

        void IPhotonEndpoint.PlayerLeft(PhotonPlayer player)
        {
        }

        void IPhotonEndpoint.MasterSwitched(PhotonPlayer master)
        {
        }

        void IPhotonEndpoint.PlayerPropertiesChanged(PhotonPlayer player, Hashtable changed)
        {
        }

        void IPhotonEndpoint.RoomPropertiesChanged(Hashtable changed)
        {
        }

        void IPhotonEndpoint.Event(byte code, object content, int sender)
        {
            Events.Add((code, content, sender));
        }

        void IPhotonEndpoint.Rpc(int viewId, string method, object[] args, int sender)
        {
            Rpcs.Add((viewId, method, args, sender));
        }

        void IPhotonEndpoint.Instantiated(NetObject obj)
        {
        }

        void IPhotonEndpoint.Destroyed(NetObject obj)
        {
        }

        void IPhotonEndpoint.OwnerChanged(int viewId, int ownerId)
        {
        }

        void IPhotonEndpoint.Kicked()
        {
            WasKicked = true;
        }
    }
}
