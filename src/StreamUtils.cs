using System;
using System.IO;
using System.Text;

using Brimeto.Core;

/// <summary>
/// Stream copies and reads that report through a Result instead of throwing.
/// </summary>
public static class StreamUtils
{
    private const int BufferSize = 81920;

    /// <summary>
    /// Copies oSource to its end into oDest. fnProgress, when given, gets the fraction done
    /// (bytes copied over nLength; nLength 0 or less means unknown and gives 0) after each block,
    /// and stops the copy with Result.Cancelled by returning true.
    /// </summary>
    public static Result CopyStream(Stream oSource, Stream oDest, Func<float, bool> fnProgress = null, long nLength = 0)
    {
        try
        {
            byte[] rgBuffer = new byte[BufferSize];
            long nCopied = 0;
            int nRead;
            while ((nRead = oSource.Read(rgBuffer, 0, rgBuffer.Length)) > 0)
            {
                oDest.Write(rgBuffer, 0, nRead);
                nCopied += nRead;
                if (fnProgress != null && fnProgress(nLength > 0 ? (float)nCopied / nLength : 0f))
                {
                    return Result.Cancelled;
                }
            }
            oDest.Flush();
            return Result.Success;
        }
        catch (Exception oException)
        {
            return Result.FromException(oException);
        }
    }

    /// <summary>
    /// Reads oStream to its end.
    /// </summary>
    public static Result ReadAsBytes(this Stream oStream, out byte[] rgBytes)
    {
        rgBytes = null;
        using (MemoryStream oMemory = new MemoryStream())
        {
            Result oResult = CopyStream(oStream, oMemory);
            if (!oResult.Failed())
            {
                rgBytes = oMemory.ToArray();
            }
            return oResult;
        }
    }

    /// <summary>
    /// Reads oStream to its end as UTF-8 text (without a byte order mark).
    /// </summary>
    public static Result ReadAsUTF8String(Stream oStream, out string sText)
    {
        byte[] rgBytes;
        Result oResult = ReadAsBytes(oStream, out rgBytes);
        sText = rgBytes == null ? null : Encoding.UTF8.GetString(rgBytes).TrimStart('\uFEFF');
        return oResult;
    }
}
