using System;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System.Collections.Generic;


public class AnchorModelTab : TabItemBase
{
	public enum PlacementMode
	{
		PositionOnly,
		PositionAndRotation,
		PositionAndRotationNoHold,
		PositionRotationAndScale,
		PositionAndScale,
	}
	
	public Text InstructionsText;
	
	public PlacementMode PlaceMode = PlacementMode.PositionRotationAndScale;
	
	public ABCursorTracker m_oABCursorTracker;
	public CursorStageShowBehaviour m_oCursorStageShowBehaviour;
	
	public LineRenderer m_oLineRenderer;
	
	protected bool m_bVoicePick;
	protected bool m_bVoiceHold;
	
	protected BrunoModelHolder _modelHolder;
	
	private Bounds _modelBounds;
	private int _modelHolderPrevLayer;
	
	private string _initialScale;
	
	private ITabItem _prevTab;

	private TrackedRotateDisplay _viveRotate;

	private SnapUtils.SnapMode _currSnap;
	// The corner, or the ends of the edge, of the last snap
	private Vector3 _snapPt1;
	private Vector3 _snapPt2;

	// The cursor the model follows (its tracker and its stage look)
	public GameObject AnchorCursor;

	// The model's full scale and rotation when tracking started, and its offset from pivot to
	// the centre of its bounds
	private Vector3 _initialScaleFull;
	private Quaternion _initialModelRotation;
	private Vector3 _modelOffset;

	// Where and how the model is anchored this frame, and the anchor last set before a hold
	private Vector3 m_oAnchorPosition;
	private Quaternion m_oAnchorRotation;
	private Vector3 _lastAnchorPositionSet;

	// The pose when a hold began
	private Vector3 _holdPos;
	private Quaternion _holdRot;

	public delegate void ModelPlaced(BrunoModelHolder model);
	public event ModelPlaced EventModelPlaced;
	
	public ITabItem PrevTab { get { return _prevTab; } }

	public AnchorModelTab()
	{
		_initialScaleFull = Vector3.one;
	}

	void Awake()
	{
        TabTitle = SM.T("Anchor", "Title text saying this section is for Anchoring model");
		_viveRotate = GetComponent<TrackedRotateDisplay>();
		_viveRotate.enabled = false;
		// The cursor is detached so it moves in world space independent of the UI. It is destroyed
		// with this tab.
		AnchorCursor.transform.SetParent(null);
	}

	void OnDestroy()
	{
		if (AnchorCursor != null)
		{
			Destroy(AnchorCursor);
			AnchorCursor = null;
		}
	}
	
	public void Attach(ModelHolder model)
	{
		_modelHolder = model as BrunoModelHolder;
		m_oABCursorTracker = AnchorCursor.GetComponentInChildren<ABCursorTracker>();
		m_oCursorStageShowBehaviour = AnchorCursor.GetComponentInChildren<CursorStageShowBehaviour>();
		// Line snapping is used only for non-touch input.
		m_oABCursorTracker.SnapMode = UnitySingleton<InputManager>.Instance().IsTouchScreen ? SnapUtils.SnapMode.None : SnapUtils.SnapMode.DiagLine;
		m_oABCursorTracker.gameObject.SetActive(false);
		m_oCursorStageShowBehaviour.gameObject.SetActive(false);
	}
	
	public override bool IsToolAvailable()
	{
		return UnitySingleton<RoomManager>.Instance().Mode == RoomManager.RoomMode.ExploreMode || _tabMenu is PlaceModelPalette;
	}

	public override bool IsButtonEnabled()
	{
		return Singleton<RemoteRegistrationManager>.Instance().CanMoveAround;
	}

	private void AnchorPanel_EventModelPlaced(BrunoModelHolder model)
	{
		_tabMenu.SelectTab(_prevTab);

		// Reattaching before reading m_RootTransform means the shared pose reflects the new
		// placement.
		UnitySingleton<BrunoCollaborationManager>.Instance().AttachToModel(model);
		
		var me = UnitySingleton<BrunoCollaborationManager>.Instance().Me();
		if (me != null)
		{
			me.PlacementPos = UnitySingleton<BrunoCollaborationManager>.Instance().m_RootTransform.position;
			me.PlacementRot = UnitySingleton<BrunoCollaborationManager>.Instance().m_RootTransform.rotation;
			me.PlacedModel = true;
		}
		var session = UnitySingleton<BrunoCollaborationManager>.Instance().SessionMgr;
		if (session != null)
		{
			session.NotifyAnchorPointChanged();
		}
	}

	public void OnVoiceOK()
	{
		m_bVoicePick = true;
	}
	
	public void OnVoiceHold()
	{
		m_bVoiceHold = true;
	}
	
	public override void OnTabSelected(ITabItem previousTab)
	{
		AnalyticsManager.RecordScreen("AnchorTab");
		
		// The current tab is remembered so that placing the model returns to it.
		_prevTab = _tabMenu.CurrentTab;
		
		if (_modelHolder != null)
		{
			// The collaboration root is detached while the model is moved and reattached on
			// placement or when the tab is deselected.
			UnitySingleton<BrunoCollaborationManager>.Instance().DetachFromModel();
			// This subscription is paired with the removal in OnTabDeselected. Without that
			// removal, reselecting the tab would add the handler twice.
			EventModelPlaced += AnchorPanel_EventModelPlaced;
			StartModelTracking();
			UnitySingleton<SurfaceObserverManager>.Instance().SetSpotlightModeOn();
			_viveRotate.enabled = true;
		}
		
		TabMenu.ShowContentBackground = false;
	}

	public override void OnTabDeselected(ITabItem newTab)
	{
		base.OnTabDeselected(newTab);

		if (_modelHolder != null)
		{
			UnitySingleton<BrunoCollaborationManager>.Instance().AttachToModel(_modelHolder);
			StopModelTracking();
			EventModelPlaced -= AnchorPanel_EventModelPlaced;
			UnitySingleton<SurfaceObserverManager>.Instance().SetRenderModeOff();
			_viveRotate.enabled = false;
		}
		
		TabMenu.ShowContentBackground = true;
	}
	
	public override PRIROVEXRaycastHit? OverrideRaycastHit(PRIROVEXRaycastHit? hitInfo)
	{
		return SnapRaycast(hitInfo);
	}
	
	private PRIROVEXRaycastHit? SnapRaycast(PRIROVEXRaycastHit? hitInfo)
	{
		// Note: Snapping here toggles on and off too often; it is useful though
		// for Hololens as the gaze cursor tends to move around a lot when using
		// gestures. Normally we'd use diag line (including corners) but it can be
		// too jittery for Hololens.
		PRIROVEXRaycastHit? snappedHitInfo = SnapUtils.SnapRaycast(hitInfo, SnapUtils.SnapMode.CornerLine, out _currSnap, out _snapPt1, out _snapPt2);
		return snappedHitInfo;
	}
	
	private void _ResetModelOffset()
	{
		_modelOffset = GetModelOffset(_modelHolder, _modelBounds, _initialScaleFull);
	}

    /// <summary>
    /// The Model Offset is a vector that needs to be applied to a model that has
    ///  been anchored. This Offset is used to adjust the position based on the
    /// user interactivity causing the model scaling to change. An example would be
    /// if you have wrapped rectangle around your model visually. When the user
    /// places the model onto a Table top via an Anchor. The bounds will change due
    /// to scaling or rotation. We need to find the difference from the center of
    /// the visual bounding box to the central pivot point of the object.
    ///
    /// It is a local space vector since the relationship is angle dependant.
    /// </summary>
    public static Vector3 GetModelOffset(ModelHolder modelHolder, Bounds modelBounds, Vector3 scaleFull)
	{
		Vector3 modelOffset = Vector3Utils.ComponentMultiply(modelBounds.center, scaleFull);
		modelOffset.y = 0;

		// An insertion point, when the model has one, replaces the bounds centre and keeps its y
		// component.
		if (modelHolder.GetModel() is IInsertionPointProvider)
		{
			Vector3? offset = (modelHolder.GetModel() as IInsertionPointProvider).InsertionPoint;
			if (offset.HasValue)
			{
				modelOffset = Vector3Utils.ComponentMultiply(offset.Value, scaleFull);
			}
		}

		return modelOffset;
	}

	public void StartModelTracking()
	{
		AnalyticsManager.StartEvent("AnchorModel");
		
		m_oABCursorTracker.gameObject.SetActive(true);

		_initialScale = _modelHolder.GetModelScaleText();
		_initialScaleFull = _modelHolder.GetModelScaleFull();
		_modelBounds = _modelHolder.GetBoundBox().Bound;
		_initialModelRotation = _modelHolder.GetModelRotation();

		_ResetModelOffset();

		Vector3 modelPosWithOffset = _modelHolder.GetModelPosition() + _modelHolder.GetModelRotation() * _modelOffset;

		m_oCursorStageShowBehaviour.transform.position = m_oABCursorTracker.transform.position = modelPosWithOffset;
		         
        _modelHolderPrevLayer = _modelHolder.gameObject.layer;
		// The model is moved to Ignore Raycast while tracking so the cursor cannot hit the model
		// it is carrying. The previous layer is put back on pick or when tracking stops.
		_modelHolder.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
		
		// TouchScreen models can be placed with one shot. No hold.
		if (UnitySingleton<InputManager>.Instance().EnableMultiTouchGestures)
		{
			PlaceMode = PlacementMode.PositionOnly;
		}

		switch (PlaceMode)
		{
			case PlacementMode.PositionOnly:
			case PlacementMode.PositionAndRotationNoHold:
				InstructionsText.text = SM.T("Tap to anchor model.");
				break;
			case PlacementMode.PositionAndRotation:
				InstructionsText.text = SM.T("Tap to anchor model. Pinch and drag to set rotation.");
				break;
			case PlacementMode.PositionRotationAndScale:
				InstructionsText.text = SM.T("Tap to anchor model. Pinch and drag to set rotation and scale.");
				break;
			case PlacementMode.PositionAndScale:
				InstructionsText.text = SM.T("Tap to anchor model. Pinch and drag to set scale.");
				break;
		}
		
		if (UnitySingleton<InputManager>.Instance().IsTouchScreen)
		{
			if (Palette != null)
			{
				(InstructionsText.transform.parent as RectTransform).anchoredPosition *= -1;
			}
			
			// On touch screens the cursor follows camera forward until the first finger press
			// clears this flag.
			m_oABCursorTracker.m_ForceUseCameraForward = true;
		}
		
		m_oABCursorTracker.m_eCastMode = ABCursorTracker.eCastMode.eSRMesh;
		m_oCursorStageShowBehaviour.Show(CursorStageShowBehaviour.eState.eTracking);
		
		// Any existing anchor is cleared so the model can move freely. A new one is set on pick.
		_modelHolder.ClearAnchor();
	}
	
	public void StopModelTracking()
	{
		// Only a started tracking has a layer to put back.
		if (_initialScale != null)
		{
			_modelHolder.gameObject.layer = _modelHolderPrevLayer;
		}
		_initialScale = null;
		_initialScaleFull = Vector3.one;

		AnalyticsManager.EndEvent("AnchorModel");

		m_oCursorStageShowBehaviour.Show(CursorStageShowBehaviour.eState.eNone);
	}

	private bool _didFingerPress;
	private bool _isPositionLocked;

	protected bool _UserHold()
	{
		if (UnitySingleton<InputManager>.Instance().IsFingerPressed())
		{
			_didFingerPress = true;
			
			// After the first touch, the cursor follows the finger ray instead of camera forward.
			m_oABCursorTracker.m_ForceUseCameraForward = false;
		}
		
		if (PlaceMode == PlacementMode.PositionOnly || PlaceMode == PlacementMode.PositionAndRotationNoHold)
		{
			return false;
		}
		
		if (UnitySingleton<InputManager>.Instance().IsFingerPressed())
		{
			_timeDown = Time.time;
			_isPositionLocked = true;
		}
		else if (_isPositionLocked && UnitySingleton<InputManager>.Instance().IsFingerDown() && Time.time - _timeDown > 0.25f)
		{
			return true;
		}
		
		// The voice hold flag is never cleared here, so once spoken it stays in hold mode.
		if (m_bVoiceHold)
		{
			return true;
		}
		
		return false;
	}

	protected bool _UserPick()
	{
		if (_didFingerPress && (!UnitySingleton<InputManager>.Instance().EnableMultiTouchGestures && UnitySingleton<InputManager>.Instance().IsFingerReleased() || UnitySingleton<InputManager>.Instance().EnableMultiTouchGestures && UnitySingleton<InputManager>.Instance().IsMultiTouchTapDetected()))
		{
			return true;
		}

		if (m_bVoicePick)
		{
			// A voice pick is consumed, so one command places the model only once.
			m_bVoicePick = false;
			return true;
		}
		return false;
	}

	public Vector3 LastAnchorPosition
	{
		get { return m_oAnchorPosition; }
	}
	
	private float _timeDown;
	private bool _isFirstHold = true;
	private Plane _holdPlane;

	private MainWindowPanel _mainWindow;

	private float _fingerDownTime;

	void Start()
	{
	}

	void Update()
	{
		// While the pointer is over UI, model tracking pauses so UI taps do not move or place the
		// model.
		if (!m_oABCursorTracker.m_ForceUseCameraForward && UnitySingleton<CursorManager>.Instance().IsUIHit)
		{
			return;
		}
		
		if (_mainWindow == null)
		{
			_mainWindow = GetComponentInParent<MainWindowPanel>();
		}
		
		if (_mainWindow != null && _mainWindow.IsTransforming)
		{
			return;
		}
		
		// _initialScale is null outside tracking, which stops the update between StopModelTracking
		// and the next start.
		if (_initialScale == null || m_oCursorStageShowBehaviour == null || m_oABCursorTracker == null)
		{
			return;
		}
		
		if (_modelHolder == null || _modelHolder.GetRotateGameObject() == null || _modelHolder.GetScaleGameObject() == null || _modelHolder.GetModel() == null || _modelHolder.GetModel().GetRootGameObject() == null)
		{
			return;
		}

		m_oCursorStageShowBehaviour.gameObject.transform.position = m_oABCursorTracker.gameObject.transform.position;
		m_oCursorStageShowBehaviour.gameObject.transform.rotation = m_oABCursorTracker.gameObject.transform.rotation;

		m_oAnchorPosition = m_oABCursorTracker.gameObject.transform.position;

		Vector3 gazePosition = UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().position;
		// The camera point is lifted to the anchor's height, so LookRotation yields a yaw-only
		// rotation facing away from the viewer.
		Vector3 cameraAtAnchorPoint = new Vector3(gazePosition.x, m_oAnchorPosition.y, gazePosition.z);

		m_oAnchorRotation = Quaternion.LookRotation(m_oAnchorPosition - cameraAtAnchorPoint);

		if (PlaceMode == PlacementMode.PositionOnly)
		{
			m_oAnchorRotation = _initialModelRotation;
		}

		// The tracked-controller yaw is added on top of the computed facing.
		m_oAnchorRotation = Quaternion.Euler(m_oAnchorRotation.eulerAngles + Vector3.up * _viveRotate.TotalRotation);

		// The rotated offset is subtracted, so the visual centre of the bounds, not the pivot,
		// lands on the cursor.
		Vector3 modelPosWithoutOffset = m_oAnchorPosition - m_oAnchorRotation * _modelOffset;

		Vector3? hitPosition = null;
		Vector3? planeSize = null;
		bool didHitPlane = false;

		Collider hitCollider = m_oABCursorTracker.m_oHitCollider;
		// A plane search runs only for box colliders, for planar spatial meshes, or for
		// multi-touch without camera-forward.
		if (hitCollider != null && (hitCollider is BoxCollider || hitCollider is MeshCollider && SurfaceObserverManager.AreMeshesPlanar) ||
			!m_oABCursorTracker.m_ForceUseCameraForward && UnitySingleton<InputManager>.Instance().EnableMultiTouchGestures)
		{
			Ray ray = UnitySingleton<InputManager>.Instance().GetCurrentRay();
			if (m_oABCursorTracker.m_ForceUseCameraForward)
			{
				ray = new Ray(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(), UnitySingleton<UnifiedCamera>.Instance().GetCameraForward());
			}
			// For multi touch, rotate based on the direction of the surface's plane
			// and the camera.
			else if (UnitySingleton<InputManager>.Instance().EnableMultiTouchGestures)
			{
				Vector3 modelP = _modelHolder.GetModelPosition() + _modelHolder.GetModelRotation() * _modelOffset;
				Vector3 n = (modelP - ray.origin);
				ray.direction = n.normalized;
				ray = new Ray(ray.origin, ray.direction);
			}
			
			didHitPlane = GetHitPlane(ray, hitCollider, out hitPosition, out planeSize);
		}
		
		if (UnitySingleton<InputManager>.Instance().EnableMultiTouchGestures)
		{
			// When multi touch hold, we don't want to rotate towards the surface's
			// plane. We want to hold as is.
			if (UnitySingleton<InputManager>.Instance().IsFingerDown())
			{
                _isPositionLocked = true;
            }

			if(!m_oABCursorTracker.m_ForceUseCameraForward)
			{
				modelPosWithoutOffset = _modelHolder.GetModelPosition();
				_initialModelRotation = m_oAnchorRotation = _modelHolder.GetModelRotation();

				if (!_isPositionLocked)
				{
					if (didHitPlane && hitPosition != null)
					{
						modelPosWithoutOffset = hitPosition.Value - _modelHolder.GetModelRotation() * _modelOffset;
					}
				}
			}
		}

		if (didHitPlane && !_isPositionLocked)
		{
			float scale = GetScaleOnPlane(planeSize.Value, _modelBounds);

			// User can also just place the model rather than rotating and resizing it.
			if (PlaceMode != PlacementMode.PositionOnly)
			{
                float origScale = ScaleUtils.ScaleTextToFloat(_initialScale);
                // The scale eases 20% of the way toward the surface fit each frame. It snaps once
                // within 0.01 so it settles instead of creeping. Example: from 1 toward 0.5 gives
                // 0.9, then 0.82, and so on.
                float newScale = Mathf.Lerp(origScale, scale, 0.2f);
                if (Mathf.Abs(newScale - scale) < 0.01f)
                {
                    newScale = scale;
                }

                _initialScale = ScaleUtils.ScaleFloatToText(newScale);
				_initialScaleFull = newScale * Vector3.one;

				_modelHolder.SetModelScale(_initialScale, false);
				// The offset is scaled, so it has to be recomputed after every scale change.
				_ResetModelOffset();
			}
		}
		else if (_isPositionLocked && UnitySingleton<InputManager>.Instance().IsFingerReleased())
		{
			// Records the release time that the 0.5 s unlock check measures from.
			_fingerDownTime = Time.time;
		}
		else if(_isPositionLocked && !UnitySingleton<InputManager>.Instance().IsFingerDown() && Time.time - _fingerDownTime > 0.5f)
		{
			_isPositionLocked = false;
			_fingerDownTime = 0f;
			// The next hold captures its own pose.
			_isFirstHold = true;
		}

		bool hold = _UserHold();
		bool pick = _UserPick();
		
		if (!_isPositionLocked)
		{
			_lastAnchorPositionSet = m_oAnchorPosition;

			switch (PlaceMode)
			{
				case PlacementMode.PositionOnly:
					_modelHolder.SetModelPosition(modelPosWithoutOffset, true);
					_modelHolder.SetModelRotation(m_oAnchorRotation, false);
					break;
				case PlacementMode.PositionAndRotation:
				case PlacementMode.PositionAndRotationNoHold:
					_modelHolder.SetModelPosition(modelPosWithoutOffset, false);
					_modelHolder.SetModelRotation(m_oAnchorRotation, false);
					_modelHolder._NotifyModelPositionChanged();
					break;
				case PlacementMode.PositionRotationAndScale:
				case PlacementMode.PositionAndScale:
					_modelHolder.SetModelPosition(modelPosWithoutOffset, m_oAnchorRotation, _initialScale);
					_modelHolder._NotifyModelPositionChanged();
					break;
			}
		}
		// Tweak scale
		else if (hold)
		{
			if (_isFirstHold)
			{
				// The first hold frame captures the pose that later drags are measured from.
				_holdPos = _lastAnchorPositionSet;
				_holdRot = _modelHolder.GetModelRotation();
				// The hold plane is horizontal through the locked anchor. Finger rays are
				// projected onto it so dragging stays at surface height.
				_holdPlane = new Plane(Vector3.up, _holdPos);
				
				_isFirstHold = false;

				float helpWidth = 500;

				switch (PlaceMode)
				{
					case PlacementMode.PositionAndRotation:
						InstructionsText.text = SM.T("Move hand to set rotation. Release pinch to finish.");
						break;
					case PlacementMode.PositionRotationAndScale:
						InstructionsText.text = SM.T("Move hand to set rotation and scale. Release pinch to finish.");
						helpWidth = 550;
						break;
					case PlacementMode.PositionAndScale:
						InstructionsText.text = SM.T("Move hand to set scale. Release pinch to finish.");
						break;
				}

				(transform as RectTransform).sizeDelta = new Vector2(helpWidth, 30);
			}

			// Get the position of the user's finger (or cursor)
			var holdPos = m_oAnchorPosition;
			Vector3? padlockPos = UnitySingleton<InputManager>.Instance().GetFingerPosition();
			if (padlockPos != null)
			{
				// Take the drag direction from the position the finger is pressed,
				// not the current anchor position (which gets locked in place).
				Vector3 dir = padlockPos.Value - UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition();
				Ray ray = new Ray(UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition(), dir.normalized);

				float distance = 0;
				if (_holdPlane.Raycast(ray, out distance))
				{
					holdPos = ray.origin + ray.direction * distance;
				}
			}

			Vector3 dragDelta = (holdPos - _holdPos);
			// Only horizontal movement counts, so the drag stays level with the hold plane.
			dragDelta.y = 0;
			// The drag runs from the model centre to an edge, so doubling it gives a full width.
			// Dividing by the model's unscaled width turns it into a scale. Example: a 0.5 drag on
			// a 1-wide model gives scale 1.
			float factor = dragDelta.magnitude * 2.0f;
			// Zero-width bounds fall back to scale 1 to avoid dividing by zero.
			float scaleAmount = _modelBounds.size.x == 0f ? 1f : factor / _modelBounds.size.x;
			float currScale = _modelHolder.GetModelScale();
			if (Mathf.Abs(currScale - scaleAmount) > 0.001f)
			{
				// The scale moves toward the target at a rate tied to frame time, so the change
				// looks smooth at any frame rate.
				scaleAmount = Mathf.Lerp(currScale, scaleAmount, 4 * Time.deltaTime);
			}

			// Turns the model so its local +x axis points along the horizontal drag direction.
			Quaternion rotation = Quaternion.FromToRotation(Vector3.right, dragDelta.normalized);

			switch (PlaceMode)
			{
				case PlacementMode.PositionAndRotation:
					_modelHolder.SetModelPosition(_holdPos - rotation * _modelOffset, false);
					_modelHolder.SetModelRotation(rotation, false);
					_modelHolder._NotifyModelPositionChanged();
					break;
				case PlacementMode.PositionRotationAndScale:
					_modelHolder.SetModelPosition(_holdPos - rotation * _modelOffset * scaleAmount, rotation, ScaleUtils.ScaleFloatToText(scaleAmount));
					_modelHolder._NotifyModelPositionChanged();
					break;
				case PlacementMode.PositionAndScale:
					_modelHolder.SetModelPosition(_holdPos - _holdRot * (_modelOffset * scaleAmount), _holdRot, ScaleUtils.ScaleFloatToText(scaleAmount));
					_modelHolder._NotifyModelPositionChanged();
					break;
			}
		}

		if (pick)
		{
			_modelHolder.gameObject.layer = _modelHolderPrevLayer;
			
			// The anchor is reset before saving its offset, so the saved offset matches the final
			// pose.
			_modelHolder.ResetAnchor();
			_modelHolder.SaveAnchorOffset();
			
			FireModelPlaced();
		}
	}

	public static float GetScaleOnPlane(Vector3 planeSize, Bounds modelBounds)
	{
		// Fits the model's footprint inside the surface, using the tighter of the two axes.
		// Example: a 1.2 x 0.8 plane and a model 2 wide and 1 deep give min(0.6, 0.8) = 0.6.
		float scaleAmount = Mathf.Min(planeSize.x / (2f * modelBounds.extents.x), planeSize.z / (2f * modelBounds.extents.z));
		// The result is clamped to 0.0001..1, so models are only ever shrunk to fit, never
		// enlarged. A zero extent divides to infinity and clamps to 1.
		scaleAmount = Mathf.Max(scaleAmount, 0.0001f);
		scaleAmount = Mathf.Min(scaleAmount, 1);
		return scaleAmount;
	}

	public static bool GetHitPlane(Ray oRay, Collider hitCollider, out Vector3? hitPosition, out Vector3? planeSize)
	{
		bool didHitPlane = false;

		float bestScale = 0;
		// Spatial-mesh hits are gathered up to 100 units along the ray.
		RaycastHit[] hits =
            Physics.RaycastAll(oRay,
                               100,
                               Singleton<LayerCache>.Instance().m_nRayCastMaskMesh);

        //
        // If we have a new Type of surface to check you can add it here. Just know
        // That this is storing all the mesh hits and checking for the best surface
        // to use. But it is also a very slow process. 
        // 
        List<Collider> allHits = new List<Collider>();
        // Where the ray meets each candidate, in the same order.
        List<Vector3?> allPoints = new List<Vector3?>();
		hitPosition = null;
		planeSize = null;
		// The cursor's own collider joins the candidates only without multi-touch. Raycast hits
		// follow it in the list.
		if (hitCollider != null && !UnitySingleton<InputManager>.Instance().EnableMultiTouchGestures)
		{
			allHits.Add(hitCollider);
			RaycastHit ownHit;
			allPoints.Add(hitCollider.Raycast(oRay, out ownHit, 100) ? ownHit.point : (Vector3?)null);
		}
		if (hits != null)
		{
			allHits.AddRange(hits.Select(h => h.collider));
			allPoints.AddRange(hits.Select(h => (Vector3?)h.point));
		}

		for (int iHit = 0; iHit < allHits.Count; iHit++) 
		{
			Collider bestCollider = allHits[iHit];

			if (bestCollider == null)
				continue;

			if (bestCollider is BoxCollider)
			{
				BoxCollider boxCollider = bestCollider as BoxCollider;
				Vector3 scale = boxCollider.transform.lossyScale;
				// The area uses the world-space size, so a scaled parent counts toward the surface
				// size.
				float boxCollierSurface = boxCollider.size.x * scale.x * (boxCollider.size.z * scale.z);

				if (boxCollierSurface > bestScale)
				{
					bestScale = boxCollierSurface;
					planeSize = Vector3Utils.ComponentMultiply(boxCollider.size, scale);
					hitPosition = allPoints[iHit];
				}
			}

			if (bestCollider is MeshCollider && SurfaceObserverManager.AreMeshesPlanar)
			{
				MeshCollider meshCollider = bestCollider as MeshCollider;
				Bounds bounds = meshCollider.bounds;

				float meshColiderSurface = bounds.size.x * bounds.size.z;
				
				if (meshColiderSurface > bestScale)
				{
					bestScale = meshColiderSurface;
					planeSize = bounds.size;
					hitPosition = allPoints[iHit];
				}
			}
		}

		// Only a candidate with positive area counts as a plane, so degenerate colliders are
		// ignored.
		if (bestScale > 0)
			didHitPlane = true;

		return didHitPlane;
	}

	public void FireModelPlaced()
	{
		if (EventModelPlaced != null)
		{
			EventModelPlaced(_modelHolder);
		}
	}
}
