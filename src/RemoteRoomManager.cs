using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text;
using static PlatformUtils;
using Brimeto.Core;

/**
 * Singleton that manages all of the communication and operations on the remote server
 */
class RemoteRoomManager : Singleton<RemoteRoomManager>
{
    // Remote command for allowing the user to explore the entire model
    public const string CMD_ALLOW_ROAMING = "allowroaming";
    /// <summary>
    /// A model state command is built as this prefix, a state name, and MS_MODEL_STATE_SUFFIX.
    /// </summary>
    public const string CMD_MODEL_STATE_PREFIX = "modelstate:";
    public const string MS_MODEL_STATE_SUFFIX = ":";
    public const string MS_LAYER_PREFIX = "layer:";
    public const string MS_IMMERSIVE = "immersive";
    public const string MS_SCENE = "scene";

    /**
     * Remote room data that can be queried online
     **/
    public class RemoteRoomData
    {
        public RemoteRoomData(JObject src)
        {
            Update(src);
        }
        public void Update(JObject src)
        {
            // Extracing the room information from the JSON object
            RoomId = src["roomId"].Value<string>();
            RoomPin = src["roomPin"].Value<string>();
            RoomName = src["roomName"].Value<string>();
            OwnerId = src["roomOwner"].Value<string>();
            // The "as" casts leave these fields null when the value is absent or is not an object.
            // The string fields above throw instead when their key is missing.
            ModelInfo = src["modelData"] as JObject;
            CurrentState = src["roomState"] as JObject;
            // Only commands under this client's ServerId are kept. If roomStateCommands is
            // missing, indexing it throws, and _GetRoomFromPinOrId turns that exception into a
            // null result.
            RemoteCommands = src["roomStateCommands"][UnitySingleton<BrunoServer>.Instance().ServerId] as JArray;
            RemoteGazes = src["roomGazes"] as JObject;
        }
        // Determine if the room has all of the required fields
        public bool CanBeJoined()
        {
            return ModelInfo != null &&
                   ModelInfo[ModelFileType.Data.ToString()] != null &&
                   ModelInfo[ModelFileType.Preview.ToString()] != null &&
                   ModelInfo[ModelFileType.Metadata.ToString()] != null;
        }
        // Refresh the data for this room from the server
        public void Refresh(System.Action<RemoteRoomData> onDone)
        {
            // This runs on the task pool, and the callback receives a new RemoteRoomData object.
            // This instance is left unchanged.
            Singleton<RemoteRoomManager>.Instance().GetRoomFromId(RoomId, onDone);
        }
        // Download the model into local memory
        public void DownloadModel(System.Action<BrunoModelData> onDone)
        {
            // A room without all three model file IDs reports null at once, without touching the
            // network.
            if (!CanBeJoined())
            {
                if (onDone != null)
                {
                    onDone(null);
                }
                return;
            }
            // The three files are fetched strictly in order: metadata, then preview, then data.
            // The metadata must come first because the folder and file paths are derived from the
            // parsed RoomModelData.
            Singleton<RemoteRoomManager>.Instance().GetModelStream(ModelInfo[ModelFileType.Metadata.ToString()].Value<string>(), RemoteRoomManager.ModelFileType.Metadata, (Result metaResult, Stream metaStream, long metaLength) =>
            {
                // If there was a problem then fail ..
                if (metaResult.Failed())
                {
                    if (onDone != null)
                    {
                        onDone(null);
                    }
                    return;
                }
                using (metaStream)
                {
                    string metaContents;
                    StreamUtils.ReadAsUTF8String(metaStream, out metaContents);
                    RoomModelData = BrunoModelData.FromJSONString(metaContents);
                    if (RoomModelData == null)
                    {
                        if (onDone != null)
                        {
                            onDone(null);
                        }
                        return;
                    }
                }
                // Create the folder for the model
                PlatformUtils.CreateFolder(DownloadManager.GetModelDataFolder(RoomModelData));
                // These fields are reset before the preview and data are fetched so progress and
                // cancel state start fresh. DownloadComplete is set to true on data and preview
                // failures too, so it means finished, not succeeded.
                RoomModelData.DownloadComplete = false;
                RoomModelData.DownloadCancelled = false;
                RoomModelData.DownloadProgress = 0;
                RoomModelData.InternalDataFile = null;
                RoomModelData.OpenFileType = BrunoModelData.ModelFileType.Unknown;

                Singleton<RemoteRoomManager>.Instance().GetModelStream(ModelInfo[ModelFileType.Preview.ToString()].Value<string>(), RemoteRoomManager.ModelFileType.Preview, (previewResult, previewStream, previewLength) =>
                {
                    // Failed to download the preview image?  Then fail ...
                    if (previewResult.Failed())
                    {
                        // A failed preview fetch ends the whole download, and the data file is
                        // never requested.
                        RoomModelData.DownloadComplete = true;
                        if (onDone != null)
                        {
                            onDone(null);
                        }
                        return;
                    }
                    using (previewStream)
                    {
                        using (Stream outFile = PlatformUtils.CreateFile(DownloadManager.GetModelDataDownloadPreview(RoomModelData)))
                        {
                            Result result = StreamUtils.CopyStream(previewStream, outFile, null, 0);
                            if (result.Failed())
                            {
                                if (onDone != null)
                                {
                                    onDone(null);
                                }
                                return;
                            }
                        }
                    }
                    Singleton<RemoteRoomManager>.Instance().GetModelStream(ModelInfo[ModelFileType.Data.ToString()].Value<string>(), RemoteRoomManager.ModelFileType.Data, (dataResult, dataStream, dataLength) =>
                    {
                        if (dataResult.Failed())
                        {
                            RoomModelData.DownloadComplete = true;
                            if (onDone != null)
                            {
                                onDone(null);
                            }
                            return;
                        }
                        using (dataStream)
                        {
                            using (Stream outFile = PlatformUtils.CreateFile(DownloadManager.GetModelDataDownloadFile(RoomModelData)))
                            {
                                Result result = StreamUtils.CopyStream(dataStream, outFile, (progress) =>
                                {
                                    RoomModelData.DownloadProgress = progress;
                                    // Returning true from the progress callback asks CopyStream to
                                    // stop. This lets a caller cancel the transfer by setting
                                    // DownloadCancelled.
                                    return RoomModelData.DownloadCancelled;
                                }, dataLength);
                                // This is set before the result is checked, so a cancelled or
                                // failed copy also counts as complete.
                                RoomModelData.DownloadComplete = true;
                                if (result.Failed())
                                {
                                    if (onDone != null)
                                    {
                                        onDone(null);
                                    }
                                    return;
                                }
                                if (onDone != null)
                                {
                                    onDone(RoomModelData);
                                }
                            }
                        }
                    });
                });
            });
        }

        // Unique GUID
        public string RoomId;
        // 6 digit unique code that can be given to other people to join
        public string RoomPin;
        // Display name of the room
        public string RoomName;
        // Who created the room ..
        public string OwnerId;
        // Model information
        public JObject ModelInfo;
        // Current state of the room
        public JObject CurrentState;
        // Remote gazes (if we have any)
        public JObject RemoteGazes;
        // Commands that should be applied to both the current state and the model
        public JArray RemoteCommands;
        // This is the model that is attached to the room.  This is downloaded to local storage and opened using the helper functions below ..
        public BrunoModelData RoomModelData;
    }

    /**
     * Type of requests for creating the room
     */
    public delegate void CreateRoomResponse(RemoteRoomData roomData);

    // Used to determine what type of model data is needed ..
    public enum ModelFileType
    {
        /// <summary>
        /// The enum names are sent as the "modeltype" query value and used as keys in ModelInfo.
        /// Renaming a member changes both.
        /// </summary>
        Data,
        Preview,
        Metadata
    }

    // Web server for the Bruno cloud; the environment variable BRUNO_ROOMS_URL points the client
    // at another one (the local replacement service)
    const string _serverBaseUrl = "https://rooms-api.example";

    // We have joined a room when this is set, we left the room when it is set to null
    RemoteRoomData _activeRemoteRoom;
    public RemoteRoomData ActiveRemoteRoom { get => _activeRemoteRoom; set => _activeRemoteRoom = value; }

    // Leave the currently joined room
    public void LeaveRoom()
    {
        // This only clears local state and sends nothing to the server. Later calls to
        // UpdateActiveRoomState then report null.
        _activeRemoteRoom = null;
    }

    /**
     * Create a room, after a call to onDone the active remote data Room is populated if it was successful. You can
     * check for null to see if it failed ..
     */
    public void CreateRoom(string roomName, string ownerId, CreateRoomResponse onDone)
    {
        TaskPool.AddTask(() =>
        {
            JObject requestBody = new JObject();
            requestBody["name"] = roomName;
            requestBody["ownerId"] = ownerId;
            // A null response means the request failed or its body could not be read as a string.
            JObject result = GetServerResponse("/room/remote", RestClient.Verb.POST, null, requestBody);
            // The room is accepted only if the server returned both a PIN and an ID. Any other
            // response reports null. This call is not retried.
            if (result == null || result["roomPin"] == null || result["roomId"] == null)
            {
                onDone(null);
                return;
            }
            onDone(new RemoteRoomData(result));
        });
    }
    public void UploadFile(string roomId, string filePath, ModelFileType fileType, Action<Brimeto.Core.Result> onDone)
    {
        const int MAX_RETRIES = 3;
        TaskPool.AddTask(() =>
        {
            int numTries = MAX_RETRIES;
            byte[] byteContents = null;
            Brimeto.Core.Result result = null;
            while (numTries > 0)
            {
                // The file is read only once. The bytes are kept across retries, and a failed read
                // uses up one of the three attempts just as a failed POST does.
                if (byteContents == null)
                {
                    result = ReadAllBytes(filePath, out byteContents);
                    if (result.Failed())
                    {
                        --numTries;
                        continue;
                    }
                }
                // Build the request
                List<KeyValuePair<string, string>> queryParams = new List<KeyValuePair<string, string>>();
                queryParams.Add(new KeyValuePair<string, string>("roomid", roomId));
                queryParams.Add(new KeyValuePair<string, string>("modeltype", fileType.ToString()));
                string url = GetRemoteServerUrl("/room/model", queryParams);
                // Post to the server
                System.IO.Stream respStream = null;
                long streamLength;
                // 1000 * 60 * 60 = 3,600,000 ms, which is one hour. This allows for large model
                // uploads.
                const int UPLOAD_TIMEOUT_MS = 1000 * 60 * 60;  // 60 minutes max for a timeout for upload ..
                RestClient restClient = new RestClient();
                restClient.SetTimeout(UPLOAD_TIMEOUT_MS);
                result = restClient.DownloadFromURL(url, RestClient.Verb.POST, out respStream, out streamLength, byteContents, "application/octet-stream");
                if (result.Failed())
                {
                    --numTries;
                    continue;
                }
                // Only the response status matters here. The body is never read, and the stream is
                // disposed so the connection is released.
                respStream.Dispose();
                break;
            }
            if (onDone != null)
            {
                onDone(result);
            }
        });
    }
    public void UploadFileMetadata(string roomId, string metaData, Action<Brimeto.Core.Result> onDone)
    {
        const int MAX_RETRIES = 3;
        TaskPool.AddTask(() =>
        {
            int numTries = MAX_RETRIES;
            byte[] byteContents = Encoding.UTF8.GetBytes(metaData);
            Brimeto.Core.Result result = null;
            while (numTries > 0)
            {
                // Build the request
                List<KeyValuePair<string, string>> queryParams = new List<KeyValuePair<string, string>>();
                queryParams.Add(new KeyValuePair<string, string>("roomid", roomId));
                queryParams.Add(new KeyValuePair<string, string>("modeltype", ModelFileType.Metadata.ToString()));
                string url = GetRemoteServerUrl("/room/model", queryParams);
                // Post to the server
                System.IO.Stream respStream = null;
                long streamLength;
                // 1000 * 2 = 2,000 ms. Metadata is a small UTF-8 payload, so it gets the same
                // short timeout as the JSON calls.
                const int METAUPLOAD_TIMEOUT_MS = 1000 * 2;  // 2 seconds max
                RestClient restClient = new RestClient();
                restClient.SetTimeout(METAUPLOAD_TIMEOUT_MS);
                result = restClient.DownloadFromURL(url, RestClient.Verb.POST, out respStream, out streamLength, byteContents, "application/octet-stream");
                if (result.Failed())
                {
                    --numTries;
                    continue;
                }
                respStream.Dispose();
                break;
            }
            if (onDone != null)
            {
                onDone(result);
            }
        });
    }

    /**
     * Download a model stream, fails through the onDone notification if it fails or was cancelled. This function should be called on a simulated task
     * thread that uses streaming.
     */
    public void GetModelStream(string modelId, ModelFileType fileType, System.Action<Brimeto.Core.Result, Stream, long> onDone)
    {
        TaskPool.AddTask(() =>
        {
            Stream stream = null;
            long length = 0;
            List<KeyValuePair<string, string>> queryParams = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("modelid", modelId),
                new KeyValuePair<string, string>("modeltype", fileType.ToString())
            };
            string url = GetRemoteServerUrl("/room/model", queryParams);
            RestClient restClient = new RestClient();
            int numTries = 3;
            Brimeto.Core.Result result = Result.Cancelled;
            // The loop runs while numTries is zero or more, so starting from 3 it makes up to four
            // attempts before reporting the last failed result with a null stream and zero length.
            while (numTries >= 0)
            {
                result = restClient.DownloadFromURL(url, out stream, out length);
                if (result.Failed())
                {
                    --numTries;
                    continue;
                }
                if (onDone != null)
                {
                    // On success the caller receives the open response stream and owns it. Every
                    // caller in this file wraps it in a using block so it is disposed.
                    onDone(result, stream, length);
                }
                return;
            }
            if (onDone != null)
            {
                onDone(result, null, 0);
            }
        });
    }
    /**
     * Find the remote room from the pin, OnDone gets called with success/failure ..
     */
    public void GetRoomFromPin(string roomPin, Action<RemoteRoomData> onDone)
    {
        _GetRoomFromPinOrId(null, roomPin, onDone);
    }
    /**
     * Find the remote room from the GUID Id, OnDone gets called with success.failure
     */
    public void GetRoomFromId(string roomId, Action<RemoteRoomData> onDone)
    {
        _GetRoomFromPinOrId(roomId, null, onDone);
    }
    /**
     * Private implementation for getting room data
     */
    private void _GetRoomFromPinOrId(string roomId, string roomPin, Action<RemoteRoomData> onDone)
    {
        TaskPool.AddTask(() =>
        {
            List<KeyValuePair<string, string>> queryParams = new List<KeyValuePair<string, string>>();
            // Passing a PIN and an ID together sends both parameters. The public wrappers always
            // pass exactly one of them.
            if (roomPin != null)
            {
                queryParams.Add(new KeyValuePair<string, string>("roompin", roomPin));
            }
            if (roomId != null)
            {
                queryParams.Add(new KeyValuePair<string, string>("roomid", roomId));
            }
            int numTries = 3;
            // Counting down from 3 while numTries is zero or more gives up to four attempts. Only
            // a null response, meaning a transport or read failure, is retried. A response
            // carrying an "error" field stops at once.
            while (numTries >= 0)
            {
                JObject result = GetServerResponse("/room/remote", RestClient.Verb.GET, queryParams);
                if (result == null)
                {
                    --numTries;
                    continue;
                }
                else if (result["error"] != null)
                {
                    // Response was invalid, so we stop ..
                    if (onDone != null)
                    {
                        onDone(null);
                    }
                    return;
                }

                if (onDone != null)
                {
                    // The RemoteRoomData constructor indexes required fields directly, so a
                    // response missing any of them throws here and is reported to the caller as
                    // null.
                    try
                    {
                        onDone(new RemoteRoomData(result));
                    }
                    catch (Exception)
                    {
                        // If onDone itself throws inside the try block, this catch calls it a
                        // second time with null.
                        onDone(null);
                    }
                }
                return;
            }
            if (onDone != null)
            {
                onDone(null);
            }
        });
    }

    /**
     * Send our gazes and new commands for the active room, onDone gets the updated room or null if it failed
     */
    public void UpdateActiveRoomState(string clientId, JObject currGazes, List<JObject> newCommands, Action<RemoteRoomData> onDone)
    {
        TaskPool.AddTask(() =>
        {
            int numTries = 3;
            while (numTries > 0)
            {
                // The active room is read again on every attempt, so leaving the room during a
                // retry ends the loop with null.
                RemoteRoomData roomData = ActiveRemoteRoom;
                if (roomData == null)
                {
                    onDone(null);
                    return;
                }
                JObject requestBody = new JObject();
                requestBody["roomId"] = roomData.RoomId;
                requestBody["clientId"] = clientId;
                // Add all of the commands that we have ..
                JArray clientCommands = new JArray();
                if (newCommands != null)
                {
                    foreach (JObject cmd in newCommands)
                    {
                        clientCommands.Add(cmd);
                    }
                }
                requestBody["stateCommands"] = clientCommands;
                // A null gaze object is sent as an empty object, so the body always contains a
                // "gazes" field.
                requestBody["gazes"] = currGazes ?? new JObject();

                JObject result = GetServerResponse("/room/remote", RestClient.Verb.PUT, null, requestBody);
                if (result == null || result["roomId"] == null)
                {
                    --numTries;
                    continue;
                }

                // The same RemoteRoomData instance is updated in place, so anyone holding
                // ActiveRemoteRoom sees the new state.
                roomData.Update(result);
                onDone(roomData);
                return;
            }
            onDone(null);
        });
    }

    /**
     * Get JSON response from a restful API, if one fails then null is returned
     */
    private JObject GetServerResponse(string endPoint, RestClient.Verb verb, List<KeyValuePair<string, string>> queryParams = null, JObject requestBody = null)
    {
        string post = requestBody == null ? null : requestBody.ToString();
        byte[] postData = null;
        Stream respStream = null;
        long streamLength = 0;
        if (post != null)
        {
            postData = System.Text.Encoding.UTF8.GetBytes(post);
        }
        string url = GetRemoteServerUrl(endPoint, queryParams);
        Brimeto.Core.Result result = Result.Cancelled;

        // 1000 * 2 = 2,000 ms applies to each room query and state update. A slow server therefore
        // looks the same as a failure and uses up a retry.
        const int SERVER_TIMEOUT_MS = 1000 * 2;  // 2 seconds max
        RestClient restClient = new RestClient();
        restClient.SetTimeout(SERVER_TIMEOUT_MS);
        result = restClient.DownloadFromURL(url, verb, out respStream, out streamLength, postData, "application/json");
        if (result.Failed())
        {
            return null;
        }
        using (respStream)
        {
            string data;
            result = StreamUtils.ReadAsUTF8String(respStream, out data);
            if (result.Failed())
            {
                return null;
            }
            // JObject.Parse throws on a body that is not a JSON object. That case is reported as
            // null.
            try
            {
                return JObject.Parse(data);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    /**
     * Gets a URL directed at the remote server ..
     */
    public string GetRemoteServerUrl(string endPoint, List<KeyValuePair<string, string>> queryParams)
    {
        // Create the query parameters
        string qp = string.Empty;
        // An empty or null list yields the bare base URL plus the endpoint.
        if (queryParams != null && queryParams.Count > 0)
        {
            foreach (KeyValuePair<string, string> param in queryParams)
            {
                // The first parameter is prefixed with '?' and each later one with '&'. Keys and
                // values are appended exactly as given. For example, roomid=abc and modeltype=Data
                // give "?roomid=abc&modeltype=Data".
                qp += (qp.Length == 0 ? '?' : '&') + param.Key + "=" + param.Value;
            }
        }
        string baseUrl = Environment.GetEnvironmentVariable("BRUNO_ROOMS_URL");
        return (string.IsNullOrEmpty(baseUrl) ? _serverBaseUrl : baseUrl) + endPoint + qp;
    }
}
