/*
 * Shows Image on a plane attached to the tracked controller's touch-pad while this component is
 * enabled. The plane is built in OnEnable by _DoInit, only once, and only when Image is set, an
 * active tracked controller exists and the attach transform is found by a per-headset path. If any
 * of these is missing, the next enable tries again. The plane gets its own unlit transparent
 * material made from the sprite's texture, and OnDestroy destroys both.
 */
using UnityEngine;

public partial class TrackedSpriteDisplay : MonoBehaviour
{
    #region member variables

    private Material _mat;
    // The plane showing Image on the controller's touch-pad
    private GameObject _plane;
    public Sprite Image;
    #endregion member variables

    #region business logic

    private void _DoInit()
    {
        GameObject trackedControllerObject = UnitySingleton<InputManager>.Instance().TrackedObject;
        // The _plane check makes setup run once, so a later change to Image is not picked up.
        if (_plane == null && Image != null && trackedControllerObject != null && trackedControllerObject.activeInHierarchy)
        {
            Transform controllerTrans = null;
            Quaternion offsetRotation = Quaternion.identity;
            Vector3 offsetPos = Vector3.zero;
            float scale = 1.0f;
            // Zero means no layer was found, and the attach transform's layer is used instead. A
            // found layer that is itself 0 takes that fallback too.
            int planeLayer = 0;

            var cameraType = UnitySingleton<UnifiedCamera>.Instance().m_nCameraType;
            switch (cameraType)
            {
                case UnifiedCamera.CameraType.Vive:
                    SteamVR_RenderModel ctrl = trackedControllerObject.GetComponentInChildren<SteamVR_RenderModel>();
                    if (ctrl != null)
                    {
                        controllerTrans = ctrl.transform.Find("trackpad/attach");
                        planeLayer = ctrl.gameObject.layer;
                        offsetPos = new Vector3(0, 0, 0.004f);
                        offsetRotation = Quaternion.Euler(new Vector3(180, 90, 90));
                    }
                    break;
                case UnifiedCamera.CameraType.OculusRift:
                    GameObject leftOvrCtrlObj = UnitySingleton<UnifiedCamera>.Instance().GetSDKRigGameObject(UnifiedCamera.CameraType.OculusRift);
                    if (leftOvrCtrlObj != null && leftOvrCtrlObj.activeInHierarchy)
                    {
                        controllerTrans = leftOvrCtrlObj.transform.Find("LocalAvatar/controller_right/controller_right_renderPart_0/rctrl:right_touch_controller_world/rctrl:b_stick");
                        offsetPos = new Vector3(-0.025f, 0, 0);
                        offsetRotation = Quaternion.Euler(new Vector3(270, 0, 90));

                        planeLayer = UnitySingleton<InputManager>.Instance().TrackedObject.layer;
                    }
                    break;
                case UnifiedCamera.CameraType.WinMR:
                    // WinMR attaches to a deeper node and keeps the attach node's layer.
                    controllerTrans = trackedControllerObject.transform.Find("glTFController/GLTFScene/GLTFNode/GLTFNode/TOUCHPAD_PRESS/VALUE");
                    offsetPos = new Vector3(0, 0.002f, 0);
                    scale = 0.8f;
                    break;
                default:
                    break;
            }

            if (controllerTrans != null)
            {
                _plane = GameObject.Instantiate(UnityEngine.Resources.Load<GameObject>("Prefabs/ViveTouchpadSpritePlane"));

                _plane.transform.localPosition = offsetPos;
                _plane.transform.localRotation = offsetRotation;
                // Multiplies the prefab's scale, so 0.8 on WinMR gives 80% size.
                _plane.transform.localScale *= scale;
                _plane.layer = planeLayer == 0 ? controllerTrans.gameObject.layer : planeLayer;

                _mat = new Material(Shader.Find("Unlit/Transparent"));
                // The material takes the sprite's whole texture, not just its rect.
                _mat.mainTexture = Image.texture;
                _plane.GetComponent<MeshRenderer>().sharedMaterial = _mat;

                // Keeps the offsets set above as local values relative to the attach point.
                _plane.transform.SetParent(controllerTrans, false);
                // Created hidden. OnEnable shows it right after this returns.
                _plane.SetActive(false);
            }
        }
    }

    private void OnEnable()
    {
        _DoInit();
        if (_plane != null)
        {
            _plane.SetActive(true);
        }
    }

    private void OnDisable()
    {
        if (_plane != null)
        {
            _plane.SetActive(false);
        }
    }

    void OnDestroy()
    {
        if (_plane != null)
        {
            Destroy(_plane);
        }

        // The material was created here and is not removed with the plane, so it is destroyed
        // separately.
        if (_mat != null)
        {
            Destroy(_mat);
        }
    }

    #endregion business logic
}
