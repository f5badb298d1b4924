/*
 * Lets the user scale a world-space canvas by dragging one of four corner handles. A handle
 * highlights while the input ray hits its collider, and a finger press while highlighted selects
 * it. Finger displacement along the handle's corner direction then sets the canvas scale
 * uniformly, while all handles are scaled inversely to keep their size. When not dragging, handles
 * resize with camera distance, using a scale stored per unit distance. The canvas group's raycasts
 * are switched off while handles exist, and StopTransformOperation is sent to the parent when the
 * finger is released away from every handle.
 */
using UnityEngine;

public partial class ScaleHandle : MonoBehaviour 
{
	public Material DefaultMaterial;
	public Material HighlightMaterial;
	
	private MeshRenderer _renderer;
	private Collider _collider;
	private bool _isSelected;
	private bool _isHighlighted;
	
	private float _startScale;
	private float _startTransformScale;
	
	private Transform _parentCanvas;
	private CanvasGroup _parentCanvasGroup;
	private ScaleHandle[] _allHandles;
	private float _centerVecLen;
	private Vector3 _centerVec;
	private Vector3 _originalScale;
	private Vector3 _fingerStartPos;

	/// <summary>
	/// Loads the prefab once and places one copy at each corner, offset by half the rect size from
	/// the rect's local origin. These land on the corners when the pivot is centred.
	/// </summary>
	public static void Attach(RectTransform transform) {
		GameObject prefab = UnityEngine.Resources.Load<GameObject>("Cursors/ScaleHandle");
		Vector2 rectSize = transform.rect.size;
		
		GameObject handle = GameObject.Instantiate(prefab);
		handle.transform.SetParent(transform, false);
		handle.transform.localPosition = new Vector3(-rectSize.x/2, -rectSize.y/2);
		
		handle = GameObject.Instantiate(prefab);
		handle.transform.SetParent(transform, false);
		handle.transform.localPosition = new Vector3(-rectSize.x/2, rectSize.y/2);

		handle = GameObject.Instantiate(prefab);
		handle.transform.SetParent(transform, false);
		handle.transform.localPosition = new Vector3(rectSize.x/2, -rectSize.y/2);

		handle = GameObject.Instantiate(prefab);
		handle.transform.SetParent(transform, false);
		handle.transform.localPosition = new Vector3(rectSize.x/2, rectSize.y/2);
	}

	/// <summary>
	/// Destroys every ScaleHandle under the transform. Unity removes them at the end of the frame.
	/// </summary>
	public static void Detach(RectTransform transform) {
		ScaleHandle[] handles = transform.GetComponentsInChildren<ScaleHandle>();
		foreach(ScaleHandle handle in handles) {
			GameObject.Destroy(handle.gameObject);
		}
	}

	private void Start()
	{
		_renderer = GetComponent<MeshRenderer>();
		_collider = GetComponent<Collider>();
		// Needs a CanvasEx above this object. The handle list is taken once here, so Attach's four
		// handles all exist by the time their Start runs.
		_parentCanvas = GetComponentInParent<CanvasEx>().transform;
		_parentCanvasGroup = _parentCanvas.GetComponent<CanvasGroup>();
		if(_parentCanvasGroup == null) {
			_parentCanvasGroup = _parentCanvas.gameObject.AddComponent<CanvasGroup>();
		}
		_allHandles = _parentCanvas.GetComponentsInChildren<ScaleHandle>();
		
		_renderer.sharedMaterial = DefaultMaterial;
		_isSelected = false;
		_isHighlighted = false;
		
		// World-space unit direction from the canvas centre to this corner. Dragging outward along
		// it enlarges the canvas.
		_centerVec = (transform.position - _parentCanvas.transform.position).normalized;
		
		Vector2 siz = (_parentCanvas.transform as RectTransform).rect.size;
		// Half the rect diagonal in rect units. For example, a 300×400 rect gives 250.
		_centerVecLen = Mathf.Sqrt(siz.x*siz.x + siz.y*siz.y) / 2;
		
		// Treats the current scale as the scale at distance 1. The first Update then multiplies it
		// by the real camera distance.
		_ResetOriginalScale(1f);
        // Each handle's OnDestroy turns these back on.
        _parentCanvasGroup.blocksRaycasts = _parentCanvasGroup.interactable = false;
	}

    void OnDestroy() {
        if (_parentCanvasGroup == null) {
            return;
        }
        _parentCanvasGroup.blocksRaycasts = _parentCanvasGroup.interactable = true;
    }
	
	private float GetUIDist() {
		return Vector3.Distance(transform.position, UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition());
	}

	private void _ResetOriginalScale(float uiDist) {
		_originalScale = transform.localScale / uiDist;
	}
	
	private void Update()
	{
		float uiDist = GetUIDist();
		
		RaycastHit hitInfo;
		// Once selected, a handle stays highlighted even after the ray leaves its collider.
		if (_collider.Raycast(UnitySingleton<InputManager>.Instance().GetCurrentRay(), out hitInfo, float.MaxValue))
		{
			if (!_isHighlighted)
			{	
				_renderer.sharedMaterial = HighlightMaterial;
				_isHighlighted = true;
			}
		}
		else if (_isHighlighted && _isSelected == false)
		{
			_renderer.sharedMaterial = DefaultMaterial;
			_isHighlighted = false;
		}
		
		// On release, every handle re-bases its per-distance scale at the current distance, so the
		// counter-scaled size becomes its new resting size. Nothing else runs this frame.
		if (_isSelected && UnitySingleton<InputManager>.Instance().IsFingerReleased())
		{
			_isSelected = false;
			foreach(ScaleHandle handle in _allHandles){
				handle._ResetOriginalScale(uiDist);
			}
			return;
		}
		Vector3? fingerPosParam = UnitySingleton<InputManager>.Instance().GetFingerPosition();
		
		// With no finger position, the handle only follows camera distance.
		if(fingerPosParam == null){
			transform.localScale = (_originalScale * uiDist);
			return;
		}
		Vector3 fingerPos = (Vector3)fingerPosParam;
		
		if (_isHighlighted && UnitySingleton<InputManager>.Instance().IsFingerPressed())
		{
			_isSelected = true;

			_fingerStartPos = fingerPos;
			_startScale = _parentCanvas.localScale.x;
			_startTransformScale = transform.localScale.x;
		}
		
		if (_isSelected)
		{	
			Vector3 displacement = fingerPos - _fingerStartPos;
			float displacementCenterComponent = Vector3.Dot(displacement, _centerVec);
			// Example: with _centerVecLen 250, uiDist 2 and _startScale 0.004, the divisor is
			// 125×0.004 = 0.5. A drag of 0.25 outward gives ratio 1.5 and a canvas scale of 0.006.
			// Abs keeps the scale positive if the drag crosses the centre.
			float scaleChangeRatio = 1 + (displacementCenterComponent / (_centerVecLen/uiDist * _startScale));
			float newScale = Mathf.Abs(_startScale * scaleChangeRatio);
			
			// A ratio of zero would divide by zero, so handle scales are left alone. Otherwise a
			// start scale of 1 with ratio 1.5 gives handles 0.667, cancelling the canvas growth.
			if(scaleChangeRatio != 0){
				float scale = Mathf.Abs(_startTransformScale/scaleChangeRatio);
				foreach(ScaleHandle handle in _allHandles){
					handle.transform.localScale = new Vector3(scale, scale, scale);
				}
			}
			
			_parentCanvas.localScale = new Vector3(newScale, newScale, newScale);
		}
		else
		{
			// Checks the whole group, so a handle that is not being dragged does not reset sizes
			// while another one is.
			bool anySelected = false;
			bool anyHighlighted = false;
			foreach(ScaleHandle handle in _allHandles){
				anySelected |= handle._isSelected;
				anyHighlighted |= handle._isHighlighted;
			}

			if (!anySelected)
			{
				transform.localScale = _originalScale * uiDist;
			}
			
			// Every handle in this state dispatches its own request. The request goes through the
			// dispatcher twice before the message is sent.
			if (!anyHighlighted && !anySelected && UnitySingleton<InputManager>.Instance().IsFingerReleased())
			{
				UnitySingleton<UiDispatcher>.Instance().Dispatch(new System.Action(_StopParentTransformOperation));
			}
		}
	}

	private void _StopParentTransformOperation() {
		UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate {
			// Unity's overloaded null check skips the message if the handle or its parent has been
			// destroyed by then.
			if(this != null && transform != null && transform.parent != null){
				transform.parent.SendMessage ("StopTransformOperation");
			}
		});
	}
}
