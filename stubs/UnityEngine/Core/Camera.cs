// Stand-in for UnityEngine.Camera (no Unity here): a perspective camera over the fixed Screen
// size with real screen/viewport/world conversions. Render draws nothing.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static readonly List<Camera> s_cameras = new List<Camera>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderTexture targetTexture { get; set; }
        public bool stereoEnabled
        {
            get { return false; }
        }

        public static Camera main
        {
            get { return s_cameras.FirstOrDefault(c => c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")); }
        }

        /// <summary>
        /// Always the main camera here; on the engine it is the camera now rendering, and null
        /// outside rendering.
        /// </summary>
        public static Camera current
        {
            get { return main; }
        }

        public static Camera[] allCameras
        {
            get { return s_cameras.Where(c => c != null && c.isActiveAndEnabled).ToArray(); }
        }

        /// <summary>
        /// The whole target or screen is used here; the engine scales pixelWidth, pixelHeight and
        /// pixelRect by the camera's viewport rect.
        /// </summary>
        public int pixelWidth
        {
            get { return targetTexture != null ? targetTexture.width : Screen.width; }
        }

        public int pixelHeight
        {
            get { return targetTexture != null ? targetTexture.height : Screen.height; }
        }

        public float aspect
        {
            get { return (float)pixelWidth / pixelHeight; }
        }

        public Rect pixelRect
        {
            get { return new Rect(0f, 0f, pixelWidth, pixelHeight); }
        }

        void OnEnable()
        {
            s_cameras.Add(this);
        }

        void OnDisable()
        {
            s_cameras.Remove(this);
        }

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                Matrix4x4 view = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
                Matrix4x4 flip = Matrix4x4.identity;
                flip[2, 2] = -1f;
                return flip * view;
            }
        }

        public Matrix4x4 cameraToWorldMatrix
        {
            get { return worldToCameraMatrix.inverse; }
        }

        /// <summary>
        /// Rebuilt from the field of view, clip planes and aspect on every read and cannot be set;
        /// the engine lets a custom projection be assigned.
        /// </summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                Matrix4x4 p = Matrix4x4.zero;
                float n = nearClipPlane;
                float f = farClipPlane;
                if (orthographic)
                {
                    p[0, 0] = 1f / (orthographicSize * aspect);
                    p[1, 1] = 1f / orthographicSize;
                    p[2, 2] = -2f / (f - n);
                    p[2, 3] = -(f + n) / (f - n);
                    p[3, 3] = 1f;
                    return p;
                }
                float cot = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                p[0, 0] = cot / aspect;
                p[1, 1] = cot;
                p[2, 2] = -(f + n) / (f - n);
                p[2, 3] = -2f * f * n / (f - n);
                p[3, 2] = -1f;
                return p;
            }
        }

        float TanHalf
        {
            get { return Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f); }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            if (orthographic)
            {
                return new Vector3(0.5f + local.x / (2f * orthographicSize * aspect), 0.5f + local.y / (2f * orthographicSize), local.z);
            }
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(0.5f + 0.5f * local.x / (z * TanHalf * aspect), 0.5f + 0.5f * local.y / (z * TanHalf), local.z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float z = position.z;
            Vector3 local = orthographic
                ? new Vector3((position.x - 0.5f) * 2f * orthographicSize * aspect, (position.y - 0.5f) * 2f * orthographicSize, z)
                : new Vector3((position.x - 0.5f) * 2f * TanHalf * aspect * z, (position.y - 0.5f) * 2f * TanHalf * z, z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return ViewportToScreenPoint(WorldToViewportPoint(position));
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            return ViewportToWorldPoint(ScreenToViewportPoint(position));
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            return new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            return new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 dir = orthographic ? transform.forward : near - transform.position;
            return new Ray(near, dir.normalized);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(ScreenToViewportPoint(position));
        }

        public void Render()
        {
        }
    }

    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }
}
