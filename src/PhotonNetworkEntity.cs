/*
 * Base for Photon-synchronised components. OnPhotonSerializeView stores the stream and message
 * info, then calls OnWrite on the sending side or OnRead on the receiving side, so subclasses use
 * photonStream inside those overrides. UID maps onto the PhotonView's view ID, which Start copies
 * in.
 */
using Photon;
using PRIROVEX.Collaboration;
using UnityEngine;


[RequireComponent(typeof (PhotonView))]
public class PhotonNetworkEntity : Photon.MonoBehaviour, INetworkEntity
{
    protected int networkId;
    private string name;

    public string Name
    {
        get { return name;  }
        set { name = value; }
    }
    public int UID
    {
        get { return networkId; }
        set { networkId = value; }
    }

    protected PhotonStream photonStream;
    protected PhotonMessageInfo photonMessageInfo;

    /// <summary>
    /// The pose last read from the owner, relative to the shared root.
    /// </summary>
    protected Vector3 localPos;
    protected Quaternion localRotation;

    public virtual void Start()
    {
        // Subclasses that override Start must call this first so networkId is set before they use
        // it.
        networkId = photonView.viewID;
    }

    public virtual void OnRead() { }
    public virtual void OnWrite() { }

    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        photonStream = stream;
        photonMessageInfo = info;

        if (stream.isWriting)
        {
            OnWrite();
        }
        else
        {
            OnRead();
        }
    }

    public bool isMine()
    {
        return photonView.isMine;
    }
}
