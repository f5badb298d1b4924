/*
 * Describes a model file by its name, size in an int, UTC timestamp and optional title.
 */
using System;

public class ModelInfo
{
    public string m_sFilename { get; set; }
    public int m_nSize { get; set; }
    public DateTime m_dTimestampUtc { get; set; }
    public string m_sOptTitle { get; set; }

    public ModelInfo()
    {
    }
    /// <summary>
    /// Leaves m_sOptTitle null, and the first argument becomes the filename.
    /// </summary>
    public ModelInfo(string sUsername, int nSize, DateTime dTimestampUtc)
    {
        m_sFilename = sUsername;
        m_nSize = nSize;
        m_dTimestampUtc = dTimestampUtc;
    }
}
