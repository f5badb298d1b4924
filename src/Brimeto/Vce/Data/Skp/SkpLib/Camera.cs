/*
 * Wraps a native camera handle. It exposes aspect ratio, orthographic height, perspective mode,
 * field of view and the position, target and up-vector orientation. Most accessors pass the value
 * straight through to CameraAPI without checking the result code. GetOrientation is the exception:
 * it reports failure through its bool return and sentinel out values.
 */
using System;
using Brimeto.Vce.Geometry;


namespace Brimeto.Vce.Data.Skp.SkpLib
{
    class Camera : SKPObject
    {
        internal Camera(System.IntPtr cam_handle)
        {
            m_Handle = cam_handle;
        }

        public Camera()
        {
            // Creates a new native camera and stores its handle; the result code is not examined.
            CameraAPI.Create(out m_Handle);
        }

        public double AspectRatio
        {
            get
            {
                // The default of 1 is what is returned if the native call leaves the out value
                // unchanged.
                double aspect_ratio = 1;
                CameraAPI.GetAspectRatio(m_Handle, out aspect_ratio);
                return aspect_ratio;
            }
        }

        public double OrthographicFrustumHeight
        {
            get
            {
                double height = 0.0;
                CameraAPI.GetOrthographicFrustumHeight(m_Handle, out height);
                return height;
            }
            set
            {
                CameraAPI.SetOrthographicFrustumHeight(m_Handle, value);
            }
        }

        public bool IsPerspective
        {
            get
            {
                byte is_persp;
                CameraAPI.GetPerspective(m_Handle, out is_persp);
                // The native side reports the flag as a byte; any nonzero value counts as
                // perspective.
                return is_persp != 0;
            }
            set
            {
                CameraAPI.SetPerspective(m_Handle, value);
            }
        }

        public Double PerspectiveFrustumFOV
        {
            get
            {
                // The float literal 0.0f is widened to a double zero here.
                Double result = 0.0f;
                CameraAPI.GetPerspectiveFrustumFOV(m_Handle, out result);
                return result;
            }
            set
            {
                CameraAPI.SetPerspectiveFrustumFOV(m_Handle, value);
            }
        }

        public bool GetOrientation(out Point3D position, out Point3D target, out Vector3D up_vector)
        {
            SkpPoint3D cam_pos, cam_target;
            SkpVector3D skp_up_vector;
            // All three out values are written only when the native call succeeds.
            if (CameraAPI.GetOrientation(m_Handle, out cam_pos, out cam_target, out skp_up_vector) == SkpResult.ERROR_NONE)
            {
                position = new Point3D(cam_pos.X, cam_pos.Y, cam_pos.Z);
                target = new Point3D(cam_target.X, cam_target.Y, cam_target.Z);
                up_vector = new Vector3D(skp_up_vector.X, skp_up_vector.Y, skp_up_vector.Z);
                return true;
            }
            // On failure the out parameters get Point3D.Undefined and Vector3D.Invalid, so callers
            // can tell the failure apart even if they ignore the bool.
            position = Point3D.Undefined;
            target = Point3D.Undefined;
            up_vector = Vector3D.Invalid;
            return false;
        }
        /// <summary>
        /// The result of SetOrientation is not passed back to the caller.
        /// </summary>
        public void SetOrientation(Point3D position, Point3D target, Vector3D up_vector)
        {
            // Every field of the three native structs is assigned explicitly, which C# needs
            // before they can be passed by ref.
            SkpPoint3D cam_pos, cam_target;
            cam_pos.X = position.X;
            cam_pos.Y = position.Y;
            cam_pos.Z = position.Z;
            cam_target.X = target.X;
            cam_target.Y = target.Y;
            cam_target.Z = target.Z;
            SkpVector3D cam_up;
            cam_up.X = up_vector.X;
            cam_up.Y = up_vector.Y;
            cam_up.Z = up_vector.Z;
            CameraAPI.SetOrientation(m_Handle, ref cam_pos, ref cam_target, ref cam_up);
        }

        public override void Dispose()
        {
            m_Handle = System.IntPtr.Zero;
        }
    }
}
