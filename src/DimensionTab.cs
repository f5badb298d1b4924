/*
 * Lets the user measure distances on an attached model with tap gestures. The first tap on the
 * model creates a dimension item in the list. Its end point then follows the snapped cursor each
 * frame until the next tap finishes it. Update finds the parent window lazily and relays out the
 * list whenever its child count changes, then runs gesture handling. OnEnable attaches a snap
 * cursor and OnDisable destroys it, so gestures do nothing until Attach has supplied a model
 * before enabling. An edge snap adds a guide line, and a long press opens a magnifier.
 */
using UnityEngine;
using UnityEngine.UI;

public class DimensionTab : TabItemBase {
	public Text							Instructions = null;
	public Text                         ShowHideText = null;
	public RectTransform				DimensionMgr = null;
	public RectTransform				DimensionList = null;

	protected BrunoModelHolder			m_oModelHolder = null;
	/// <summary>
	/// Layer mask for the "Model" layer; it is passed with _modelLayer to RayCastModel.
	/// </summary>
	private int							_modelCache = 0;
    private int							_modelLayer = 0;
    /// <summary>
    /// Largest half-extent of the model bounds; for extents (0.5, 1, 0.25) it is 1, so the guide
    /// reaches 2 units past the end point each way.
    /// </summary>
    private float                       _maxModelBounds = 0f;
    private SnapCursorBehavior          _snapCursor = null;
	private MainWindowPanel				_mainWindow = null;

    private DimensionItem				_activeLine = null;
	private FakeLineRenderer			_guideLine = null;
	private GameObject					_dimensionItemTemplate = null;
	// The snapped edge's direction in the model's space, along which the guide runs
	private Vector3						_snapEdgeDirModel;
    /// <summary>
    /// Starts at -1 so it never equals a child count, which forces the first Update to lay out the
    /// list.
    /// </summary>
    public int							_numDimensions = -1;
    private bool						_areAllVisible = true;
    /// <summary>
    /// Guide width per unit of camera distance; at 3 units the line is 0.006 wide.
    /// </summary>
    private const float					GuideLineWidth = 0.002f;

    /// <summary>
    /// Long-press state: the press time and first touch position drive the one-second magnifier
    /// timer.
    /// </summary>
    private bool						_isPendingMagnify = false;
    private Vector2?					_startPosition = null;
    private float						_startPendingTime = 0;
    private MagnifyControl				_magnifyCtrl = null;

	public void Attach(BrunoModelHolder oModelHolder) {
		m_oModelHolder = oModelHolder;
		var extents = m_oModelHolder.GetBoundBox().Bound.extents;
		_maxModelBounds = Mathf.Max(extents.x, extents.y, extents.z);

		_modelLayer = LayerCache.Instance().m_nModelLayer;
        _modelCache = LayerMask.GetMask("Model");
		_numDimensions = -1;

		// The template is instantiated once per measurement in _StartLineDrag.
		_dimensionItemTemplate = Resources.Load<GameObject>("Prefabs/DimensionItemTab");
	}

	private void OnEnable() {
		RoomManager.Instance().ManipulatedModel = m_oModelHolder;

        if (m_oModelHolder != null) {
            _snapCursor = SnapCursorBehavior.AttachTo(m_oModelHolder.gameObject);
        }
	}

	private void OnDisable() {
		RoomManager.Instance().ManipulatedModel = null;
        Destroy(_snapCursor);
    }

    private void Start() {
    }

	private void Update() {
		// The parent panel is looked up until found, and the whole frame is skipped while that
		// window is transforming.
		if (_mainWindow == null) {
			_mainWindow = GetComponentInParent<MainWindowPanel>();
		}
		if (_mainWindow == null || _mainWindow.IsTransforming) {
			return;
		}

		// Child count changes cover items added in _StartLineDrag, destroyed on cancel, or cleared
		// by OnCloseAll.
		if (_numDimensions != DimensionList.childCount) {
			UpdateUIState();
			_numDimensions = DimensionList.childCount;
		}

		_ProcessGestures();
	}

	/// <summary>
	/// Each item is set to the opposite of the current all-visible flag: if every item is visible
	/// all are hidden, otherwise all are shown.
	/// </summary>
	public void OnShowHideAll() {
        var items = DimensionList.GetComponentsInChildren<DimensionItem>();
        foreach (var item in items) {
            item.Visible = !_areAllVisible;
		}
        UpdateUIState();
    }

	public void OnCloseAll() {
        // Ending the drag first finalizes the active line and removes the guide before the list is
        // emptied.
        _EndLineDrag();
        TransformUtils.Clear(DimensionList);
	}

	/// <summary>
	/// Each row takes 80 units. With 3 items the list is 240 tall at y = -120 - 80 = -200, and the
	/// manager is 320 tall at y = -160 - 40 = -200. The manager is hidden when the list is empty.
	/// </summary>
	private void UpdateUIState() {
        var items = DimensionList.GetComponentsInChildren<DimensionItem>();
        DimensionMgr.gameObject.SetActive(items.Length > 0);

        _areAllVisible = true;
        float height = 0f;
        foreach (var item in items) {
            height += 80f;
            if (!item.Visible) _areAllVisible = false;
        }
        if (_areAllVisible) {
            ShowHideText.text = SM.T("Hide All", "Hide all dimension items in the list");
        } else {
            ShowHideText.text = SM.T("Show All", "Show all dimension items in the list");
        }

        float tabBarBottomHeight = 80f;
        float bottonMargin = 40f;

        DimensionList.sizeDelta = new Vector2(0, height);
        DimensionList.anchoredPosition = new Vector2(0, -DimensionList.sizeDelta.y / 2 - tabBarBottomHeight);
        DimensionMgr.sizeDelta = new Vector2(0, tabBarBottomHeight + height);
        DimensionMgr.anchoredPosition = new Vector2(0, -DimensionMgr.sizeDelta.y / 2 - bottonMargin);

        // Cancel destroys the active line without resetting the snap mode or guide, so the next
        // layout pass ends the drag to clear both.
        if (_snapCursor != null) {
            if (_snapCursor.LineSnapMode == SnapUtils.SnapMode.Edge && _activeLine == null) {
                _EndLineDrag();
            }
        }
    }

    /// <summary>
    /// Rays over an existing dimension item are ignored, so tapping an item never starts a new
    /// measurement.
    /// </summary>
    protected virtual void _ProcessGestures() {
        if (_snapCursor == null) {
            return;
        }
        var ray = InputManager.Instance().GetCurrentRay();

        bool hittingDimension = false;
        foreach (RectTransform child in DimensionList) {
            if (child == null) continue;
            var dimension = child.GetComponent<DimensionItem>();
            if (dimension != null && dimension.RayHitsDimension(ray)) {
                hittingDimension = true;
                break;
            }
        }
        if (hittingDimension) return;

        var hit = _snapCursor.SnapRaycast(RaycastUtils.RayCastModel(ray, _modelCache, _modelLayer, 1000.0f));

        // The end point is stored in PointTransform's local space so it stays on the model when
        // the model moves; it is not updated while the pointer is over UI.
        if (_activeLine != null && hit.HasValue && !CursorManager.Instance().IsUIHit) {
            _activeLine.Dimension.EndPoint = _activeLine.Dimension.PointTransform.InverseTransformPoint(hit.Value.point);
            _UpdateGuideLine();
        }

        if (InputManager.Instance().IsCancelPressed()) {
            if (_activeLine == null) {
                // New items are inserted as the first sibling, so cancel resumes the most recent
                // measurement; cancel on an active line deletes it instead.
                if (DimensionList.transform.childCount != 0) {
                    _activeLine = DimensionList.transform.GetChild(0).GetComponent<DimensionItem>();
                    _activeLine.LineResume();
                }
            } else {
                Destroy(_activeLine.gameObject);
                _activeLine = null;
            }
            // Returning here keeps the same frame from also being handled as a tap.
            return;
        }

		// This runs every frame before the release check so the press timer and magnifier state
		// keep advancing.
		bool processMagnify = _ProcessMagnify();

        if (!(InputManager.Instance().IsFingerReleased()) || CursorManager.Instance().IsUIHit) {
			return;
        }
        // With multi-touch gestures on, a release counts only as a detected tap, or when closing
        // the magnifier just made processMagnify true.
        if (!processMagnify && InputManager.Instance().EnableMultiTouchGestures && !InputManager.Instance().IsMultiTouchTapDetected()) {
			return;
		}

        if (_activeLine == null && hit.HasValue) {
            _StartLineDrag(hit.Value.point);
        } else if (_activeLine != null) {
            _EndLineDrag();
        } else {
            StatusPanelManager.Toast(SM.T("Model not selected"), Color.red, 3.0f);
        }
    }

    /// <summary>
    /// Returns true while the magnifier is open or on the frame a release closes it. For a press at
    /// t = 5.0 still held without moving at t = 6.1, the magnifier opens and multi-touch gestures
    /// are disabled.
    /// </summary>
    private bool _ProcessMagnify() {
        if (InputManager.Instance().IsFingerPressed()) {
            _isPendingMagnify = true;
            _startPendingTime = Time.time;
            if (InputManager.Instance().IsTouchScreen) {
                _startPosition = InputManager.Instance().GetFirstTouchPosition();
            }

            if (_magnifyCtrl != null) {
                MagnifyControl.DestroyControl(_magnifyCtrl);
                _magnifyCtrl = null;
                InputManager.Instance().ResetMultiTouchGestures();
            }
            return false;
        } else if (InputManager.Instance().IsFingerReleased() ||	// Finger released
                   (_isPendingMagnify && !InputManager.Instance().IsFingerDown()) ||	// Mobile: missed Finger Released event and it's not fingering
                   (_startPosition != null && Vector2.Distance(_startPosition.Value, InputManager.Instance().GetFirstTouchPosition()) > 10)) {	// Mobile: Moving Finger more than finger size
            _isPendingMagnify = false;
            _startPendingTime = 0f;
            _startPosition = null;

            if (_magnifyCtrl != null) {
                MagnifyControl.DestroyControl(_magnifyCtrl);
                _magnifyCtrl = null;
                InputManager.Instance().ResetMultiTouchGestures();
                return true;
            }
            return false;
        }

        if (_isPendingMagnify && Time.time - _startPendingTime > 1f) {
            InputManager.Instance().DisableMultiTouchGestures();
            _magnifyCtrl = MagnifyControl.Create();
            _isPendingMagnify = false;
            _startPendingTime = 0f;
            _startPosition = null;
            return true;
        }
        // A press that is only pending returns false, so ordinary taps still go through.
        if (!_isPendingMagnify && _magnifyCtrl == null) {
            return false;
        }

        return (_magnifyCtrl != null);
    }

    private void _StartLineDrag(Vector3 pt) {
        // The snap mode is fixed to the kind of the last snap, such as Edge, for the whole drag.
        _snapCursor.LineSnapMode = _snapCursor.LastSnap;

        var dimensionGameObject = Instantiate(_dimensionItemTemplate);
        _activeLine = dimensionGameObject.GetComponent<DimensionItem>();
        _activeLine.DimensionParent = m_oModelHolder.GetRotateGameObject().transform;
        // Start and end begin at the same local point, so the new line has zero length until the
        // cursor moves.
        _activeLine.Dimension.PointTransform = m_oModelHolder.GetModel().GetRootGameObject().transform.parent;

        _activeLine.Dimension.StartPoint = _activeLine.Dimension.EndPoint = _activeLine.Dimension.PointTransform.InverseTransformPoint(pt);

        _activeLine.transform.SetParent(DimensionList, false);
        _activeLine.transform.SetAsFirstSibling();

        // The edge direction is taken in world space from the two snap points. It is converted
        // into DimensionParent space because the guide is parented there with an identity local
        // transform.
        if (_snapCursor.LineSnapMode == SnapUtils.SnapMode.Edge) {
            _snapCursor.LineSnapEdgeDir = (_snapCursor.SnapPt2 - _snapCursor.SnapPt1).normalized;
            _snapEdgeDirModel = _activeLine.DimensionParent.InverseTransformVector(_snapCursor.LineSnapEdgeDir);
            _snapCursor.LineSnapEdgePos = pt;

            var guideLine = new GameObject("Dimension Guide", typeof(FakeLineRenderer));
            _guideLine = guideLine.GetComponent<FakeLineRenderer>();
            // _UpdateGuideLine gives it points in the guide's own space.
            _guideLine.useWorldSpace = false;
            _guideLine.SetColors(Color.white, Color.white);
            _guideLine.SetVertexCount(2);
            guideLine.transform.SetParent(_activeLine.DimensionParent, false);
            _UpdateGuideLine();
        }

        Instructions.text = SM.T("Tap to select second point");
    }


    private void _UpdateGuideLine() {
		if (_guideLine != null) {
			// Width scales with the camera's distance to the end point, keeping the guide a steady
			// size on screen; at distance 2 it is 0.004.
			var cameraPosition = _guideLine.transform.InverseTransformPoint(UnifiedCamera.Instance().GetCameraPosition());
			var modelPosition = _guideLine.transform.InverseTransformPoint(_activeLine.Dimension.PointTransform.TransformPoint(_activeLine.Dimension.EndPoint));
            var lineWidth = GuideLineWidth * Vector3.Distance(cameraPosition, modelPosition);
			_guideLine.SetWidth(lineWidth, lineWidth);
            // The guide runs 2 × _maxModelBounds each way from the end point along the snapped
            // edge, enough to span the model.
            _guideLine.SetPosition(0, modelPosition + _snapEdgeDirModel * 2 * _maxModelBounds);
			_guideLine.SetPosition(1, modelPosition - _snapEdgeDirModel * 2 * _maxModelBounds);
		}
	}

    private void _EndLineDrag() {
        // The event is recorded on every call, including from OnCloseAll and from the layout
        // reset.
        AnalyticsManager.RecordEvent("DimensionMeasured");

        if (_activeLine != null) {
            _activeLine.LineDone();
		}
		_activeLine = null;

		if (_guideLine != null) {
			Destroy(_guideLine.gameObject);
		}
		_guideLine = null;

        _snapCursor.LineSnapMode = SnapUtils.SnapMode.None;

        Instructions.text = SM.T("Tap to select first point");
    }

    public override void OnTabSelected(ITabItem previousTab) {
        AnalyticsManager.RecordScreen("DimensionTab");

        _tabMenu.ShowContentBackground = false;
        if (InputManager.Instance().IsTouchScreen) {
            // On touch screens, reselecting this tab toggles the content area; arriving from
            // another tab shows it, and with no previous tab it is hidden.
            if (previousTab == this) {
                ContentArea.SetActive(!ContentArea.activeInHierarchy);
            } else {
                ContentArea.SetActive(previousTab != null);
            }
        }
    }

    public override void OnTabDeselected(ITabItem newTab) {
        // Restores the menu background that OnTabSelected turned off.
        _tabMenu.ShowContentBackground = true;
    }
}
