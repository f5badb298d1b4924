// Stand-in for UnityEngine.WebCamTexture and WebCamDevice (no Unity here): one camera that plays
// blank 640x480 frames.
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
        }

        public void Stop()
        {
            isPlaying = false;
        }

        public Color32[] GetPixels32()
        {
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
