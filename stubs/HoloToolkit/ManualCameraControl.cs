// Stand-in for HoloToolkit's ManualCameraControl (the HoloLens toolkit is not available here):
// while enabled, moves its camera with the arrow or WASD keys and Q/E for down/up.
using UnityEngine;

namespace HoloToolkit.Unity
{
    public class ManualCameraControl : MonoBehaviour
    {
        /// <summary>Metres per second.</summary>
        public float MoveSpeed = 1.0f;

        void Update()
        {
            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) move += Vector3.forward;
            if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) move += Vector3.back;
            if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) move -= Vector3.right;
            if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) move += Vector3.right;
            if (Input.GetKey(KeyCode.E)) move += Vector3.up;
            if (Input.GetKey(KeyCode.Q)) move += Vector3.down;
            transform.position += transform.rotation * move * MoveSpeed * Time.deltaTime;
        }
    }
}
