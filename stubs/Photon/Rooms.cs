// Stand-in for Photon PUN classic's rooms and players (no Photon cloud here): RoomInfo, Room,
// RoomOptions, TypedLobby and PhotonPlayer, kept by the in-process server (PhotonServer.cs).
using System.Linq;
using ExitGames.Client.Photon;
using UnityStandIn;

public class TypedLobby
{
    public static readonly TypedLobby Default = new TypedLobby();
}

public class RoomOptions
{
    public bool isVisible = true;
    public bool isOpen = true;
    public byte maxPlayers;
    public Hashtable customRoomProperties;
    public string[] customRoomPropertiesForLobby;
}

/// <summary>A room as the lobby lists it: only the properties named for the lobby.</summary>
public class RoomInfo
{
    protected string m_name;
    protected byte m_maxPlayers;
    protected Hashtable m_properties;

    internal RoomInfo(string name, byte maxPlayers, Hashtable properties)
    {
        m_name = name;
        m_maxPlayers = maxPlayers;
        m_properties = properties;
    }

    public string name
    {
        get { return m_name; }
    }

    public int maxPlayers
    {
        get { return m_maxPlayers; }
    }

    public Hashtable customProperties
    {
        get { return m_properties; }
    }
}

/// <summary>The room the local client is in: all its properties, live.</summary>
public class Room : RoomInfo
{
    internal readonly ServerRoom m_server;

    internal Room(ServerRoom server) : base(server.Name, server.MaxPlayers, server.Properties)
    {
        m_server = server;
    }

    /// <summary>Merges the given properties into the room's (a null value removes the key) and
    /// tells every client.</summary>
    public void SetCustomProperties(Hashtable propertiesToSet)
    {
        if (propertiesToSet == null)
        {
            return;
        }
        PhotonServer.SetRoomProperties(m_server, propertiesToSet);
    }
}

public class PhotonPlayer
{
    readonly Hashtable m_properties = new Hashtable();
    string m_name;
    internal int m_id = -1;
    internal ServerRoom m_room;
    internal readonly bool m_isLocal;

    internal PhotonPlayer(bool isLocal, string name)
    {
        m_isLocal = isLocal;
        m_name = name;
    }

    /// <summary>The actor number in the current room; -1 outside a room.</summary>
    public int ID
    {
        get { return m_id; }
    }

    public string name
    {
        get { return m_name; }
        set
        {
            if (m_name != value)
            {
                m_name = value;
                PhotonServer.PlayerChanged(this, new Hashtable { { (byte)255, value } });
            }
        }
    }

    public bool isMasterClient
    {
        get { return m_room != null && m_room.MasterId == m_id; }
    }

    /// <summary>The live table: a change made to it is kept locally until SetCustomProperties sends
    /// it.</summary>
    public Hashtable customProperties
    {
        get { return m_properties; }
    }

    /// <summary>Merges the given properties (a null value removes the key) and tells every client
    /// in the room.</summary>
    public void SetCustomProperties(Hashtable propertiesToSet)
    {
        if (propertiesToSet == null)
        {
            return;
        }
        var changed = new Hashtable(propertiesToSet);
        foreach (object key in propertiesToSet.Keys.ToArray())
        {
            if (propertiesToSet[key] == null)
            {
                m_properties.Remove(key);
            }
            else
            {
                m_properties[key] = propertiesToSet[key];
            }
        }
        PhotonServer.PlayerChanged(this, changed);
    }

    /// <summary>A player of the local client's room by actor number (the local player also
    /// outside a room), or null.</summary>
    public static PhotonPlayer Find(int ID)
    {
        return PhotonNetwork.playerList.FirstOrDefault(p => p.ID == ID);
    }

    public override string ToString()
    {
        return "#" + m_id + " '" + m_name + "'";
    }
}
