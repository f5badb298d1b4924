// Stand-in for the reader of the Tango colour camera's feed (no device here): while enabled,
// currentActiveTexture holds the camera's latest frame, read from the image file the host or a
// test names in FrameFile (read again when the file changes). The frames are given upright at the
// display's size, so m_ssTd, the frame-to-display transform, is the identity.
using System;
using System.IO;
using UnityEngine;

public class TangoCamFeedReader : MonoBehaviour
{
    /// <summary>The host's input: the image file the camera sees.</summary>
    public static string FrameFile;

    public Texture2D currentActiveTexture;
    public Matrix4x4 m_ssTd = Matrix4x4.identity;

    private string m_sLoadedFile;
    private DateTime m_oLoadedTime;

    private void OnEnable()
    {
        _ReadFrame();
    }

    private void Update()
    {
        _ReadFrame();
    }

    private void _ReadFrame()
    {
        if (string.IsNullOrEmpty(FrameFile) || !File.Exists(FrameFile))
        {
            return;
        }
        DateTime oTime = File.GetLastWriteTimeUtc(FrameFile);
        if (FrameFile == m_sLoadedFile && oTime == m_oLoadedTime)
        {
            return;
        }
        Texture2D oFrame = new Texture2D(2, 2, TextureFormat.RGB24, false);
        if (oFrame.LoadImage(File.ReadAllBytes(FrameFile)))
        {
            currentActiveTexture = oFrame;
            m_sLoadedFile = FrameFile;
            m_oLoadedTime = oTime;
        }
    }
}
