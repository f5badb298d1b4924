/*
 * Places one model under two hosts and animates them: a rotation host parented to this object
 * carries position and rotation, and a dynamic host inside it carries a uniform scale. Positions
 * in and out are in units of this object's x scale, since setters multiply by localScale.x and
 * GetModelPosition divides by it. Each Transition method records start, target, start time and
 * duration, and Update interpolates each running channel per frame until its time is up. Scale
 * changes disable child colliders first and re-enable them a frame at a time afterwards. Leaving
 * explore mode for immersive mode saves the explore transform.
 */
using System.Collections;
using UnityEngine;
using Brimeto.Core;
using System;

public partial class ModelHolder : MonoBehaviour
{
	/// <summary>
	/// Duration in seconds that SetImmersiveMode gives its scale and rotation transitions; its
	/// position transition uses the caller's animationTime instead.
	/// </summary>
	public float Transitiontime = 1.0f;
	public delegate void ModelSceneChanged( string modelID, string sSceneName );
	public delegate void ModelPositionChanged( string modelID, Vector3 position, Quaternion rotation, float scale);
	/// <summary>
	/// Listeners receive the position from GetModelPosition, so it is divided by this object's x
	/// scale rather than being a raw world position.
	/// </summary>
	public event ModelPositionChanged EventPositionChanged;
	public event ModelSceneChanged EventSceneChanged;
	public const float SceneTransitionTime = 2.0f;
	
	/// <summary>
	/// Box collider that SetupGameObject adds to the model root and sizes to the renderer bounds;
	/// DisableCollider fetches it again from the root if it is missing.
	/// </summary>
	protected BoxCollider m_modelCollider;
	/// <summary>
	/// Decides whether the model's box collider may be on; it is read again when colliders are
	/// re-enabled after scaling.
	/// </summary>
	protected bool m_CanEnableModelCollider;
	public static float initialScale = 0.0254f ;
	private IModel m_Model;
	/// <summary>
	/// Explore-mode transform saved by SetImmersiveMode and read back by ResetToLastSavedTableTop.
	/// </summary>
	private float _preVRScale;
	private Vector3 _preVRPos;
	private Quaternion _preVRRotation;

	/// <summary>
	/// Carries position and rotation, is parented to this object and holds the dynamic host.
	/// </summary>
	protected GameObject m_modelRotationHolder;
	/// <summary>
	/// Sits at zero offset inside the rotation host and holds the model root; it carries only the
	/// uniform scale.
	/// </summary>
	protected GameObject m_modelDynamicHolder;

	/// <summary>
	/// Start and target values captured by the Transition methods and interpolated between in
	/// Update.
	/// </summary>
	protected Vector3 _transitionStartPosition;
	protected Vector3 _transitionPosition;
	protected Quaternion _transitionStartRotation;
	protected Quaternion _transitionRotation;
	protected Vector3 _transitionStartScaleFull;
	protected Vector3 _transitionScaleFull;
	
	/// <summary>
	/// Per-channel start time and duration; a duration of 0 means no transition is running, and
	/// Update sets it back to 0 when one finishes.
	/// </summary>
	protected float _transitionPositionStartedTime = 0.0f;
	protected float _transitionPositionTime = 0.0f;
	protected float _transitionRotationStartedTime = 0.0f;
	protected float _transitionRotationTime = 0.0f;
	protected float _transitionStartScale = 0.0f;
	protected float _transitionScale = 0.0f;
	protected float _transitionScaleStartedTime = 0.0f;
	protected float _transitionScaleTime = 0.0f;

	/// <summary>
	/// Setting the flag applies it at once through DisableCollider, so assigning true turns the
	/// collider on despite that method's name.
	/// </summary>
	public bool CanEnableModelCollider
	{
		get { return m_CanEnableModelCollider; }
		set 
		{ 
			m_CanEnableModelCollider = value;
			DisableCollider();
		}
	}

	/// <summary>
	/// True only after SetModel has succeeded and while the model's root still exists;
	/// _SetModelPosition does nothing unless this holds.
	/// </summary>
	public bool IsValid()
	{
		return 
			(m_Model != null) &&
			(m_modelRotationHolder != null) &&
			(m_Model.GetRootGameObject() != null);
	}
		
	public Result SetModel( IModel model )
	{
		// The current model is cleared first, so even a rejected argument destroys the previous
		// hierarchy.
		ClearModel(); 

		if( (model != null) && (model.GetRootGameObject()!=null) )
		{
			m_Model = model;
			return SetupGameObject( model.GetRootGameObject() );
		}
		else
		{
			return new Result( WINERROR.ERROR_BAD_ARGUMENTS, "Invalid Model");
		}
	}

	public Result SetupGameObject( GameObject oGameObject )
	{
		if (oGameObject == null)
			return new Result( WINERROR.ERROR_BAD_ARGUMENTS, "Invalid Model");
		
		// Removes earlier hosts so repeated calls do not stack hierarchies; Destroy takes effect
		// at the end of the frame.
		if (m_modelRotationHolder != null)
		{
			GameObject.Destroy( m_modelRotationHolder );
			m_modelRotationHolder = null;
		}
		if (m_modelDynamicHolder != null)
		{
			GameObject.Destroy( m_modelDynamicHolder );
			m_modelDynamicHolder = null;
		}
		
		// Builds this object, then rotationHost, then dynamicHost, then the model root, so moving,
		// rotating and scaling the hosts never touches the model's own transform.
		m_modelRotationHolder = new GameObject("rotationHost");
		m_modelDynamicHolder = new GameObject("dynamicHost");
		m_modelDynamicHolder.transform.parent = m_modelRotationHolder.transform;
		oGameObject.transform.parent = m_modelDynamicHolder.transform;
		m_modelRotationHolder.transform.parent = gameObject.transform;
		
		// Bounds are gathered from the rotation host down, so every renderer in the model counts;
		// they are stored on the model, which needs a model already set by SetModel.
		m_modelCollider = oGameObject.AddComponent<BoxCollider>();
		Bounds modelBound = new Bounds();
		// Stays false until the first renderer is found, so its bounds replace the empty default
		// instead of growing a box from the origin.
		bool encaps=false;
		if (m_modelCollider != null && GetBoundWithChildren(m_modelRotationHolder.transform, ref modelBound, ref encaps))
		{
			GetModel().modelBounds = modelBound;
			m_modelCollider.center = modelBound.center;
			m_modelCollider.size = modelBound.size;
		}
		Vector3 localCenter = m_modelCollider.center;
		Vector3 worldCenter = oGameObject.transform.TransformPoint(localCenter);
					
		return Result.Success;
	}

	public void SaveModelTransform(Vector3 position, float scale, Quaternion rotation)
	{
		_preVRScale = scale;
		_preVRPos = position;
		_preVRRotation = rotation;
	}

	public void GetSavedModelTransform(out Vector3 position, out float scale, out Quaternion rotation)
	{
		scale = _preVRScale;
		position = _preVRPos;
		rotation = _preVRRotation;
	}

	public enum RoomMode
	{
		ExploreMode = 0,
		ImmersiveMode,
		None,
	}

	/// <summary>
	/// Defaults to ExploreMode (value 0), so the first SetImmersiveMode call saves the transform
	/// even if SetTableTopMode never ran.
	/// </summary>
	private RoomMode _roomMode;

	public RoomMode Mode
	{
		get
		{
			return _roomMode;
		}
		set
		{
			_roomMode = value;
		}
	}

	public void SetImmersiveMode(Vector3 position, Quaternion rotation, float scale = 1.0f, float animationTime = 1.0f)
	{
		// Only a switch out of explore mode saves, so calling this twice keeps the explore
		// transform instead of overwriting it with the immersive one.
		if (_roomMode == RoomMode.ExploreMode)
			SaveModelTransform(GetModelPosition(), GetModelScale(), GetModelRotation());

		_roomMode = RoomMode.ImmersiveMode;
		CanEnableModelCollider = false;
		// The three transitions start together and Update advances them independently, each with
		// its own duration.
		TransitionModelScale(scale, Transitiontime);
		TransitionModelRotation(rotation, Transitiontime);
		TransitionModelPosition(position, animationTime);
	}


	/// <summary>
	/// When calculateScale is set, the scale argument is ignored and the scale fits the bounds
	/// diagonal to tableVolumeSize: a bounds size of (2,2,1) has magnitude 3, so a volume of 1
	/// gives a scale of 1/3.
	/// </summary>
	public void SetTableTopMode(Vector3 position, Quaternion rotation, bool calculateScale = false, float scale = 0.0254f, float tableVolumeSize = 1.0f, float animationTime = 1.0f)
	{
		_roomMode = RoomMode.ExploreMode;
		CanEnableModelCollider = true;

		float new_scale;
		if (!calculateScale)
			new_scale = scale;
		else
		{
			//calculate initial scale
			BoxCollider col = GetModel().GetRootGameObject().GetComponent<BoxCollider>();
			// The collider is resized to the stored bounds before measuring, because the diagonal
			// is read from its size.
			col.center = GetModel().modelBounds.center;
			col.size = GetModel().modelBounds.size;
			//bouding box for the model

			float mdlVolumeSize = col.size.magnitude;
			new_scale = tableVolumeSize / mdlVolumeSize;
		}

		TransitionModelScale(new_scale, 1.0f);
		TransitionModelRotation(rotation, 1.0f);
		TransitionModelPosition(position, 1.0f);
	}

	/// <summary>
	/// Restores the saved position and rotation; since calculateScale is passed as true, the saved
	/// scale is not applied and the scale is recomputed from the bounds for a table volume of 1.
	/// </summary>
	public void ResetToLastSavedTableTop()
	{
		BoxCollider col = GetModel().GetRootGameObject().GetComponent<BoxCollider>();
		col.center = GetModel().modelBounds.center;
		col.size = GetModel().modelBounds.size;

		SetTableTopMode(_preVRPos, _preVRRotation, true, _preVRScale);
	}

	public IModel GetModel()
	{
		return m_Model;
	}
	
	public void ClearModel()
	{
		if( m_Model != null )
			m_Model.ResetModel();
		
		// DestroyImmediate removes the hosts and everything under them, including the model root,
		// within this frame rather than at its end.
		if (m_modelRotationHolder)
			DestroyImmediate( m_modelRotationHolder );
	}
	
	public Result ShowScene( string sceneName, bool moveCamera, bool bNotify )
	{
		// Requires a model to be set; notifications go out only on success with bNotify set, scene
		// change before position change.
		Result ret = m_Model.ShowScene( sceneName, moveCamera, 1.0f );
		if (ret == Result.Success)
		{
			if (bNotify)
			{
				_NotifyModelSceneChanged();
				_NotifyModelPositionChanged();
			}
		}
		return ret;
	}
	
	public string GetCurrentSceneName()
	{
		return m_Model.GetCurrentSceneName();
	}
	
	public void HideModel()
	{
		// Deactivating the rotation host hides the whole hierarchy; does nothing before a model is
		// set.
		if (m_modelRotationHolder != null)
		{
			m_modelRotationHolder.SetActive( false );
		}
	}
	
	public void ShowModel()
	{
		if (m_modelRotationHolder != null)
		{
			m_modelRotationHolder.SetActive( true );
		}
	}
	
	public void SetParent( Transform transform )
	{
		if (m_modelRotationHolder != null)
		{
			// Moves the hierarchy under another transform; Unity keeps its world pose by default
			// when the parent changes.
			m_modelRotationHolder.gameObject.transform.parent = transform;
		}
	}

	
	/// <summary>
	/// Empty hook called after each position change, for subclasses to override.
	/// </summary>
	protected virtual void _UpdateWorldLock()
	{
	}
	
	[ObsoleteAttribute("The parameter bNotify will be deprecated in next PRIROVEX Release")]
	public virtual void SetModelRotation(Quaternion oRotation, bool bNotify)
	{
		// World rotation of the rotation host; the scale host and the model turn with it.
		m_modelRotationHolder.transform.rotation = oRotation;
		if (bNotify)
			_NotifyModelPositionChanged();
	}
	
	public virtual void SetModelLocalRotation(Vector3 oLocalEulerAngles,bool bNotify)
	{
		m_modelRotationHolder.transform.localEulerAngles = oLocalEulerAngles;
		if (bNotify)
			_NotifyModelPositionChanged();
	}
	
	/// <summary>
	/// Reverses the setters' scaling: with localScale.x of 2 and a world position of (4,0,0) the
	/// result is (2,0,0); the x scale must be non-zero.
	/// </summary>
	public virtual Vector3 GetModelPosition()
	{
		Vector3 worldPos = m_modelRotationHolder.transform.position * (1.0f / this.transform.localScale.x);
		return worldPos;
	}
	
	
	/// <summary>
	/// Applies position, scale and rotation in one step and shows the hierarchy; returns false
	/// without changes unless IsValid holds.
	/// </summary>
	protected bool _SetModelPosition( Vector3 oPosition, Quaternion oRotation, float nScale)
	{
		if (IsValid() == false)
			return false;
		
		Transform dynamicXform = m_modelDynamicHolder.transform;
		Vector3 localPos      = oPosition;
		Vector3 parentScale   = this.transform.localScale;
		Vector3 newPosition   = localPos * parentScale.x;
		// Both hosts get the same world position, so the dynamic host sits at the rotation host's
		// origin and scales about that point.
		m_modelRotationHolder.transform.position = newPosition;
		dynamicXform.position                    = newPosition;
		
		m_modelDynamicHolder.transform.localScale = new Vector3(nScale, nScale, nScale);
		_UpdateWorldLock();

		// With the dynamic host at zero local offset, rotating the rotation host afterwards does
		// not move it.
		m_modelRotationHolder.transform.rotation = oRotation;
		m_modelRotationHolder.SetActive( true );

		return true;
	}
		
	[ObsoleteAttribute("Will be deprecated in next PRIROVEX Release")]
	public virtual void SetModelPosition( Vector3 oPosition, bool bNotify )
	{
		// Input is in this object's scaled units: (1,0,0) with localScale.x of 2 lands at world
		// (2,0,0).
		m_modelRotationHolder.transform.position = oPosition * this.transform.localScale.x;
		
		_UpdateWorldLock();
		
		if (bNotify)
			_NotifyModelPositionChanged();
	}
	
	
	public virtual Quaternion GetModelRotation()
	{
		return m_modelRotationHolder.transform.rotation;
	}
	
	public virtual Vector3 GetLocalEulerAngles()
	{
		return m_modelRotationHolder.transform.localEulerAngles;
	}

	/// <summary>
	/// Scale lives on the dynamic host, while move and rotate share the rotation host.
	/// </summary>
	public GameObject GetScaleGameObject()
	{
		return m_modelDynamicHolder;
	}
	public GameObject GetRotateGameObject()
	{
		return m_modelRotationHolder;
	}
	public GameObject GetMoveGameObject()
	{
		return m_modelRotationHolder;
	}
	
	public virtual float GetModelScale()
	{
		// Returns 1 before any hierarchy exists; only x is read because the scale is kept uniform.
		if (m_modelDynamicHolder == null)
			return 1.0f;
		return m_modelDynamicHolder.transform.localScale.x;
	}
	
	public virtual void SetModelScale(float nScale, bool bNotify)
	{
		m_modelDynamicHolder.transform.localScale = new Vector3(nScale, nScale, nScale);
		if (bNotify)
			_NotifyModelPositionChanged();
	}
	
	public virtual void _NotifyModelPositionChanged()
	{
		if( EventPositionChanged != null)
		{
			// Needs a model to be set, since its ID is read here.
			EventPositionChanged( m_Model.ModelID, GetModelPosition(), GetModelRotation(), GetModelScale());
		}
	}
	
	public virtual void _NotifyModelSceneChanged()
	{
		if( EventSceneChanged != null)
		{
			EventSceneChanged(m_Model.ModelID, GetCurrentSceneName() );
		}
	}
	
	/// <summary>
	/// Sets the box collider's enabled state to the CanEnableModelCollider flag, whichever branch
	/// runs; finding the collider on the model root needs a model to be set.
	/// </summary>
	public void DisableCollider()
	{
		if(!m_modelCollider)
		{
			m_modelCollider = GetModel().GetRootGameObject().GetComponent<BoxCollider>();
		}
		
		if(m_CanEnableModelCollider)
		{
			m_modelCollider.enabled = m_CanEnableModelCollider;
		}
		else
		{
			m_modelCollider.enabled = m_CanEnableModelCollider;
		}
	}
	
	/// <summary>
	/// A new call replaces any running rotation transition and restarts from the current rotation;
	/// a zero duration applies it at once and leaves Update nothing to do.
	/// </summary>
	public virtual void TransitionModelRotation( Quaternion rotation, float transitionTimeInSeconds)
	{
		_transitionStartRotation = GetModelRotation();
		_transitionRotation = rotation;
		_transitionRotationStartedTime = Time.time;
		_transitionRotationTime = transitionTimeInSeconds;
		if (transitionTimeInSeconds == 0.0f)
			SetModelRotation(rotation, false);
	}
	
	public virtual void TransitionModelPosition( Vector3 destPosition, float transitionTimeInSeconds)
	{
		// The start comes from GetModelPosition, which uses the same scaled units as
		// SetModelPosition, so the interpolation stays in one unit system.
		_transitionStartPosition = GetModelPosition();
		_transitionPosition = destPosition;
		_transitionPositionStartedTime = Time.time;
		_transitionPositionTime = transitionTimeInSeconds;
		if (transitionTimeInSeconds == 0.0f)
			SetModelPosition(destPosition, false);		
	}
		
	public virtual void TransitionModelScale( float nScale, float transitionTimeInSeconds)
	{
		_transitionStartScale = GetModelScale();
		_transitionScale = nScale;
		_transitionScaleStartedTime = Time.time;
		_transitionScaleTime = transitionTimeInSeconds;
		// Colliders stay off for the whole transition; a zero duration schedules re-enabling at
		// once, otherwise Update does so when the time is up.
		BeginScalingOperation();
		if (transitionTimeInSeconds == 0.0f)
		{
			SetModelScale(nScale, false);
			EndScalingOperation();
		}
	}
		
	public virtual void Update()
	{
		if (_transitionPositionTime != 0.0f)
		{
			// Once the duration has passed, the exact target is applied and the duration reset to
			// 0, so the channel ends on its target.
			if (Time.time >= _transitionPositionStartedTime + _transitionPositionTime)
			{
				SetModelPosition(_transitionPosition, false);
				_transitionPositionStartedTime = 0.0f;
				_transitionPositionTime = 0.0f;
			}
			else
			{
				// For a start at time 10 with a duration of 2, time 11 gives 0.5 and the halfway
				// position.
				Vector3 tmpPos = Vector3.Lerp(_transitionStartPosition, _transitionPosition, (Time.time - _transitionPositionStartedTime) / _transitionPositionTime);
				SetModelPosition(tmpPos, false);
			}
		}
		
		if (_transitionRotationTime != 0.0f)
		{
			if (Time.time >= _transitionRotationStartedTime + _transitionRotationTime)
			{
				SetModelRotation(_transitionRotation, false);
				_transitionRotationStartedTime = 0.0f;
				_transitionRotationTime = 0.0f;
			}
			else
			{
				Quaternion tmpRot = Quaternion.Lerp(_transitionStartRotation, _transitionRotation, (Time.time - _transitionRotationStartedTime) / _transitionRotationTime);
				SetModelRotation(tmpRot, false);
			}
		}
		
		if (_transitionScaleTime != 0.0f)
		{
			if (Time.time >= _transitionScaleStartedTime + _transitionScaleTime)
			{
				SetModelScale(_transitionScale, false);
				_transitionScaleStartedTime = 0.0f;
				_transitionScaleTime = 0.0f;
				EndScalingOperation();
			}
			else
			{
				// With exponent 2 at half time, scaling up gives 0.25, a quarter of the change,
				// while scaling down gives about 0.707.
				float zeroToOne = (Time.time - _transitionScaleStartedTime) / _transitionScaleTime;
				const float scaleExponent = 2.0f; //exponent >= 1
				//if scaling up we want start slower then finish faster
				//but if scaling down we want start faster then finish slower
				if (_transitionScale < _transitionStartScale) //new scale smaller than start scale
					zeroToOne = Mathf.Pow(zeroToOne, 1 / scaleExponent);
				else
					zeroToOne = Mathf.Pow(zeroToOne, scaleExponent);
					
				float tmpScale = Mathf.Lerp(_transitionStartScale, _transitionScale, zeroToOne);
				SetModelScale(tmpScale, false);
			}
		}
	}

    /// <summary>
    /// Depth-first walk that grows pBound over the world bounds of every Renderer in the subtree.
    /// encapsulate must start false so the first renderer sets the box; it then stays true for the
    /// rest of the walk. Returns true if any renderer was found and leaves pBound untouched
    /// otherwise.
    /// </summary>
    public bool GetBoundWithChildren(Transform transform, ref Bounds pBound, ref bool encapsulate)
    {
		Bounds meshBounds = new Bounds();
		bool returnValue = false;
		if (transform.gameObject.GetComponent<Renderer>() != null)
		{
			meshBounds = transform.gameObject.GetComponent<Renderer>().bounds;
			if (encapsulate)
			{
				pBound.Encapsulate(meshBounds.min);
				pBound.Encapsulate(meshBounds.max);
			}
			else
			{
				pBound.min = meshBounds.min;
				pBound.max = meshBounds.max;
			    encapsulate = true;
			}
			returnValue = true;
		}

		foreach (Transform child in transform)
        {
		    if (GetBoundWithChildren(child, ref pBound, ref encapsulate))
			    returnValue = true;
        }

	    return returnValue;
    }
	
	//
	// Scale performance improvements
	//
	
	private const int _maxVertexesPerFrame = 5000;
	
	/// <summary>
	/// Handle to the collider re-enabling routine, kept so a new scale can stop it before it turns
	/// colliders back on mid-scale.
	/// </summary>
	private Coroutine _activeScaleRoutine = null;
	
	public void BeginScalingOperation()
	{
		_CancelActiveRoutine();
		// Only colliders on active objects are found here, while re-enabling also searches
		// inactive ones.
		_DisableAllColliders();
	}
	
	public void EndScalingOperation()
	{
		_CancelActiveRoutine();
		// Re-enables colliders over several frames rather than all at once.
		_activeScaleRoutine = StartCoroutine(_EnableAllColliders());
	}
	
	private void _CancelActiveRoutine()
	{
		if (_activeScaleRoutine != null)
		{
			StopCoroutine(_activeScaleRoutine);
			_activeScaleRoutine = null;
		}
	}
	
	private void _DisableAllColliders()
	{
		Collider[] meshColliders = GetComponentsInChildren<Collider>();
		
		foreach (Collider mc in meshColliders)
		{
			mc.enabled = false;
		}
	}
	
	/// <summary>
	/// Turns on every disabled collider found, including ones that were off before scaling began;
	/// the model box collider takes the CanEnableModelCollider flag instead and costs no frame.
	/// </summary>
	private IEnumerator _EnableAllColliders()
	{
		int numVertexes = 0;
		const int minVertexesPerCollider = 2500;

		foreach (Collider mc in GetComponentsInChildren<Collider>(true))
		{
			if (mc == null || mc.enabled == true)
			{
				continue;
			}
			if (mc == m_modelCollider) 
			{
				mc.enabled = m_CanEnableModelCollider;
			}
			else
			{
				if (mc is MeshCollider)
				{
					MeshFilter filter = mc.GetComponent<MeshFilter>();
					if (filter != null && filter.sharedMesh != null)
					{
						numVertexes += Mathf.Max(minVertexesPerCollider, filter.sharedMesh.vertexCount);
					}
				}
				else
				{
					numVertexes += minVertexesPerCollider;
				}
				
				mc.enabled = true;
				
				// Yields after each collider, so a new BeginScalingOperation can stop the routine
				// between them.
				yield return null; // wait for next frame
				
				numVertexes = 0;
			}
		}

		// Clears the handle so _CancelActiveRoutine does not try to stop a routine that has
		// finished.
		_activeScaleRoutine = null;
	}
	
}
