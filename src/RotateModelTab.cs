/*
 * A tab that turns a loaded model about one selected axis, driven by a finger or pointer drag
 * across a plane gizmo, by tracked rotation data, or by values typed into three axis controllers.
 * Update sends per-frame angle deltas from _ProcessGestures and from _viveRotate into
 * RotateModelUI, which turns the model about its centre offset and adds the same delta to the
 * active controller. Attach or OnTabSelected must run first, because they set the holder, the
 * centre offset and the gizmo plane that hit angles are measured on. Static helpers let other
 * callers rotate a model about the axis chosen on the enabled panel.
 */
using UnityEngine;

public class RotateModelTab : TabItemBase
{
	/// <summary>
	/// True between an instance's OnEnable and OnDisable; only the last enabled instance is
	/// tracked.
	/// </summary>
	public static bool IsPanelActive
	{
		get
		{
			return _activePanel != null;
		}
	}

	public AxisController XRotation;
	public AxisController YRotation;
	public AxisController ZRotation;
	public GameObject RotateGizmo;
	public GameObject AxisGizmoTemplate;
	public GameObject Instructions;

	protected BrunoModelHolder _modelHolder;
	protected TrackedRotateDisplay _viveRotate;
	private static RotateModelTab _activePanel;

	private MainWindowPanel _mainWindow;
	private float _startHitAngle;
	private Plane _rotateGizmoPlane;
	/// <summary>
	/// Controller values already applied to the model, so a controller edit turns the model only by
	/// the difference.
	/// </summary>
	private float _lastXRotation;
	private float _lastYRotation;
	private float _lastZRotation;
	/// <summary>
	/// Degrees of model turn per degree of sweep around the camera in the fallback drag path: a 10°
	/// sweep turns 15°.
	/// </summary>
	protected float m_nScaleFactor = 1.5f;
	private bool _shouldShowInstructions = true;
	// The copy of AxisGizmoTemplate showing the active axis
	private GameObject _axisGizmo;
	// From the model's pivot to the centre of its bounds, in the model's space
	private Vector3 _modelOffset;
	// The up of the plane a drag turns the model in
	private Vector3 _rotateGizmoPlaneUp;
	// The hit point when a drag started; null while not dragging
	private Vector3? m_oStartPosition;

	/// <summary>
	/// Both gizmos get parented under the model, so they are not removed with this tab unless
	/// destroyed here.
	/// </summary>
	void OnDestroy()
	{
		if (RotateGizmo != null)
		{
			Destroy(RotateGizmo);
			RotateGizmo = null;
		}

		if (_axisGizmo != null)
		{
			Destroy(_axisGizmo);
			_axisGizmo = null;
		}
	}

	void OnDisable()
	{
		if (_axisGizmo != null)
		{
			_axisGizmo.SetActive(false);
		}
		if (RotateGizmo != null)
		{
			RotateGizmo.SetActive(false);
		}
		if (_viveRotate != null)
		{
			_viveRotate.enabled = false;
		}
		_activePanel = null;
	}

	void OnEnable()
	{
		if (_axisGizmo != null)
		{
			_axisGizmo.SetActive(true);
		}
		if (RotateGizmo != null)
		{
			RotateGizmo.SetActive(true);
		}
		if (_viveRotate != null)
		{
			_viveRotate.enabled = true;
		}
		_activePanel = this;
	}

	public override bool IsToolAvailable()
	{
		return UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ExploreMode;
	}

	public override bool IsButtonEnabled()
	{
		return Singleton<RemoteRegistrationManager>.Instance().CanMoveAround;
	}

	/// <summary>
	/// Z starts as the active axis, and instructions are hidden on touch screens.
	/// </summary>
	void Awake()
	{
		TabTitle = SM.T("Rotate", "Title showing the active tool is the rotate tool");
		RotateGizmo.SetActive(false);
		_viveRotate = GetComponent<TrackedRotateDisplay>();
		_viveRotate.enabled = false;

		XRotation.Active = YRotation.Active = false;
		ZRotation.Active = true;

		_axisGizmo = Instantiate(AxisGizmoTemplate);
		_axisGizmo.SetActive(false);

		_shouldShowInstructions = !UnitySingleton<InputManager>.Instance().IsTouchScreen;
		Instructions.SetActive(_shouldShowInstructions);
	}

	/// <summary>
	/// The holder is kept only as a BrunoModelHolder; offset and gizmo placement are worked out
	/// here and again on each tab selection.
	/// </summary>
	public void Attach(ModelHolder oModelHolder)
	{
		_modelHolder = oModelHolder as BrunoModelHolder;

		_modelOffset = GetModelOffset(_modelHolder);
		_UpdateRotateGizmoPosition();
	}

	void Start( )
	{

	}

	/// <summary>
	/// Nothing runs until a model is attached and a MainWindowPanel is found in the parents, and
	/// rotation pauses while that window is transforming.
	/// </summary>
	void Update()
	{
		if (_modelHolder == null)
		{
			return;
		}

		if (_mainWindow == null)
		{
			_mainWindow = GetComponentInParent<MainWindowPanel>();
		}

		if (_mainWindow == null || _mainWindow.IsTransforming)
		{
			return;
		}

		_ProcessGestures();

		// During a drag, a frame can apply both the gesture delta from _ProcessGestures and the
		// tracked rotation here.
		if (m_oStartPosition != null || _viveRotate.DidUpdateRotation)
		{
			float rotateDiff = _viveRotate.Rotation;

			// GetSide is true on the side the normal points to; the normal is the gizmo's up, so
			// seen from below the turn sense flips and is negated.
			if (!_rotateGizmoPlane.GetSide(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition()))
			{
				// Camera is behind, negate rotation
				rotateDiff *= -1.0f;
			}

			RotateModelUI(rotateDiff);
		}
	}

	/// <summary>
	/// Bounds centre scaled by the full model scale, with y dropped so the pivot stays at base
	/// height: centre (2,5,4) at scale 0.5 gives (1,0,2). An insertion point, when present,
	/// replaces it, keeping its own y.
	/// </summary>
	public static Vector3 GetModelOffset(BrunoModelHolder modelHolder)
	{
		Bounds bound = modelHolder.GetBoundBox().Bound;
		Vector3 modelCenterOffset = Vector3Utils.ComponentMultiply(bound.center, modelHolder.GetModelScaleFull());
		modelCenterOffset.y = 0;

		if (modelHolder.GetModel() is IInsertionPointProvider)
		{
			Vector3? insertionPoint = (modelHolder.GetModel() as IInsertionPointProvider).InsertionPoint;
			if (insertionPoint != null)
			{
				modelCenterOffset = Vector3Utils.ComponentMultiply(insertionPoint.Value, modelHolder.GetModelScaleFull());
			}
		}

		return modelCenterOffset;
	}

	public override void OnTabSelected(ITabItem previousTab)
	{
        AnalyticsManager.RecordScreen("RotateTab");

        // Recomputed on each selection so it matches the model's current bounds and scale;
        // OnEnable is called directly to show gizmos and mark this panel active.
        _modelOffset = GetModelOffset(_modelHolder);
		_UpdateRotateGizmoPosition();
		OnEnable();
	}

	public override void OnTabDeselected(ITabItem newTab)
	{
		OnDisable();
	}

	protected virtual void _ProcessGestures()
	{
		// Skipped entirely while multi-touch gestures are enabled.
		if (UnitySingleton<InputManager>.Instance().EnableMultiTouchGestures)
		{
			return;
		}

		// NaN marks a frame whose ray missed the gizmo plane.
		float hitAngle = float.NaN;
		float dist = 0;
		Ray currentRay = UnitySingleton<InputManager>.Instance().GetCurrentRay();
		Vector3? fingerPosition = UnitySingleton<InputManager>.Instance().GetFingerPosition();

		if (UnitySingleton<InputManager>.Instance().m_nInputMode == InputManager.INPUTMODE.Gaze && fingerPosition != null)
		{
			// In gaze mode, the ray does not emit from the head, instead make a new ray from the head to the finger position
			Vector3 cameraPos = UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition();
			currentRay = new Ray(cameraPos, (fingerPosition.Value - cameraPos).normalized);
		}
		
		if (_rotateGizmoPlane.Raycast(currentRay, out dist))
		{
			Vector3 currentLookDir = currentRay.GetPoint(dist) - RotateGizmo.transform.position;
			// Angle of the hit point around the gizmo centre within the plane, with normal × up at
			// 0 and _rotateGizmoPlaneUp at π/2, in radians.
			hitAngle = Mathf.Atan2(Vector3.Dot(_rotateGizmoPlaneUp, currentLookDir), Vector3.Dot(Vector3.Cross(_rotateGizmoPlane.normal, _rotateGizmoPlaneUp), currentLookDir));
		}

		// A press starts a drag only off the UI: it records the start point, resets tracked
		// rotation and the start hit angle.
		if (UnitySingleton<InputManager>.Instance().IsFingerPressed() && !UnitySingleton<CursorManager>.Instance().IsUIHit)
		{
			AnalyticsManager.StartEvent("RotateModel");
			m_oStartPosition = UnitySingleton<InputManager>.Instance().GetFingerPosition();
			_viveRotate.ResetRotation();
			_startHitAngle = hitAngle;
		}
		else if (UnitySingleton<InputManager>.Instance().IsFingerDown())
		{
			// Finger held but the drag began over UI, so nothing turns.
			if (m_oStartPosition == null)
			{
				return;
			}

			Vector3? endPosition = UnitySingleton<InputManager>.Instance().GetFingerPosition();
			if (endPosition == null)
			{
				_EndDrag();
				return;
			}

			// Fallback: horizontal angle between start and end points seen from the camera centre,
			// y zeroed so only yaw counts. A 10° sweep from +x toward +z gives cross.y below zero,
			// dns -1, delta +15.
			Transform cameraCenter = UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform();
			Vector3 startRay = m_oStartPosition.Value - cameraCenter.position;
			Vector3 endRay = endPosition.Value - cameraCenter.position;
			startRay.y = 0;
			endRay.y = 0;
			float angle = Vector3.Angle(startRay, endRay);
			float dns = Mathf.Sign(Vector3.Cross(startRay, endRay).y);
			float rotateDiff = angle * -dns * m_nScaleFactor;
			// The start moves on every frame, so each delta is per frame rather than cumulative.
			m_oStartPosition = endPosition;

			// If we are using a headset, don't decoupe position and rotation, instead use the rotation data
			if (!float.IsNaN(hitAngle) && !float.IsNaN(_startHitAngle))
			{
				rotateDiff = Mathf.DeltaAngle(0f, (_startHitAngle - hitAngle) * Mathf.Rad2Deg);
				_startHitAngle = hitAngle;
			}

			RotateModelUI(rotateDiff);
		}
		else
		{
			_EndDrag();
		}
	}

	/// <summary>
	/// The controller values and last values move with the model, so a later controller edit
	/// doesn't apply this turn again.
	/// </summary>
	public void RotateModelUI(float rotationDiff)
	{
		this.RotateModel(rotationDiff);
		_UpdateRotationUI(rotationDiff);
	}

	private void _UpdateRotationUI(float rotationDiff)
	{
		if (XRotation.Active)
		{
			_lastXRotation = XRotation.AxisValue = XRotation.AxisValue + rotationDiff;
		}
		if (YRotation.Active)
		{
			_lastYRotation = YRotation.AxisValue = YRotation.AxisValue + rotationDiff;
		}
		if (ZRotation.Active)
		{
			_lastZRotation = ZRotation.AxisValue = ZRotation.AxisValue + rotationDiff;
		}
	}

	/// <summary>
	/// Z is checked last, so it wins over X or Y, and is also used when none is active.
	/// </summary>
	public void RotateModel(float rotationDiff)
	{
		AxisController.AxisSelection axis = AxisController.AxisSelection.Z;
		if (XRotation.Active)
		{
			axis = AxisController.AxisSelection.X;
		}
		if (YRotation.Active)
		{
			axis = AxisController.AxisSelection.Y;
		}
		if (ZRotation.Active)
		{
			axis = AxisController.AxisSelection.Z;
		}

		RotateModel(rotationDiff, _modelHolder, _modelOffset, axis);
	}

	/// <summary>
	/// Static entry for callers without a tab reference; uses the enabled panel's axis, else Z, and
	/// updates its controllers only if a panel is active.
	/// </summary>
	public static void ApplyRotationDelta(float rotateDiff, ModelHolder modelHolder, Vector3 modelCenterOffset)
	{
		AxisController.AxisSelection axis = AxisController.AxisSelection.Z;
		if (_activePanel != null)
		{
			if (_activePanel.XRotation.Active)
			{
				axis = AxisController.AxisSelection.X;
			}
			if (_activePanel.YRotation.Active)
			{
				axis = AxisController.AxisSelection.Y;
			}
			if (_activePanel.ZRotation.Active)
			{
				axis = AxisController.AxisSelection.Z;
			}
		}

		RotateModel(rotateDiff, modelHolder, modelCenterOffset, axis);

		if (_activePanel != null)
		{
			_activePanel._UpdateRotationUI(rotateDiff);
		}
	}

	/// <summary>
	/// Controller X maps to the rotate object's right, Y to its forward, Z to its up; the delta is
	/// multiplied on the left, so it turns about that world-space direction.
	/// </summary>
	public static void RotateModel(float rotationDiff, ModelHolder modelHolder, Vector3 modelCenterOffset, AxisController.AxisSelection rotateAxis = AxisController.AxisSelection.Z)
	{
		Vector3 rotateGizmoAxis = Vector3.up;
		switch (rotateAxis)
		{
			case AxisController.AxisSelection.X:
				rotateGizmoAxis = modelHolder.GetRotateGameObject().transform.right;
				break;
			case AxisController.AxisSelection.Y:
				rotateGizmoAxis = modelHolder.GetRotateGameObject().transform.forward;
				break;
			case AxisController.AxisSelection.Z:
				rotateGizmoAxis = modelHolder.GetRotateGameObject().transform.up;
				break;
		}

		Quaternion newRotation = Quaternion.AngleAxis(rotationDiff, rotateGizmoAxis) * modelHolder.GetModelRotation();
		SetModelRotation(newRotation, modelHolder, modelCenterOffset);
	}

	/// <summary>
	/// Keeps the centre point fixed: with offset (1,0,0), position at origin and identity, centre
	/// is (1,0,0); after 180° about up the position becomes (2,0,0). Listeners are notified once,
	/// after both sets.
	/// </summary>
	public static void SetModelRotation(Quaternion newRotation, ModelHolder modelHolder, Vector3 modelCenterOffset)
	{
		Vector3 modelCenter = modelHolder.GetModelPosition() + modelHolder.GetModelRotation() * modelCenterOffset;
		modelHolder.SetModelPosition(modelCenter - newRotation * modelCenterOffset, false);
		modelHolder.SetModelRotation(newRotation, false);
		modelHolder._NotifyModelPositionChanged();
	}

	/// <summary>
	/// The gizmo sits at the model's centre and is parented under the model so it follows it; scale
	/// is reset after parenting.
	/// </summary>
	protected virtual void _UpdateRotateGizmoPosition()
	{
		var modelTransform = _modelHolder.GetRotateGameObject().transform;

		RotateGizmo.transform.position = modelTransform.position + modelTransform.rotation * _modelOffset;
		RotateGizmo.transform.SetParent(modelTransform, true);
		RotateGizmo.transform.localScale = Vector3.one;

		_axisGizmo.transform.position = RotateGizmo.transform.position;
		_axisGizmo.transform.rotation = modelTransform.rotation;
		_axisGizmo.transform.SetParent(RotateGizmo.transform.parent, true);

		if (UnitySingleton<InputManager>.Instance().IsTouchScreen)
		{
			// Make the rotate gizmo and all its children display on top of everything else
			int cursorLayer = Singleton<LayerCache>.Instance().m_nPanelCursorLayer;
			// Every child gets the layer, not just the root.
			foreach(Transform child in RotateGizmo.gameObject.GetComponentsInChildren<Transform>())
			{
				child.gameObject.layer = cursorLayer;
			}
		}

		_UpdateGizmoWithAxis();
	}

	/// <summary>
	/// The anchor is saved only when a drag was actually in progress.
	/// </summary>
	protected virtual void _EndDrag()
	{
		AnalyticsManager.EndEvent("RotateModel");

		if (m_oStartPosition == null)
		{
			return;
		}

		m_oStartPosition = null;
		_modelHolder.SaveAnchorOffset();
	}

	// Proper display for rotation vector
	private void _UpdateGizmoWithAxis()
	{
		if (XRotation.Active)
		{
			RotateGizmo.transform.rotation = Quaternion.FromToRotation(Vector3.up, _modelHolder.GetRotateGameObject().transform.right);
		}
		if (YRotation.Active)
		{
			RotateGizmo.transform.rotation = Quaternion.FromToRotation(Vector3.up, _modelHolder.GetRotateGameObject().transform.forward);
		}
		if (ZRotation.Active)
		{
			RotateGizmo.transform.rotation = Quaternion.FromToRotation(Vector3.up, _modelHolder.GetRotateGameObject().transform.up);
		}
		_rotateGizmoPlane.SetNormalAndPosition(RotateGizmo.transform.up, RotateGizmo.transform.position);
		_rotateGizmoPlaneUp = RotateGizmo.transform.forward;

		XRotation.AxisValue = YRotation.AxisValue = ZRotation.AxisValue = _lastXRotation = _lastYRotation = _lastZRotation = 0.0f;
	}

	/// <summary>
	/// Editing an inactive axis first selects it, which zeroes every value, then restores the typed
	/// value. Entering 30 turns the model 30°; then entering 45 turns it 15° more.
	/// </summary>
	public void OnXRotationUpdated(float newRotation)
	{
		if (!XRotation.Active)
		{
			XRotation.Active = true;
			OnXRotationActivated(true);
			XRotation.AxisValue = newRotation;
		}

		RotateModel(newRotation - _lastXRotation);
		_lastXRotation = newRotation;
	}

	public void OnYRotationUpdated(float newRotation)
	{
		if (!YRotation.Active)
		{
			YRotation.Active = true;
			OnYRotationActivated(true);
			YRotation.AxisValue = newRotation;
		}

		RotateModel(newRotation - _lastYRotation);
		_lastYRotation = newRotation;
	}

	public void OnZRotationUpdated(float newRotation)
	{
		if (!ZRotation.Active)
		{
			ZRotation.Active = true;
			OnZRotationActivated(true);
			ZRotation.AxisValue = newRotation;
		}

		RotateModel(newRotation - _lastZRotation);
		_lastZRotation = newRotation;
	}

	/// <summary>
	/// False puts X back to active, so an axis can't be switched off; true clears the other two.
	/// </summary>
	public void OnXRotationActivated(bool value)
	{
		if (!value)
		{
			XRotation.Active = true;
		}
		else
		{
			YRotation.Active = ZRotation.Active = false;
		}

		_UpdateGizmoWithAxis();
	}

	public void OnYRotationActivated(bool value)
	{
		if (!value)
		{
			YRotation.Active = true;
		}
		else
		{
			XRotation.Active = ZRotation.Active = false;
		}

		_UpdateGizmoWithAxis();
	}

	public void OnZRotationActivated(bool value)
	{
		if (!value)
		{
			ZRotation.Active = true;
		}
		else
		{
			XRotation.Active = YRotation.Active = false;
		}

		_UpdateGizmoWithAxis();
	}

	/// <summary>
	/// Returns the model to identity rotation about its centre offset and resets the gizmo and all
	/// values.
	/// </summary>
	public void OnReset()
	{
		XRotation.AxisValue = YRotation.AxisValue = ZRotation.AxisValue = _lastXRotation = _lastYRotation = _lastZRotation = 0.0f;
		SetModelRotation(Quaternion.identity, _modelHolder, _modelOffset);
		_UpdateGizmoWithAxis();
	}
}
