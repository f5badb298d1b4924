/*
 * Synchronises a shared model's position, rotation, scale and room mode across Photon clients.
 * Attach binds the ModelHolder and its relative path. On the owning client, Start then announces
 * the model through a cached room event, and OnWrite streams root-relative pose, scale and mode.
 * Other clients store these values in OnRead and apply them in Update. Update also switches
 * between immersive and table-top mode when the received mode differs from the holder's. Deletion
 * is forwarded to the other clients through an RPC.
 */
using UnityEngine;

public class PhotonModelHolderNetworkObserver : PhotonNetworkEntity
{
    public float SmoothingDelay;
    private string modelRelativePath;
    
    private ModelHolder m_ModelHolder;

    private Vector3 correctPlayerPos;
    private Quaternion correctPlayerRot;
    /// <summary>
    /// Stays 0 until the first read. Update applies scale only when it is positive, so the holder's
    /// scale is left alone until then.
    /// </summary>
    private double correctPlayerScale;
    private ModelHolder.RoomMode correctMode;

    public PhotonModelHolderNetworkObserver()
    {
        SmoothingDelay = 5.0f;
        correctPlayerPos = Vector3.zero;
        correctPlayerRot = Quaternion.identity;
        correctMode = ModelHolder.RoomMode.None;
    }

    /// <summary>
    /// On the owner, call this before Start, since SendLoadModelEvent puts modelRelativePath into
    /// the event.
    /// </summary>
    public void Attach(ModelHolder holder, string path)
    {
        m_ModelHolder = holder;
        modelRelativePath = path;
    }

    public override void Start()
    {
        // base.Start sets networkId, which the load event then carries.
        base.Start();

        if (isMine())
        {
            SendLoadModelEvent(networkId);
        }
    }

    public void DeleteNetworkInstances()
    {
        // Targets only the other clients. The local copy is left to the caller.
        photonView.RPC("DeleteModelHolderOnNetwork", PhotonTargets.Others);
    }

    [PunRPC]
    void DeleteModelHolderOnNetwork()
    {
        if (m_ModelHolder != null)
        {
            UnitySingleton<ModelSceneManager>.Instance().DeleteModel(m_ModelHolder, true);
        }
    }

    public override void OnRead()
    {
        // Nothing is read until Attach has bound a holder.
        if (m_ModelHolder == null)
        {
            return;
        }

        correctPlayerPos = (Vector3) photonStream.ReceiveNext();
        correctPlayerRot = (Quaternion) photonStream.ReceiveNext();
        correctPlayerScale = (double) photonStream.ReceiveNext();
        // The mode travels as an int and is cast back to the enum.
        correctMode = (ModelHolder.RoomMode) (int) photonStream.ReceiveNext();
    }

    public override void OnWrite()
    {
        if (m_ModelHolder == null)
        {
            return;
        }

        var root = UnitySingleton<CollaborationManager>.Instance().m_RootTransform;
        if (root == null)
        {
            return;
        }

        Vector3 modelPos = m_ModelHolder.GetModelPosition();
        Quaternion modelRot = m_ModelHolder.GetModelRotation();


        photonStream.SendNext(root.InverseTransformPoint(modelPos));

        Quaternion modelRelativeRot = Quaternion.Inverse(root.rotation) * modelRot;
        photonStream.SendNext(modelRelativeRot);

        // Write order must match OnRead: position, rotation, scale as a double, then mode as an
        // int.
        photonStream.SendNext((double) m_ModelHolder.GetModelScale());

        photonStream.SendNext((int) m_ModelHolder.Mode);
    }

    public void Update()
    {
        if (m_ModelHolder == null)
        {
            return;
        }

        if (!isMine())
        {
            var root = UnitySingleton<CollaborationManager>.Instance().m_RootTransform;
            if (root == null)
            {
                return;
            }
            Vector3 modelPos = root.TransformPoint(correctPlayerPos);
            Quaternion modelRot = root.rotation * correctPlayerRot;
            float scale = (float) correctPlayerScale;

            // Entering immersive mode uses the received pose and scale. Leaving immersive mode
            // restores the last saved table-top state. Any other mode change only applies the pose
            // below.
            if (correctMode != m_ModelHolder.Mode)
            {
                if (correctMode == ModelHolder.RoomMode.ImmersiveMode)
                    m_ModelHolder.SetImmersiveMode(modelPos, modelRot, scale);
                else if (m_ModelHolder.Mode == ModelHolder.RoomMode.ImmersiveMode)
                    m_ModelHolder.ResetToLastSavedTableTop();
            }

            m_ModelHolder.SetModelPosition(modelPos, false);
            m_ModelHolder.SetModelRotation(modelRot, false);

            if (correctPlayerScale > 0)
                m_ModelHolder.SetModelScale(scale, false);
        }
    }

    public void SendLoadModelEvent(int networkID)
    {
        // The payload is "path;networkId", for example "a/b;1001" for path a/b and view id 1001.
        System.Text.StringBuilder eventStr = new System.Text.StringBuilder(50);
        eventStr.Append(modelRelativePath);
        eventStr.Append(";");
        eventStr.Append(networkID);

        byte evCodeDelete = PRIROVEX.Collaboration.CollaborationConstants.MODEL_SELECT_EVENT;
        string dataDelete = string.Empty;
        bool reliableDelete = true;
        RaiseEventOptions opDelete = new RaiseEventOptions();
        // The first raise asks the room cache to drop matching cached events with this code. The
        // second adds the new payload to the cache, where clients that join later can receive it.
        opDelete.CachingOption = EventCaching.RemoveFromRoomCache;
        PhotonNetwork.RaiseEvent(evCodeDelete, dataDelete, reliableDelete, opDelete);

        byte evCode = PRIROVEX.Collaboration.CollaborationConstants.MODEL_SELECT_EVENT;
        string data = eventStr.ToString();
        bool reliable = true;
        RaiseEventOptions op = new RaiseEventOptions();
        op.CachingOption = EventCaching.AddToRoomCache;
        PhotonNetwork.RaiseEvent(evCode, data, reliable, op);
    }
}
