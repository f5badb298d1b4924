/*
 * Keeps downloaded models on disk in folders named by model ID, under "dlmgr" in the app data
 * folder, or "dlmgrtemp" for temporary models. Each folder holds the downloaded file, a preview
 * and a modeldata.json with the serialized model data. DownloadModel records the model as last
 * downloaded and writes its JSON before fetching the file. DownloadToFile runs on a background
 * task and makes up to three attempts. SaveToPermanent copies a temporary model's bytes into a
 * permanent folder. GetModels lists the permanent folders, loads each JSON and optionally sorts
 * the results by name or file date.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Brimeto.Core;

public class DownloadManager
{
    /// <summary>
    /// PlayerPrefs key under which the JSON of the last downloaded model is kept.
    /// </summary>
    private static string LAST_DOWNLOAD = "DownloadManager.LastDownloaded";

    protected static string GetDLMgrFolder()
    {
        return Path.Combine(AppSettings.Instance().GetAppDataFolder(), "dlmgr");
    }

    protected static string GetDLMgrFolderTemp()
    {
        return Path.Combine(AppSettings.Instance().GetAppDataFolder(), "dlmgrtemp");
    }

    public enum ModelOrder : int
    {
        None,
        ByNameAsc,
        ByDateDesc
    }

    private static System.Action __clearAction;
    public static void ClearTempFolder()
    {
        if (__clearAction == null)
        {
            // The lambda is created once and kept in a static field, so every call queues the same
            // delegate.
            __clearAction = () =>
            {
                PlatformUtils.DeleteFolder(GetDLMgrFolderTemp());
            };
        }

        // The folder deletion runs on the TaskPool, not in this call.
        TaskPool.AddTask(__clearAction);
    }

    public static string GetModelDataFolder(BrunoModelData data)
    {
        // The Temporary flag chooses between the permanent and temporary roots; the model ID names
        // the subfolder.
        return !data.Temporary ? GetModelDataFolder(data.ID) : GetModelDataFolderTemp(data.ID);
    }

    public static string GetModelDataFolder(string modelId)
    {
        return Path.Combine(GetDLMgrFolder(), modelId);
    }

    public static string GetModelDataFolderTemp(string modelId)
    {
        return Path.Combine(GetDLMgrFolderTemp(), modelId);
    }

    public static string GetModelDataDownloadFile(BrunoModelData data)
    {
        return Path.Combine(GetModelDataFolder(data), "download" + data.GetDownloadExtension());
    }

    public static string GetModelDataDownloadPreview(BrunoModelData data)
    {
        return Path.Combine(GetModelDataFolder(data), "preview");
    }

    public static string GetModelDataDownloadStorage(BrunoModelData data)
    {
        return !data.Temporary ? GetModelDataDownloadStorage(data.ID) : GetModelDataDownloadStorageTemp(data.ID);
    }

    public static string GetModelDataDownloadStorage(string modelId)
    {
        return Path.Combine(GetModelDataFolder(modelId), "modeldata.json");
    }

    public static string GetModelDataDownloadStorageTemp(string modelId)
    {
        return Path.Combine(GetModelDataFolderTemp(modelId), "modeldata.json");
    }

    /// <summary>
    ///   Deletes a previously downloaded model
    /// </summary>
    /// <param name="data"> The model data for the model you want to delete </param>
    /// <returns> True iff the model data was successfully deleted. </returns>
    public static Result DeleteModel(BrunoModelData data)
    {
        if (!String.IsNullOrEmpty(data.InternalDataFile))
        {
            PlatformUtils.DeleteFile(data.InternalDataFile);
            // Also removes the folder that shares the data file's base name; for example, "x.bin"
            // maps to "x.resources".
            PlatformUtils.DeleteFolder(Path.ChangeExtension(data.InternalDataFile, ".resources"));
        }
        // Only the result of deleting the model folder is returned.
        return PlatformUtils.DeleteFolder(GetModelDataFolder(data));
    }

    /// <summary>
    ///   Downloads a file to the local file system
    /// </summary>
    /// <param name="url"> Where the file is available for download </param>
    /// <param name="file"> The local file name to save the download to </param>
    /// <param name="complete"> Called when the file has been completed or failure occured </param>
    /// <param name="progress"> Called periodically to update download progress </param>
    public static void DownloadToFile(String url, string file, Action<bool> complete, Func<float, bool> progress = null)
    {
        // A non-empty existing file counts as already downloaded. Progress is reported as 1 and
        // complete(true) runs synchronously on the calling thread.
        if (PlatformUtils.DoesFileExist(file) && PlatformUtils.GetFileSize(file) > 0)
        {
            if (progress != null)
                progress(1.0f);
            complete(true);
            return;
        }

        // Everything else runs inside a background task, so complete is called from that task.
        PlatformUtils.StartTask(() =>
        {
            RestClient client = new RestClient();
            WarehouseModelSource modelSource = new WarehouseModelSource();
            modelSource.AddHeadersIfNecessary(client, url);
            PlatformUtils.CreateFolder(Path.GetDirectoryName(file));

            // Starts as Cancelled and is overwritten by each attempt.
            Result oResult = Result.Cancelled;

            PlatformUtils.DeleteFile(file);

            int iTry = 0;

            // The post-increment allows exactly three attempts (iTry 0, 1 and 2). A failed attempt
            // deletes the partial file and waits 500 ms before retrying.
            while (iTry++ < 3)
            {
                // The using block closes the file before the result is checked or the file is
                // deleted.
                using (Stream stream = PlatformUtils.CreateFile(file))
                {
                    oResult = client.DownloadURLToStream(url, stream, progress);
                }

                if (oResult.Failed())
                {
                    PlatformUtils.DeleteFile(file);
                    PlatformUtils.Sleep(500);
                    continue;
                }

                if (progress != null)
                    progress(1.0f);

                break;
            }

            // complete reports only the outcome of the last attempt.
            complete(!oResult.Failed());
        });
    }

    // Last downloaded model.
    public static BrunoModelData GetLastDownloadedModelFile()
    {
        string sLast = PlayerPrefs.GetString(LAST_DOWNLOAD);
        // Returns null when no value has been stored under the key.
        if (sLast == null || sLast.Length == 0)
            return null;
        return BrunoModelData.FromJSONString(sLast);
    }

    private static void SetLastDownloadedModelFile(BrunoModelData f)
    {
        // The write goes through the UiDispatcher instead of running in place, so the preference
        // may be updated after this method returns.
        UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
        {
            PlayerPrefs.SetString(LAST_DOWNLOAD, f.ToString());
            PlayerPrefs.Save();
        });
    }

    public static void SaveModelData(BrunoModelData f)
    {
        // The target path follows the Temporary flag, so temporary models write into the temporary
        // tree.
        PlatformUtils.WriteAllText(GetModelDataDownloadStorage(f), f.ToString());
    }

    public static void SaveToPermanent(BrunoModelData f, string newModelId = null)
    {
        // Only temporary models are moved; permanent ones are left as they are.
        if (!f.Temporary)
            return; 
        
        string tempFolder = GetModelDataFolder(f);
        string tempFile = GetModelDataDownloadFile(f);
        // Falls back to InternalDataFile when no download file exists in the temporary folder.
        if (!(PlatformUtils.DoesFileExist(tempFile)))
            tempFile = f.InternalDataFile;
        string tempPrev = GetModelDataDownloadPreview(f);
        byte[] data = null;
        byte[] prevData = null;
        // If the data cannot be read, nothing is changed. A failed preview read is ignored.
        if (PlatformUtils.ReadAllBytes(tempFile, out data).Failed())
            return;
        PlatformUtils.ReadAllBytes(tempPrev, out prevData);

        // The flags and ID are changed before the paths are recomputed, so the getters below
        // resolve to the permanent folder under the new ID when one is given.
        f.Temporary = false;
        f.InternalDataFile = null;
        f.ID = newModelId ?? f.ID;
        
        string file = GetModelDataFolder(f);
        string newFile = GetModelDataDownloadFile(f);
        string newPrev = GetModelDataDownloadPreview(f);

        // The destination folder is emptied and recreated before the bytes are written.
        PlatformUtils.DeleteFolder(file);
        PlatformUtils.CreateFolder(file);
        PlatformUtils.WriteAllBytes(newFile, data);
        PlatformUtils.WriteAllBytes(newPrev, prevData);

        // The temporary folder is removed only after the permanent copies have been written.
        PlatformUtils.DeleteFolder(tempFolder);
        data = null;
        
        SaveModelData(f);        
    }

    public static BrunoModelData LoadModelData(string modelId)
    {
        // Returns null when the JSON file is missing, cannot be read, or fails to parse.
        if (!PlatformUtils.DoesFileExist(GetModelDataDownloadStorage(modelId)))
            return null;

        try
        {
            string data = null;
            if (PlatformUtils.ReadAllText(GetModelDataDownloadStorage(modelId), out data).Failed())
                return null;

            return BrunoModelData.FromJSONString(data);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void DownloadModel(BrunoModelData data, Action<bool> complete, Func<float, bool> progress)
    {
        // The model is recorded and its JSON written before the transfer starts, so the record
        // exists even if the download fails.
        string filename = GetModelDataDownloadFile(data);
        SetLastDownloadedModelFile(data);
        SaveModelData(data);
        DownloadToFile(data.DownloadURL, filename, complete, progress);
    }

    public static void DownloadPreview(BrunoModelData data, Action<bool> complete)
    {
        string filename = GetModelDataDownloadPreview(data);
        // Preview downloads report no progress.
        DownloadToFile(data.PreviewURL, filename, complete);
    }

    // Needed to download/save
    //
    // download: UI should let us know if there is progress that needs to be updated
    // save: Update that there is a newly downloaded model
    public static List<BrunoModelData> GetModels(ModelOrder order, int maxModels = int.MaxValue)
    {
        // Take some simple approaches to get this functionality working
        //  1) We don't create the collection on the fly - we load it from disk once and track changes as we go
        //  2) We don't use fancy polling; we just use threads
        //  3) We don't use database storage or querying; simple file-system operations via JSON file
        List<BrunoModelData> retval = new List<BrunoModelData>();
        List<string> downloadedModels;
        // Each subfolder name under "dlmgr" is treated as a model ID. A failed folder listing
        // yields an empty list.
        if (PlatformUtils.GetFolders(GetDLMgrFolder(), out downloadedModels).Failed())
            return retval;
        switch (order)
        {
            case ModelOrder.None:
                {
                    // Just return the first "maxModels" number of models
                    //  that have been downloaded
                    for (int i = 0; i < maxModels && i < downloadedModels.Count; ++i)
                    {
                        string modelId = Path.GetFileName(downloadedModels[i]);
                        BrunoModelData modelData = LoadModelData(modelId);
                        if (modelData != null)
                            retval.Add(modelData);
                    }
                }
                break;
            default:
                {
                    // Load the model info for each model
                    foreach (string downloadedModel in downloadedModels)
                    {
                        // Just get the model ID, which is the folder name for the downloaded model
                        string modelId = Path.GetFileName(downloadedModel);

                        // Load the model data
                        BrunoModelData modelData = LoadModelData(modelId);
                        if (modelData != null)
                            retval.Add(modelData);
                    }

                    // File information is gathered only for date ordering.
                    bool needsFileInfo = false;
                    switch (order)
                    {
                        case ModelOrder.ByDateDesc:
                            needsFileInfo = true;
                            break;
                    }
                    Dictionary<string, FileInfoEx> fileInfoDict = new Dictionary<string, FileInfoEx>();
                    if (needsFileInfo)
                    {
                        foreach (var model in retval)
                        {
                            FileInfoEx info;
                            // Dates come from each model's InternalDataFile. Models whose file
                            // info cannot be read are left out of the dictionary and fall to the
                            // undated group.
                            if (!PlatformUtils.GetFileInfo(model.InternalDataFile, out info).Failed())
                                fileInfoDict[model.ID] = info;
                        }
                    }
                    switch (order)
                    {
                        case ModelOrder.ByNameAsc:
                            // string.CompareTo compares by the current culture's rules.
                            retval.Sort((BrunoModelData a, BrunoModelData b) => a.DisplayName.CompareTo(b.DisplayName));
                            break;
                        case ModelOrder.ByDateDesc:
                            retval.Sort((BrunoModelData a, BrunoModelData b) =>
                                        {
                                            bool hasA = fileInfoDict.ContainsKey(a.ID);
                                            bool hasB = fileInfoDict.ContainsKey(b.ID);

                                            // Sort by date desc then by name
                                            if (hasA && hasB)
                                            {
                                                // Comparing b against a puts the newest first.
                                                return fileInfoDict[b.ID].m_oLastModifiedTime.CompareTo(fileInfoDict[a.ID].m_oLastModifiedTime);
                                            }

                                            // Dated models come before undated ones.
                                            if (hasA && !hasB)
                                                return -1;

                                            if (!hasA && hasB)
                                                return 1;

                                            return a.DisplayName.CompareTo(b.DisplayName);
                                        });
                            break;
                    }
                }
                // Sorted orders are cut after sorting, so the limit keeps the first entries of the
                // ordered list.
                if (maxModels < retval.Count)
                    retval = retval.GetRange(0, maxModels);
                break;
        }
        return retval;
    }
}
