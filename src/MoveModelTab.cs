/*
 * Moves a loaded model by finger or controller drags, by typed axis values, or by undo, with the
 * motion limited to whichever X/Y/Z axes are active on a gizmo placed at the centre of the model's
 * bounds. Attach stores the holder and snaps the gizmo to the model. Update turns input into drags
 * and touchpad rotation, and LateUpdate then refreshes the axis readouts and instruction panels
 * from the gizmo. Each drag start and each axis edit pushes the previous position onto an undo
 * stack. While axis placement is on, the gizmo follows the pointer until a release.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MoveModelTab : TabItemBase {
	public AxisController XAxis;
	public AxisController YAxis;
	public AxisController ZAxis;
	public Toggle PositionAxis;
	public Selectable ResetButton;
	public Selectable UndoButton;
	public GameObject MoveGizmoPrefab;
	public GameObject Instructions;
	public GameObject StandardInstructions;
	public GameObject PositionAxisInstructions;

	/// <summary>
	/// Multiplies the finger delta during a drag; at 1 the model moves the same world distance as
	/// the finger point.
	/// </summary>
	protected float m_nScaleFactor = 1.0f;
	protected BrunoModelHolder m_oModelHolder;
	protected TrackedRotateDisplay _viveRotate;
	private MoveGizmo _moveGizmo;
	private bool _isPlacingAxis = false;
	private bool _isForcingCameraForward = false;
	/// <summary>
	/// False on touch screens; then the instruction panel only shows while the axis is being
	/// placed.
	/// </summary>
	private bool _shouldShowInstructions = true;
	private MainWindowPanel _mainWindow;
	/// <summary>
	/// The last model-to-gizmo offset written to the readouts, so they are only rewritten when it
	/// changes by more than 0.001.
	/// </summary>
	private Vector3 _lastOffset = Vector3.zero;
	// From the model's pivot to the centre of its bounds, in the model's space
	private Vector3 _modelOffset;
	// The model's position and the hit point when a drag started; null while not dragging
	private Vector3? m_oStartingModelPosition;
	private Vector3? m_oStartPosition;

	/// <summary>
	/// The instance set by the latest OnEnable; any instance's OnDisable clears it, and
	/// ApplyMovementDelta reads it to apply axis locking.
	/// </summary>
	private static MoveModelTab _activePanel = null;
	public static bool IsPanelActive {
		get { return _activePanel != null; }
	}

	void Awake() {
		TabTitle = SM.T( "Move", "Title showing the move tool is active" );
		_viveRotate = GetComponent<TrackedRotateDisplay>();
		_viveRotate.enabled = false;

		// The gizmo is a separate scene object owned by this tab and destroyed in OnDestroy; it
		// stays hidden until OnEnable.
		_moveGizmo = Instantiate(MoveGizmoPrefab).GetComponent<MoveGizmo>();
		_moveGizmo.gameObject.SetActive(false);

		_shouldShowInstructions = !UnitySingleton<InputManager>.Instance().IsTouchScreen;
		Instructions.SetActive(_shouldShowInstructions);
	}

	public void Attach( ModelHolder oModelHolder ) {
		m_oModelHolder = oModelHolder as BrunoModelHolder;
		// The offset must be set before _SetGizmoToModelAxis, which uses it to find the bounds
		// centre.
		_modelOffset = RotateModelTab.GetModelOffset( m_oModelHolder );

		_SetGizmoToModelAxis();
		PositionAxis.isOn = false;
	}

	void _SetGizmoToModelAxis() {
		// Pivot plus the rotated offset gives the world bounds centre: a model at (1,0,0) with no
		// rotation and offset (0,2,0) puts the gizmo at (1,2,0).
		_moveGizmo.transform.position = m_oModelHolder.GetModelPosition() + m_oModelHolder.GetModelRotation() * _modelOffset;
		_moveGizmo.transform.rotation = m_oModelHolder.GetModelRotation();
	}

	public override bool IsToolAvailable() {
		return (UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ExploreMode);
	}

	public override bool IsButtonEnabled() {
		// restrict to the leader and tour presenter for collab rooms
		return Singleton<RemoteRegistrationManager>.Instance().CanMoveAround;
	}

	public override void OnTabSelected(ITabItem previousTab) {
		AnalyticsManager.RecordScreen("MoveTab");
		_modelOffset = RotateModelTab.GetModelOffset(m_oModelHolder);
		_viveRotate.enabled = true;
		// Reselecting the tab mid-placement cancels placement and restores multi-touch gestures.
		if (PositionAxis.isOn && _isPlacingAxis) {
			_isPlacingAxis = false;
			PositionAxis.isOn = false;
			UnitySingleton<InputManager>.Instance().ResetMultiTouchGestures();
		}
		// A user-placed axis keeps its gizmo where it was; otherwise the gizmo snaps back to the
		// model.
		if (!PositionAxis.isOn) {
			_SetGizmoToModelAxis();
		}
	}

	public override void OnTabDeselected(ITabItem newTab)
	{
		// Deselection runs the same cleanup as disabling, which hides the gizmo and clears the
		// active panel.
		OnDisable();
	}

	void OnEnable() {
		if(_viveRotate != null)
				_viveRotate.enabled = true;
		if (_moveGizmo != null)
			_moveGizmo.gameObject.SetActive(true);
		_activePanel = this;
	}

	void OnDisable() {
		if(_viveRotate != null)
				_viveRotate.enabled = false;
		if (_moveGizmo != null)
			_moveGizmo.gameObject.SetActive(false);
		if (_isPlacingAxis) {
			UnitySingleton<InputManager>.Instance().ResetMultiTouchGestures();
		}
		_activePanel = null;
	}

	void Start() {
	}

	void OnDestroy() {
		if (_moveGizmo != null) {
			Destroy(_moveGizmo.gameObject);
			_moveGizmo = null;
		}
	}

	/// <summary>
	/// Touchpad rotation baseline, pin distance (NaN means no pin) and tap timer (0 means no press
	/// is being timed).
	/// </summary>
	float _startRotation;
	float _pinDistance = float.NaN;
	float _tapDownStart = 0.0f;
	void Update() {
		// don't do anything if model is not yet present.  Avoids errors while loading
		if (m_oModelHolder == null) {
			return;
		}

		// only do gestures in the main window
		if (_mainWindow == null) {
			_mainWindow = GetComponentInParent<MainWindowPanel>();
		}
		// Gestures pause while the main window is itself being transformed.
		if (_mainWindow == null || _mainWindow.IsTransforming) {
			return;
		}

		_ProcessGestures();
	}

	void LateUpdate() {
		if (m_oModelHolder == null) {
			return;
		}
		// Runs after Update, so the readouts show this frame's drag.
		_ProcessGizmo();
	}

	void _ProcessGizmo() {
		Vector3 modelPivotPos = m_oModelHolder.GetModelPosition() + m_oModelHolder.GetModelRotation() * _modelOffset;
		Vector3 offset = modelPivotPos - _moveGizmo.transform.position;
		if (Vector3.Distance(_lastOffset, offset) > 0.001f) {
			// Readouts are the offset projected onto the gizmo axes; Y uses forward and Z uses up.
			// With an unrotated gizmo and the model centre 0.5 above it, Z reads 0.5 and X and Y
			// read 0.
			XAxis.AxisValue = Vector3.Dot(_moveGizmo.transform.right, offset);
			YAxis.AxisValue = Vector3.Dot(_moveGizmo.transform.forward, offset);
			ZAxis.AxisValue = Vector3.Dot(_moveGizmo.transform.up, offset);
			_lastOffset = offset;
		}

		// During placement the target is at UI distance along the pointer ray, or straight ahead
		// of the camera when forced forward. The gizmo moves 20% of the way there each frame and
		// turns only about the vertical axis to face away from the camera.
		if (_isPlacingAxis) {
			Ray mouseRay = UnitySingleton<InputManager>.Instance().GetCurrentRay();
			Vector3 newPos = mouseRay.GetPoint(BumpDistance.GetUiDistance());
			if (_isForcingCameraForward) {
				newPos = UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition() + BumpDistance.GetUiDistance()*UnitySingleton<UnifiedCamera>.Instance().GetCameraForward();
			}
			float lerpScale = 0.2f;
			_moveGizmo.transform.position = Vector3.Lerp(_moveGizmo.transform.position, newPos, lerpScale);
			var lookRot = Quaternion.LookRotation(_moveGizmo.transform.position - UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition());
			_moveGizmo.transform.rotation = Quaternion.Lerp(
				_moveGizmo.transform.rotation, 
				Quaternion.Euler(0.0f, lookRot.eulerAngles.y, 0.0f), lerpScale); ;
		}

		// Each panel is toggled only when it disagrees with the current mode, not every frame.
		if (StandardInstructions.activeInHierarchy == _isPlacingAxis) {
			StandardInstructions.SetActive(!_isPlacingAxis);
			Instructions.SetActive(!_isPlacingAxis && _shouldShowInstructions);
		}
		if (PositionAxisInstructions.activeInHierarchy != _isPlacingAxis) {
			PositionAxisInstructions.SetActive(_isPlacingAxis);
			Instructions.SetActive(_isPlacingAxis || _shouldShowInstructions);
		}
	}

	protected virtual void _ProcessGestures() {
		if (_isPlacingAxis) {
			// A release off the UI ends placement. When forced forward on a touch screen, a press
			// held over 0.25 s off the UI releases the forcing, so the gizmo then follows the
			// finger ray.
			if ( ( UnitySingleton<InputManager>.Instance().IsFingerReleased() ) && !UnitySingleton<CursorManager>.Instance().IsUIHit ) {
				_isPlacingAxis = false;
				_tapDownStart = 0.0f;
				UnitySingleton<InputManager>.Instance().ResetMultiTouchGestures();
			}
			if (_isForcingCameraForward && UnitySingleton<InputManager>.Instance().IsFingerPressed() && !UnitySingleton<CursorManager>.Instance().IsUIHit) {
				_tapDownStart = Time.time;
			}
			if (_isForcingCameraForward && UnitySingleton<InputManager>.Instance().IsFingerDown() && _tapDownStart != 0.0f && 
				(Time.time - _tapDownStart) > 0.25f && !UnitySingleton<CursorManager>.Instance().IsUIHit) {
				_isForcingCameraForward = false;
				_tapDownStart = 0.0f;
			}
			return;
		} else if (UnitySingleton<InputManager>.Instance().EnableMultiTouchGestures) {
			return;
		}

		// A touchpad press resets the rotation baseline; while it is held, each updated rotation
		// turns the model through RotateModelTab.
		if(UnitySingleton<InputManager>.Instance().IsTouchPadPressed()) {
			_startRotation = m_oModelHolder.GetModelRotation().eulerAngles.y;
			_viveRotate.ResetRotation();
			return;
		}
		else if(UnitySingleton<InputManager>.Instance().IsTouchPadDown() && _viveRotate.DidUpdateRotation) {
			RotateModelTab.RotateModel( _viveRotate.Rotation , m_oModelHolder , _modelOffset , AxisController.AxisSelection.Z );
		}

		if(UnitySingleton<InputManager>.Instance().IsFingerPressed()) {
			if (!UnitySingleton<CursorManager>.Instance().IsUIHit) {
				AnalyticsManager.StartEvent("MoveModel");

				// A press off the UI starts a drag and saves an undo snapshot. With a tracked
				// controller and a cursor hit, the hit point becomes the start point, pinned at
				// its distance along the ray; otherwise the finger position is used and there is
				// no pin.
				m_oStartingModelPosition = m_oModelHolder.GetModelPosition();

				// if the left hand controller is in use, and there's a hit, we want to capture that as a pin position
				Vector3? hitPos = UnitySingleton<CursorManager>.Instance().CursorPosition;
				if (UnitySingleton<InputManager>.Instance().TrackedObject != null && hitPos != null && m_oStartingModelPosition != null) {
					m_oStartPosition = hitPos;
					_pinDistance = Vector3.Distance(UnitySingleton<InputManager>.Instance().GetCurrentRay().origin, hitPos.GetValueOrDefault());
				} else {
					_pinDistance = float.NaN;
					m_oStartPosition = UnitySingleton<InputManager>.Instance().GetFingerPosition();
				}

				_SaveModelPositionForUndo();
				return;
			}
		}

		// No drag is in progress.
		if(m_oStartPosition == null) {
			return;
		}

		if(!UnitySingleton<InputManager>.Instance().IsFingerDown()) {
			_EndDrag();
			return;
		}

		Vector3? currentCursorPos = UnitySingleton<InputManager>.Instance().GetFingerPosition();
		if(currentCursorPos == null) {
			_EndDrag();
			return;
		}

		// The scaled finger delta is projected onto the active axes. With only X active and an
		// unrotated gizmo, a move of (0.3,0.2,0) adds (0.3,0,0) to the start position.
		Vector3 modelPosDiff = currentCursorPos.Value - m_oStartPosition.Value;
		modelPosDiff *= m_nScaleFactor;

		Vector3 newModelPosition = m_oStartingModelPosition.Value + _LockToAxis(modelPosDiff);
		// With a pin, the point on the current ray at the pinned distance, minus the start hit, is
		// projected onto each active gizmo axis. This result replaces the finger-based one.
		if (!float.IsNaN(_pinDistance)) {
			// if we have a pin, we want to lock all the axes that are currently active
			Ray curRay = UnitySingleton<InputManager>.Instance().GetCurrentRay();
			bool[] activeAxes = { XAxis.Active, YAxis.Active, ZAxis.Active };
			// create planes perpendicular to the active axes of movement
			Vector3 gizmoPos = _moveGizmo.transform.position;
			Transform gizTransform = _moveGizmo.transform;
			Plane[] perpPlanes = { new Plane(gizTransform.right, gizmoPos), new Plane(gizTransform.forward, gizmoPos), new Plane(gizTransform.up, gizmoPos) };
			// from these planes, find the combined perpendicular axes resulting from the active movement axes
			Vector3 pinMoveAmount = curRay.GetPoint(_pinDistance) - m_oStartPosition.Value;
			Vector3 perpAxis = Vector3.zero;
			for (int i = 0; i < 3; ++i) {
				if (activeAxes[i]) {
					perpAxis += perpPlanes[i].normal * Vector3.Dot(perpPlanes[i].normal, pinMoveAmount);
				}
			}
			newModelPosition = m_oStartingModelPosition.Value + perpAxis;
		}
		// smooth the interaction in 3d mode
		newModelPosition = Vector3.Slerp(m_oModelHolder.GetModelPosition(), newModelPosition, 0.3f);
		m_oModelHolder.SetModelPosition(newModelPosition, true);
	}

	protected virtual void _EndDrag() {
		// The analytics event is ended even when no drag was recorded; the clearing and anchor
		// save only follow a real drag.
		AnalyticsManager.EndEvent("MoveModel");

		if(m_oStartPosition == null) {
			return;
		}

		m_oStartPosition = null;
		m_oStartingModelPosition = null;

		m_oModelHolder.SaveAnchorOffset();
	}

	// used by MeasurementMove to move a model without freehand moving
	public static void ApplyMovementDelta(Vector3 modelPosDiff, ModelHolder modelHolder) {
		// lock all axes
		if (_activePanel != null) {
			// With no active panel, the delta is applied without axis locking.
			modelPosDiff = _activePanel._LockToAxis(modelPosDiff);
		}

		modelHolder.SetModelPosition(modelHolder.GetModelPosition() + modelPosDiff, false);
	}

	public void OnPositionAxis(bool newValue) {
		if(newValue) {
			_isPlacingAxis = true;
			// Touch screens start placement with the gizmo held in front of the camera until a
			// long press.
			if (UnitySingleton<InputManager>.Instance().IsTouchScreen) {
				_isForcingCameraForward = true;
			}
			UnitySingleton<InputManager>.Instance().DisableMultiTouchGestures();
		} else {
			_isPlacingAxis = false;
			UnitySingleton<InputManager>.Instance().ResetMultiTouchGestures();
			// Turning placement off snaps the gizmo back to the model and zeroes the readouts.
			_SetGizmoToModelAxis();
			OnReset();
		}
	}

	void _UpdateGizmoWithAxis() {
		_moveGizmo.XAxisActive = XAxis.Active;
		_moveGizmo.YAxisActive = YAxis.Active;
		_moveGizmo.ZAxisActive = ZAxis.Active;
	}

	public void OnReset() {
		XAxis.AxisValue = YAxis.AxisValue = ZAxis.AxisValue = 0.0f;

		_UpdateResetState();
		_UpdateUndoState();
	}

	/// <summary>
	/// Holds the positions from before each drag and each axis edit, newest on top; OnUndo pops one
	/// per call.
	/// </summary>
	private Stack<Vector3> _modelPositionStack = new Stack<Vector3>();
	public void OnUndo() {
		if(_modelPositionStack.Count > 0) {
			m_oModelHolder.SetModelPosition(_modelPositionStack.Pop(), false);
		}

		OnReset();
	}

	void _SaveModelPositionForUndo() {
		_modelPositionStack.Push(m_oModelHolder.GetModelPosition());
		_UpdateUndoState();
	}

	void _UpdateResetState() {
		// Reset is usable only while any readout is non-zero.
		ResetButton.SetInteractable( XAxis.AxisValue != 0.0f || YAxis.AxisValue != 0.0f || ZAxis.AxisValue != 0.0f );
	}

	void _UpdateUndoState() {
		UndoButton.SetInteractable( _modelPositionStack.Count > 0 );
	}

	void _ApplyModelPositionOffset() {

		_SaveModelPositionForUndo();

		// Inverse of _ProcessGizmo: readouts along gizmo axes are added to the gizmo position, and
		// the rotated offset is subtracted to turn the bounds centre back into a pivot. With the
		// gizmo at the origin, X=2, no rotation and offset (0,1,0), the pivot goes to (2,-1,0).
		Vector3 newModelPosition = Vector3.zero;
		newModelPosition += _moveGizmo.transform.right * XAxis.AxisValue;
		newModelPosition += _moveGizmo.transform.forward * YAxis.AxisValue;
		newModelPosition += _moveGizmo.transform.up * ZAxis.AxisValue;

		m_oModelHolder.SetModelPosition(_moveGizmo.transform.position + newModelPosition - m_oModelHolder.GetModelRotation() * _modelOffset, false);
		m_oModelHolder.SaveAnchorOffset();
		_UpdateResetState();
	}

	// locks a vector to our move axis
	Vector3 _LockToAxis(Vector3 origVector) {
		// Sums the projections onto each active gizmo axis; with no axis active the result is zero
		// and the model does not move.
		Vector3 lockedVector = Vector3.zero;
		if ( XAxis.Active ) {
			lockedVector += _moveGizmo.transform.right * Vector3.Dot(_moveGizmo.transform.right, origVector);
		}
		if ( YAxis.Active ) {
			lockedVector += _moveGizmo.transform.forward * Vector3.Dot(_moveGizmo.transform.forward, origVector);
		}
		if ( ZAxis.Active ) {
			lockedVector += _moveGizmo.transform.up * Vector3.Dot(_moveGizmo.transform.up, origVector);
		}
		return lockedVector;
	}

	/// <summary>
	/// Each change handler ignores its value and rebuilds the position from all three readouts.
	/// </summary>
	public void OnXAxisChange(float newValue) {
		_ApplyModelPositionOffset();
	}

	public void OnXAxisToggled(bool isActive) {
		_UpdateGizmoWithAxis();
	}

	public void OnYAxisChange(float newValue) {
		_ApplyModelPositionOffset();
	}

	public void OnYAxisToggled(bool isActive) {
		_UpdateGizmoWithAxis();
	}

	public void OnZAxisChange(float newValue) {
		_ApplyModelPositionOffset();
	}

	public void OnZAxisToggled(bool isActive) {
		_UpdateGizmoWithAxis();
	}
}
