/*
 * The host creates a networked cube one metre in front of the camera, anchors the collaboration
 * root at the cube, raises a cube-select event, and then moves the cube along x. A non-host
 * instead sets the collaboration root from an anchor picked in a placement panel. Closing destroys
 * the cube through Photon.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Brimeto.Core;

partial class SampleCubeCollaborationPanel : DlgBase
{
    /// <summary>
    /// Set only on the host; it marks when the cube was last moved.
    /// </summary>
    float lastUpdateTime = 0;
    bool isHost = false;
    GameObject cube;
    public override void Start()
    {
         base.Start();
        isHost = UnitySingleton<CollaborationManager>.Instance().isHost();
        if(isHost)
        {
            lastUpdateTime = Time.time;
            // Created as a scene object in group 0 with no instantiation data.
            cube = PhotonNetwork.InstantiateSceneObject("CubeNetworkObserver", Vector3.zero, Quaternion.identity, 0, null);
            // The cube is placed 1 m along the camera-centre forward direction; the collaboration
            // root then takes this position with identity rotation.
            cube.transform.position = UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().position + UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().forward.normalized * 1f;
            UnitySingleton<CollaborationManager>.Instance().gameObject.transform.position = cube.transform.position;
            UnitySingleton<CollaborationManager>.Instance().gameObject.transform.rotation = Quaternion.identity;
            UnitySingleton<CollaborationManager>.Instance().m_RootTransform = UnitySingleton<CollaborationManager>.Instance().gameObject.transform;
            RaiseEvent();
        }else
        {
            PlacementPanel _placementPanel = PanelBase.LoadPanel<PlacementPanel>("Panels/PlacementPanel");
            _placementPanel.EventAnchorPicked += delegate (Vector3 position, Quaternion rotation)
            {
                UnitySingleton<CollaborationManager>.Instance().gameObject.transform.position = position;
                UnitySingleton<CollaborationManager>.Instance().gameObject.transform.rotation = rotation;
                UnitySingleton<CollaborationManager>.Instance().m_RootTransform = UnitySingleton<CollaborationManager>.Instance().gameObject.transform;
            };
            _placementPanel.ShowPanel(this, true);
            _placementPanel.StartAnchorTracking();
        }
    }

    public override void Update()
    {
        // Moves the cube every 10 seconds. For example, if Start runs at t=3, the first move is
        // after t=13 and x goes up by 1 each time.
        if(isHost && Time.time > lastUpdateTime + 10)
        {
            Vector3 newPosition = cube.transform.position;
            newPosition.x += 1f;
            cube.transform.position = newPosition;

            lastUpdateTime = Time.time;
        }
    }

    public void onCloseClicked()
    {
        PhotonNetwork.Destroy(cube);
        ClosePanel();
    }

    public void RaiseEvent()
    {
        // Sends CUBE_SELECT_EVENT with an empty string payload, the flag true and default options.
        PhotonNetwork.RaiseEvent(PRIROVEX.Collaboration.CollaborationConstants.CUBE_SELECT_EVENT, string.Empty, true, RaiseEventOptions.Default);
    }
}
