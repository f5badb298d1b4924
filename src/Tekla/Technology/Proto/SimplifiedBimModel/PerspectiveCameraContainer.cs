using UnityEngine;

namespace Tekla.Technology.Proto.SimplifiedBimModel
{
    /// <summary>
    /// A perspective camera's place and view, handed to a level-of-detail pass.
    /// </summary>
    public class PerspectiveCameraContainer
    {
        public Vector3 CameraLocation { get; set; }
        public Vector3 CameraDirection { get; set; }
        public Vector3 CameraUpVector { get; set; }
        public int ViewWidth { get; set; }
        public int ViewHeight { get; set; }
        public double ViewAngle { get; set; }
    }
}
