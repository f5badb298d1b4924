using UnityEngine;

public class WaitSpinner : MonoBehaviour {
	
	private float angle;
	
	// Use this for initialization
	void Start () {
		angle = transform.localEulerAngles.z;
	}
	
	// Update is called once per frame
	void Update () {
		// Fixed 15 degrees per frame, so speed follows frame rate: 60 fps gives 900 degrees per
		// second.
		angle += 15;
		transform.localEulerAngles = new Vector3(0, 0, angle);
        
	}
}
