// The stand-in device's camera (no camera here): it sees the image file the host or a test names
// in FrameFile. WebCamTexture and the Tango camera feed reader take their frames from it.
using System;
using System.IO;
using UnityEngine;

namespace UnityStandIn
{
    public static class CameraFeed
    {
        /// <summary>The host's input: the image file (PNG or JPEG) the camera sees; null for none.</summary>
        public static string FrameFile;

        static string s_loadedFile;
        static DateTime s_loadedTime;
        static Texture2D s_frame;

        /// <summary>The current frame, or null with no file; read again when the file changes.</summary>
        public static Texture2D Frame()
        {
            if (string.IsNullOrEmpty(FrameFile) || !File.Exists(FrameFile))
            {
                return null;
            }
            DateTime time = File.GetLastWriteTimeUtc(FrameFile);
            if (FrameFile != s_loadedFile || time != s_loadedTime || s_frame == null)
            {
                var frame = new Texture2D(2, 2, TextureFormat.RGB24, false);
                if (!frame.LoadImage(File.ReadAllBytes(FrameFile)))
                {
                    return null;
                }
                s_frame = frame;
                s_loadedFile = FrameFile;
                s_loadedTime = time;
            }
            return s_frame;
        }

        internal static void Forget()
        {
            FrameFile = null;
            s_loadedFile = null;
            s_frame = null;
        }
    }
}
