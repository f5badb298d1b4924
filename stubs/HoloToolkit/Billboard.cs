// Stand-in for HoloToolkit's Billboard (the HoloLens toolkit is not available here): turns its
// object to face the main camera every frame.
using UnityEngine;

namespace HoloToolkit.Unity
{
    public class Billboard : MonoBehaviour
    {
        void Update()
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            Vector3 away = transform.position - camera.transform.position;
            if (away.sqrMagnitude > 1e-6f)
            {
                transform.rotation = Quaternion.LookRotation(away.normalized, Vector3.up);
            }
        }
    }
}
