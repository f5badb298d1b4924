/*
 * Drives a top-down orthographic map of the loaded model inside a tab. Start moves the map camera
 * under the model root's parent. The first time the tab is selected, DoStartUp sizes and centres
 * the camera on the model bounds, and Update then adjusts it every frame. One current action, set
 * by the toolbar handlers or by pressing the elevation handle, decides which per-frame input
 * handler runs, and _UpdateButtonSelection mirrors that action on the button themes.
 * ShowPanelForModel must supply the model holder before Start runs, because Start and every later
 * step read it.
 */
using UnityEngine;
using UnityEngine.UI;

public class MiniMapTab : TabItemBase
{
    /// <summary>
    /// Only one mode is active at a time, and Update runs the matching handler each frame.
    /// </summary>
    public enum PanelAction
    {
        None,
        Move,
        Scale,
        Place,
        Elevation
    }

    public Camera MapCamera;
    public RawImage MapView;
    public Text HiElevText;
    public Text LoElevText;
    public RawImage ElevationRuler;
    public Image ElevationImage;
    public Button PlaceUser;

    public ThemeObject ButtonMove;
    public ThemeObject ButtonZoom;
    public ThemeObject ButtonZoomExtents;
    public ThemeObject ButtonPlace;
    public RectTransform UserPosition;
    public Image UserPositionImage;

    public Sprite PositionVisible;
    public Sprite PositionHidden;

    private BrunoModelHolder    _modelHolder;

    /// <summary>
    /// Also serves as the started-up flag: it is NaN until DoStartUp runs, and Update does nothing
    /// while it is NaN.
    /// </summary>
    private float       _initialZOffset = float.NaN;
    private Bounds      _modelBounds;
    private Vector3     _startPos;

    /// <summary>
    /// Multiplier on the fitted orthographic size, which scale dragging clamps to 0.01–1. At 1 the
    /// whole model extent fits the view; at 0.5 half of it does.
    /// </summary>
    private float       _zoomScale = 1f;
    /// <summary>
    /// The move drag and the scale drag share this flag; the current action decides which handler
    /// reads it.
    /// </summary>
    private bool        _isMoving;
    private bool        _isScaling;
    private Vector3     _moveStartPos = Vector3.zero;
    private Vector3     _camStartPos  = Vector3.zero;
    private Vector3     _camOffset    = Vector3.zero;

    private float       _scaleStartZoom;
    private Vector3     _scaleStartPos  = Vector3.zero;

    /// <summary>
    /// Heights come from the model bounds in the camera parent's local space; the current elevation
    /// is always clamped between the other two.
    /// </summary>
    private float       _minModelElevation, _maxModelElevation, _currCamElevation;
    private float       _elevStartElev;
    private Vector3     _elevStartPos;

    private PanelAction _currAction = PanelAction.None;

    private ActiveTheme.ThemeElement _unselectedBackground = ActiveTheme.ThemeElement.ListContentBackground;
    private ActiveTheme.ThemeElement _selectedBackground   = ActiveTheme.ThemeElement.ListContentBorder;

   
    public override bool IsToolAvailable()
    {
        return UnitySingleton<BrunoCollaborationManager>.Instance().CanManipulateModel();
    }

    private void Start()
    {
        // With this parent, the camera's local position is in the same space as the model bounds,
        // so DoStartUp and Update can write bound values to it directly.
        MapCamera.transform.parent = _modelHolder.GetModel().GetRootGameObject().transform.parent;
        // A 90° pitch points the camera straight down, so local x and z become the map's screen
        // axes.
        MapCamera.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        MapCamera.transform.localScale = Vector3.one;
        
        // OnDestroy removes this handler; it keeps the elevation labels in step with unit changes.
        Singleton<RoomSettings>.Instance().SettingsChanged += _UpdateElevText;
    }

    private void DoStartUp()
    {
        // This runs only once, so selecting the tab again keeps the current pan, zoom and
        // elevation.
        if(!float.IsNaN(_initialZOffset))
        {
            return;
        }
        RectTransform rectTrans = transform as RectTransform;
        Material mat = MapView.material;
        Texture tex = mat.mainTexture;
        // The map texture is at least 910×605 and grows with the panel rect.
        tex.width  = (int)(Mathf.Max(rectTrans.rect.width,  910));
        tex.height = (int)(Mathf.Max(rectTrans.rect.height, 605));
        
        RectTransform rulerRect = ElevationRuler.rectTransform;
        RectTransform rulerParent = rulerRect.parent as RectTransform;
        // The ruler's length is set to the parent's height, and its local x axis is what
        // OnTapRuler maps to elevation.
        rulerRect.sizeDelta = new Vector2(rulerParent.rect.height, 20);
        
        Vector3 modelPos = _modelHolder.GetModelPosition();
        _modelBounds = _modelHolder.GetBoundBox().Bound;
        Vector3 modelScale = _modelHolder.GetModelScaleFull();
        // The camera starts above the top centre of the bounds, raised by the near-clip distance.
        MapCamera.transform.localPosition = _startPos = new Vector3(_modelBounds.center.x, _modelBounds.max.y, _modelBounds.center.z) + new Vector3(0, MapCamera.nearClipPlane, 0);
        // The orthographic size is half the view height, and taking the larger scaled extent fits
        // the wider side. For example, extents x=4 and z=10 at scale 1 give a size of 10.
        MapCamera.orthographicSize = Mathf.Max(_modelBounds.extents.x * modelScale.x, _modelBounds.extents.z * modelScale.z);
        // Only x and z are kept, because OnZoomExtents restores only those and Update sets the
        // height.
        _startPos.y = 0f;

        // Starting at the top elevation shows the whole model.
        _currCamElevation = _maxModelElevation = _modelBounds.max.y;
        _minModelElevation = _modelBounds.min.y;

        _UpdateElevText();
        
        // Recording this value also marks startup done, which lets Update run.
        _initialZOffset = MapView.transform.localPosition.z;

        // OnZoomExtents is queued from inside an already queued action instead of being called
        // here. It resets pan and zoom and clears the action once the dispatcher reaches it.
        UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
        {
            UnitySingleton<UiDispatcher>.Instance().Dispatch(OnZoomExtents);
        });
    }

    /// <summary>
    /// The labels show the model's bound extremes, not the current cut elevation.
    /// </summary>
    private void _UpdateElevText()
    {
        HiElevText.text = DimensionUtils.GetDimensionText(_maxModelElevation, Singleton<RoomSettings>.Instance().DimensionUnits, true);
        LoElevText.text = DimensionUtils.GetDimensionText(_minModelElevation, Singleton<RoomSettings>.Instance().DimensionUnits, true);
    }
    
    private void OnDestroy()
    {
        // The camera was re-parented away from this object, so it has to be destroyed explicitly.
        if(MapCamera != null)
        {
            Destroy(MapCamera.gameObject);
            MapCamera = null;
        }
        
        Singleton<RoomSettings>.Instance().SettingsChanged -= _UpdateElevText;
    }

    public void ShowPanelForModel(BrunoModelHolder mh)
    {
        _modelHolder = mh;
    }

    private void Update()
    {
        if(float.IsNaN(_initialZOffset))
        {
            return;
        }
        
        Bounds modelBounds = _modelBounds;
        Vector3 modelScale = _modelHolder.GetModelScaleFull();

        // Recomputed every frame so that changes to the model scale or the zoom apply at once.
        MapCamera.orthographicSize = _zoomScale * Mathf.Max(modelBounds.extents.x * modelScale.x, modelBounds.extents.z * modelScale.z);
        Transform camTrans = MapCamera.transform;
        Vector3 localCamPos = camTrans.localPosition;
        // The height follows the chosen elevation, offset by the near-clip distance divided by the
        // model's y scale, so geometry above the cut is not drawn.
        MapCamera.transform.localPosition = new Vector3(localCamPos.x, _currCamElevation + MapCamera.nearClipPlane / modelScale.y, localCamPos.z);

        PlaceUser.SetInteractable(Singleton<RemoteRegistrationManager>.Instance().CanMoveAround);
            
        // This check runs before the switch, so pressing the handle switches to Elevation in the
        // same frame.
        _CheckForElevationHit();

        UpdateUserPosition();
        
        switch(_currAction)
        {
            case PanelAction.None:
                break;
            
            case PanelAction.Move:
                _ProcessMoveUpdate();
                break;

            case PanelAction.Scale:
                _ProcessScaleUpdate();
                break;

            case PanelAction.Place:
                _ProcessPlaceUpdate();
                break;

            case PanelAction.Elevation:
                _ProcessElevationUpdate();
                break;
        }
    }

    private void UpdateUserPosition()
    {
        Vector3 cameraPos = UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition();
        Vector3 camView = MapCamera.WorldToViewportPoint(cameraPos);
        // The marker is hidden when the main camera falls outside the map camera's 0–1 viewport.
        UserPosition.gameObject.SetActive(!(camView.x < 0 || camView.x > 1 || camView.y < 0 || camView.y > 1));
        
        // This mirrors the point about the viewport centre on every axis. For example, (0.2, 0.7)
        // becomes (0.8, 0.3).
        camView = -(camView - 0.5f * Vector3.one) + 0.5f * Vector3.one;
        camView = MapCamera.ViewportToScreenPoint(camView);
        // The map camera's pixel coordinates are used directly as the marker's anchored position.
        UserPosition.anchoredPosition = camView;

        Vector3 mapCamPos = MapCamera.transform.parent.InverseTransformPoint(cameraPos);
        // The user counts as above the cut only when the cut is lowered below the model top.
        bool isAbove = (mapCamPos.y > _currCamElevation) && (_currCamElevation != _maxModelElevation);
        bool isBelow = false;
        
        if(!isAbove)
        {
            // A ray is cast down from the cut height at the user's x/z, and it reaches only as far
            // as the user's height.
            Vector3 rayStart = new Vector3(mapCamPos.x, _currCamElevation, mapCamPos.z);
            rayStart = MapCamera.transform.parent.TransformPoint(rayStart);
            
            Ray checker = new Ray(rayStart, Vector3.down);

            PRIROVEXRaycastHit? hit = RaycastUtils.RayCastModel(checker, Singleton<LayerCache>.Instance().m_nRayCastMaskModelAndMesh, Singleton<LayerCache>.Instance().m_nModelLayer, rayStart.y - cameraPos.y);
            // Model geometry between the cut and the user covers the user, so the marker switches
            // to the hidden sprite.
            if(hit != null && hit.Value.point.y < rayStart.y)
            {
                if(hit.Value.point.y > cameraPos.y)
                {
                    isBelow = true;
                }
            }
        }

        UserPositionImage.sprite = !(isAbove || isBelow) ? PositionVisible : PositionHidden;
    }

    public override void OnTabSelected(ITabItem previousTab)
    {
        AnalyticsManager.RecordScreen("MiniMapTab");

        _tabMenu.SetMenuIcon(TabMenuIcon.Back);

        // The first selection builds the map; later selections skip that step.
        DoStartUp();
    }
    
    private void _ProcessMoveUpdate()
    {
        // A press on UI starts the drag and records the finger and camera start points. Each later
        // frame offsets from those points until the finger is released.
        if(UnitySingleton<CursorManager>.Instance().IsUIHit && UnitySingleton<InputManager>.Instance().IsFingerPressed())
        {
            _isMoving = true;
            _moveStartPos = UnitySingleton<InputManager>.Instance().GetFingerPosition().Value;
            _camStartPos = MapCamera.transform.localPosition;
        }
        else if(_isMoving)
        {
            if(UnitySingleton<InputManager>.Instance().IsFingerReleased())
            {
                _isMoving = false;
            }
            else
            {
                Vector3 pos = UnitySingleton<InputManager>.Instance().GetFingerPosition().Value;
                Vector3 posDelta = pos - _moveStartPos;
                
                Ray cameraRay = UnitySingleton<InputManager>.Instance().GetCurrentRay();
                
                Quaternion camRot = UnitySingleton<UnifiedCamera>.Instance().GetCameraRotation();
                
                // The finger delta is projected onto the main camera's right and up axes, so
                // dragging follows the on-screen direction.
                Vector3 rightAbs   = camRot * Vector3.right;
                Vector3 forwardAbs = camRot * Vector3.up;
                float deltaX       = Vector3.Dot(rightAbs,   posDelta);
                float deltaZ       = Vector3.Dot(forwardAbs, posDelta);

                float zoomMult = 12f;

                Vector3 modelScale = _modelHolder.GetModelScaleFull();
                // Pan speed grows with the visible area and shrinks with model scale. For example,
                // deltaX 0.1 at scale 1 and size 5 moves the camera 0.1×12×5 = 6 units.
                MapCamera.transform.localPosition = _camStartPos + new Vector3(deltaX / modelScale.x, 0f, deltaZ / modelScale.z) * zoomMult * MapCamera.orthographicSize;
            }
        }
    }

    private void _ProcessScaleUpdate()
    {
        // Uses the same press, drag and release pattern as moving, but it records the zoom instead
        // of the camera position.
        if(UnitySingleton<CursorManager>.Instance().IsUIHit && UnitySingleton<InputManager>.Instance().IsFingerPressed())
        {
            _isMoving = true;
            _scaleStartPos = UnitySingleton<InputManager>.Instance().GetFingerPosition().Value;
            _scaleStartZoom = _zoomScale;
        }
        else if(_isMoving)
        {
            if(UnitySingleton<InputManager>.Instance().IsFingerReleased())
            {
                _isMoving = false;
            }
            else
            {
                Vector3 pos = UnitySingleton<InputManager>.Instance().GetFingerPosition().Value;
                Vector3 posDelta = pos - _scaleStartPos;
                
                const float zoomSpeed = 2f;
                const float minZoom = 0.01f;
                const float maxZoom = 1f;

                // Dragging up zooms in. Starting at 1, a delta y of 0.2 gives 1 − 0.4 = 0.6, and a
                // delta y of −0.3 gives 1.6, which clamps to 1.
                _zoomScale = Mathf.Clamp(_scaleStartZoom - (posDelta.y * zoomSpeed), minZoom, maxZoom);
            }
        }
    }
    
    private void _ProcessElevationUpdate()
    {
        // Releasing the finger ends the handle drag and clears the highlight.
        if(UnitySingleton<InputManager>.Instance().IsFingerReleased())
        {
            _currAction = PanelAction.None;
            _UpdateButtonSelection();
        }
        else
        {
            Vector3 pos = UnitySingleton<InputManager>.Instance().GetFingerPosition().Value;
            Vector3 posDelta = pos - _elevStartPos;
            
            const float elevSpeed = 3f;
            // Vertical finger movement is scaled by 3 and divided by InchesToMeters, then added to
            // the elevation at the start of the drag; _SetCurrCamElevation clamps the result.
            _SetCurrCamElevation(_elevStartElev + (posDelta.y * elevSpeed)/DimensionUtils.InchesToMeters);
        }
    }

    private void _SetCurrCamElevation(float newElev)
    {
        _currCamElevation = Mathf.Clamp(newElev, _minModelElevation, _maxModelElevation);

        RectTransform imgRect = ElevationImage.rectTransform;
        RectTransform parent = imgRect.parent as RectTransform;
        float panelHeight = imgRect.rect.height;
        float parentHeight = parent.rect.height;

        // Normalised to 0–1 across the model's height range: 0 is the bottom and 1 is the top.
        float normedElev = (_currCamElevation - _minModelElevation) / (_maxModelElevation - _minModelElevation);

        // For example, a parent height of 200 and normedElev 0.25 give y = −150, and the top
        // elevation gives 0.
        float newY = -parentHeight * (1f - normedElev); //change in anchored pos = -(height) * (1 - normedElev)
        Vector3 pos = imgRect.anchoredPosition3D;
        imgRect.anchoredPosition3D = new Vector3(pos.x, newY, pos.z);
    }

    private void _CheckForElevationHit()
    {
        // Any press over the handle starts an elevation drag, whatever action is active. The
        // finger position and the elevation are recorded as the drag's base.
        if(UnitySingleton<InputManager>.Instance().IsFingerPressed())
        {
            RectTransform imgRect = ElevationImage.rectTransform;
            PRIROVEXRaycastHit? hit = RaycastUtils.RaycastUIRectTransform(imgRect);
            if(hit != null)
            {
                _currAction = PanelAction.Elevation;
                _elevStartPos = UnitySingleton<InputManager>.Instance().GetFingerPosition().Value;
                _elevStartElev = _currCamElevation;
                _UpdateButtonSelection();
                return;
            }
        }
    }

    public void OnTapRuler()
    {
        // Ruler taps are ignored during a handle drag, so one press does not set the elevation
        // twice.
        if(_currAction == PanelAction.Elevation)
        {
            return;
        }

        RectTransform rulerRect = ElevationRuler.rectTransform;
        PRIROVEXRaycastHit? hit = RaycastUtils.RaycastUIRectTransform(rulerRect);
        if(hit == null)
        {
            return;
        }
        
        Vector3 hitOn = rulerRect.InverseTransformPoint(hit.Value.point);
        // Dividing by the ruler size turns the hit into a fraction of the ruler's length.
        Vector3 localHit = Vector3.Scale(hitOn, new Vector3(1f/ElevationRuler.rectTransform.sizeDelta.x, 1f/ElevationRuler.rectTransform.sizeDelta.y, 0f));
        
        // Adding 0.5 maps the fraction to 0–1, and inverting it makes the low-x end the top. For
        // example, −0.5 gives the max elevation and 0 gives the midpoint.
        _SetCurrCamElevation((1-(localHit.x+0.5f)) * (_maxModelElevation - _minModelElevation) + _minModelElevation);

        _currAction = PanelAction.None;
        _UpdateButtonSelection();
    }

    
    private void _ProcessPlaceUpdate()
    {
        
    }
    
    public void OnTapMap()
    {
        // Map taps act only in Place mode.
        if(_currAction == PanelAction.Place)
        {
            PRIROVEXRaycastHit? hit = RaycastUtils.RaycastUIRectTransform(MapView.rectTransform);
            if(hit != null)
            {
                // The hit on the image becomes a 0–1 viewport point (the 0.5 offset moves the
                // origin to the corner), and a ray is cast from the map camera through that point
                // into the model.
                Vector3 localHit = Vector3.Scale(MapView.transform.InverseTransformPoint(hit.Value.point), new Vector3(1f/MapView.rectTransform.rect.width, 1f/MapView.rectTransform.rect.height, 0f)) + 0.5f * Vector3.one;
                Ray ray = MapCamera.ViewportPointToRay(localHit);
                PRIROVEXRaycastHit? modelHit = RaycastUtils.RayCastModel(ray, Singleton<LayerCache>.Instance().m_nRayCastMaskModelAndMesh, Singleton<LayerCache>.Instance().m_nModelLayer, 1000f);

                if(modelHit != null)
                {
                    AnalyticsManager.RecordEvent("MiniMapJumpToImmersive");
                    // Only a model hit, within 1000 units, moves the user to that spot.
                    _modelHolder.JumpToImmersiveModeAt(modelHit.Value.point);
                }
            }
        }
    }
    
    private void _UpdateButtonSelection()
    {
        switch(_currAction)
        {
            case PanelAction.None:
            // Elevation is a handle drag, not a toolbar mode, so no button is highlighted.
            case PanelAction.Elevation:
                ButtonMove.SetElementType(_unselectedBackground);
                ButtonZoom.SetElementType(_unselectedBackground);
                ButtonZoomExtents.SetElementType(_unselectedBackground);
                ButtonPlace.SetElementType(_unselectedBackground);
                break;
            case PanelAction.Move:
                ButtonMove.SetElementType(_selectedBackground);
                ButtonZoom.SetElementType(_unselectedBackground);
                ButtonZoomExtents.SetElementType(_unselectedBackground);
                ButtonPlace.SetElementType(_unselectedBackground);
                break;

            case PanelAction.Scale:
                ButtonMove.SetElementType(_unselectedBackground);
                ButtonZoom.SetElementType(_selectedBackground);
                ButtonZoomExtents.SetElementType(_unselectedBackground);
                ButtonPlace.SetElementType(_unselectedBackground);
                break;

            case PanelAction.Place:
                ButtonMove.SetElementType(_unselectedBackground);
                ButtonZoom.SetElementType(_unselectedBackground);
                ButtonZoomExtents.SetElementType(_unselectedBackground);
                ButtonPlace.SetElementType(_selectedBackground);
                break;
        }
    }

    /// <summary>
    /// Pressing the active mode's button again turns it off; otherwise that mode replaces whatever
    /// was active.
    /// </summary>
    public void OnMove()
    {
        if(_currAction == PanelAction.Move)
        {
            _currAction = PanelAction.None;
        }
        else
        {
            _currAction = PanelAction.Move;
        }
        _UpdateButtonSelection();
    }

    public void OnPlace()
    {
        if(_currAction == PanelAction.Place)
        {
            _currAction = PanelAction.None;
        }
        else
        {
            _currAction = PanelAction.Place;
        }
        _UpdateButtonSelection();
    }

    /// <summary>
    /// Uses the same toggle as OnMove, for zoom dragging.
    /// </summary>
    public void OnScale()
    {
        if(_currAction == PanelAction.Scale)
        {
            _currAction = PanelAction.None;
        }
        else
        {
            _currAction = PanelAction.Scale;
        }
        _UpdateButtonSelection();
    }

    public void OnZoomExtents()
    {
        // Resets the mode, the zoom and the x/z pan. The height stays, because Update sets it from
        // the elevation.
        _currAction = PanelAction.None;
        _zoomScale = 1f;
        MapCamera.transform.localPosition = new Vector3(_startPos.x, MapCamera.transform.localPosition.y, _startPos.z);

        _UpdateButtonSelection();
    }
}
