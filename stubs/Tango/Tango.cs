// Stand-in for the Google Tango Unity SDK (no device here): the colour camera's intrinsics
// (VideoOverlayProvider.GetIntrinsics) and poses between the device's frames
// (PoseProvider.GetPoseAtTime). The stand-in device is the scene's main camera: its colour camera
// sees what Camera.main sees (the same field of view over the frame's size), and the IMU, the
// device and the colour camera share one frame. The host or a test may set other intrinsics.
using UnityEngine;

namespace Tango
{
    public static class TangoEnums
    {
        public enum TangoCameraId
        {
            TANGO_CAMERA_COLOR = 0
        }

        public enum TangoCoordinateFrameType
        {
            TANGO_COORDINATE_FRAME_DEVICE = 2,
            TANGO_COORDINATE_FRAME_IMU = 3,
            TANGO_COORDINATE_FRAME_CAMERA_COLOR = 5
        }
    }

    public struct TangoCoordinateFramePair
    {
        public TangoEnums.TangoCoordinateFrameType baseFrame;
        public TangoEnums.TangoCoordinateFrameType targetFrame;
    }

    public class TangoPoseData
    {
        public double[] translation = new double[3];
        /// <summary>x, y, z, w.</summary>
        public double[] orientation = new double[4];
    }

    public class TangoCameraIntrinsics
    {
        public double fx;
        public double fy;
        public double cx;
        public double cy;
        public double distortion0;
        public double distortion1;
    }

    public static class VideoOverlayProvider
    {
        /// <summary>
        /// The host's input: the colour camera's intrinsics; null (the default) for a camera like
        /// Camera.main over a frame of the screen's size, with no distortion.
        /// </summary>
        public static TangoCameraIntrinsics Intrinsics;

        public static void GetIntrinsics(TangoEnums.TangoCameraId cameraId, TangoCameraIntrinsics intrinsics)
        {
            TangoCameraIntrinsics source = Intrinsics;
            if (source == null)
            {
                source = new TangoCameraIntrinsics();
                float fieldOfView = Camera.main != null ? Camera.main.fieldOfView : 60f;
                source.fy = Screen.height * 0.5 / System.Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5);
                source.fx = source.fy;
                source.cx = Screen.width * 0.5;
                source.cy = Screen.height * 0.5;
            }
            intrinsics.fx = source.fx;
            intrinsics.fy = source.fy;
            intrinsics.cx = source.cx;
            intrinsics.cy = source.cy;
            intrinsics.distortion0 = source.distortion0;
            intrinsics.distortion1 = source.distortion1;
        }
    }

    public static class PoseProvider
    {
        /// <summary>
        /// The pose of targetFrame in baseFrame. The stand-in device's IMU, body and colour camera
        /// are one frame, so every pair asked for is the identity.
        /// </summary>
        public static void GetPoseAtTime(TangoPoseData poseData, double timestamp, TangoCoordinateFramePair framePair)
        {
            poseData.translation[0] = poseData.translation[1] = poseData.translation[2] = 0.0;
            poseData.orientation[0] = poseData.orientation[1] = poseData.orientation[2] = 0.0;
            poseData.orientation[3] = 1.0;
        }
    }
}
