/*
 * Draws a blue wireframe box around an object's meshes and shows it only while Selected is true.
 * Awake adds a LineRenderer, Start measures the bounds and lays out one polyline along the box
 * edges, and Update turns the renderer on or off each frame to match _selected.
 */
using UnityEngine;

public class SelectedModelBox : MonoBehaviour 
{
	/// <summary>
	/// Update reads this every frame, so a change shows or hides the box on the next frame.
	/// </summary>
	bool _selected = false;	
	LineRenderer _lineRenderer;
	Bounds _boundingBox;
	
	public bool Selected
	{
		get
		{
			return _selected;
		}
		set
		{
			_selected = value;
		}
	}
	
	// Use this for initialization
	void Awake ()
	{
		// The component is added in Awake so that it already exists when Start configures it.
		_lineRenderer = gameObject.AddComponent<LineRenderer>();	
	}

	void Start()
	{
		// _boundingBox starts as a default Bounds, centred at zero with zero size, so the result
		// always contains the local origin.
		CalcBoundingBox(ref _boundingBox, gameObject);
		
		// One continuous 16-point line retraces some edges so that it can cover all 12 box edges
		// without a break.
		_lineRenderer.SetVertexCount(16);
		
		// Points 0 to 4 walk around the min-y face and close the loop.
		_lineRenderer.SetPosition(0, _boundingBox.min);
		_lineRenderer.SetPosition(1, new Vector3(_boundingBox.min.x, _boundingBox.min.y, _boundingBox.max.z));
		_lineRenderer.SetPosition(2, new Vector3(_boundingBox.max.x, _boundingBox.min.y, _boundingBox.max.z));
		_lineRenderer.SetPosition(3, new Vector3(_boundingBox.max.x, _boundingBox.min.y, _boundingBox.min.z));		
		_lineRenderer.SetPosition(4, _boundingBox.min);
		 
		// Points 5 to 15 climb to the max-y face and zigzag between the two faces to draw the top
		// edges and the four vertical edges.
		_lineRenderer.SetPosition(5, new Vector3(_boundingBox.min.x, _boundingBox.max.y, _boundingBox.min.z));
		_lineRenderer.SetPosition(6, new Vector3(_boundingBox.min.x, _boundingBox.max.y, _boundingBox.max.z));
		_lineRenderer.SetPosition(7, new Vector3(_boundingBox.min.x, _boundingBox.min.y, _boundingBox.max.z));
		_lineRenderer.SetPosition(8, new Vector3(_boundingBox.min.x, _boundingBox.max.y, _boundingBox.max.z));
		_lineRenderer.SetPosition(9, new Vector3(_boundingBox.max.x, _boundingBox.max.y, _boundingBox.max.z));
		_lineRenderer.SetPosition(10, new Vector3(_boundingBox.max.x, _boundingBox.min.y, _boundingBox.max.z));
		_lineRenderer.SetPosition(11, new Vector3(_boundingBox.max.x, _boundingBox.max.y, _boundingBox.max.z));
		_lineRenderer.SetPosition(12, new Vector3(_boundingBox.max.x, _boundingBox.max.y, _boundingBox.min.z));
		_lineRenderer.SetPosition(13, new Vector3(_boundingBox.max.x, _boundingBox.min.y, _boundingBox.min.z));
		_lineRenderer.SetPosition(14, new Vector3(_boundingBox.max.x, _boundingBox.max.y, _boundingBox.min.z));
		_lineRenderer.SetPosition(15, new Vector3(_boundingBox.min.x, _boundingBox.max.y, _boundingBox.min.z));
		
		_lineRenderer.SetColors(Color.blue, Color.blue);
		
		_lineRenderer.SetWidth(0.01f, 0.01f);
		
		// Local-space points make the box follow the object's movement, rotation and scale,
		// matching the mesh-local bounds.
		_lineRenderer.useWorldSpace = false;
		
		_lineRenderer.material = new Material(Shader.Find("Unlit/Color")){color = new Color(0,0,1)};
		
	}
	
	/// <summary>
	/// Walks depth-first through the object and all its descendants. Each child's mesh bounds are
	/// merged as they are, without applying the child's own transform.
	/// </summary>
	void CalcBoundingBox(ref Bounds boundingBox, GameObject go)
	{
		MeshFilter m = go.GetComponent<MeshFilter>();
		if (m != null)
		{
			// This recalculates the bounds of the shared mesh asset, which every object using that
			// mesh sees.
			m.sharedMesh.RecalculateBounds();
			boundingBox.Encapsulate(m.sharedMesh.bounds);
		}
		
		//And for all children
		for (int i = 0; i < go.transform.childCount; i++)
		{
			Transform childTransform = go.transform.GetChild(i);
			CalcBoundingBox(ref boundingBox, childTransform.gameObject);
		}
	}
	
	// Update is called once per frame
	void Update () 
	{
		_lineRenderer.enabled = _selected;
	}
}
