/*
 * Uploads a model's data file, preview and JSON metadata to a remote object store under one new
 * GUID, and downloads them back into a temporary model record. AddModel chains the three uploads
 * so that each starts only after the previous one succeeds, and reports the GUID only when all
 * three succeed. DownloadModel fetches "<id>.json", rebuilds the model from it, points its URLs at
 * "<id>.data" and "<id>.preview", then fetches preview and data through DownloadManager while
 * driving a progress panel. Each network call runs on a background task with up to three attempts,
 * and every URL is the configured store URL with the remote name appended.
 */
using System;
using System.IO;

using Newtonsoft.Json.Linq;
using Brimeto.Core;


public class BrunoCollaborationModelMgr : Singleton<BrunoCollaborationModelMgr>
{
	const string awsAccessKey = ""; //NEVER COMMIT. PUT LOCALLY!!!
	const string awsSecretKey = ""; //NEVER COMMIT. PUT LOCALLY!!!
	const string awsS3Bucket = "example-models";
	/// <summary>
	/// Read from AppSettings on every access; remote names are appended directly, so this value
	/// must already end with whatever separator the store expects.
	/// </summary>
	static string awsS3BucketUrl { get { return Singleton<AppSettings>.Instance().ModelStoreUrl; } }

	/// <summary>
	/// Uploads in the order data, preview, metadata. If a step fails, onDone gets that step's
	/// Result and a null id, and anything already uploaded stays in the store. For example, a
	/// failed preview upload leaves "&lt;guid&gt;.data" stored and calls onDone(resPreview, null).
	/// </summary>
	public void AddModel(BrunoModelData model, System.Action<Result, string> onDone)
	{
		Guid guid = Guid.NewGuid();
		string fileID = guid.ToString();

		// Prefers the downloaded copy of the data file and falls back to the model's internal file
		// when no downloaded copy exists on disk.
		string dataFile = DownloadManager.GetModelDataDownloadFile(model);
		if(!PlatformUtils.DoesFileExist(dataFile))
			dataFile = model.InternalDataFile;

		UploadFile(fileID + ".data", dataFile, (Result resData) =>
		{
			if (!resData.Failed())
			{
				UploadFile(fileID + ".preview", DownloadManager.GetModelDataDownloadPreview(model), (Result resPreview) =>
				{
					if (!resPreview.Failed())
					{						
						UploadFileMetadata(fileID + ".json", model.ToJSON().ToString(), (Result resMeta) =>
						{
							if (!resMeta.Failed())
								onDone(resMeta, fileID);
							else
								onDone(resMeta, null);
						});
					}
					else
						onDone(resPreview, null);
				});
			}
			else
				onDone(resData, null);
		});
	}

	/// <summary>
	/// Stores the bytes as "&lt;guid&gt;.raw" and, on success, hands back that full remote name
	/// with its extension, unlike AddModel, which returns the bare GUID.
	/// </summary>
	public void AddRaw(byte[] data, System.Action<Result, string> onDone)
	{
		string guid = Guid.NewGuid().ToString();
		string destFile = guid + ".raw";
		AddRaw(destFile, data, (Result res) =>
		{
			if (res.Failed())
				onDone(res, null);
			else
				onDone(res, destFile);
		});
	}

	/// <summary>
	/// Every failure path closes the panel and reports Result.Cancelled with a null model instead
	/// of the underlying error. The JSON and parse failures are handled on the UI thread through
	/// UiDispatcher.
	/// </summary>
	public void DownloadModel(IProgressPanel progressPanel, string fileId, System.Action<Result, BrunoModelData> onDone)
	{
		progressPanel.SetProgress(SM.T("Downloading model..."), 0);
		DownloadJSON(fileId + ".json", (Result res, JObject json) =>
		{
			if (res.Failed() || json == null)
			{
				UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
				{
					Result.LogError(res);
					progressPanel.ClosePanel();
					if (onDone != null)
						onDone(Result.Cancelled, null);
				});
				return;
			}

			BrunoModelData md = BrunoModelData.FromJSONString(json.ToString());
			if (md == null)
			{
				UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
				{
					Result.LogError(res);
					progressPanel.ClosePanel();
					if (onDone != null)
						onDone(Result.Cancelled, null);
				});
				return;
			}

            // The rebuilt record is marked temporary and collaboration-sourced, and its local file
            // is cleared. Its URLs are built from the same id and suffixes that AddModel uploads
            // under.
            md.Temporary = true;
			md.InternalDataFile = null;
			md.DownloadURL = awsS3BucketUrl + fileId + ".data";
			md.PreviewURL = awsS3BucketUrl + fileId + ".preview";
			md.Origin = BrunoModelData.ModelSource.Collaboration;
			md.UploadedFileId = fileId;
			PlatformUtils.DeleteFile(DownloadManager.GetModelDataDownloadPreview(md));
			// The preview is fetched first; only if it succeeds is the cached data file deleted
			// and the data download started.
			DownloadManager.DownloadPreview(md, (bool modelDone) =>
			{
				if (modelDone)
				{
					PlatformUtils.DeleteFile(DownloadManager.GetModelDataDownloadFile(md));
					DownloadManager.DownloadModel(md, (bool previewDone) =>
					{
						// The panel is closed through the UI dispatcher, while onDone is called
						// directly from the download callback.
						UnitySingleton<UiDispatcher>.Instance().Dispatch(progressPanel.ClosePanel);
						if (onDone != null)
						{
							if (previewDone)
								onDone(Result.Success, md);
							else
								onDone(Result.Cancelled, null);
						}
					}, (float perc) =>
					{
						UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
						{
							progressPanel.SetProgress(null, perc);
						});
						// The panel's cancel flag is returned to the downloader on each progress
						// report.
						return progressPanel.DidCancel;
					});
				}
				else
				{
					UnitySingleton<UiDispatcher>.Instance().Dispatch(progressPanel.ClosePanel);
					if (onDone != null)
						onDone(Result.Cancelled, null);
				}
			});
		});
	}

	/// <summary>
	/// The file is read on the worker task, and a failed read uses up one of the three attempts.
	/// Once the bytes are read they are kept, so later attempts only repeat the upload. Example:
	/// the read fails once and then the upload fails twice, so the loop ends with the last upload
	/// failure. res is never null at onDone because the loop runs at least once.
	/// </summary>
	public void UploadFile(string remoteFileName, string filePath, System.Action<Result> onDone)
	{
		PlatformUtils.StartTask(() =>
		{
			int retries = 3;
			byte[] fileData = null;
			Result res = null;
			while (retries > 0)
			{
				if (fileData == null)
				{
					res = PlatformUtils.ReadAllBytes(filePath, out fileData);
					if (res.Failed())
					{
						retries--;
						continue;
					}
				}

				res = UploadRawInline(remoteFileName, fileData);
				if (res.Failed())
					retries--;
				else
					break;
			}

			if (onDone != null)
				onDone(res);
		});
	}

	/// <summary>
	/// Same three-attempt upload as UploadFile, without the file read; it is started with
	/// PlatformUtils.StartTask, while metadata and downloads go through TaskPool.
	/// </summary>
	public void AddRaw(string remoteFileName, byte[] fileData, System.Action<Result> onDone)
	{
		PlatformUtils.StartTask(() =>
		{
			int retries = 3;
			Result res = null;
			while (retries > 0)
			{
				res = UploadRawInline(remoteFileName, fileData);
				if (res.Failed())
					retries--;
				else
					break;
			}

			if (onDone != null)
				onDone(res);
		});
	}

	/// <summary>
	/// A blocking PUT, so callers run it on a background task. The response stream is disposed
	/// unread, and success or failure comes only from the returned Result.
	/// </summary>
	Result UploadRawInline(string remoteFileName, byte[] fileData)
	{
        string objUrl = awsS3BucketUrl + remoteFileName;
        Stream outStream = null;
        long streamLen;

		var restClient = new RestClient();
		// The timeout grows with payload size but never drops below 2000: 1,000,000 bytes give
		// 200,000, and anything under 10,000 bytes gives 2000.
		restClient.SetTimeout(Math.Max(2000, fileData.Length / 5));
		var resVal = restClient.DownloadFromURL(objUrl, RestClient.Verb.PUT, out outStream, out streamLen, fileData, "application/octet-stream");
		if (outStream != null)
			outStream.Dispose();
		return resVal;
	}

    public void UploadFileMetadata(string remoteFileName, string metaData, System.Action<Result> onDone)
	{
		TaskPool.AddTask(() =>
		{
			int retries = 3;
			// The text is encoded as UTF-8 once, and the same bytes are reused on every attempt.
			byte[] metaBytes = System.Text.Encoding.UTF8.GetBytes(metaData);
			Result result = null;
			while (retries > 0)
			{
				result = UploadRawInline(remoteFileName, metaBytes);
				if (result.Failed())
					retries--;
				else
					break;
			}

			if (onDone != null)
				onDone(result);
		});
	}

	/// <summary>
	/// Each attempt builds a new RestClient with a fixed 5000 timeout. After three failures, onDone
	/// gets the last failed Result and whatever the last attempt left in jsonData.
	/// </summary>
	public void DownloadJSON(string remoteFileName, System.Action<Result, JObject> onDone)
	{
		TaskPool.AddTask(() =>
		{
			int retries = 3;
			Result result = null;
			JObject jsonData = null;
			while (retries > 0)
			{
                string objUrl = awsS3BucketUrl + remoteFileName;
                var restClient = new RestClient();
				restClient.SetTimeout(5000);
				result = restClient.DownloadJSON(objUrl, out jsonData);
				if (result.Failed())
					retries--;
				else
					break;
			}

			if (onDone != null)
				onDone(result, jsonData);

		});
	}

	/// <summary>
	/// A failure either in the GET or in reading the response stream into bytes uses up one of the
	/// three attempts.
	/// </summary>
	public void DownloadRaw(string remoteFileName, System.Action<Result, byte[]> onDone)
	{		
		TaskPool.AddTask(() =>
		{
			int retries = 3;
			Result result = null;
			byte[] bytes = null;
			while (retries > 0)
			{
                string objUrl = awsS3BucketUrl + remoteFileName;
                Stream outStream = null;
				long streamLen;
				var restClient = new RestClient();
				restClient.SetTimeout(5000);
                result = restClient.DownloadFromURL(objUrl, RestClient.Verb.GET, out outStream, out streamLen);
                if (result.Failed())
					retries--;
				else
				{
					result = StreamUtils.ReadAsBytes(outStream, out bytes);
					if (result.Failed())
						retries--;
					else
						break;
				}
			}

			if (onDone != null)
				onDone(result, bytes);
		});
	}
}
