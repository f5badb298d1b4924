/*
 * Waits for a VR headset: each frame it closes once a device is present, and otherwise pushes the
 * XR settings toward a running device. The user can instead continue with a WinMR camera, gaze
 * input and manual camera control; destroying the panel dispatches Cancel.
 */
using HoloToolkit.Unity;
using UnityEngine;
using UnityEngine.XR;

public class WaitingForVRPanel : PanelBase
{
    private static WaitingForVRPanel _activePanel;

    public static bool ContinueWithoutVR { get; private set; }

    public static void Show()
    {
        if (_activePanel == null)
        {
            _activePanel = LoadPanel<WaitingForVRPanel>("Panels/WaitingForVRPanel");
        }
        else
        {
            _activePanel.gameObject.SetActive(true);
        }
    }

    public override void Start()
    {
        base.Start();
        AnalyticsManager.RecordScreen("NoHeadset");
    }

    public override void Update()
    {
        bool foundHeadset = XRDevice.isPresent;
        if (foundHeadset)
        {
            ClosePanel();
            return;
        }

        // This will force Unity to enable the VR camera even if it doesn't see a headset

        if (string.IsNullOrEmpty(XRSettings.loadedDeviceName))
        {
            // A device is first loaded from the supported list; XR is switched on only in a later
            // frame, once a device name is loaded.
            XRSettings.LoadDeviceByName(XRSettings.supportedDevices);
        }
        else if (!XRSettings.enabled)
        {
            XRSettings.enabled = true;
        }
    }

    public override void OnDestroy()
    {
        StateManager.Instance().NotifyDispatched(SM_INPUT.Cancel);
    }

    public void OnContinue()
    {
        // ContinueWithoutVR is static and is only ever set to true, so the choice holds for the
        // rest of the run.
        ContinueWithoutVR = true;
        UnifiedCamera.Instance().SetCameraType(UnifiedCamera.CameraType.WinMR);

        InputManager.Instance().m_nInputMode = InputManager.INPUTMODE.Gaze;
        Camera.main.GetComponent<ManualCameraControl>().enabled = true;

        ClosePanel();
    }

    public override void ClosePanel()
    {
        _activePanel = null;
        base.ClosePanel();
    }
}
