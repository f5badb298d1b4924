// A simulated participant of the Photon stand-in's in-process server (no second device here), for
// the host and the tests: it creates or joins rooms, raises events, sets its properties, makes
// networked objects, sends RPCs and serialized data, and keeps what the room sent it. The host's
// "peer" command drives named peers (PhotonPeer.Command).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using UnityEngine;

namespace UnityStandIn
{
    public sealed class PhotonPeer : IPhotonEndpoint
    {
        static readonly Dictionary<string, PhotonPeer> s_named = new Dictionary<string, PhotonPeer>();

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

        internal static void Forget()
        {
            s_named.Clear();
        }

        /// <summary>
        /// The host's peer command:
        ///   peer rooms                                 the server's rooms: properties, players,
        ///                                              cached events, what each view last sent
        ///   peer NAME create ROOM [KEY=VALUE ...]      (properties listed in the lobby too; a
        ///                                              VALUE is an int, true/false, or text,
        ///                                              "quoted" to keep digits text)
        ///   peer NAME join ROOM | leave
        ///   peer NAME event CODE [cached] TEXT
        ///   peer NAME set KEY=VALUE ...                the peer's player properties
        ///   peer NAME rpc VIEWID METHOD
        ///   peer NAME instantiate PREFAB               a room object from Resources; prints its view ids
        ///   peer NAME show                             what the peer received
        /// </summary>
        public static void Command(string line, TextWriter output)
        {
            string[] w = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 1 && w[0] == "rooms")
            {
                PrintRooms(output);
                return;
            }
            if (w.Length < 2)
            {
                output.WriteLine("usage: peer rooms | peer NAME create|join|leave|event|set|rpc|instantiate|show ...");
                return;
            }
            PhotonPeer peer;
            if (!s_named.TryGetValue(w[0], out peer))
            {
                peer = s_named[w[0]] = new PhotonPeer(w[0]);
            }
            bool ok = true;
            switch (w[1])
            {
                case "create":
                    var props = Properties(w.Skip(3));
                    ok = w.Length > 2 && peer.CreateRoom(w[2], new RoomOptions { customRoomProperties = props, customRoomPropertiesForLobby = props.Keys.Select(k => (string)k).ToArray() });
                    break;
                case "join":
                    ok = w.Length > 2 && peer.JoinRoom(w[2]);
                    break;
                case "leave":
                    peer.LeaveRoom();
                    break;
                case "event":
                    bool cached = w.Length > 3 && w[3] == "cached";
                    string text = string.Join(" ", w.Skip(cached ? 4 : 3));
                    ok = w.Length > 2 && peer.RaiseEvent(byte.Parse(w[2]), text, cached ? EventCaching.AddToRoomCache : EventCaching.DoNotCache);
                    break;
                case "set":
                    peer.SetCustomProperties(Properties(w.Skip(2)));
                    break;
                case "rpc":
                    if (w.Length > 3)
                    {
                        peer.RPC(int.Parse(w[2]), w[3]);
                    }
                    break;
                case "instantiate":
                    ok = w.Length > 2;
                    if (ok)
                    {
                        output.WriteLine("views " + string.Join(" ", peer.Instantiate(w[2], Vector3.zero, Quaternion.identity, true)));
                    }
                    break;
                case "show":
                    output.WriteLine(peer.m_player + " in " + (peer.RoomName ?? "no room") + (peer.WasKicked ? " (removed by the master client)" : ""));
                    foreach (var e in peer.Events)
                    {
                        output.WriteLine("  event " + e.code + " from #" + e.sender + ": " + Show(e.content));
                    }
                    foreach (var r in peer.Rpcs)
                    {
                        output.WriteLine("  rpc " + r.method + " on view " + r.viewId + " from #" + r.sender);
                    }
                    break;
                default:
                    output.WriteLine("unknown peer command: " + w[1]);
                    break;
            }
            if (!ok)
            {
                output.WriteLine("peer " + w[0] + " " + w[1] + " failed");
            }
        }

        static Hashtable Properties(IEnumerable<string> pairs)
        {
            var props = new Hashtable();
            foreach (string pair in pairs)
            {
                int eq = pair.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                string value = pair.Substring(eq + 1);
                int i;
                bool b;
                if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
                {
                    props[pair.Substring(0, eq)] = value.Substring(1, value.Length - 2);
                    continue;
                }
                props[pair.Substring(0, eq)] = int.TryParse(value, out i) ? (object)i : bool.TryParse(value, out b) ? (object)b : value;
            }
            return props;
        }

        static void PrintRooms(TextWriter output)
        {
            foreach (string name in PhotonServer.RoomNames())
            {
                ServerRoom room = PhotonServer.Find(name);
                output.WriteLine("room " + name + " " + Show(room.Properties));
                foreach (PhotonPlayer p in room.Players)
                {
                    output.WriteLine("  player " + p + (p.isMasterClient ? " master" : "") + " " + Show(p.customProperties));
                }
                foreach (CachedEvent e in room.Cache)
                {
                    output.WriteLine("  cached event " + e.Code + " from #" + e.Sender + ": " + Show(e.Content));
                }
                foreach (var d in room.Data.OrderBy(d => d.Key))
                {
                    output.WriteLine("  view " + d.Key + " (owner #" + PhotonServer.OwnerOf(room, d.Key) + ") sent: " + string.Join(", ", d.Value.Values.Select(Show)));
                }
            }
        }

        static string Show(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string text:
                    return "\"" + text + "\"";
                case byte[] bytes:
                    return "[" + string.Join(" ", bytes.Select(b => b.ToString("x2"))) + "]";
                case Hashtable table:
                    return "{" + string.Join(", ", table.Select(kv => kv.Key + "=" + Show(kv.Value))) + "}";
                case float f:
                    return f.ToString("0.###", CultureInfo.InvariantCulture);
                case double d:
                    return d.ToString("0.###", CultureInfo.InvariantCulture);
                default:
                    return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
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
