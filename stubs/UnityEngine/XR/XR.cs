// Stand-in for UnityEngine.XR (no Unity here): no headset is present; the host's --vr makes a VR
// build (supportedDevices lists a headset's SDK).
namespace UnityEngine.XR
{
    public static class XRDevice
    {
        public static bool isPresent
        {
            get { return false; }
        }
    }

    public static class XRSettings
    {
        public static bool enabled { get; set; }
        public static string loadedDeviceName { get; private set; } = "";
        public static string[] supportedDevices { get; internal set; } = new string[0];

        public static void LoadDeviceByName(string[] prioritizedDeviceNameList)
        {
            loadedDeviceName = "";
        }
    }
}
