/*
 * Drives a walk-or-jump navigation tab for immersive mode, in which the viewer never moves: the
 * model is shifted opposite to each intended camera motion. Attach must run first to supply the
 * model holder and raycast layers, and Update then does nothing until a holder is set. Each frame
 * Update handles touchpad or joystick elevator moves, then runs either the walk path
 * (camera-facing steps with collision probes and floor following) or the jump path (a preview
 * avatar placed where the pointer ray lands). Eye height, walk speed, collision and gravity
 * choices are read from and saved to the shared room settings, and each change is logged to
 * analytics.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class WalkTab : TabItemBase
{
    public DropdownControl WalkJumpSelection;
    public Text EyeHeightText;

    public NumPadInputField FeetInputField;
    public NumPadInputField InchesInputField;
    public NumPadInputField SpeedInputField;

    public Toggle WalkCollision;
    public Toggle WalkGravity;

    public Button ElevatorDownButton;
    public Button ElevatorUpButton;

    public GameObject HelpInstructions;
    public GameObject SettingsArea;
    public GameObject EyeHeightEdit;
    public GameObject ElevatorErrorMessage;

    // The preview avatar standing where a jump would land; made on first use
    private GameObject _jumpAvatar;

    /// <summary>
    /// Eye-height limits in feet: 1 ft is the floor for a true eye height, -5 ft for an offset, and
    /// 9 ft is the ceiling in both cases.
    /// </summary>
    private float _minHeight = DimensionUtils.CombineFeetInchesToMeters(1,0);
    private float _minHeightOffset = DimensionUtils.CombineFeetInchesToMeters(-5, 0);
    private float _maxHeight = DimensionUtils.CombineFeetInchesToMeters(9,0);
    /// <summary>
    /// Height of the second collision probe and the tallest rise the floor-following logic will
    /// climb without being forced.
    /// </summary>
    private float _kneeHeight = DimensionUtils.CombineFeetInchesToMeters(1, 6);
    private float _minSpeed = 1;
    private float _maxSpeed = 99;
    /// <summary>
    /// Clearance kept between the viewer and any wall ahead, and the sideways step used to move a
    /// jump target off a wall.
    /// </summary>
    private float _walkDistanceBump = DimensionUtils.CombineFeetInchesToMeters(2,0);

    /// <summary>
    /// Set again only once the stick returns near center, so one push of the stick triggers one
    /// elevator move.
    /// </summary>
    private bool _hasResetJoystick = true;

    private BrunoModelHolder _modelHolder;
    private int _modelLayerMask;
    private int _modelLayer;

    /// <summary>
    /// Enabled only while this tab is selected and disabled when it is deselected.
    /// </summary>
    private TrackedSpriteDisplay _viveElevator;
    /// <summary>
    /// True from the start of an elevator move until its transition time elapses; Update and
    /// DoElevator do nothing meanwhile.
    /// </summary>
    private bool _isElevatoring;

    private MainWindowPanel _mainWindow;


    /// <summary>
    /// Must be called before the tab is used: it stores the holder that all moves are applied to
    /// and caches the model layer used by every raycast here.
    /// </summary>
    public void Attach( BrunoModelHolder model )
    {
        _modelHolder = model;
        _modelLayer = Singleton<LayerCache>.Instance().m_nModelLayer;
        _modelLayerMask = LayerMask.GetMask("Model");

        WalkJumpSelection.DropdownChangedEvent += OnWalkJumpChanged;
        
        _viveElevator = this.GetComponent<TrackedSpriteDisplay>();
    }

    private void OnDestroy()
    {
        // The line material, jump avatar and offset guide are created lazily in the jump path, so
        // any of them may still be null here.
        if (_lineMat != null)
        {
            Destroy( _lineMat );
        }

        if( _jumpAvatar != null )
        {
            Destroy( _jumpAvatar );
            _jumpAvatar = null;
        }

        if( _offsetGuide != null && _offsetGuide.gameObject != null )
        {
            Destroy( _offsetGuide.gameObject );
            _offsetGuide = null;
        }

        _CloseKeyboard();
    }

    public override bool IsToolAvailable()
    {
        // Available only in immersive mode and only when the collaboration manager allows model
        // manipulation.
        return UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ImmersiveMode &&
            UnitySingleton<BrunoCollaborationManager>.Instance().CanManipulateModel();
    }

    public override bool IsButtonEnabled()
    {
        return Singleton<RemoteRegistrationManager>.Instance().CanMoveAround;
    }

    public override void OnTabSelected( ITabItem previousTab )
    {
        AnalyticsManager.RecordScreen( "WalkTab" );

        _tabMenu.ShowContentBackground = false;

        UnitySingleton<RoomManager>.Instance().HideRoomCursor = true;

        _UpdateImmersiveText();
        _UpdateWalkSpeed();
        
        WalkCollision.isOn = Singleton<RoomSettings>.Instance().ImmersiveWalkCollision;
        WalkGravity.isOn = Singleton<RoomSettings>.Instance().ImmersiveWalkGravity;
        // The stored mode index is clamped to the dropdown's range, so a saved value beyond the
        // option count selects the last option.
        WalkJumpSelection.CurrentSelection = Mathf.Clamp(Singleton<RoomSettings>.Instance().LastWalkMode, 0, WalkJumpSelection.Options.Length - 1);

        StartCoroutine(ShowAppTour());

        // Enables the elevator display for the life of the tab selection.
        _viveElevator.enabled = true;

        // Toggle entire panel if the user clicks on the tab twice.
        if(UnitySingleton<InputManager>.Instance().IsTouchScreen)
        {
            // On touch screens, selecting the tab again hides or shows the panel; arriving from
            // another tab opens it, and with no previous tab it stays closed.
            if( previousTab == this)
            {
                ContentArea.SetActive( !ContentArea.activeInHierarchy );
            }
            else
            {
                ContentArea.SetActive( previousTab != null );
            }
        }   
    }

    IEnumerator ShowAppTour() 
    {
        // Waits half a second before asking for tips, so the panel has time to appear.
        yield return new WaitForSeconds(0.5f);
        
        RectTransform appMenu = (_tabMenu as TabbedMenuTool).MenuImage.transform as RectTransform;
        RectTransform homeRT = _tabMenu.Provider.TabItems[0].TabButton.transform as RectTransform;
        // Anchors the first tip to the dropdown's third child.
        RectTransform walkSettingsRT = WalkJumpSelection.transform.GetChild(2) as RectTransform;

        TourGuide.ShowGuide(TourGuideTip.ImmersiveWalkMode,
            new Vector3(0,-200,0),
            SM.T("Choose a navigation mode"),
            true,
            delegate
            {
                // The menu and home tips are chained as callbacks, and they are shown only when
                // the single tool panel is not in use.
                if (!UnitySingleton<RoomManager>.Instance().UseSingleToolPanel)
                {
                    TourGuide.ShowGuide(TourGuideTip.ManipulateMainMenu,
                        new Vector3(400,-200,0),
                        SM.T("Access Layers & Scenes from the Main Menu"),
                        true,
                        delegate
                        {
                            TourGuide.ShowGuide(TourGuideTip.ManipulateHome,
                                new Vector3(400,-100,0),
                                SM.T("Return to the home screen"),
                                true,
                                null,
                                homeRT);
                        },
                        appMenu);
                }
            },
            walkSettingsRT);
    }

    private void _UpdateImmersiveText()
    {
        // Update height

        float height = Singleton<RoomSettings>.Instance().GetEyeHeightOrOffset();
        EyeHeightText.text = DimensionUtils.GetDimensionText(height, DimensionUtils.DisplayUnits.Feet, true);

        int whole, remainder;
        DimensionUtils.SplitFeetInchesWhole(height, out whole, out remainder);
        FeetInputField.text = whole.ToString();
        InchesInputField.text = remainder.ToString();
    }

    private void _UpdateWalkSpeed()
    {
        // Shown as a whole number of miles per hour.
        SpeedInputField.text = Singleton<RoomSettings>.Instance().ImmersiveWalkSpeedMPH.ToString("F0");
    }

    public override void OnTabDeselected( ITabItem newTab )
    {
        _tabMenu.ShowContentBackground = true;
        UnitySingleton<RoomManager>.Instance().HideRoomCursor = false;

        // Any open keypad is closed, so no input keeps editing once the tab is hidden.
        _CloseKeyboard();

        _viveElevator.enabled = false;
    }

    public void OnWalkJumpChanged( int newIndex, string newOption )
    {
        AnalyticsManager.RecordEvent("SetWalkMode", newOption );

        // The chosen index is saved at once, and OnTabSelected restores it.
        Singleton<RoomSettings>.Instance().LastWalkMode = newIndex;
        Singleton<RoomSettings>.Instance().Save();
    }

    public void OnHelp()
    {
        HelpInstructions.SetActive(!HelpInstructions.activeInHierarchy);
    }

    public void OnSettings()
    {
        SettingsArea.SetActive(true);
    }

    public void OnSettingsBack()
    {
        SettingsArea.SetActive(false);
        _CloseKeyboard();
    }

    private void _CloseKeyboard()
    {
        FeetInputField.CloseKeyboard();
        InchesInputField.CloseKeyboard();
        SpeedInputField.CloseKeyboard();
    }

    private float GetMinHeight()
    {
        // If we are using offset, we should set the eye height to -5; otherwise
        // the min height is 1ft
        return !UnitySingleton<InputManager>.Instance().FloorIsZero ? _minHeight : _minHeightOffset;
    }

    public void OnHeightUp()
    {
        // Raises the height by one inch, capped at 9 ft; for example 8 ft 11.5 in becomes 9 ft,
        // not 9 ft 0.5 in.
        Singleton<RoomSettings>.Instance().SetEyeHeightOrOffset(Mathf.Min(_maxHeight, Singleton<RoomSettings>.Instance().GetEyeHeightOrOffset() + DimensionUtils.CombineFeetInchesToMeters(0,1)));
        Singleton<RoomSettings>.Instance().Save();
        
        _UpdateImmersiveText();

        AnalyticsManager.RecordEvent("EyeHeight", EyeHeightText.text );

        // Forcing makes the view snap to the new height right away instead of easing toward it.
        _UpdateViewFromEyeHeight(true);
    }

    public void OnHeightDown()
    {
        // Lowers the height by one inch, but not below the minimum chosen by GetMinHeight.
        Singleton<RoomSettings>.Instance().SetEyeHeightOrOffset(Mathf.Max(GetMinHeight(), Singleton<RoomSettings>.Instance().GetEyeHeightOrOffset() - DimensionUtils.CombineFeetInchesToMeters(0,1)));
        Singleton<RoomSettings>.Instance().Save();
        
        _UpdateImmersiveText();

        AnalyticsManager.RecordEvent("EyeHeight", EyeHeightText.text );
        
        _UpdateViewFromEyeHeight(true);
    }

    public void OnHeightSelect()
    {
        EyeHeightEdit.SetActive(true);
    }

    public void OnHeightDone()
    {
        FeetInputField.CloseKeyboard();
        InchesInputField.CloseKeyboard();
        EyeHeightEdit.SetActive(false);

        // If either field is empty, the edit box closes and the setting is left unchanged.
        if (FeetInputField.text.Length == 0 || InchesInputField.text.Length == 0)
            return;

        float feet = float.Parse(FeetInputField.text);
        float inches = float.Parse(InchesInputField.text);

        // Typed values are clamped; for example 12 ft 0 in is stored as 9 ft.
        Singleton<RoomSettings>.Instance().SetEyeHeightOrOffset(Mathf.Clamp(DimensionUtils.CombineFeetInchesToMeters(feet,inches), GetMinHeight(), _maxHeight));
    
        Singleton<RoomSettings>.Instance().Save();
        
        _UpdateImmersiveText();

        AnalyticsManager.RecordEvent("EyeHeight", EyeHeightText.text );

        _UpdateViewFromEyeHeight(true);
    }
    
    public void OnWalkUp()
    {
        // Increment the speed
        Singleton<RoomSettings>.Instance().ImmersiveWalkSpeedMPH = Mathf.Min(_maxSpeed, Singleton<RoomSettings>.Instance().ImmersiveWalkSpeedMPH + 1);
        Singleton<RoomSettings>.Instance().Save();

        _UpdateWalkSpeed();

        AnalyticsManager.RecordEvent("WalkSpeed", SpeedInputField.text );
    }

    public void OnWalkDown()
    {
        // Decrement the speed
        Singleton<RoomSettings>.Instance().ImmersiveWalkSpeedMPH = Mathf.Max(_minSpeed, Singleton<RoomSettings>.Instance().ImmersiveWalkSpeedMPH - 1);
        Singleton<RoomSettings>.Instance().Save();

        _UpdateWalkSpeed();

        AnalyticsManager.RecordEvent("WalkSpeed", SpeedInputField.text );
    }

    // OnValueChanged.
    public void OnWalkEndEdit()
    {
        // A cleared field is refilled from the stored speed rather than saved as a value.
        if (string.IsNullOrEmpty(SpeedInputField.text))
        {
            _UpdateWalkSpeed();
            return;
        }

        // A typed speed is clamped to 1 to 99, and the field is then rewritten with the stored
        // value as a whole number.
        Singleton<RoomSettings>.Instance().ImmersiveWalkSpeedMPH = Mathf.Clamp(float.Parse(SpeedInputField.text), _minSpeed, _maxSpeed);
        Singleton<RoomSettings>.Instance().Save();

        _UpdateWalkSpeed();

        AnalyticsManager.RecordEvent("WalkSpeed", SpeedInputField.text );
    }

    public void OnWalkCollision()
    {
        Singleton<RoomSettings>.Instance().ImmersiveWalkCollision = WalkCollision.isOn;
        Singleton<RoomSettings>.Instance().Save();

        AnalyticsManager.RecordEvent("WalkCollision", WalkCollision.isOn.ToString() );
    }

    public void OnWalkGravity()
    {
        Singleton<RoomSettings>.Instance().ImmersiveWalkGravity = WalkGravity.isOn;
        Singleton<RoomSettings>.Instance().Save();

        AnalyticsManager.RecordEvent("WalkGravity", WalkGravity.isOn.ToString() );
    }

    IEnumerator WaitForTransition(float sec)
    {
        yield return new WaitForSeconds(sec);
        // Releases the lock taken in DoElevator, so a new elevator move can start.
        _isElevatoring = false;
    }

    IEnumerator DismissErrorMessage(float sec)
    {
        yield return new WaitForSeconds(sec);
        ElevatorErrorMessage.SetActive(false);
    }

    /// <summary>
    /// The elevator moves to the next level the vertical raycasts can find above or below the
    /// camera.
    /// </summary>
    public void OnElevatorUp()
    {
        AnalyticsManager.RecordEvent("ElevatorUp");
        DoElevator(Vector3.up);
    }

    public void OnElevatorDown()
    {
        AnalyticsManager.RecordEvent("ElevatorDown");
        DoElevator(Vector3.down);
    }

    private void DoElevator(Vector3 dir)
    {
        // If not allowed, return.
        if( _isElevatoring )
        {
            return;
        }

        // Null means no level in that direction has enough headroom.
        Vector3? newCameraPos = _CanElevator(dir);

        bool wasActive = ElevatorErrorMessage.activeInHierarchy;
        // The error message shows only when no level is found; when a move succeeds it is hidden.
        ElevatorErrorMessage.SetActive(!newCameraPos.HasValue);

        // If no point was found, display a message and return.
        if (!newCameraPos.HasValue)
        {
            // When the message was already showing, it is dismissed after three seconds.
            if (wasActive)
            {
                StartCoroutine(DismissErrorMessage(3));
            }
            return;
        }
        else
        {
            if (wasActive)
            {
                ElevatorErrorMessage.SetActive(false);
            }
        }

        // The target camera position is the floor point found plus the current eye height.
        Vector3 newEyePos = newCameraPos.Value + Vector3.up * Singleton<RoomSettings>.Instance().GetEyeHeight();

        _isElevatoring = true;

        float transitionTime = Singleton<RoomSettings>.Instance().SceneTransitionTime;

        Vector3 camTrans = newEyePos - UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition();
        // The model is moved by the opposite of the camera offset, so the viewer appears to rise
        // or fall while the camera stays put.
        Vector3 newModelPos = _modelHolder.GetModelPosition() - camTrans;

        if (UnitySingleton<UnifiedCamera>.Instance().IsVRDevice())
        {
            // On a VR device the screen fades, the model jumps in the middle of the fade with no
            // tween, and the lock lasts twice the fade time.
            transitionTime = Singleton<RoomSettings>.Instance().FadeTransitionTime * 2;

            ScreenFadeMgr.FadeFull(transitionTime, ()=>
            {
                _modelHolder.TransitionModelPosition(newModelPos, 0);
            } );
        }
        else
        {
            _modelHolder.TransitionModelPosition(newModelPos, transitionTime);
        }
        // The lock ends after the transition time, whichever branch set it.
        StartCoroutine(WaitForTransition(transitionTime));
    }

    private bool _CanElevatorDown()
    {
        return _CanElevator(Vector3.down).HasValue;
    }

    private bool _CanElevatorUp()
    {
        return _CanElevator(Vector3.up).HasValue;
    }

    /// <summary>
    /// Returns the floor point to stand on at the next level in direction dir, or null. The first
    /// cast from the camera finds a surface. Each pass then starts half the required headroom
    /// beyond the last hit, casts on in dir and casts back toward the viewer. When the two hits are
    /// at least eye height plus one foot apart, the lower surface is returned. For example, with a
    /// 5 ft eye height the gap must be at least 6 ft.
    /// </summary>
    private Vector3? _CanElevator(Vector3 dir)
    {
        // See if there's a collider in the upward direction a there's
        // eye height above it.
        Ray ray = new Ray(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(), dir);

        PRIROVEXRaycastHit? hit = RaycastUtils.RayCastModel(ray, _modelLayerMask, _modelLayer);
        if( !hit.HasValue )
        {
            return null;
        }

        const float extraHeight = 1.0f;
        // Headroom needed at the landing spot: eye height plus one extra foot.
        float reqHeight = Singleton<RoomSettings>.Instance().GetEyeHeight() + DimensionUtils.CombineFeetInchesToMeters(extraHeight, 0);

        // In ultra weird situations where you have multiple stories, you may be able to find a valid point,
        // yet the up and down hit points are not considered valid. To solve this, we march along an found point
        // until we reach a valid point.
        while (true)
        {
            // Starting half the headroom past the last hit moves the origin past that surface, so
            // the next cast does not hit it again.
            ray = new Ray(hit.Value.point + dir * reqHeight / 2, dir);

            hit = RaycastUtils.RayCastModel(ray, _modelLayerMask, _modelLayer);
            if (!hit.HasValue)
            {
                // If we didn't find a spot to land and the direction was "up", then try ray casting down from the point
                // that was above eye height.
                if (dir.y > 0)
                {
                    // Going up with nothing above, the cast back down from the probe point lands
                    // on top of the surface just passed, which counts as an open roof.
                    PRIROVEXRaycastHit? hit2 = RaycastUtils.RayCastModel(new Ray(ray.origin, -dir), _modelLayerMask, _modelLayer);
                    if (!hit2.HasValue)
                    {
                        return null;
                    }

                    // Returned without a headroom check, since nothing lies above.
                    return hit2.Value.point;
                }

                // Going down with nothing below, there is no floor to land on.
                return null;
            }
            else
            {
                // We already know there the up ray hit a point, but let's find what the down ray hits to make sure it wasn't
                // too close.
                PRIROVEXRaycastHit? hit2 = RaycastUtils.RayCastModel( new Ray(ray.origin, -dir), _modelLayerMask, _modelLayer);
                if( !hit2.HasValue )
                {
                    return null;
                }

                float distance = Vector3.Distance(hit.Value.point, hit2.Value.point);

                // When the gap is too small, the loop repeats from the new hit, so thin slabs or
                // low gaps are stepped past until a tall enough gap or a miss ends the search.
                if (distance >= reqHeight)
                {
                    if (dir.y < 0)
                    {
                        // Going down, the forward hit is the lower surface; going up, the backward
                        // hit is.
                        return hit.Value.point;
                    }
                    else
                    {
                        return hit2.Value.point;
                    }
                }
            }
        }
    }

    private bool _IsWalkMode()
    {
        // Dropdown index 0 selects walking, and any other index selects jumping.
        return WalkJumpSelection.CurrentSelection == 0;
    }

    private void Start()
    {
        // When the floor is at zero the feet field accepts negative whole numbers, because the
        // stored value is then an offset that can reach -5 ft.
        if (UnitySingleton<InputManager>.Instance().FloorIsZero)
        {
            FeetInputField.NumberType = NumPadInputField.InputType.WholeNumber;
        }
        else
        {
            FeetInputField.NumberType = NumPadInputField.InputType.PositiveWholeNumber;
        }
    }

    private void Update()
    {
        // Nothing runs before Attach or while an elevator move is in progress.
        if (_modelHolder == null || _isElevatoring)
            return;


        // get MainWindowPanel if it doesn't exist
        if (_mainWindow == null)
        {
            // The parent panel is looked up once and cached, and movement pauses while that panel
            // is being moved.
            _mainWindow = GetComponentInParent<MainWindowPanel>();
        }

        if (_mainWindow == null || _mainWindow.IsTransforming)
        {
            return;
        }

        // Do elevation stuff first because we must allow
        // multiple clicks to work the elevator.
        if (UnitySingleton<InputManager>.Instance().HasTouchPad() && UnitySingleton<InputManager>.Instance().IsTouchPadClicked())
        {
            // With a touchpad, clicking in the lower half goes down and in the upper half goes up;
            // a centered click does nothing.
            Vector2 sticky = UnitySingleton<InputManager>.Instance().GetJoystickXYAxis(false, false);
            if (sticky != Vector2.zero)
            {
                // Check right controller only
                if (sticky.y < 0)
                {
                    OnElevatorDown();
                }
                else
                {
                    OnElevatorUp();
                }
            }
            // While the touchpad is clicked, this frame does no walking or jumping.
            return;
        }
        // these controllers we can't tell the finger is on the touch pad until it's clicked.
        else if (UnitySingleton<InputManager>.Instance().HasJoystick() && !UnitySingleton<InputManager>.Instance().HasTouchPad())
        {
            Vector2 sticky = UnitySingleton<InputManager>.Instance().GetJoystickXYAxis(false, false);
            // The stick must pass 0.5 to trigger and fall below 0.1 to re-arm, which gives one
            // move per push rather than one per frame.
            if (Mathf.Abs(sticky.y) > 0.5f && _hasResetJoystick)
            {
                if (sticky.y < 0)
                {
                    OnElevatorDown();
                }
                else
                {
                    OnElevatorUp();
                }
                _hasResetJoystick = false;
            }
            else if (Mathf.Abs(sticky.y) < 0.1f)
            {
                _hasResetJoystick = true;
            }
        }

        if (_IsWalkMode())
        {
            _ProcessWalkGestures();
        }
        else
        {
            _ProcessJumpGestures();
        }
    }

    /// <summary>
    /// Moves the viewer along the ground in the direction the camera faces, at the stored speed,
    /// while a finger is held off the UI or the movement stick is pushed. With collision on, the
    /// step is shortened before walls. Floor following then runs when gravity is on or a forced
    /// height is waiting.
    /// </summary>
    private void _ProcessWalkGestures()
    {
        Ray ray = new Ray(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(), UnitySingleton<UnifiedCamera>.Instance().GetCameraForward());

        Vector3 direction = ray.direction;
        // Flattening keeps the viewer level; looking straight down leaves a zero vector after
        // Normalize, so the viewer does not move.
        direction.y = 0;
        direction.Normalize();

        float speed = DimensionUtils.MPHToMetersPerSecond(Singleton<RoomSettings>.Instance().ImmersiveWalkSpeedMPH);

        if( UnitySingleton<InputManager>.Instance().IsFingerPressed() )
        {
            AnalyticsManager.StartEvent("Walking");
        }
        else if( UnitySingleton<InputManager>.Instance().IsFingerReleased() )
        {
            AnalyticsManager.EndEvent("Walking");
        }
        
        // Pointer walking happens only while a finger is down and not over UI.
        bool doWalk = (!UnitySingleton<CursorManager>.Instance().IsUIHit && UnitySingleton<InputManager>.Instance().IsFingerDown());

        // Update direction and velocity from joystick.
        if (UnitySingleton<InputManager>.Instance().HasMovementJoystick())
        {
            Vector2 sticky = UnitySingleton<InputManager>.Instance().GetJoystickXYAxis(true, false);
            // Past a 0.1 dead zone, the stick sets both the speed scale and the heading.
            if (sticky.magnitude > 0.1f)
            {
                doWalk = true;

                // Speed scales with how far the stick is pushed; for example 0.5 deflection gives
                // half speed.
                speed *= sticky.magnitude;

                // Cross of the flat forward with up points left in Unity, so negating x makes a
                // positive x strafe right, and y moves forward or back.
                Vector3 xAxis = Vector3.Cross(direction, Vector3.up);
                direction = direction * sticky.y + xAxis * -sticky.x;
                direction.Normalize();
            }
        }

        ray = new Ray(ray.origin, direction);
        // A second probe runs at knee height, so low obstacles that the eye-level ray would pass
        // over also stop the viewer.
        Ray ray2 = new Ray(ray.origin + Vector3.up*(_kneeHeight-Singleton<RoomSettings>.Instance().GetEyeHeight()), direction);

        // Step for this frame; for example 1.5 m/s at 0.02 s per frame gives 0.03 m.
        float walkSpeed = speed * Time.deltaTime;

        if (doWalk)
        {
            if(Singleton<RoomSettings>.Instance().ImmersiveWalkCollision )
            {
                // Both rays look two frame-steps plus the clearance ahead. The step is shortened so the viewer stops
                // _walkDistanceBump (2 ft) short of a hit, and the clamp at 0 never pushes the
                // viewer backward.
                PRIROVEXRaycastHit? hit = RaycastUtils.RayCastModel(ray, _modelLayerMask, _modelLayer, walkSpeed*2 + _walkDistanceBump);
                PRIROVEXRaycastHit? hit2 = RaycastUtils.RayCastModel(ray2, _modelLayerMask, _modelLayer, walkSpeed*2 + _walkDistanceBump);

                if (hit.HasValue)
                {
                    // Continuing the example: a hit at clearance plus 0.01 m shrinks the step to
                    // 0.01 m, and a hit nearer than the clearance gives 0.
                    walkSpeed = Mathf.Clamp(hit.Value.distance - _walkDistanceBump, 0, walkSpeed);
                }

                if (hit2.HasValue)
                {
                    walkSpeed = Mathf.Clamp(hit2.Value.distance - _walkDistanceBump, 0, walkSpeed);
                }
            }

            // The model moves opposite to the step, which makes the viewer appear to walk forward.
            Vector3 newModelPos = _modelHolder.GetModelPosition() - walkSpeed*direction;
            _modelHolder.SetModelPosition(newModelPos, false);
        }

        if( Singleton<RoomSettings>.Instance().ImmersiveWalkGravity || _pendingForceEyeHeight )
        {
            _UpdateViewFromEyeHeight(_pendingForceEyeHeight);
        }
    }

    /// <summary>
    /// Set when a forced eye-height change finds no floor below; later frames retry it in either
    /// mode until a floor is found.
    /// </summary>
    private bool _pendingForceEyeHeight = false;

    /// <summary>
    /// Casts straight down from the camera and moves the model so the floor lies eye height below.
    /// Forced calls snap there in one step, even on steep surfaces. Otherwise it only follows
    /// surfaces facing mostly upward, and it moves at most twice this frame's walk step.
    /// </summary>
    private void _UpdateViewFromEyeHeight(bool force=false)
    {
        float desiredWalkspd = DimensionUtils.MPHToMetersPerSecond(Singleton<RoomSettings>.Instance().ImmersiveWalkSpeedMPH);

        float walkSpeed = desiredWalkspd * Time.deltaTime;

        // resolve eyeheight issues.
        Ray ray3 = new Ray(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(), Vector3.down);
        PRIROVEXRaycastHit? floor = RaycastUtils.RayCastModel(ray3, _modelLayerMask, _modelLayer);

        if (floor.HasValue && (force || floor.Value.normal.y > 0.5f))
        {
            // Positive diff means the floor is closer than eye height, so the viewer must rise;
            // negative means it is farther, so the viewer must drop.
            float diff = Singleton<RoomSettings>.Instance().GetEyeHeight() - floor.Value.distance;

            // Unforced moves skip changes under 1 mm and any rise of knee height or more. For
            // example, with a 5 ft eye height, a floor 4 ft below (1 ft rise) is climbed, while a
            // floor 3 ft below (2 ft rise) blocks it. Any drop is followed, which acts as gravity.
            if (force || (Mathf.Abs(diff) > 0.001f && (diff < 0 || diff < _kneeHeight)))
            {
                Vector3 newTrans = Vector3.zero;

                if (force)
                {
                    newTrans.y = diff;
                }
                else
                {
                    // Only move eyeheight up or down based on the desired walk speed.
                    newTrans.y = Mathf.Min(2.0f * walkSpeed, Mathf.Abs(diff)) * Mathf.Sign(diff);
                }

                Vector3 newModelPos = _modelHolder.GetModelPosition() - newTrans;
                _modelHolder.SetModelPosition(newModelPos, false);
                // Any waiting forced change is cleared once a move has been applied.
                _pendingForceEyeHeight = false;
            }

        }
        else 
        {
            // We have to wait until the next walk to adjust the model position
            if (force)
            {
                _pendingForceEyeHeight = true;
            }
        }
    }

    /// <summary>
    /// In jump mode, aiming at the model shows a preview avatar standing on the surface the pointer
    /// ray hits, and a desktop press or touch-screen release moves the viewer to it. Hits on steep
    /// surfaces are stepped 2 ft out and dropped onto the floor below, and a guide line shows that
    /// offset. Aiming at UI or at nothing hides the preview.
    /// </summary>
    private void _ProcessJumpGestures()
    {
        // Activate jump point if pointer is down and UI is not hit.
        if( !UnitySingleton<CursorManager>.Instance().IsUIHit &&
            ( !UnitySingleton<InputManager>.Instance().IsTouchScreen && UnitySingleton<InputManager>.Instance().IsFingerPressed() ||
            UnitySingleton<InputManager>.Instance().IsTouchScreen && UnitySingleton<InputManager>.Instance().IsFingerReleased() ) )
        {
            // A jump needs a valid target shown this frame. A hidden avatar means the last
            // placement failed; none yet means nothing was aimed at.
            if(_jumpAvatar == null || !_jumpAvatar.activeInHierarchy)
            {
                StatusPanelManager.Toast(SM.T("Cannot jump to location"), Color.red, 3f);
                return;
            }


            AnalyticsManager.RecordEvent( "Jumped" );

            // Avatar is supposed to be on the floor. Eye Height is the distance between the floor and eyes.
            // Avatar should be placed on floor.
            Vector3 jumpPoint = _jumpAvatar.transform.position + Vector3.down * Singleton<RoomSettings>.Instance().GetEyeHeight();

            _modelHolder.JumpToImmersiveModeAt( jumpPoint );
            return;
        }
        else
        {
            if( UnitySingleton<CursorManager>.Instance().IsUIHit )
            {
                if( _jumpAvatar != null )
                {
                    // When the avatar exists, the guide exists too, because both are created in
                    // the same branch.
                    _jumpAvatar.SetActive( false );
                    _offsetGuide.gameObject.SetActive( false );
                }
            }
            else
            {
                if( _jumpAvatar == null )
                {
                    // Created on first use and parented to the room, so it keeps its place in the
                    // room.
                    _jumpAvatar = Singleton<BrunoAvatarManager>.Instance().LoadAvatar( Singleton<RoomSettings>.Instance().Avatar, 1 );
                    _jumpAvatar.transform.parent = UnitySingleton<RoomManager>.Instance().transform;

                    // Calculate how far down to put the avatar on the hit surface
                    Bounds bounds;
                    if (BoundBoxes_BoundBox.calculateBoundsSimple(_jumpAvatar.transform, out bounds))
                    {
                        // The negated lowest z of its bounds is kept as the avatar's height, and
                        // that height later scales the avatar to match eye height.
                        _avatarHeight = -bounds.min.z;
                    }

                    _offsetGuide = new GameObject( "OffsetGuide", typeof(FakeLineRenderer) ).GetComponent<FakeLineRenderer>();

                    // This material is owned by the tab and destroyed in OnDestroy.
                    _lineMat = new Material( Shader.Find( "Brimeto/Unlit-Transparent") );
                    _lineMat.color = new Color( 0.5f, 0.5f, 1f, 0.5f );
                    // Four points make two segments: hit to stepped-out point, then stepped-out
                    // point down to the landing.
                    _offsetGuide.SetVertexCount(4);
                    _offsetGuide.gameObject.layer = LayerMask.NameToLayer("UI");
                    _offsetGuide.material = _lineMat;
                }

                Ray ray = UnitySingleton<InputManager>.Instance().GetCurrentRay();

                PRIROVEXRaycastHit? hitNullable = RaycastUtils.RayCastModel(ray, _modelLayerMask, _modelLayer);

                // if we didn't hit something we don't do anything
                if( hitNullable == null )
                {
                    // Missing the model hides the preview, so a jump on the same frame gets the
                    // cannot-jump toast.
                    _jumpAvatar.SetActive( false );
                    _offsetGuide.gameObject.SetActive( false );

                    return;
                }
                else
                {
                    _jumpAvatar.SetActive( true );
                }

                Vector3 surfacePoint = hitNullable.Value.point;
                Vector3 normal = hitNullable.Value.normal;

                // If the normal is not relatively upwards, then we need to create a ray that is perpendicular the normal so we can
                // place the avatar on the floor (the actual point of intersection might not be the floor)
                if (normal.y < 0.5f)
                {
                    normal.y = 0;
                    normal.Normalize();

                    Vector3 perpendicularPoint = surfacePoint + normal*_walkDistanceBump;

                    Ray offsetTraceRay = new Ray(perpendicularPoint, Vector3.down);

                    // If nothing lies below the stepped-out point, the preview is hidden and no
                    // jump is possible.
                    PRIROVEXRaycastHit? offsetHitNullable = RaycastUtils.RayCastModel(offsetTraceRay, _modelLayerMask, _modelLayer);
                    if( offsetHitNullable != null )
                    {
                        surfacePoint = offsetHitNullable.Value.point;

                        // Draw a line to the offset
                        _offsetGuide.SetPosition( 0, hitNullable.Value.point);
                        _offsetGuide.SetPosition( 1, perpendicularPoint);
                        _offsetGuide.SetPosition( 2, perpendicularPoint);
                        _offsetGuide.SetPosition( 3, surfacePoint);

                        // Width grows with hit distance so the line looks about the same thickness
                        // on screen; a 10 m hit gives 0.03.
                        float lineWidth = hitNullable.Value.distance * _desiredLineWidth;

                        _offsetGuide.SetWidth( lineWidth, lineWidth );

                        _offsetGuide.gameObject.SetActive( true );
                    }
                    else
                    {
                        _jumpAvatar.SetActive( false );
                        _offsetGuide.gameObject.SetActive( false );
                        return;
                    }
                }
                else
                {
                    _offsetGuide.gameObject.SetActive( false );
                }

                // Point device at avatar so model looks towards direction of the ray.
                Vector3 towardsMe = ray.origin;
                // The facing target is the ray origin lowered to floor height, so the avatar turns
                // toward the viewer without tilting.
                towardsMe.y = surfacePoint.y;


                // The avatar is facing backward in the model by default
                Vector3 eyeHeightPos = surfacePoint + Vector3.up*Singleton<RoomSettings>.Instance().GetEyeHeight();

                // The avatar is given a ray from eye height over the landing point toward the
                // viewer, with a scale of eye height divided by the avatar's own height.
                Ray avatarRay = new Ray(eyeHeightPos, ( towardsMe - surfacePoint ).normalized);

                // Determine how close the ray's hit point is to the device.
                // When the avatar is too close to the ray's hit point, we start making
                // it more transparent so it will not obscure what's around it.
                float avatarDistance = Vector3.Distance(ray.origin, _jumpAvatar.transform.position);
                Singleton<BrunoAvatarManager>.Instance().PositionAvatar( _jumpAvatar, avatarRay, Singleton<RoomSettings>.Instance().GetEyeHeight()/_avatarHeight );
                float avatarDistance2 = Vector3.Distance(ray.origin, _jumpAvatar.transform.position);

                // Moving out past 3 m makes it fully opaque, and moving in to 1 m or less makes it
                // invisible.
                if( avatarDistance < _maxAvatarTrans && avatarDistance2 >= _maxAvatarTrans )
                {
                    Singleton<BrunoAvatarManager>.Instance().SetAvatarOpacity( _jumpAvatar, 1.0f );
                }
                else if( avatarDistance > _minAvatarDist && avatarDistance2 <= _minAvatarDist )
                {
                    Singleton<BrunoAvatarManager>.Instance().SetAvatarOpacity( _jumpAvatar, 0.0f );
                }
                else if( avatarDistance2 > _minAvatarDist && avatarDistance2 < _maxAvatarTrans )
                {
                    // Between 1 m and 3 m opacity rises linearly; for example 2 m gives 0.5.
                    Singleton<BrunoAvatarManager>.Instance().SetAvatarOpacity( _jumpAvatar, ( avatarDistance2 - _minAvatarDist ) / ( _maxAvatarTrans - _minAvatarDist ) );
                }
            }
        }


        // Even though we're in jump mode, we can change eye height.
        if (_pendingForceEyeHeight)
        {
            _UpdateViewFromEyeHeight(_pendingForceEyeHeight);
        }

    }


    Material _lineMat;
    /// <summary>
    /// Zero until the bounds calculation succeeds when the avatar is created.
    /// </summary>
    float _avatarHeight;
    FakeLineRenderer _offsetGuide;

    /// <summary>
    /// Opacity fades between these distances in meters from the pointer origin: invisible at 1 and
    /// fully opaque at 3.
    /// </summary>
    float _minAvatarDist = 1.0f;
    float _maxAvatarTrans = 3.0f;
    /// <summary>
    /// Guide line width per meter of hit distance.
    /// </summary>
    float _desiredLineWidth = 0.003f;
}
