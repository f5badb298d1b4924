// Stand-in for UnityEngine.WebCamTexture and WebCamDevice (no Unity here): one camera. While it
// plays it shows the image the host gives the device's camera (UnityStandIn.CameraFeed), at that
// image's size; with none, blank 640x480 frames.
namespace UnityEngine
{
    public sealed class WebCamTexture : Texture
    {
        const string StandInDevice = "Stand-in Camera";

        public WebCamTexture(string deviceName)
        {
            this.deviceName = deviceName;
            m_width = 640;
            m_height = 480;
        }

        public static WebCamDevice[] devices
        {
            get { return new[] { new WebCamDevice(StandInDevice) }; }
        }

        public string deviceName { get; set; }

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = true;
            Texture2D frame = UnityStandIn.CameraFeed.Frame();
            if (frame != null)
            {
                m_width = frame.width;
                m_height = frame.height;
            }
        }

        public void Stop()
        {
            isPlaying = false;
        }

        public Color32[] GetPixels32()
        {
            Texture2D frame = isPlaying ? UnityStandIn.CameraFeed.Frame() : null;
            if (frame != null && frame.width == m_width && frame.height == m_height)
            {
                return frame.GetPixels32();
            }
            return new Color32[m_width * m_height];
        }
    }

    public struct WebCamDevice
    {
        readonly string m_name;

        internal WebCamDevice(string name)
        {
            m_name = name;
        }

        public string name
        {
            get { return m_name; }
        }
    }
}
