/*
 * Puts a copy of the RotateGizmo dial on the tracked controller's touch-pad or thumbstick and
 * turns circular finger motion there into rotation angles. Start finds the attach transform by a
 * fixed child path for each headset type, with its own offsets. If none is found, no dial exists
 * and each update returns at once. While the pad is held, each frame's angle change becomes
 * Rotation, adds to TotalRotation and spins the dial. DidUpdateRotation tells callers whether the
 * current frame produced a rotation. Enable, disable and destroy mirror the dial's visibility and
 * lifetime.
 */
using UnityEngine;

public partial class TrackedRotateDisplay : MonoBehaviour
{
    #region member variables

    /// <summary>
    /// Touch angle in radians from the previous frame, re-based every frame while held.
    /// </summary>
    private float _startRotateAngle = 0.0f;

    // The dial prefab, and its copy on the controller's touch-pad with the rotation it started with
    public GameObject RotateGizmo;
    private GameObject _controllerGizmo;
    private Quaternion _controllerGizmoInitialRotation;

    #endregion member variables

    #region business logic

    void Start()
    {
        DidUpdateRotation = false;

        Rotation = 0.0f;

        GameObject trackedControllerObject = UnitySingleton<InputManager>.Instance().TrackedObject;
        // Without an active tracked controller no dial is made, and it is not retried later.
        if (trackedControllerObject != null && trackedControllerObject.activeInHierarchy)
        {
            Transform controllerTrans = null;
            Quaternion offsetRotation = Quaternion.identity;
            Vector3 offsetPos = Vector3.zero;

            var cameraType = UnitySingleton<UnifiedCamera>.Instance().m_nCameraType;
            switch (cameraType)
            {
                case UnifiedCamera.CameraType.Vive:
                    SteamVR_RenderModel ctrl = trackedControllerObject.GetComponentInChildren<SteamVR_RenderModel>();
                    if (ctrl != null)
                    {
                        controllerTrans = ctrl.transform.Find("trackpad/attach");
                        offsetRotation = Quaternion.Euler(90, 0, 0);
                    }
                    break;

                case UnifiedCamera.CameraType.OculusRift:
                    // Oculus takes the rig object from UnifiedCamera instead of the tracked
                    // object.
                    GameObject leftOvrCtrlObj = UnitySingleton<UnifiedCamera>.Instance().GetSDKRigGameObject(UnifiedCamera.CameraType.OculusRift);
                    if (leftOvrCtrlObj != null && leftOvrCtrlObj.activeInHierarchy)
                    {
                        controllerTrans = leftOvrCtrlObj.transform.Find("LocalAvatar/controller_right/controller_right_renderPart_0/rctrl:right_touch_controller_world/rctrl:b_stick");
                        offsetRotation = Quaternion.Euler(0, 0, 90);
                        offsetPos = new Vector3(-0.02f, 0, 0);
                    }
                    break;

                case UnifiedCamera.CameraType.WinMR:
                    controllerTrans = trackedControllerObject.transform.Find("glTFController/GLTFScene/GLTFNode/GLTFNode/TOUCHPAD_PRESS");
                    offsetPos = new Vector3(0, 0.002f, 0);
                    break;

                default:
                    break;
            }

            if (controllerTrans != null)
            {
                _controllerGizmo = Instantiate(RotateGizmo);
                _controllerGizmo.transform.localRotation = offsetRotation;
                _controllerGizmo.transform.localPosition = offsetPos;
                // Sets an absolute scale, replacing the prefab's own scale.
                _controllerGizmo.transform.localScale = 0.1f * Vector3.one;
                // With worldPositionStays false, the local rotation and position set above become
                // offsets from the attach point.
                _controllerGizmo.transform.SetParent(controllerTrans, false);
                _controllerGizmo.SetActive(true);

                _controllerGizmoInitialRotation = offsetRotation;
            }
        }
    }

    private void OnEnable()
    {
        if(_controllerGizmo != null)
        {
            _controllerGizmo.SetActive(true);
        }
    }

    private void OnDisable()
    {
        if (_controllerGizmo != null)
        {
            _controllerGizmo.SetActive(false);
        }
    }

    void OnDestroy()
    {
        if (_controllerGizmo != null)
        {
            Destroy(_controllerGizmo);
        }
    }

    void Update()
    {
        UpdateRotateControllerGizmo();
    }

    #region IRotateControllerGizmoBehavior

    public bool DidUpdateRotation { get; private set; }

    public float Rotation { get; private set; }

    public float TotalRotation { get; private set; }

    /// <summary>
    /// Does not touch DidUpdateRotation or the dial's current rotation.
    /// </summary>
    public void ResetRotation()
    {
        Rotation = 0;
        TotalRotation = 0;
    }

    protected virtual void UpdateRotateControllerGizmo()
    {
        if (_controllerGizmo == null || !_controllerGizmo.activeInHierarchy)
        {
            return;
        }

        // get touchpad virtual xy axis value
        // x = 0, y = 1, angle = 90
        // x = 1, y = 0, angle = 0
        // x = 0, y = -1, angle = -90
        // x = -1, y = 0, angle = 180
        Vector2 rotateAxis = UnitySingleton<InputManager>.Instance().GetJoystickXYAxis(false, true);

        // No touch clears the flag but leaves Rotation at its last value.
        if (rotateAxis == Vector2.zero)
        {
            DidUpdateRotation = false;
            return;
        }

        // Angle in radians, in the range -π to π.
        float angle = Mathf.Atan2(rotateAxis.y, rotateAxis.x);

        // The press frame only records a starting angle. Rotation starts on later frames.
        if (UnitySingleton<InputManager>.Instance().IsTouchPadPressed())
        {
            _startRotateAngle = angle;
            DidUpdateRotation = false;
        }
        else if (UnitySingleton<InputManager>.Instance().IsTouchPadDown())
        {
            float rotationDiff = _startRotateAngle - angle;
            // Start minus current makes counter-clockwise motion negative. DeltaAngle wraps the
            // result: going from 170° to -170° gives 340°, which becomes -20°.
            float angleValue = Mathf.DeltaAngle(0f, rotationDiff * Mathf.Rad2Deg);

            // Re-basing here makes Rotation a per-frame change rather than one measured from the
            // press.
            _startRotateAngle = angle;

            // Changes of 0.1° or less count as no rotation. Because the start is re-based anyway,
            // motion that slow is never accumulated.
            if (Mathf.Abs(angleValue) > 0.1f)
            {
                Rotation = angleValue;
                TotalRotation += angleValue;

                // Spins the dial about its local up axis by the same amount.
                _controllerGizmo.transform.localRotation *= Quaternion.AngleAxis(angleValue, Vector3.up);

                DidUpdateRotation = true;
            }
            else
            {
                DidUpdateRotation = false;
            }
        }
    }

    #endregion IRotateControllerGizmoBehavior

    #endregion business logic
}
