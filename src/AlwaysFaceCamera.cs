using UnityEngine;

/// <summary>
/// This class will make an object always face the camera.
/// </summary>
public partial class AlwaysFaceCamera : MonoBehaviour
{
    // The local rotation the object had when Reset last ran
    private Quaternion _initialRotation;

    // Use this for initialization
	void Start()
    {
        Reset();
    }

    public void Reset()
    {
        _initialRotation = gameObject.transform.localRotation;
    }

    // Update is called once per frame
    void Update()
    {
        // Copies the camera's forward direction, so the object stays parallel to the view plane
        // instead of pointing at the camera position.
        gameObject.transform.localRotation = Quaternion.LookRotation(Camera.main.transform.forward);
    }
}
