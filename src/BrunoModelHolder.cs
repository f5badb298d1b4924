/*
 * Extends the base model holder with a text form of the model scale, a per-axis scale animation,
 * multi-touch manipulation in explore mode, anchor save and restore, and scene switching that can
 * enter or leave immersive mode. The scale text in _modelScaleText is what GetModelScale reads, so
 * each scale setter stores the text first and then hands the converted float to the base class.
 * Update runs the base update, then steps the per-axis scale animation started by
 * TransitionModelScaleFull, then routes touch deltas to the scale, move and rotate tabs.
 * SetModelScene chooses a room mode through IsSceneImmersive and may fade the screen on VR
 * devices. _SetModelScene then applies that mode, shows the scene and reports the final pose to
 * the remote registration manager.
 */
using System;
using UnityEngine;

public class BrunoModelHolder : ModelHolder, IValnoTecModelViewer
{
    // Data specific to this model holder
    private BrunoModelData _modelData;
    /// <summary>
    /// Bit mask for the "Model" layer, filled in Start. IsSceneImmersive passes it to its raycasts,
    /// so it is zero until Start has run.
    /// </summary>
    private int _modelLayerMask;
    /// <summary>
    /// Current scale as text. When it is null, GetModelScale falls back to the base float scale;
    /// otherwise the text is converted through ScaleUtils.
    /// </summary>
    private string _modelScaleText;
    /// <summary>
    /// Time.time at which the per-axis scale animation began. Update measures progress from this
    /// value.
    /// </summary>
    protected float _transitionScaleFullStartedTime;
    /// <summary>
    /// Length in seconds of the per-axis scale animation. A nonzero value means an animation is
    /// running, and Update sets it back to zero when the animation finishes.
    /// </summary>
    protected float _transitionScaleFullTime;
    /// <summary>
    /// Target text of the last TransitionModelScale call. GetFinalModelScale returns it while a
    /// base scale transition is running.
    /// </summary>
    private string _transitionScaleText;

    /// <summary>
    ///   The model data
    /// </summary>
    public BrunoModelData Data
    {
        get { return _modelData; }
        set { _modelData = value; }
    }

    private void Start()
    {
        _modelLayerMask = LayerMask.GetMask("Model");
    }

    public override void Update()
    {
        base.Update();

        // This is a simple Overridden update based on the original code in ModelHolder
        // No need to change model/scene layers, etc. etc.        
        if (_transitionScaleFullTime != 0)
        {
            // Once the elapsed time reaches the duration, the exact target is applied and both
            // timers are cleared. The last frame therefore lands on the target instead of an
            // interpolated value.
            if (Time.time >= _transitionScaleFullStartedTime + _transitionScaleFullTime)
            {
                SetModelScaleFull(_transitionScaleFull);

                _transitionScaleFullStartedTime = 0;
                _transitionScaleFullTime = 0;

                // Closes the operation opened by BeginScalingOperation in
                // TransitionModelScaleFull.
                EndScalingOperation();
            }

            else
            {
                // Determine the ratio of the progress
                float ratio = (Time.time - _transitionScaleFullStartedTime)/_transitionScaleFullTime;
                // Easing depends on direction, compared by the squared length of the whole
                // vectors. Growing squares the ratio, giving a slow start; shrinking takes its
                // square root, giving a fast start. At the halfway point, 0.5 becomes 0.25 when
                // growing and about 0.707 when shrinking.
                if (_transitionScaleFull.sqrMagnitude > _transitionStartScaleFull.sqrMagnitude)
                {
                    ratio *= ratio;
                }
                else
                {
                    ratio = Mathf.Sqrt(ratio);
                }

                // Lerp the two and apply the interpolated result
                Vector3 newScale = Vector3.Lerp(_transitionStartScaleFull, _transitionScaleFull, ratio);
                SetModelScaleFull(newScale);
            }
        }



        // Gestures apply only in explore mode, with multi-touch gestures enabled, and when the
        // cursor is not over UI.
        if (UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ExploreMode
            && UnitySingleton<InputManager>.Instance().EnableMultiTouchGestures
            && !UnitySingleton<CursorManager>.Instance().IsUIHit)
        {
            // Becomes true if any gesture in this frame passes its small threshold, and then
            // dismisses the multi-touch tooltip.
            bool multiTouchGestureEvent = false;

            // Each gesture runs only when the other two tabs' panels are inactive, so an open
            // panel locks out the other gestures. With no panel open, scale, move and rotate all
            // run in the same frame.
            if (!RotateModelTab.IsPanelActive && !MoveModelTab.IsPanelActive)
            {

                // The offset is read before the scale delta is applied and is passed along with
                // it.
                Vector3 modelOffset = ScaleModelTab.GetModelOffset(this);
                // The delta is a ratio in which 1 means no change. A factor of 1.02 counts as a
                // gesture for the tooltip check, while 1.005 does not.
                float scaleFactor = UnitySingleton<InputManager>.Instance().GetMultiTouchScaleDelta();

                // Don't let small deltas trigger tool tip dismiss.
                multiTouchGestureEvent |= Mathf.Abs(1f - scaleFactor) > 0.01;

                ScaleModelTab.ApplyScaleDelta(UnitySingleton<InputManager>.Instance().GetMultiTouchScaleDelta(), this, modelOffset);
            }

            if (!ScaleModelTab.IsPanelActive && !RotateModelTab.IsPanelActive)
            {
                Vector3 touchDelta = UnitySingleton<InputManager>.Instance().GetMultiTouchTwoFingerDelta();
                
                // Don't let small deltas trigger tool tip dismiss.
                multiTouchGestureEvent |= touchDelta.x > 10 || touchDelta.y > 10;

                // Pixels are divided by the screen width and negated. For example, 100 px on a
                // 1000 px wide screen becomes -0.1.
                touchDelta *= -1.0f/Screen.width;

                // Maps the normalized drag onto the camera center transform's up and right axes,
                // so the model moves in the view plane.
                Vector3 multiFingerDelta =
                      UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().up * touchDelta.y
                    + UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().right * touchDelta.x;
                MoveModelTab.ApplyMovementDelta(multiFingerDelta, this);
            }

            if (!ScaleModelTab.IsPanelActive && !MoveModelTab.IsPanelActive)
            {
                Vector3 modelOffset = RotateModelTab.GetModelOffset(this);
                // Only the horizontal component of the one-finger drag drives rotation.
                float rotateValue = UnitySingleton<InputManager>.Instance().GetMultiTouchOneFingerDelta().x;

                // Don't let small deltas trigger tool tip dismiss.
                multiTouchGestureEvent |= rotateValue > 10f;

                // A drag across the full screen width maps to 720 degrees. For example, 250 px on
                // a 1000 px wide screen gives 180 degrees.
                rotateValue = rotateValue*360*2/Screen.width;
                RotateModelTab.ApplyRotationDelta(rotateValue, this, modelOffset);
            }

            if (multiTouchGestureEvent)
            {
                TourGuide.DismissActionTooltip(TourGuideTip.MultiTouchGestures, true);
            }
        }
    }

    #region Downloading Utilities

    /// <summary>
    ///   Save position for model when placed in scene
    /// </summary>
    public void SaveAnchorOffset()
    {
        // Stores the rotate object's local pose and the scale text in the model data, then writes
        // that data to disk through DownloadManager.SaveModelData.
        _modelData.LastAnchorOffset = GetAnchoredModelPosition();
        _modelData.LastAnchorRotation = GetAnchoredModelRotation();
        _modelData.LastAnchorScale = GetModelScaleText();

        DownloadManager.SaveModelData(_modelData);
    }

    /// <summary>
    ///   Load position for model when placed in scene
    /// </summary>
    public void LoadAnchorOffset()
    {
        // Restores the pose saved by SaveAnchorOffset onto the rotate object and applies the saved
        // scale without notifying, then writes the model data back.
        GameObject gObj = GetRotateGameObject();
        gObj.transform.localPosition = _modelData.LastAnchorOffset;
        gObj.transform.localRotation = _modelData.LastAnchorRotation;
        SetModelScale(_modelData.LastAnchorScale, false);

        DownloadManager.SaveModelData(_modelData);
    }

    #endregion

    #region Share Drawer Sharing functions

    /// <summary>
    /// Returns the target of a running position transition, or the current position otherwise, so
    /// shared values show where the model will end up.
    /// </summary>
    public Vector3 GetFinalModelPosition()
    {
        // already moved
        if (_transitionPositionTime != 0)
        {
            return _transitionPosition;
        }

        return GetModelPosition();
    }

    public Vector3 GetAnchoredModelPosition()
    {
        // Position of the rotate object relative to its parent. ResetAnchor folds this offset into
        // the holder's own transform.
        return GetRotateGameObject().transform.localPosition;
    }

    public Quaternion GetAnchoredModelRotation()
    {
        return GetRotateGameObject().transform.localRotation;
    }

    /// <summary>
    /// Returns the target of a running rotation transition, or the current rotation otherwise.
    /// </summary>
    public Quaternion GetFinalModelRotation()
    {
        // already rotated
        if (_transitionRotationTime != 0)
        {
            return _transitionRotation;
        }

        return GetModelRotation();
    }

    public bool IsTransitioning()
    {
        // True while any of the four transitions has a nonzero duration. The first three durations
        // are base fields; the last belongs to this class's per-axis scale animation.
        return _transitionPositionTime != 0 ||
               _transitionScaleTime != 0 ||
               _transitionRotationTime != 0 ||
               _transitionScaleFullTime != 0;
    }

    public Transform GetAnchoredTransform()
    {
        return transform;
    }

    /// <summary>
    /// Checks the base scale transition's duration and returns the text stored by
    /// TransitionModelScale while that transition runs.
    /// </summary>
    public string GetFinalModelScale()
    {
        // already scaled
        if (_transitionScaleTime != 0)
        {
            return _transitionScaleText;
        }

        return GetModelScaleText();
    }

    public bool SetModelPosition(Vector3 oPosition, Quaternion oRotation, string scaleText)
    { 
        // The text is stored first because GetModelScale reads it. The converted float then goes
        // to the base _SetModelPosition.
        _modelScaleText = scaleText;
        return _SetModelPosition(oPosition, oRotation, GetModelScale());
    }

    public void SetImmersiveMode(Vector3 position, Quaternion rotation, string scale, float animationTime = 1f)
    {
        // Same pattern: store the text, then pass the converted float to the base overload.
        _modelScaleText = scale;
        SetImmersiveMode(position, rotation, GetModelScale(), animationTime);
    }

    #endregion

    #region Model Scale Functions

    public string GetModelScaleText()
    {
        return _modelScaleText;
    }

    public override float GetModelScale()
    {
        // Because this overrides the base method, base-class code that calls GetModelScale also
        // gets the text-derived value whenever text is set.
        if (_modelScaleText == null)
        {
            return base.GetModelScale();
        }
        else
            return ScaleUtils.ScaleTextToFloat(_modelScaleText);
    }

    public Vector3 GetModelScaleFull()
    {
        // The full scale is the scale object's localScale, which can differ per axis.
        return GetScaleGameObject().transform.localScale;
    }

    /// <summary>
    /// The uniform scale is set to the mean of the three axes, converted to text; for example, (1,
    /// 2, 3) gives 2. The per-axis vector is written last, so the scale object ends with the exact
    /// vector.
    /// </summary>
    public void SetModelScaleFull(Vector3 scale)
    {
        // Do base-scale
        SetModelScale(ScaleUtils.ScaleFloatToText((scale.x + scale.y + scale.z)/3.0f), false);

        // Do full-scale
        GetScaleGameObject().transform.localScale = scale;
    }

    /// <summary>
    /// Starts the animation that Update advances, starting from the current full scale. With a zero
    /// duration, the target is applied and the operation ended within this call.
    /// _transitionScaleFullTime then stays zero, so Update never interpolates.
    /// </summary>
    public void TransitionModelScaleFull(Vector3 scale, float transitionTimeInSeconds)
    {
        _transitionStartScaleFull = GetModelScaleFull();
        _transitionScaleFull = scale;
        _transitionScaleFullStartedTime = Time.time;
        _transitionScaleFullTime = transitionTimeInSeconds;

        BeginScalingOperation();

        if (transitionTimeInSeconds == 0)
        {
            SetModelScaleFull(scale);
            EndScalingOperation();
        }
    }
    #endregion

    // Added for UI methods
    public float GetCurrentModelScale()
    {
        // Bypasses the text override and returns the base class's float scale.
        return base.GetModelScale();
    }

    public void SetModelScale(string newScale, bool notify)
    {
        // Stores the text, then GetModelScale converts it back to the float that the base setter
        // receives.
        _modelScaleText = newScale;
        SetModelScale(GetModelScale(), notify);
    }

    public void TransitionModelScale(string newScale, float transitionTime)
    {
        // The target text is stored for GetFinalModelScale before the base transition starts.
        // _modelScaleText changes only after the call, so during the base call GetModelScale still
        // reflects the old text.
        _transitionScaleText = newScale;
        TransitionModelScale(ScaleUtils.ScaleTextToFloat(newScale), transitionTime);
        _modelScaleText = newScale;
    }

    #region Downloading Functions

    /// <summary>
    ///   Resets the transform such that the offset from the anchor
    ///   is None.
    /// </summary>
    public void ResetAnchor()
    {
        // Captures the rotate object's world pose, zeroes its local offset and moves the holder to
        // that pose. The model stays still in the world while the offset is folded into the
        // holder.
        GameObject rot = GetRotateGameObject();
        Vector3 position = rot.transform.position;
        Quaternion rotation = rot.transform.rotation;

        rot.transform.localPosition = Vector3.zero;
        rot.transform.localRotation = Quaternion.identity;

        transform.position = position;
        transform.rotation = rotation;

        // The world anchor is attached after the move, keyed by the model's ID.
        HoloToolkit.Unity.WorldAnchorManager.Instance.AttachAnchor(gameObject, GetModel().ModelID);
    }

    /// <summary>
    ///   returns true iff the model is anchored at a location
    /// </summary>
    /// <returns> </returns>
    public bool HasAnchor()
    {
        return false;
    }

    public void ClearAnchor()
    {
        // Removes the world anchor from the holder's game object.
        HoloToolkit.Unity.WorldAnchorManager.Instance.RemoveAnchor(gameObject);
    }

    #endregion

    #region Model Scene functions

    /// <summary>
    ///   Returns whether the model supports automatically going into
    ///   immersive mode when the scene is selected. Currently,
    ///   any model which overrides IImmersiveModeProvider will
    ///   support this.
    /// </summary>
    public bool SupportsAutoImmersive()
    {
        return GetModel() is IImmersiveModeProvider;
    }

    /// <summary>
    /// Returns null when the model does not provide immersive positions or the scene has none.
    /// Otherwise it returns true only when an upward ray hits the model at any distance and a
    /// downward ray hits it within three times the model scale.
    /// </summary>
    public bool? IsSceneImmersive(string sceneName)
    {
        if (GetModel() is IImmersiveModeProvider)
        {
            Vector3? immersiveScenePosition = (GetModel() as IImmersiveModeProvider).GetScenePosition(sceneName);

            if (immersiveScenePosition != null)
            {
                // The scene position is stored in the root's parent space and is converted to
                // world space for the raycasts.
                Vector3 scenePosition
                    = GetModel().GetRootGameObject().transform.parent.TransformPoint(immersiveScenePosition.Value);

                // Potential immersive positions must have intersections both below and above,
                //  i.e you in the middle of a house.
                bool modelUpIntersect
                    = RaycastUtils.RayCastModel(new Ray(scenePosition, Vector3.up),
                                                _modelLayerMask, Singleton<LayerCache>.Instance().m_nModelLayer,
                                                float.MaxValue)
                       != null;

                // The downward limit grows with the model scale; a scale of 2 allows a floor up to
                // 6 units below.
                float lowerCastDistance = 3.0f*GetModelScale();
                PRIROVEXRaycastHit? downHit
                    = RaycastUtils.RayCastModel(new Ray(scenePosition, Vector3.down),
                                                _modelLayerMask, Singleton<LayerCache>.Instance().m_nModelLayer,
                                                float.MaxValue);
                bool modelDownIntersect = downHit != null && downHit.Value.distance <= lowerCastDistance;

                return (modelUpIntersect && (modelDownIntersect));
            }
        }
        return (null);
    }

    public void SetModelScene(string sceneName, float transitionTime, bool notifyRemoteServer = true)
    {
        // None means the room mode is left unchanged.
        RoomManager.RoomMode newRoomMode = RoomManager.RoomMode.None;

        // First determine if we are immersive
        if (Singleton<RoomSettings>.Instance().AutoSelectImmersiveOrTabletop
            && SupportsAutoImmersive())
        {
            bool? immersive = IsSceneImmersive(sceneName);
            if (immersive != null)
            {
                if (immersive.Value)
                {
                    // The mode changes only when it differs: immersive requested while not
                    // immersive, or non-immersive requested while immersive.
                    if (UnitySingleton<RoomManager>.Instance().Mode != RoomManager.RoomMode.ImmersiveMode)
                    {
                        newRoomMode = RoomManager.RoomMode.ImmersiveMode;
                    }
                }
                else
                {
                    if (UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ImmersiveMode)
                    {
                        newRoomMode = RoomManager.RoomMode.ExploreMode;
                    }
                }
            }
        }

        // If we plan on switching SCENES (not just entering/exiting)
        if (newRoomMode != RoomManager.RoomMode.None ||
            UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ImmersiveMode)
        {
            // Apply the vignette first so we don't see things popping in
            if (UnitySingleton<UnifiedCamera>.Instance().IsVRDevice())
            {
                // Hide model while we fade out.
                ScreenFadeMgr.FadeFull(Singleton<RoomSettings>.Instance().FadeTransitionTime, () =>
                {
                    // Transition animation is solely for the vignette, so we pass in 0 for it.
                    _SetModelScene(newRoomMode, sceneName, 0, notifyRemoteServer);
                });
                // Returning here means the scene is applied once, inside the fade callback.
                return;
            }
        }

        // Without a fade, the scene transition time from room settings is used for the mode
        // switch, the scene and the notification.
        _SetModelScene(newRoomMode, sceneName, Singleton<RoomSettings>.Instance().SceneTransitionTime, notifyRemoteServer);
    }

    private void _SetModelScene(RoomManager.RoomMode newRoomMode, string sceneName, float transitionTime, bool notifyRemoteServer = true)
    {
        // The mode switch is called first, so ShowScene and the notification read the room
        // manager's mode after it.
        if (newRoomMode == RoomManager.RoomMode.ImmersiveMode)
        {
            UnitySingleton<RoomManager>.Instance().StartVRMode(this, transitionTime);
        }
        else if (newRoomMode == RoomManager.RoomMode.ExploreMode)
        {
            UnitySingleton<RoomManager>.Instance().LeaveVRMode(transitionTime);
        }
        GetModel().ShowScene(sceneName, UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ImmersiveMode, transitionTime);
        // Reports the final pose values, which are transition targets when transitions are
        // running, and forwards the notifyRemoteServer flag.
        Singleton<RemoteRegistrationManager>.Instance().NotifySceneChange(GetModel().ModelID, sceneName,
                                                                            GetFinalModelPosition(), GetFinalModelRotation(),
                                                                            GetFinalModelScale(), UnitySingleton<RoomManager>.Instance().Mode, transitionTime, notifyRemoteServer);
    }

    public void SetModelLayer(string layerName, bool visible, bool notifyRemoteServer = true)
    {
        GetModel().SetLayerVisibility(layerName, visible);
        // Applies the visibility locally, then reports it to the remote registration manager with
        // the same flag.
        Singleton<RemoteRegistrationManager>.Instance().NotifyLayerChange(GetModel().ModelID, layerName, visible, notifyRemoteServer);
    }


    public BoundBoxes_BoundBox GetBoundBox()
    {
        return GetModel().GetRootGameObject().GetComponent<BoundBoxes_BoundBox>();
    }

    private void _RebuildBoundingBox()
    {
        // When the root has no box, one is added and left disabled; otherwise the existing box is
        // rebuilt.
        var boundBox = GetBoundBox();
        if (boundBox == null)
        {
            boundBox = GetModel().GetRootGameObject().AddComponent<BoundBoxes_BoundBox>();
            boundBox.enabled = false;
        }
        else
        {
            boundBox.RebuildBoundingBox();
        }

    }

    public void LoadComplete()
    {
        // Called when a model has loaded: it refreshes the bounding box and turns off enabling the
        // model collider.
        _RebuildBoundingBox();
        CanEnableModelCollider = false;
    }

    public void JumpToUser(RemoteRegistrationManager.ParticipantInfo userInfo)
    {
        // The participant's pose is converted into local space through their reference. The scene
        // is shown and the room mode set with zero time, and the layers are matched before the
        // pose is animated.
        Vector3 lastLocalPos = Singleton<RemoteRegistrationManager>.Instance().GetLocalPoint(userInfo.ModelPos, userInfo.Reference);
        Quaternion lastLocalRot = Singleton<RemoteRegistrationManager>.Instance().GetLocalRotation(userInfo.ModelRot, userInfo.Reference);
        string lastLocalScale = userInfo.ModelScale;

        if (!String.IsNullOrEmpty(userInfo.ActiveScene))
        {
            GetModel().ShowScene(userInfo.ActiveScene, false, 0f);
        }

        UnitySingleton<RoomManager>.Instance().TransitionToRoomMode(this, userInfo.RoomMode, 0);

        foreach (var layerVis in userInfo.LayerVis)
        {
            GetModel().SetLayerVisibility(layerVis.Key, layerVis.Value);
        }

        // The scale text is set directly, so the TransitionModelScale call below receives it as
        // both the current text and the target.
        _modelScaleText = lastLocalScale;

        TransitionModelPosition(lastLocalPos, Singleton<RoomSettings>.Instance().SceneTransitionTime);
        TransitionModelRotation(lastLocalRot, Singleton<RoomSettings>.Instance().SceneTransitionTime);
        TransitionModelScale(GetModelScaleText(), Singleton<RoomSettings>.Instance().SceneTransitionTime);
    }

    public void JumpToImmersiveModeAt(Vector3 worldPosition)
    {
        // Apply the vignette first so we don't see things popping in
        if (UnitySingleton<UnifiedCamera>.Instance().IsVRDevice())
        {
            // Hide model while we fade out.
            ScreenFadeMgr.FadeFull(Singleton<RoomSettings>.Instance().FadeTransitionTime, () =>
            {
                // Transition animation is solely for the vignette, so we pass in 0 for it.
                _JumpToImmersiveModeAt(worldPosition, 0);
            });
        }
        else
        {
            _JumpToImmersiveModeAt(worldPosition, Singleton<RoomSettings>.Instance().SceneTransitionTime);
        }
    }

    private void _JumpToImmersiveModeAt(Vector3 worldPosition, float transitionTime)
    {
        // Converts the world point into the root's parent space, then raises it by the eye height.
        Vector3 localPosition
            = GetModel().GetRootGameObject().transform.parent.InverseTransformPoint(worldPosition);
        localPosition.y += Singleton<RoomSettings>.Instance().GetEyeHeight();
        UnitySingleton<RoomManager>.Instance().TransitionToRoomMode(this, RoomManager.RoomMode.ImmersiveMode, transitionTime);
        // The model is placed so that the rotated local point lands on the camera. With identity
        // rotation, a camera at (0, 1.6, 0) and a local point of (2, 1.6, 3), the position is (-2,
        // 0, -3).
        TransitionModelPosition(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition()
                                    - GetModelRotation()*localPosition,
                                transitionTime);
    }

    #endregion
}
