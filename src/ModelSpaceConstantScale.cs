using UnityEngine;

public partial class ModelSpaceConstantScale : MonoBehaviour {
	public float ConstantSize;
	// The axes the constant size applies to (1) or leaves alone (0)
	public Vector3 VectorMask;
	
	public ModelSpaceConstantScale() {
		ConstantSize = 1;
		VectorMask = Vector3.one;
	}
	
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
		float scale = ConstantSize;
		float scaleFactor;
	    // Length of the parent's up vector in world space is the parent's effective world scale
	    // along that axis. Dividing by it cancels the parent scale, e.g. ConstantSize 1 under a
	    // parent scaled 4 gives local scale 0.25.
	    Vector3 scalemagnitude = gameObject.transform.parent.TransformVector(Vector3.up);
		scaleFactor = scale / scalemagnitude.magnitude;
        Vector3 currentscale = transform.localScale;
        // A zero mask component leaves that axis at its current scale.
        transform.localScale = new Vector3(VectorMask.x == 0 ? currentscale.x : scaleFactor,
                                            VectorMask.y == 0 ? currentscale.y : scaleFactor, 
                                            VectorMask.z == 0 ? currentscale.z : scaleFactor);
	}
}
