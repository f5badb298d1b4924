/*
 * Each LateUpdate copies the main camera's position and rotation onto this object, skipping frames
 * with no main camera.
 */
using UnityEngine;

public class SyncCameraPosition : MonoBehaviour {
    void LateUpdate () {
        Camera c = Camera.main;
        if (c != null)
        {
            this.transform.position = c.transform.position;
            this.transform.rotation = c.transform.rotation;
        }
    }
}
