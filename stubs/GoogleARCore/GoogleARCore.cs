// Stand-in for the GoogleARCore 1.x SDK (no device here): Session.GetTrackables, TrackedPlane with
// its centre pose, boundary polygon and tracking state, TrackableQueryFilter and TrackingState,
// and the session's Status (SessionStatus: tracking, or tracking lost).
// The planes come from the host or a test: Session.AddPlane puts one in, TrackedPlane.Update moves
// or reshapes it and TrackedPlane.Stop ends its tracking, as the device's plane finding would; the
// host's `tracking off|on` sets the Status.
using System.Collections.Generic;
using UnityEngine;

namespace GoogleARCore
{
    public enum TrackingState
    {
        Tracking,
        Stopped
    }

    public enum SessionStatus
    {
        Tracking,
        LostTracking
    }

    public enum TrackableQueryFilter
    {
        /// <summary>Only the trackables first seen in the current frame.</summary>
        New
    }

    public abstract class Trackable
    {
        public TrackingState TrackingState { get; internal set; }

        /// <summary>The frame in which the session first reported it; -1 until then.</summary>
        internal int m_FirstFrame = -1;
    }

    public class TrackedPlane : Trackable
    {
        readonly List<Vector3> m_Boundary = new List<Vector3>();

        internal TrackedPlane(Pose centerPose, IEnumerable<Vector3> boundaryPolygon)
        {
            TrackingState = TrackingState.Tracking;
            Update(centerPose, boundaryPolygon);
        }

        public Pose CenterPose { get; private set; }

        /// <summary>Fills the list with the boundary's world-space points (it is cleared first).</summary>
        public void GetBoundaryPolygon(List<Vector3> boundaryPolygonPoints)
        {
            boundaryPolygonPoints.Clear();
            boundaryPolygonPoints.AddRange(m_Boundary);
        }

        /// <summary>The host's input: the plane's new centre and boundary (world space).</summary>
        public void Update(Pose centerPose, IEnumerable<Vector3> boundaryPolygon)
        {
            CenterPose = centerPose;
            m_Boundary.Clear();
            m_Boundary.AddRange(boundaryPolygon);
        }

        /// <summary>The host's input: the plane is lost for good (merged or dropped).</summary>
        public void Stop()
        {
            TrackingState = TrackingState.Stopped;
        }
    }

    public static class Session
    {
        static readonly List<Trackable> s_Trackables = new List<Trackable>();

        /// <summary>The device's tracking: LostTracking while it can't tell where it is (the host's input).</summary>
        public static SessionStatus Status { get; internal set; }

        /// <summary>
        /// Fills the list with the session's trackables of type T. With New, only those first
        /// reported in this frame: a plane the host added is new in the first frame that asks.
        /// </summary>
        public static void GetTrackables<T>(List<T> trackables, TrackableQueryFilter filter) where T : Trackable
        {
            trackables.Clear();
            foreach (Trackable t in s_Trackables)
            {
                if (t.m_FirstFrame < 0)
                {
                    t.m_FirstFrame = Time.frameCount;
                }
                T typed = t as T;
                if (typed != null && t.m_FirstFrame == Time.frameCount)
                {
                    trackables.Add(typed);
                }
            }
        }

        /// <summary>
        /// The host's input: a plane found by the device, centred at centerPose, with its boundary
        /// polygon in world space.
        /// </summary>
        public static TrackedPlane AddPlane(Pose centerPose, IEnumerable<Vector3> boundaryPolygon)
        {
            TrackedPlane plane = new TrackedPlane(centerPose, boundaryPolygon);
            s_Trackables.Add(plane);
            return plane;
        }

        /// <summary>
        /// The host's input: a rectangle of the given size centred at center, level and turned by
        /// yaw degrees about the vertical (a floor or table), or tilted up by tilt degrees about
        /// its x side (90: a wall).
        /// </summary>
        public static TrackedPlane AddPlane(Vector3 center, float sizeX, float sizeZ, float yaw = 0f, float tilt = 0f)
        {
            Quaternion rotation = Quaternion.Euler(tilt, yaw, 0f);
            float hx = sizeX * 0.5f;
            float hz = sizeZ * 0.5f;
            Vector3[] corners =
            {
                center + rotation * new Vector3(-hx, 0f, -hz),
                center + rotation * new Vector3(-hx, 0f, hz),
                center + rotation * new Vector3(hx, 0f, hz),
                center + rotation * new Vector3(hx, 0f, -hz),
            };
            return AddPlane(new Pose(center, rotation), corners);
        }

        /// <summary>Forgets every trackable and tracks again (the driver's reset).</summary>
        public static void Forget()
        {
            s_Trackables.Clear();
            Status = SessionStatus.Tracking;
        }
    }
}
