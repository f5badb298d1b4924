using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Brimeto.Core;
using UnityEngine;

/// <summary>
/// Platform helpers: threads and tasks, and file and folder calls that report through a Result
/// instead of throwing.
/// </summary>
public static class PlatformUtils
{
    public static int GetCurrentThreadId()
    {
        return Thread.CurrentThread.ManagedThreadId;
    }

    public static void Sleep(int nMilliseconds)
    {
        Thread.Sleep(nMilliseconds);
    }

    /// <summary>
    /// Runs oAction on a thread of its own, for long work such as downloads. An exception it
    /// throws is logged.
    /// </summary>
    public static void StartTask(Action oAction)
    {
        Task.Factory.StartNew(() => _Run(oAction), TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Queues oAction on the thread pool, for short work. An exception it throws is logged.
    /// </summary>
    public static void QueueTask(Action oAction)
    {
        ThreadPool.QueueUserWorkItem(oState => _Run(oAction));
    }

    /// <summary>
    /// Encodes a query string part (a space becomes '+').
    /// </summary>
    public static string UrlEncode(string sText)
    {
        return WebUtility.UrlEncode(sText);
    }

    public static bool DoesFileExist(string sPath)
    {
        return File.Exists(sPath);
    }

    public static bool DoesFolderExist(string sPath)
    {
        return Directory.Exists(sPath);
    }

    /// <summary>
    /// Size in bytes; 0 when the file can't be read.
    /// </summary>
    public static long GetFileSize(string sPath)
    {
        try
        {
            return new FileInfo(sPath).Length;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Fails when the file does not exist.
    /// </summary>
    public static Result GetFileInfo(string sPath, out FileInfoEx oInfo)
    {
        oInfo = null;
        if (!File.Exists(sPath))
        {
            return new Result(WINERROR.ERROR_FILE_NOT_FOUND, "File not found: " + sPath);
        }
        oInfo = new FileInfoEx { m_oLastModifiedTime = File.GetLastWriteTime(sPath) };
        return Result.Success;
    }

    /// <summary>
    /// Full paths of the files in a folder (not its subfolders).
    /// </summary>
    public static Result GetFiles(string sFolder, out List<string> oFiles)
    {
        oFiles = null;
        try
        {
            oFiles = new List<string>(Directory.GetFiles(sFolder));
            return Result.Success;
        }
        catch (Exception oException)
        {
            return Result.FromException(oException);
        }
    }

    /// <summary>
    /// Full paths of the folders in a folder.
    /// </summary>
    public static Result GetFolders(string sFolder, out List<string> oFolders)
    {
        oFolders = null;
        try
        {
            oFolders = new List<string>(Directory.GetDirectories(sFolder));
            return Result.Success;
        }
        catch (Exception oException)
        {
            return Result.FromException(oException);
        }
    }

    /// <summary>
    /// Creates the folder and any missing parents; succeeds when it exists already.
    /// </summary>
    public static Result CreateFolder(string sPath)
    {
        return _Try(() => Directory.CreateDirectory(sPath));
    }

    /// <summary>
    /// Deletes the folder with everything in it; succeeds when it does not exist.
    /// </summary>
    public static Result DeleteFolder(string sPath)
    {
        return _Try(() =>
        {
            if (Directory.Exists(sPath))
            {
                Directory.Delete(sPath, true);
            }
        });
    }

    /// <summary>
    /// Succeeds when the file does not exist.
    /// </summary>
    public static Result DeleteFile(string sPath)
    {
        return _Try(() =>
        {
            if (File.Exists(sPath))
            {
                File.Delete(sPath);
            }
        });
    }

    /// <summary>
    /// A new (or emptied) file to write; the caller disposes it.
    /// </summary>
    public static Stream CreateFile(string sPath)
    {
        return new FileStream(sPath, FileMode.Create, FileAccess.Write, FileShare.Read);
    }

    /// <summary>
    /// An existing file to read; the caller disposes it.
    /// </summary>
    public static Stream OpenFile(string sPath)
    {
        return new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// A file to write at its end, created when missing; the caller disposes it.
    /// </summary>
    public static Stream AppendFile(string sPath)
    {
        return new FileStream(sPath, FileMode.Append, FileAccess.Write, FileShare.Read);
    }

    public static Result ReadAllBytes(string sPath, out byte[] rgBytes)
    {
        rgBytes = null;
        try
        {
            rgBytes = File.ReadAllBytes(sPath);
            return Result.Success;
        }
        catch (Exception oException)
        {
            return Result.FromException(oException);
        }
    }

    public static Result ReadAllText(string sPath, out string sText)
    {
        sText = null;
        try
        {
            sText = File.ReadAllText(sPath);
            return Result.Success;
        }
        catch (Exception oException)
        {
            return Result.FromException(oException);
        }
    }

    public static Result WriteAllBytes(string sPath, byte[] rgBytes)
    {
        return _Try(() => File.WriteAllBytes(sPath, rgBytes));
    }

    public static Result WriteAllText(string sPath, string sText)
    {
        return _Try(() => File.WriteAllText(sPath, sText));
    }

    /// <summary>
    /// Adds the bytes at the end of the file, created when missing.
    /// </summary>
    public static Result AppendBytes(string sPath, byte[] rgBytes)
    {
        return _Try(() =>
        {
            using (Stream oStream = AppendFile(sPath))
            {
                oStream.Write(rgBytes, 0, rgBytes.Length);
            }
        });
    }

    private static Result _Try(Action oAction)
    {
        try
        {
            oAction();
            return Result.Success;
        }
        catch (Exception oException)
        {
            return Result.FromException(oException);
        }
    }

    private static void _Run(Action oAction)
    {
        try
        {
            oAction();
        }
        catch (Exception oException)
        {
            Debug.LogException(oException);
        }
    }
}
