// Stand-in for HoloToolkit's SimpleTagalong (the HoloLens toolkit is not available here): keeps
// its object in front of the main camera at TagalongDistance once it leaves the view.
using UnityEngine;

namespace HoloToolkit.Unity
{
    public class SimpleTagalong : MonoBehaviour
    {
        /// <summary>Distance in metres from the camera at which the object is brought back.</summary>
        public float TagalongDistance = 2.0f;

        /// <summary>Half angle of the cone in front of the camera inside which the object stays put.</summary>
        public float ViewHalfAngle = 30f;

        protected virtual void Update()
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }
            Transform view = camera.transform;
            Vector3 toObject = transform.position - view.position;
            if (toObject.sqrMagnitude < 1e-6f || Vector3.Angle(view.forward, toObject) > ViewHalfAngle)
            {
                transform.position = view.position + view.forward * TagalongDistance;
            }
        }
    }
}
