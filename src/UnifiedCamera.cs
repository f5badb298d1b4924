using UnityEngine;
using UnityEngine.XR;

/// <summary>
/// The user's camera seen the same way on every platform (a screen, or a headset's SDK rig):
/// its pose, view centre and stereo/VR state, over Camera.main.
/// </summary>
public class UnifiedCamera : UnitySingleton<UnifiedCamera>
{
    /// <summary>
    /// The headset SDK the camera rig belongs to; None for a plain screen camera.
    /// </summary>
    public enum CameraType
    {
        None,
        Vive,
        OculusRift,
        WinMR
    }

    public CameraType m_nCameraType = CameraType.None;

    /// <summary>
    /// The scene's SDK camera rigs, where the scene has them.
    /// </summary>
    public GameObject m_oViveRig;
    public GameObject m_oOculusRiftRig;
    public GameObject m_oWinMRRig;

    private Transform m_oCenterTransform;

    /// <summary>
    /// The centre eye: a transform on the camera, put back on it at every call, so a caller may
    /// move it for its own sums without moving the camera.
    /// </summary>
    public Transform GetCenterTransform()
    {
        Transform oCamera = Camera.main.transform;
        if (m_oCenterTransform == null)
        {
            m_oCenterTransform = new GameObject("CenterEye").transform;
        }
        if (m_oCenterTransform.parent != oCamera)
        {
            m_oCenterTransform.SetParent(oCamera, false);
        }
        m_oCenterTransform.localPosition = Vector3.zero;
        m_oCenterTransform.localRotation = Quaternion.identity;
        return m_oCenterTransform;
    }

    public GameObject GetCameraGameObject()
    {
        return Camera.main.gameObject;
    }

    public Vector3 GetCameraPosition()
    {
        return Camera.main.transform.position;
    }

    public Vector3 GetCameraForward()
    {
        return Camera.main.transform.forward;
    }

    public Quaternion GetCameraRotation()
    {
        return Camera.main.transform.rotation;
    }

    public float GetFieldOfView()
    {
        return Camera.main.fieldOfView;
    }

    /// <summary>
    /// The centre of the view, in screen pixels.
    /// </summary>
    public Vector2 GetViewCenter()
    {
        Camera oCamera = Camera.main;
        return new Vector2(oCamera.pixelWidth * 0.5f, oCamera.pixelHeight * 0.5f);
    }

    /// <summary>
    /// The camera renders one view per eye.
    /// </summary>
    public bool IsStereo()
    {
        return Camera.main != null && Camera.main.stereoEnabled;
    }

    /// <summary>
    /// A headset is connected.
    /// </summary>
    public bool IsVRDevice()
    {
        return XRDevice.isPresent;
    }

    /// <summary>
    /// The build supports a VR device (one of its XR devices is not "None").
    /// </summary>
    public bool IsVRBuild()
    {
        foreach (string sDevice in XRSettings.supportedDevices)
        {
            if (!string.IsNullOrEmpty(sDevice) && sDevice != "None")
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Switches to the given SDK: its rig (where the scene has one) becomes the active one.
    /// </summary>
    public void SetCameraType(CameraType nType)
    {
        m_nCameraType = nType;
        foreach (CameraType nRig in new CameraType[] { CameraType.Vive, CameraType.OculusRift, CameraType.WinMR })
        {
            GameObject oRig = GetSDKRigGameObject(nRig);
            if (oRig != null)
            {
                oRig.SetActive(nRig == nType);
            }
        }
    }

    /// <summary>
    /// The scene's rig for an SDK, or null.
    /// </summary>
    public GameObject GetSDKRigGameObject(CameraType nType)
    {
        switch (nType)
        {
            case CameraType.Vive:
                return m_oViveRig;
            case CameraType.OculusRift:
                return m_oOculusRiftRig;
            case CameraType.WinMR:
                return m_oWinMRRig;
            default:
                return null;
        }
    }
}
