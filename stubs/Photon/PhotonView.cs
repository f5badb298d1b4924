// Stand-in for Photon PUN classic's networked-object parts (no Photon cloud here): PhotonView
// (view id, owner, RPC, ownership transfer), PhotonStream and PhotonMessageInfo for
// OnPhotonSerializeView, the PunRPC attribute, PhotonTargets, RaiseEventOptions and EventCaching.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public enum PhotonTargets
{
    Others = 1
}

public enum EventCaching : byte
{
    DoNotCache = 0,
    AddToRoomCache = 4,
    RemoveFromRoomCache = 6
}

public class RaiseEventOptions
{
    public static readonly RaiseEventOptions Default = new RaiseEventOptions();

    public EventCaching CachingOption;
}

/// <summary>Marks a method a PhotonView's RPC may call.</summary>
[AttributeUsage(AttributeTargets.Method)]
public class PunRPC : Attribute
{
}

/// <summary>The values one OnPhotonSerializeView writes (owner) or reads (the others), in order.</summary>
public class PhotonStream
{
    readonly bool m_writing;
    readonly List<object> m_values;
    int m_read;

    internal PhotonStream(bool write, object[] values)
    {
        m_writing = write;
        m_values = values == null ? new List<object>() : new List<object>(values);
    }

    public bool isWriting
    {
        get { return m_writing; }
    }

    internal int Count
    {
        get { return m_values.Count; }
    }

    internal object[] ToArray()
    {
        return m_values.Select(v => v is byte[] bytes ? bytes.Clone() : v).ToArray();
    }

    public void SendNext(object obj)
    {
        if (!m_writing)
        {
            Debug.LogError("Error: you cannot write/send to a stream that is being read!");
            return;
        }
        m_values.Add(obj);
    }

    public object ReceiveNext()
    {
        if (m_writing)
        {
            Debug.LogError("Error: you cannot read this stream that you are writing!");
            return null;
        }
        if (m_read >= m_values.Count)
        {
            Debug.LogError("Error: the stream has no more values to read.");
            return null;
        }
        return m_values[m_read++];
    }
}

/// <summary>Passed with each OnPhotonSerializeView call and to an RPC method that asks for it.</summary>
public struct PhotonMessageInfo
{
}

public class PhotonView : Photon.MonoBehaviour
{
    int m_viewID;
    internal int m_ownerId;
    internal int m_lastRead;

    /// <summary>The id every client knows this view by (set when the object is networked).</summary>
    public int viewID
    {
        get { return m_viewID; }
        set
        {
            int old = m_viewID;
            m_viewID = value;
            PhotonNetwork.Peek.Register(this, old);
        }
    }

    /// <summary>The owning player's actor number; 0 for a room object (the master client's).</summary>
    public int ownerId
    {
        get { return m_ownerId; }
    }

    public PhotonPlayer owner
    {
        get { return m_ownerId == 0 ? null : PhotonPlayer.Find(m_ownerId); }
    }

    public bool isMine
    {
        get
        {
            PhotonPlayer me = PhotonNetwork.player;
            return (m_ownerId != 0 && m_ownerId == me.ID) || (m_ownerId == 0 && me.isMasterClient);
        }
    }

    public static PhotonView Find(int viewID)
    {
        PhotonView view;
        return PhotonNetwork.Peek.m_views.TryGetValue(viewID, out view) && view != null ? view : null;
    }

    /// <summary>Gives the view to another player (0: the room, i.e. the master client) on every
    /// client.</summary>
    public void TransferOwnership(int newOwnerId)
    {
        m_ownerId = newOwnerId;
        if (PhotonNetwork.room != null)
        {
            UnityStandIn.PhotonServer.TransferOwnership(PhotonNetwork.Client, m_viewID, newOwnerId);
        }
    }

    /// <summary>Calls the [PunRPC] method of that name on this view's object on the target
    /// clients.</summary>
    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        if (PhotonNetwork.room == null)
        {
            Debug.LogWarning("RPC " + methodName + " failed: not in a room.");
            return;
        }
        UnityStandIn.PhotonServer.Rpc(PhotonNetwork.Client, m_viewID, methodName, parameters ?? new object[0]);
    }

    internal void Serialize(PhotonStream stream, PhotonMessageInfo info)
    {
        foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
        {
            MethodInfo m = mb.GetType().GetMethod("OnPhotonSerializeView", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(PhotonStream), typeof(PhotonMessageInfo) }, null);
            if (m == null || !mb.enabled)
            {
                continue;
            }
            try
            {
                m.Invoke(mb, new object[] { stream, info });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }

    /// <summary>Runs an RPC received for this view: each [PunRPC] method of that name on its
    /// object, with the arguments (and the message info when the method takes it last).</summary>
    internal void Execute(string method, object[] args, PhotonMessageInfo info)
    {
        bool found = false;
        foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
        {
            for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != method || m.GetCustomAttribute<PunRPC>() == null)
                    {
                        continue;
                    }
                    ParameterInfo[] ps = m.GetParameters();
                    object[] call = args;
                    if (ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo))
                    {
                        call = args.Concat(new object[] { info }).ToArray();
                    }
                    if (ps.Length != call.Length)
                    {
                        continue;
                    }
                    found = true;
                    try
                    {
                        m.Invoke(mb, call);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                    }
                }
            }
        }
        if (!found)
        {
            Debug.LogError("PhotonView with ID " + m_viewID + " has no [PunRPC] method \"" + method + "\" that takes " + args.Length + " argument(s).");
        }
    }

    void OnDestroy()
    {
        if (m_viewID != 0)
        {
            PhotonNetwork.Peek.Unregister(this);
        }
    }
}
