using System;

/// <summary>
/// What PlatformUtils.GetFileInfo reports about a file.
/// </summary>
public class FileInfoEx
{
    /// <summary>
    /// Last write time, local time.
    /// </summary>
    public DateTime m_oLastModifiedTime;
}
