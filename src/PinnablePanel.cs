/*
 * Base for panels that can be pinned at a point in the world: after the pin button is pressed the
 * panel follows the input ray, sits on mesh hits, and a select fixes it there facing away from the
 * camera center. _pinState drives Update, with PinnedActive and PinnedReturn covering a pinned
 * panel shown again and then sent back to its saved spot. Pinnable panels are parented under the
 * PinnablePanelRoot singleton, which the static lookup and close-all helpers search. While pinned,
 * a drag button appears when the cursor reports a UI hit and rescales the panel by vertical finger
 * drag.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Linq;

public abstract partial class PinnablePanel : PanelBase
{
	/// <summary>
	/// Pin State.
	/// </summary>
    enum PinState
    {
        /// <summary>
        /// Unpinned is normal panel behaviour, Pinning follows the input ray, Pinned is fixed,
        /// PinnedActive is a pinned panel shown again by ShowPanel, and PinnedReturn eases back to
        /// the pinned position.
        /// </summary>
        Unpinned,
        Pinning,
        Pinned,
        PinnedActive,
        PinnedReturn
    }

	// Set in Prefab
	public Button PinButton;
	public Sprite MoveSprite;
	public Button DragButton;

    private Sprite _pinSprite = null;
    private PinState _pinState = PinState.Unpinned;
    private int _srMeshMask;
    /// <summary>
    /// Set when a select has just been used by a pin action; Update does nothing past the base
    /// until the select ends, so the same select is not handled twice.
    /// </summary>
    private bool _skipUntilNotSelect;

    /// <summary>
    /// Time the cursor last hit UI while pinned; zero hides the drag button.
    /// </summary>
    private float _lastCursorOverPanelTime;
    private bool _isResizing;
    private float _startResizeScale;
    private float _startResizeDragButtonScale;

    /// <summary>
    /// Time of the last pin; nonzero means the pin button becomes interactable again 0.5 seconds
    /// later.
    /// </summary>
    private float _pinTime;
    private bool _wasPinned;
    /// <summary>
    /// Ray distance used to place the panel when the ray hits no mesh; refreshed on each hit.
    /// </summary>
    private float _prevDistance = 1.0f;

    /// <summary>
    /// Lets ClosePanel close a pinned panel when an explicit close asked for it.
    /// </summary>
    private bool _closeRequested;

    private Vector3 _pinnedPosition;
    private Vector3 _startResizePos;
    /// <summary>
    /// Drag button scale per unit of camera distance, multiplied by the current distance each
    /// frame.
    /// </summary>
    private Vector3 _originalDragScale;

    protected PinnablePanel()
    {
        _startResizePos = Vector3.zero;
        _originalDragScale = Vector3.one;
    }

    /// <summary>
    /// Gets a value indicating whether this <see cref="PinnablePanel"/> is pinned.
    /// </summary>
    /// <value>True if is pinned; otherwise, false.</value>
    public bool IsPinned
    {
        // Only Pinned counts; PinnedActive and PinnedReturn report false for both IsPinned and
        // IsUnpinned.
        get { return _pinState == PinState.Pinned; }
    }

    /// <summary>
    /// Gets a value indicating whether this <see cref="PinnablePanel"/> is unpinned.
    /// </summary>
    /// <value>True if is unpinned; otherwise, false.</value>
    public bool IsUnpinned
    {
        get { return _pinState == PinState.Unpinned; }
    }

	/// <summary>
	/// Load Panel.
	/// </summary>
	/// <param name="sPrefabResourcePath">Prefab to load.</param>
	/// <param name="forceNewInstance">Force new instance.</param>
    public new static T LoadPanel<T>(string sPrefabResourcePath, bool forceNewInstance = false) where T : PanelBase
    {
        // Unless a new instance is forced, an existing panel of type T under the root is returned
        // instead of loading the prefab again.
        if (!forceNewInstance) {
            T oPanel = FindPanel<T>();
            if (oPanel != null) {
                return oPanel;
            }
        }
        T oNewPanel = PanelBase.LoadPanel<T>(sPrefabResourcePath);
        // Only PinnablePanel types are moved under the root.
        if (oNewPanel is PinnablePanel) {
            oNewPanel.transform.SetParent(UnitySingleton<PinnablePanelRoot>.Instance().transform, false);
        }
        return oNewPanel;
    }

	/// <summary>
	/// Find Panel.
	/// </summary>
    public static T FindPanel<T>() where T : MonoBehaviour
    {
        // Returns the first T under the root or null; inactive objects are not searched.
        return UnitySingleton<PinnablePanelRoot>.Instance().transform.GetComponentsInChildren<T>().FirstOrDefault();
    }

	/// <summary>
	/// Close all open Pinnable Panels.
	/// </summary>
    public static void CloseAllPinnedPanels()
    {
        var panels = UnitySingleton<PinnablePanelRoot>.Instance().GetComponentsInChildren<PinnablePanel>();
        foreach (var p in panels) {
            // Setting _closeRequested first lets ClosePanel close each panel even while pinned.
            p._closeRequested = true;
            p.ClosePanel();
        }
        var newPanels = UnitySingleton<PinnablePanelRoot>.Instance().GetComponentsInChildren<MainWindowPanel>();
        foreach (var p in newPanels) {
            p.ClosePanel();
        }
    }

	/// <summary>
	/// Raises the leave panel event.
	/// </summary>
    protected abstract void LeavePanel();

	/// <summary>
	/// Start this instance.
	/// </summary>
    public override void Start ()
    {
        base.Start();
        _srMeshMask = LayerMask.GetMask("SurfaceMesh");
        if (PinButton != null) {
            PinButton.onClick.AddListener(OnPinUI);
        }
    }

	/// <summary>
	/// Show Panel.
	/// </summary>
	/// <param name="oParent">Panel Parent.</param>
	/// <param name="bBringToTop">If set to <c>true</c> bring to top.</param>
    public override void ShowPanel (PanelBase oParent, bool bBringToTop)
    {
        // Showing a pinned panel records its position as the pin spot, switches to PinnedActive,
        // re-enables BumpDistance and restores the saved pin sprite, without calling the base
        // ShowPanel.
        if (IsPinned) {
            _pinnedPosition = transform.position;
            _pinState = PinState.PinnedActive;
            BumpDistance bump = GetComponent<BumpDistance>();
            if (bump != null) {
                bump.enabled = true;
            }
            PinButton.image.sprite = _pinSprite;
        }
        else {
            base.ShowPanel(oParent, bBringToTop);
        }
    }

	/// <summary>
	/// Executed every frame.
	/// </summary>
    public override void Update ()
    {
        base.Update();
        // The skip flag clears once the select input is released, and processing resumes in that
        // same frame.
        if (_skipUntilNotSelect && !UnitySingleton<InputManager>.Instance().IsSelectDetected()) {
            _skipUntilNotSelect = false;
        }

        if (_skipUntilNotSelect) {
            return;
        }
        if (_pinState == PinState.Pinning) {
            HandlePinningAction();
        }
        else if (_pinState == PinState.Pinned || _pinState == PinState.PinnedReturn) {
            if (_pinState == PinState.PinnedReturn) {
                // Each frame covers a 2·deltaTime fraction of the remaining gap (about 3% at 60
                // fps); within 0.01 units it snaps to the spot, becomes Pinned and dispatches
                // LeavePanel.
                transform.position = Vector3.Lerp(transform.position, _pinnedPosition, 2.0f * Time.deltaTime);
                if (Vector3.Distance(transform.position, _pinnedPosition) < 0.01f) {
                    transform.position = _pinnedPosition;
                    _pinState = PinState.Pinned;
                    UnitySingleton<UiDispatcher>.Instance().Dispatch(LeavePanel);
                }
            }

            // The rotation points the panel's forward axis from the camera center toward the
            // panel.
            Transform centerTf = UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform();
            var vecToCam = transform.position - centerTf.position;
            transform.rotation = Quaternion.LookRotation(vecToCam.normalized, Vector3.up);
        }

        if (PinButton != null) {
            // Re-enables the pin button 0.5 seconds after a pin; BeginPanelPlacement disables it.
            if (_pinTime != 0 && Time.time - _pinTime > 0.5f) {
                PinButton.SetInteractable(true);
                _pinTime = 0;
            }
        }

        if (DragButton != null) {
            _HandleDragUpdate();
        }
    }

	/// <summary>
	/// Handles updating the Drag Button.
	/// </summary>
    void _HandleDragUpdate ()
    {
        // Hide resizer in place we aren't pinned.
        if (_pinState != PinState.Pinned) {
            _lastCursorOverPanelTime = 0;
        }
        else if (UnitySingleton<CursorManager>.Instance().IsUIHit) {
            _lastCursorOverPanelTime = Time.time;
        }
            
        // The button shows while resizing, or for one second after the cursor last hit UI on a
        // pinned panel.
        DragButton.gameObject.SetActive(_isResizing || (_lastCursorOverPanelTime != 0 && Time.time - _lastCursorOverPanelTime < 1.0f));

        if (DragButton.gameObject.activeInHierarchy) {
            // A finger press on the drag button starts a resize, recording the panel scale, the
            // button scale per unit camera distance and the start finger position.
            if (UnitySingleton<InputManager>.Instance().IsFingerPressed()) {
                if (RaycastUtils.RaycastUIRectTransform(DragButton.transform as RectTransform) != null) {
                    _isResizing = true;
                    _startResizeScale = transform.localScale.x;
                    var cameraDistance = Vector3.Distance(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(), DragButton.transform.position);
                    _startResizeDragButtonScale = DragButton.transform.localScale.x / cameraDistance;
                    _startResizePos = UnitySingleton<InputManager>.Instance().GetFingerPosition().Value;
                }
            }

            if (UnitySingleton<InputManager>.Instance().IsFingerReleased()) {
                _isResizing = false;
            }

            if (_isResizing) {
                var pos = UnitySingleton<InputManager>.Instance().GetFingerPosition().Value;
                // The y delta is divided by the start scale to get panel units, then factor = 1 -
                // delta / panel height; for start scale 0.001, height 400 and a 0.1 downward move,
                // delta is -100, factor 1.25 and the new scale 0.00125.
                var yDelta = (pos.y - _startResizePos.y) / _startResizeScale;

                var scaleFactor = 1.0f - yDelta / ((RectTransform)transform).sizeDelta.y;
                var scale = _startResizeScale * scaleFactor;
                transform.localScale = new Vector3(scale, scale, scale);

                // The drag button shrinks by the same factor so it keeps its size while its parent
                // grows, and that becomes the new per-distance base scale.
                var dragScale = _startResizeDragButtonScale / scaleFactor;
                DragButton.transform.localScale = new Vector3(dragScale, dragScale, dragScale);
                _originalDragScale = DragButton.transform.localScale;
            }

            // Scaling by the current camera distance keeps the button's apparent size steady as
            // the camera moves.
            var distance = Vector3.Distance(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(), DragButton.transform.position);
            DragButton.transform.localScale = _originalDragScale * distance;
        }
    }

	/// <summary>
	/// Handles pinning action if panel currently in the pinning state.
	/// </summary>
    void HandlePinningAction ()
    {
        // A select ends placement: the panel becomes Pinned, the pin button cooldown starts,
        // OnPinComplete runs only before the first pin, and surface observer rendering is turned
        // off.
        if (UnitySingleton<InputManager>.Instance().IsSelectDetected()) {
            // We really want to skip until the user is done defining the pinning location.
            _skipUntilNotSelect = true;
            _pinTime = Time.time;
            _pinState = PinState.Pinned;
            if (!_wasPinned) {
                OnPinComplete();
            }
            UnitySingleton<SurfaceObserverManager>.Instance().SetRenderModeOff();
        }
        else {
            var ray = UnitySingleton<InputManager>.Instance().GetCurrentRay();

            Transform centerTf = UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform();
            var vecToCam = transform.position - centerTf.position;
            transform.rotation = Quaternion.LookRotation(vecToCam.normalized, Vector3.up);

            // buttonOffset runs from the pin button to the panel origin, so the pin button rather
            // than the panel center lands on the ray point.
            var buttonOffset = Vector3.zero;
            if (PinButton != null) {
                buttonOffset = transform.TransformPoint(Vector3.zero) - PinButton.transform.TransformPoint(Vector3.zero);
            }

            // On a mesh hit the panel sits at the hit and the distance is kept; without a hit it
            // floats along the ray at the last kept distance.
            var hit = RaycastUtils.RayCastMesh(ray, Singleton<LayerCache>.Instance().m_nRayCastMaskMesh);
            if (hit.HasValue) {
                _prevDistance = Vector3.Distance(ray.origin, hit.Value.point);
                transform.position = hit.Value.point + buttonOffset;
            }
            else {
                transform.position = ray.origin + ray.direction * _prevDistance + buttonOffset;
            }
        }
    }

	/// <summary>
	/// Executed when pin UI clicked.
	/// </summary>
	public virtual void OnPinUI()
    {
        // The skip flag keeps the click that pressed this button from also ending placement in
        // HandlePinningAction.
        _skipUntilNotSelect = true;
        if (!IsPinned) {
            BumpDistance bump = GetComponent<BumpDistance>();
            if (bump != null) {
                bump.enabled = false;
            }

            // The original pin sprite is saved once, before the first swap to MoveSprite, so
            // ShowPanel can restore it.
            if (PinButton != null && MoveSprite != null) {
                if (_pinSprite == null) {
                    _pinSprite = PinButton.image.sprite;
                }

                PinButton.image.sprite = MoveSprite;
            }

            // A pinned panel that was shown again returns to its saved spot instead of starting a
            // new placement.
            if (_pinState == PinState.PinnedActive || _pinState == PinState.PinnedReturn) {
                _pinState = PinState.PinnedReturn;
            }
            else {
                BeginPanelPlacement();
            }
        }
        else {
            // When already pinned, the same button starts a new placement.
            OnMoveUI();
        }
    }

	/// <summary>
	/// Executed when move UI clicked.
	/// </summary>
	public virtual void OnMoveUI()
    {
        BeginPanelPlacement();
    }

	/// <summary>
	/// Begin the panel placement process.
	/// </summary>
    void BeginPanelPlacement()
    {
        //Enable the spotlight mode
        UnitySingleton<SurfaceObserverManager>.Instance().SetSpotlightModeOn();
        // Placement starts at the panel's current camera distance, so it stays at that depth until
        // the first mesh hit.
        _pinState = PinState.Pinning;
        _prevDistance = Vector3.Distance(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(),transform.position);
        if (PinButton != null) {
            PinButton.SetInteractable(false);
        }
    }

	/// <summary>
	/// Executed when pinning is completed.
	/// </summary>
	protected virtual void OnPinComplete()
    {
        // Sets the flag HandlePinningAction checks, so later moves do not call this again.
        _wasPinned = true;
        LeavePanel();
    }

	/// <summary>
	/// Executed when closing UI.
	/// </summary>
	public virtual void OnCloseUI ()
    {
        _closeRequested = true;
        // An unpinned panel leaves through LeavePanel; a pinned one goes through ClosePanel, which
        // the flag set above lets close.
        if (!IsPinned) {
            LeavePanel();
        }
        else {
            ClosePanel();
        }
    }

	/// <summary>
	/// Closes panel if it isn't pinned.
	/// </summary>
    public void CloseIfNotPinned ()
    {
        if (!IsPinned) {
            OnCloseUI();
        }
    }

	/// <summary>
	/// Executed when closing the panel.
	/// </summary>
	public void OnClose()
    {
        // A close is ignored during placement and only leaves a Pinned panel; every other state,
        // PinnedActive and PinnedReturn included, goes through OnCloseUI.
        switch (_pinState) {
            case PinState.Pinning:
                break;
            case PinState.Pinned:
                LeavePanel();
                break;
            case PinState.Unpinned:
            default:
                OnCloseUI();
                break;
        }
    }

	/// <summary>
	/// Close Panel.
	/// </summary>
    public override void ClosePanel()
    {
        // A pinned panel ignores close requests unless OnCloseUI or CloseAllPinnedPanels set
        // _closeRequested.
        if (!IsPinned || _closeRequested) {
            base.ClosePanel();
        }
    }
}
