// Stand-in for the Photon cloud (a game's server; none here): an in-process server holding the
// rooms made in this process, their players (actors), properties, cached events, networked
// objects and the data their owners last serialized. The local client (PhotonNetwork) and the
// simulated participants (PhotonPeer) are its clients. PhotonServer.Forget empties it.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using UnityEngine;

namespace UnityStandIn
{
    /// <summary>What the server needs from a client: a message for each thing that happens.</summary>
    internal interface IPhotonEndpoint
    {
        PhotonPlayer Player { get; }
        void RoomListChanged();
        void PlayerJoined(PhotonPlayer player);
        void PlayerLeft(PhotonPlayer player);
        void MasterSwitched(PhotonPlayer master);
        void PlayerPropertiesChanged(PhotonPlayer player, Hashtable changed);
        void RoomPropertiesChanged(Hashtable changed);
        void Event(byte code, object content, int sender);
        void Rpc(int viewId, string method, object[] args, int sender);
        void Instantiated(NetObject obj);
        void Destroyed(NetObject obj);
        void OwnerChanged(int viewId, int ownerId);
        void Kicked();
    }

    internal sealed class CachedEvent
    {
        public int Sender;
        public byte Code;
        public object Content;
    }

    /// <summary>An object made by PhotonNetwork.Instantiate(SceneObject) and kept for late joiners.</summary>
    internal sealed class NetObject
    {
        public int Creator;
        public bool Scene;
        public string Prefab;
        public Vector3 Position;
        public Quaternion Rotation;
        public int[] ViewIds;
        public object[] Data;
    }

    internal sealed class Serialized
    {
        public int Sender;
        public object[] Values;
        public int Sequence;
    }

    internal sealed class ServerRoom
    {
        public string Name;
        public byte MaxPlayers;
        public bool Visible;
        public bool Open;
        public Hashtable Properties;
        public string[] LobbyKeys;
        public int MasterId;
        public int NextActor = 1;
        public int NextSceneView = 1;
        public readonly List<PhotonPlayer> Players = new List<PhotonPlayer>();
        public readonly List<CachedEvent> Cache = new List<CachedEvent>();
        public readonly List<NetObject> Objects = new List<NetObject>();
        public readonly Dictionary<int, int> Owners = new Dictionary<int, int>();
        public readonly Dictionary<int, int> NextView = new Dictionary<int, int>();
        public readonly Dictionary<int, Serialized> Data = new Dictionary<int, Serialized>();
        public Room RoomObject;

        public RoomInfo Listing()
        {
            var lobbyProps = new Hashtable();
            foreach (string key in LobbyKeys ?? new string[0])
            {
                if (Properties.ContainsKey(key))
                {
                    lobbyProps[key] = Properties[key];
                }
            }
            return new RoomInfo(Name, MaxPlayers, lobbyProps);
        }
    }

    public static class PhotonServer
    {
        static readonly List<ServerRoom> s_rooms = new List<ServerRoom>();
        static readonly List<IPhotonEndpoint> s_lobby = new List<IPhotonEndpoint>();
        static readonly Dictionary<PhotonPlayer, IPhotonEndpoint> s_endpoints = new Dictionary<PhotonPlayer, IPhotonEndpoint>();
        static int s_sequence;

        /// <summary>Empties the server and disconnects the local client (the driver's Reset).</summary>
        public static void Forget()
        {
            s_rooms.Clear();
            s_lobby.Clear();
            s_endpoints.Clear();
            PhotonPeer.Forget();
            PhotonNetwork.Forget();
        }

        /// <summary>The names of the rooms the server holds.</summary>
        public static string[] RoomNames()
        {
            return s_rooms.Select(r => r.Name).ToArray();
        }

        /// <summary>A room's live properties, or null.</summary>
        public static Hashtable RoomProperties(string roomName)
        {
            ServerRoom room = Find(roomName);
            return room == null ? null : room.Properties;
        }

        /// <summary>The players of a room, or an empty list.</summary>
        public static PhotonPlayer[] Players(string roomName)
        {
            ServerRoom room = Find(roomName);
            return room == null ? new PhotonPlayer[0] : room.Players.ToArray();
        }

        /// <summary>The events a room holds for late joiners, as (sender, code, content).</summary>
        public static (int sender, byte code, object content)[] CachedEvents(string roomName)
        {
            ServerRoom room = Find(roomName);
            return room == null ? new (int, byte, object)[0] : room.Cache.Select(e => (e.Sender, e.Code, e.Content)).ToArray();
        }

        /// <summary>What the owner of a view last sent of it (its OnPhotonSerializeView writes), or
        /// null.</summary>
        public static object[] LastSent(string roomName, int viewId)
        {
            ServerRoom room = Find(roomName);
            Serialized data;
            return room != null && room.Data.TryGetValue(viewId, out data) ? data.Values : null;
        }

        internal static ServerRoom Find(string name)
        {
            return s_rooms.FirstOrDefault(r => r.Name == name);
        }

        internal static IEnumerable<RoomInfo> Listings()
        {
            return s_rooms.Where(r => r.Visible).Select(r => r.Listing()).ToArray();
        }

        static IEnumerable<IPhotonEndpoint> Others(ServerRoom room, PhotonPlayer except)
        {
            return room.Players.Where(p => p != except && s_endpoints.ContainsKey(p)).Select(p => s_endpoints[p]).ToArray();
        }

        static IEnumerable<IPhotonEndpoint> Everyone(ServerRoom room)
        {
            return Others(room, null);
        }

        static void ListChanged()
        {
            foreach (IPhotonEndpoint ep in s_lobby.ToArray())
            {
                ep.RoomListChanged();
            }
        }

        internal static void EnterLobby(IPhotonEndpoint ep)
        {
            if (!s_lobby.Contains(ep))
            {
                s_lobby.Add(ep);
            }
        }

        internal static void Disconnect(IPhotonEndpoint ep)
        {
            s_lobby.Remove(ep);
        }

        /// <summary>Creates a room and puts the client in it; null with the reason on failure.</summary>
        internal static ServerRoom Create(IPhotonEndpoint ep, string name, RoomOptions options, out string error)
        {
            if (Find(name) != null)
            {
                error = "A game with the specified id already exist.";
                return null;
            }
            options = options ?? new RoomOptions();
            var room = new ServerRoom
            {
                Name = name,
                MaxPlayers = options.maxPlayers,
                Visible = options.isVisible,
                Open = options.isOpen,
                Properties = options.customRoomProperties == null ? new Hashtable() : new Hashtable(options.customRoomProperties),
                LobbyKeys = options.customRoomPropertiesForLobby
            };
            foreach (object key in room.Properties.Keys.ToArray())
            {
                if (room.Properties[key] == null)
                {
                    room.Properties.Remove(key);
                }
            }
            room.RoomObject = new Room(room);
            s_rooms.Add(room);
            Enter(ep, room);
            error = null;
            return room;
        }

        /// <summary>Puts the client in an existing room; null with the reason on failure.</summary>
        internal static ServerRoom Join(IPhotonEndpoint ep, string name, out string error)
        {
            ServerRoom room = Find(name);
            if (room == null)
            {
                error = "Game does not exist";
            }
            else if (!room.Open)
            {
                error = "Game closed";
            }
            else if (room.MaxPlayers > 0 && room.Players.Count >= room.MaxPlayers)
            {
                error = "Game full";
            }
            else
            {
                error = null;
                Enter(ep, room);
                return room;
            }
            return null;
        }

        static void Enter(IPhotonEndpoint ep, ServerRoom room)
        {
            s_lobby.Remove(ep);
            PhotonPlayer player = ep.Player;
            player.m_id = room.NextActor++;
            player.m_room = room;
            if (room.Players.Count == 0)
            {
                room.MasterId = player.m_id;
            }
            foreach (IPhotonEndpoint other in Everyone(room))
            {
                other.PlayerJoined(player);
            }
            room.Players.Add(player);
            s_endpoints[player] = ep;
            ListChanged();
        }

        /// <summary>What a joining client receives after it is in: the room's objects and cached
        /// events, in the order they were made.</summary>
        internal static void SendCache(IPhotonEndpoint ep, ServerRoom room)
        {
            foreach (NetObject obj in room.Objects.ToArray())
            {
                ep.Instantiated(obj);
            }
            foreach (CachedEvent e in room.Cache.ToArray())
            {
                ep.Event(e.Code, e.Content, e.Sender);
            }
        }

        /// <summary>Takes the client out of its room: its cached events and objects go, the next
        /// actor becomes master when it was, and an empty room is removed.</summary>
        internal static void Leave(IPhotonEndpoint ep)
        {
            PhotonPlayer player = ep.Player;
            ServerRoom room = player.m_room;
            if (room == null)
            {
                return;
            }
            int id = player.m_id;
            room.Players.Remove(player);
            s_endpoints.Remove(player);
            player.m_room = null;
            player.m_id = -1;

            room.Cache.RemoveAll(e => e.Sender == id);
            foreach (NetObject obj in room.Objects.Where(o => !o.Scene && o.Creator == id).ToArray())
            {
                room.Objects.Remove(obj);
                foreach (IPhotonEndpoint other in Everyone(room))
                {
                    other.Destroyed(obj);
                }
            }
            foreach (IPhotonEndpoint other in Everyone(room))
            {
                other.PlayerLeft(player);
            }
            if (room.Players.Count == 0)
            {
                s_rooms.Remove(room);
            }
            else if (room.MasterId == id)
            {
                PhotonPlayer master = room.Players.OrderBy(p => p.m_id).First();
                room.MasterId = master.m_id;
                foreach (IPhotonEndpoint other in Everyone(room))
                {
                    other.MasterSwitched(master);
                }
            }
            ListChanged();
        }

        internal static bool SetMaster(IPhotonEndpoint ep, PhotonPlayer master)
        {
            ServerRoom room = ep.Player.m_room;
            if (room == null || master == null || !room.Players.Contains(master))
            {
                return false;
            }
            room.MasterId = master.m_id;
            foreach (IPhotonEndpoint other in Everyone(room))
            {
                other.MasterSwitched(master);
            }
            return true;
        }

        internal static bool Kick(IPhotonEndpoint ep, PhotonPlayer target)
        {
            ServerRoom room = ep.Player.m_room;
            IPhotonEndpoint targetEp;
            if (room == null || !ep.Player.isMasterClient || target == ep.Player || !room.Players.Contains(target) || !s_endpoints.TryGetValue(target, out targetEp))
            {
                return false;
            }
            // Here the server takes the target out of the room itself. PUN's CloseConnection only
            // sends the target client an event asking it to disconnect.
            Leave(targetEp);
            targetEp.Kicked();
            return true;
        }

        internal static void PlayerChanged(PhotonPlayer player, Hashtable changed)
        {
            ServerRoom room = player.m_room;
            if (room == null)
            {
                return;
            }
            foreach (IPhotonEndpoint ep in Everyone(room))
            {
                ep.PlayerPropertiesChanged(player, changed);
            }
        }

        internal static void SetRoomProperties(ServerRoom room, Hashtable toSet)
        {
            var changed = new Hashtable(toSet);
            foreach (object key in toSet.Keys.ToArray())
            {
                if (toSet[key] == null)
                {
                    room.Properties.Remove(key);
                }
                else
                {
                    room.Properties[key] = toSet[key];
                }
            }
            if (!s_rooms.Contains(room))
            {
                return;
            }
            foreach (IPhotonEndpoint ep in Everyone(room))
            {
                ep.RoomPropertiesChanged(changed);
            }
            ListChanged();
        }

        /// <summary>Sends an event to the other players of the sender's room, caching it for late
        /// joiners or removing the sender's cached events of that code, as asked.</summary>
        internal static bool RaiseEvent(IPhotonEndpoint ep, byte code, object content, EventCaching caching)
        {
            PhotonPlayer sender = ep.Player;
            ServerRoom room = sender.m_room;
            if (room == null)
            {
                return false;
            }
            if (caching == EventCaching.RemoveFromRoomCache)
            {
                room.Cache.RemoveAll(e => e.Sender == sender.m_id && e.Code == code);
                return true;
            }
            if (caching == EventCaching.AddToRoomCache)
            {
                room.Cache.Add(new CachedEvent { Sender = sender.m_id, Code = code, Content = content });
            }
            foreach (IPhotonEndpoint other in Others(room, sender))
            {
                other.Event(code, content, sender.m_id);
            }
            return true;
        }

        internal static void Rpc(IPhotonEndpoint ep, int viewId, string method, object[] args)
        {
            // RPCs here always go to the other players and are never stored for late joiners.
            // PUN's buffered targets keep an RPC in the room cache for players who join later.
            ServerRoom room = ep.Player.m_room;
            if (room == null)
            {
                return;
            }
            foreach (IPhotonEndpoint other in Others(room, ep.Player))
            {
                other.Rpc(viewId, method, args, ep.Player.m_id);
            }
        }

        /// <summary>Makes an object on every client of the room: view ids come from the creator's
        /// range (actor x 1000 + n) or, for a scene object, from the room's (1..999).</summary>
        internal static NetObject Instantiate(IPhotonEndpoint ep, string prefab, Vector3 position, Quaternion rotation, int viewCount, bool scene, object[] data)
        {
            ServerRoom room = ep.Player.m_room;
            int creator = ep.Player.m_id;
            var ids = new int[viewCount];
            for (int i = 0; i < viewCount; i++)
            {
                if (scene)
                {
                    ids[i] = room.NextSceneView++;
                }
                else
                {
                    // The per-creator counter has no upper limit here. After 999 views a creator's
                    // ids run into the next actor's range: creator 1's 1001st view gets 2001, the
                    // first id of actor 2. PUN's view id allocation fails once an actor's 999 ids
                    // are used up.
                    int next;
                    room.NextView.TryGetValue(creator, out next);
                    next++;
                    room.NextView[creator] = next;
                    ids[i] = creator * 1000 + next;
                }
                room.Owners[ids[i]] = scene ? 0 : creator;
            }
            var obj = new NetObject { Creator = creator, Scene = scene, Prefab = prefab, Position = position, Rotation = rotation, ViewIds = ids, Data = data };
            room.Objects.Add(obj);
            foreach (IPhotonEndpoint other in Others(room, ep.Player))
            {
                other.Instantiated(obj);
            }
            return obj;
        }

        internal static void Destroy(IPhotonEndpoint ep, int viewId)
        {
            ServerRoom room = ep.Player.m_room;
            NetObject obj = room == null ? null : room.Objects.FirstOrDefault(o => o.ViewIds.Contains(viewId));
            if (obj == null)
            {
                return;
            }
            room.Objects.Remove(obj);
            foreach (int id in obj.ViewIds)
            {
                room.Data.Remove(id);
                room.Owners.Remove(id);
            }
            foreach (IPhotonEndpoint other in Others(room, ep.Player))
            {
                other.Destroyed(obj);
            }
        }

        internal static void TransferOwnership(IPhotonEndpoint ep, int viewId, int ownerId)
        {
            ServerRoom room = ep.Player.m_room;
            if (room == null)
            {
                return;
            }
            room.Owners[viewId] = ownerId;
            foreach (IPhotonEndpoint other in Others(room, ep.Player))
            {
                other.OwnerChanged(viewId, ownerId);
            }
        }

        internal static int OwnerOf(ServerRoom room, int viewId)
        {
            int owner;
            return room != null && room.Owners.TryGetValue(viewId, out owner) ? owner : 0;
        }

        /// <summary>Keeps what the owner of a view wrote this time, for the other clients to read.</summary>
        internal static void Send(IPhotonEndpoint ep, int viewId, object[] values)
        {
            // Only the latest values of each view are kept, each write replacing the last, and no
            // client is told. PUN instead sends every OnPhotonSerializeView write to the other
            // clients as a message. Here the others see the values only through Received or
            // LastSent.
            ServerRoom room = ep.Player.m_room;
            if (room != null)
            {
                room.Data[viewId] = new Serialized { Sender = ep.Player.m_id, Values = values, Sequence = ++s_sequence };
            }
        }

        internal static Serialized Received(ServerRoom room, int viewId)
        {
            Serialized data;
            return room != null && room.Data.TryGetValue(viewId, out data) ? data : null;
        }
    }
}
