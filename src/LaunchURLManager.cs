using System;
using System.IO;

/// <summary>
/// Hands a URL the app is launched with (such as a sign-in callback that reaches the LAN server's
/// /login) to whoever listens, on the main thread.
/// </summary>
public static class LaunchURLManager
{
    public static event Action<string> ReceivedURL;

    /// <summary>
    /// Opens a model file the person picked (source names where from, such as "Local"): the file
    /// is copied into the download cache, with a HoloZU model's layer folder beside it, kept in My
    /// Models and opened.
    /// </summary>
    public static void OnFile(string source, string filePath)
    {
        string ext = Path.GetExtension(filePath);
        BrunoModelData md = new BrunoModelData(Guid.NewGuid().ToString("N"), Path.GetFileNameWithoutExtension(filePath),
            null, null, BrunoModelData.GetFileType(ext));
        md.Origin = BrunoModelData.ModelSource.External;

        string cached = DownloadManager.GetModelDataDownloadFile(md);
        PlatformUtils.CreateFolder(Path.GetDirectoryName(cached));
        File.Copy(filePath, cached, true);
        // No preview comes with a file: an empty one stands in (a .skp renders its own into it),
        // so the model can be shared like a downloaded one.
        File.WriteAllBytes(DownloadManager.GetModelDataDownloadPreview(md), new byte[0]);
        if (md.DownloadFileType == BrunoModelData.ModelFileType.HoloZ)
        {
            // A .z that is no zip is the HoloZU model itself, with its layers in the folder named
            // like it.
            byte[] head = new byte[2];
            using (Stream s = PlatformUtils.OpenFile(cached))
                s.Read(head, 0, 2);
            if (head[0] != 'P' || head[1] != 'K')
            {
                md.OpenFileType = BrunoModelData.ModelFileType.HoloZU;
                string layers = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath));
                string cachedLayers = Path.Combine(Path.GetDirectoryName(cached), Path.GetFileNameWithoutExtension(cached));
                PlatformUtils.CreateFolder(cachedLayers);
                if (Directory.Exists(layers))
                    foreach (string f in Directory.GetFiles(layers))
                        File.Copy(f, Path.Combine(cachedLayers, Path.GetFileName(f)), true);
            }
        }
        DownloadManager.SaveModelData(md);
        UnityEngine.Debug.Log(string.Format("Opening {0} file {1}", source, filePath));
        StateManager.Instance().NotifyDispatched(SM_INPUT.ModelPicked, md);
    }

    public static void OnURL(string url)
    {
        UiDispatcher.Instance().Dispatch(() =>
        {
            if (ReceivedURL != null)
            {
                ReceivedURL(url);
            }
        });
    }
}
