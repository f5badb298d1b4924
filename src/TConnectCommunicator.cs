/**
 * @file TConnectCommunicator.cs
 * @brief Performs generic Communications with TConnect given input parameters for
 *        communication interactions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using Assets.PRIROVEX.Scripts.BrimetoConnect;
using SharpCompress.Readers;
using SharpCompress.Readers.GZip;
using SimpleJSON;
using Brimeto.Core;
using UnityEngine;

/**
 * @class TConnectCommunicator
 * @brief Class handling HTTP REST based communications the Brimeto Connect API.
 */
// ReSharper disable ConvertToConstant.Global
public class TConnectCommunicator
{
    /// <summary>
    /// Route prefixes for the two API families. Most requests use a base of host + "/" + TCAPI +
    /// TCAPIVersion, such as "host/tc/api/2.0", and pass the endpoint path as a separate argument
    /// to HTTPUtils. TCAPP is used with its own version "1.0" for the API-key login, and directly
    /// with bimPropertiesPath for the property-set query.
    /// </summary>
    private const string TCAPI = "tc/api/";
    private const string TCAPP = "tc/app/";
    private const string TCAPIVersion = "2.0";
    private const string ProjectsPath = "/projects";
    private const string RegionsPath = "/regions";
    private const string AuthPath = "/auth";
    private const string projectFilesPath = "/folders/by_path";
    /// <summary>
    /// Templates holding "$$$" are filled with string.Replace before each request. For example,
    /// folderContentsPath with folder id "42" becomes "/folders/42/items". An id holding "$$$"
    /// itself would be inserted unchanged, because Replace runs once over the template and not over
    /// the inserted text.
    /// </summary>
    private const string folderContentsPath = "/folders/$$$/items";
    private const string fileContentsPath = "/files/$$$";
    private const string todosPath = "/todos";
    private const string todosPathWithID = "/todos/$$$";
    /// <summary>
    /// Query parameter names passed in the dictionaries given to HTTPUtils GET and DELETE calls.
    /// modelQueryParams carries the file id for model downloads. BIM_OBJ_ID_TAG and BIM_PROJ_ID_TAG
    /// carry the object and project ids for the property-set query.
    /// </summary>
    private const string todosUriParameter = "projectId";
    private const string todoAttachmentsPath = "/todos/$$$/attachments";
    private const string alignmentPath = "/files/$$$/alignment";
    private const string viewsPath = "/views";
    private const string viewDetailsPath = "/views/$$$";
    private const string viewCameraPath = "/views/$$$/camera";
    private const string viewMarkupsPath = "/views/$$$/markups";
    private const string usersPath = "/projects/$$$/users";
    private const string modelsPath = "/models/bsqfile";
    private const string modelQueryParams = "storageId";
    private const string fileServerPath = "/files/$$$/content";
    private const string bimPropertiesPath = "query/getPropertySets";
    /// <summary>
    /// Despite its name, "id" is the key this class reads for the id of every entity: projects,
    /// files, to-dos, views, attachments, alignments and users. It is also the key written for
    /// attachment and assignee ids in request bodies.
    /// </summary>
    private const string BIM_OBJ_ID_TAG = "id";
    private const string BIM_PROJ_ID_TAG = "prjId";
    private const string BIM_PROPERTIES_TAG = "properties";
    private const string EMAIL_TAG = "emailAddress";
    private const string APIKEY_TAG = "key";
    private const string TOKEN_TAG = "token";
    private const string ERRORCODE_TAG = "errorcode";
    private const string ERRORCODE_SUCCESSVALUE = "SUCCESS";
    /// <summary>
    /// Every authenticated request sends this header with the value "Bearer " followed by
    /// CurrentUser.AuthenticationToken. The token is set only by UserLogin, Login or GetAuthToken.
    /// </summary>
    private const string AUTHORIZATION_HEADER_TAG = "Authorization";
    private const string PROJECTID_TAG = "projectId";
    private const string PATH_TAG = "path";
    private const string JWT_TAG = "jwt";
    // ReSharper restore ConvertToConstant.Global

    #region Initialization

    public TConnectCommunicator(string serviceUri, int requestTimeout)
    {
        // The service URI is required: it is the base for the login, API-key and region requests.
        // Later calls go to per-region or per-project hosts instead.
        if (serviceUri == null)
        {
            throw new ArgumentNullException("serviceUri");
        }
        // Only this canonicalized form is kept. Login, GetAuthToken and GetRegions append
        // "tc/api/" or "tc/app/" straight after it, with no separator added in between.
        ServiceUri = UriUtils.CanonicalizeUri(serviceUri);
        // Used as the timeout for most requests. GetRegions and GetProjects pass a fixed 30000
        // instead of this value.
        Timeout = requestTimeout;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Session state shared by every request method. Each of them except GetURLStream first checks
    /// that CurrentUser is non-null and has a non-empty AuthenticationToken, and returns its
    /// failure value without any network call when the check fails.
    /// </summary>
    public BrimetoConnectUser CurrentUser { get; set; }
    public int Timeout { get; set; }

    /// <summary>
    /// Private base address, used only for calls made before a region or project is known: token
    /// exchange, API-key login and region listing.
    /// </summary>
    private string ServiceUri { get; set; }
    #endregion

    /// <summary>
    /// Signs in locally with no network request. The raw id token becomes the bearer token, and the
    /// user id comes from the token's Uuid, decoded by IdToken. A null token throws before
    /// CurrentUser is touched.
    /// </summary>
    public void UserLogin(string idToken, out Result result)
    {
        result = Result.Cancelled;
        if (idToken == null)
        {
            throw new ArgumentNullException("idToken");
        }

        // If IdToken cannot read the string it throws out of this method: there is no try block
        // here, unlike in Login.
        IdToken token = new IdToken(idToken);
        BrimetoConnectUser user = new BrimetoConnectUser(token.Uuid);

        user.AuthenticationToken = idToken;
        CurrentUser = user;

        result = Result.Success;
    }

    /// <summary>
    /// Exchanges an id token for a service token. It POSTs {"jwt": idToken} to ServiceUri +
    /// "tc/api/2.0/auth/token", reads the "token" field of the reply, and builds CurrentUser from
    /// it, so later calls carry the server-issued token and not the id token.
    /// </summary>
    public void Login(string idToken, out Result result)
    {
        result = Result.Cancelled;
        if (idToken == null)
        {
            throw new ArgumentNullException("idToken");
        }

        try
        {
            // Body built with SimpleJSON, so the token string is escaped as a JSON value and not
            // concatenated into the text.
            JSONClass oJsonObj = new JSONClass();
            oJsonObj.Add(JWT_TAG, new JSONData(idToken));

            String requestBodyForAuth = oJsonObj.ToString();
            Stream responseStream = null;
            // The whole URL goes in the second argument and the path argument is empty, unlike the
            // per-project calls that split base and path.
            result = HTTPUtils._PerformHttpPost("https", ServiceUri + TCAPI + TCAPIVersion + AuthPath + "/token", String.Empty, null, null,
                                              requestBodyForAuth, "application/json", Timeout, out responseStream);
            if (Result.Success == result)
            {
                using (StreamReader readStream = new StreamReader(responseStream))
                {
                    string responseText = readStream.ReadToEnd();
                    JSONNode oJsonResult = JSON.Parse(responseText);
                    if (null != oJsonResult)
                    {
                        // The returned token is itself decoded with IdToken, so the user id comes
                        // from the server token's Uuid and not from the input token.
                        JSONNode tokenNode = oJsonResult[TOKEN_TAG];

                        IdToken token = new IdToken((string)tokenNode);
                        BrimetoConnectUser cUser = new BrimetoConnectUser(token.Uuid);
                        cUser.AuthenticationToken = (string)tokenNode;
                        CurrentUser = cUser;

                        result = Result.Success;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Any exception, including a failed token decode, is turned into the Result returned
            // to the caller, and CurrentUser keeps its previous value.
            result = Result.LogException(e);
        }
    }

    /// <summary>
    /// Signs in with an email address and an API key. It POSTs {"emailAddress", "key"} to
    /// ServiceUri + "tc/app/1.0/auth", returns the "token" field through authToken, and also
    /// installs it as CurrentUser so the caller does not need a second login call.
    /// </summary>
    public Result GetAuthToken(string username, string apiKey, out String authToken)
    {
        Result requestResult = Result.Cancelled;
        authToken = null;

        // Null or empty input is rejected before any request, with ERROR_BAD_ARGUMENTS, and
        // authToken stays null.
        if (!IsValidString(username) || !IsValidString(apiKey))
        {
            return Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid parameters");
        }

        try
        {
            var oJsonObj = new JSONClass();
            oJsonObj.Add(EMAIL_TAG, new JSONData(username));
            oJsonObj.Add(APIKEY_TAG, new JSONData(apiKey));

            String requestBodyForAuth = oJsonObj.ToString();
            Stream responseStream = null;
            requestResult = HTTPUtils._PerformHttpPost("https", ServiceUri + TCAPP + "1.0" + AuthPath,
                                      String.Empty, null, null,
                                      requestBodyForAuth, "application/json", Timeout, out responseStream);
            // A failed POST is returned unchanged, with authToken still null and CurrentUser
            // untouched.
            if (requestResult != Result.Success)
            {
                return requestResult;
            }
            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string responseText = readStream.ReadToEnd();

                JSONNode oJsonResult = JSON.Parse(responseText);
                if (null != oJsonResult)
                {
                    authToken = (string)oJsonResult[TOKEN_TAG];
                    requestResult = Result.Success;

                    IdToken token = new IdToken(authToken);
                    // The placeholder id is overwritten by the Uuid decoded from the token.
                    string userId = "Dummy User";
                    if (token != null)
                    {
                        userId = token.Uuid;
                    }
                    BrimetoConnectUser cUser = new BrimetoConnectUser(userId);
                    cUser.AuthenticationToken = authToken;
                    CurrentUser = cUser;
                }
            }
        }
        catch (Exception e)
        {
            requestResult = Result.LogException(e);
        }

        return requestResult;
    }

    /// <summary>
    /// Lists the regions available to the signed-in user from ServiceUri + "tc/api/2.0" +
    /// "/regions". Each region's origin is what GetProjects later uses as the host for that
    /// region's projects.
    /// </summary>
    public Result GetRegions(out List<RegionEntity> regionsList)
    {
        // Created before validation, so callers receive an empty list, never null, on every
        // failure path.
        regionsList = new List<RegionEntity>();
        Result requestResult = Result.Cancelled;
        // The ERROR_BAD_ARGUMENTS result is only logged. The caller receives Cancelled.
        if (null == CurrentUser || !IsValidString(CurrentUser.AuthenticationToken))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return requestResult;
        }

        try
        {
            Stream responseStream = null;
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);

            // Perform request
            requestResult = HTTPUtils._PerformHttpGET("https", ServiceUri + TCAPI + TCAPIVersion, RegionsPath,
                                                          null, requestCustomHeaders, "application/json", 30000, out responseStream);
            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string responseText = readStream.ReadToEnd();
                if (null != responseText)
                {
                    // ParseRegions turns the JSON array into RegionEntity objects, and an empty
                    // array yields an empty list.
                    regionsList = ParseRegions(responseText);
                    requestResult = Result.Success;
                }
            }
        }
        catch (Exception e)
        {
            requestResult = Result.LogException(e);
            Debug.Log("Exception " + e.ToString());
        }
        return requestResult;
    }

    /// <summary>
    /// Lists the projects held in one region. The region's host is derived from region.origin, and
    /// that host becomes the baseURL of every returned project. All later project, file, view and
    /// to-do calls are built on that baseURL.
    /// </summary>
    public Result GetProjects(RegionEntity region, out List<ProjectEntity> projects)
    {
        projects = new List<ProjectEntity>();
        Result requestResult = Result.Cancelled;
        if (null == CurrentUser || !IsValidString(CurrentUser.AuthenticationToken) || region == null)
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return requestResult;
        }

        try
        {
            Stream responseStream = null;
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string regionOrigin = region.origin;
            string remoteServerUrl = String.Empty;
            // Origins arrive scheme-relative. For example, "//host" becomes "host", giving the
            // base "host/tc/api/2.0". An origin without the leading "//" leaves remoteServerUrl
            // empty, so the base becomes "/tc/api/2.0".
            if (regionOrigin.StartsWith("//"))
            {
                remoteServerUrl = regionOrigin.Substring(2);
            }

            // Perform request
            requestResult = HTTPUtils._PerformHttpGET("https", remoteServerUrl + "/" + TCAPI + TCAPIVersion, ProjectsPath,
                                                          null, requestCustomHeaders, "application/json", 30000, out responseStream);
            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string responseText = readStream.ReadToEnd();
                if (null != responseText)
                {
                    // The stripped host is passed down so each ProjectEntity records where it
                    // lives.
                    projects = ParseProjects(responseText, remoteServerUrl);
                    requestResult = Result.Success;
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            requestResult = Result.LogException(e);
        }

        return requestResult;
    }

    /// <summary>
    /// Lists the items of a project's root folder by putting project.rootID into
    /// folderContentsPath. When downloadThumbnails is true, ParseFolderFiles may make one extra
    /// image request for each item that has a thumbnail not yet cached on disk.
    /// </summary>
    public Result GetRootFolderContents(ProjectEntity project, out List<FileEntity> files, Boolean downloadThumbnails)
    {
        files = new List<FileEntity>();
        Result requestResult = Result.Cancelled;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) || project == null)
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return requestResult;
        }

        try
        {
            Stream responseStream = null;
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);

            string uri = folderContentsPath;
            // rootID comes from the "rootId" field read by CreateProject. A null rootID makes
            // Replace throw, which is caught below and returned as the error result.
            uri = uri.Replace("$$$", project.rootID);

            requestResult = HTTPUtils._PerformHttpGET("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                                          uri, null, requestCustomHeaders, "application/json", Timeout, out responseStream);

            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string responseText = readStream.ReadToEnd();
                if (null != responseText)
                {
                    files = ParseFolderFiles(responseText, project, downloadThumbnails);
                    requestResult = Result.Success;
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            requestResult = Result.LogException(e);
        }

        return requestResult;
    }

    /// <summary>
    /// Lists the items of a subfolder. Unlike GetRootFolderContents, files is null, not empty, when
    /// validation fails. The folder's parentProject supplies both the host and the project given to
    /// every child entry, so nested listings stay tied to the same project.
    /// </summary>
    public Result GetFolderContents(FileEntity folder, out List<FileEntity> files, Boolean downloadThumbnails)
    {
        files = null;
        Result requestResult = Result.Cancelled;
        if (null == CurrentUser || !IsValidString(CurrentUser.AuthenticationToken) ||
            folder == null)
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return requestResult;
        }

        try
        {
            files = new List<FileEntity>();
            Stream responseStream = null;
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string uri = folderContentsPath;
            // folder.id is the "id" field of a FOLDER entry returned by an earlier listing.
            uri = uri.Replace("$$$", folder.id);

            requestResult = HTTPUtils._PerformHttpGET("https", folder.parentProject.baseURL + "/" + TCAPI + TCAPIVersion,
                                                          uri, null, requestCustomHeaders, "application/json", Timeout, out responseStream);

            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string responseText = readStream.ReadToEnd();
                if (null != responseText)
                {
                    files = ParseFolderFiles(responseText, folder.parentProject, downloadThumbnails);
                    requestResult = Result.Success;
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            requestResult = Result.LogException(e);
        }
        return requestResult;
    }


    /// <summary>
    /// Fetches the metadata of one file by id, builds a FileEntity for it, and optionally caches
    /// its first thumbnail. entity can be null even when the result is Success, which happens when
    /// ConstructFileFromJSON rejects the reply, so callers must check it.
    /// </summary>
    public Result GetFileDetails(ProjectEntity project, string fileID, out FileEntity entity, Boolean downloadThumbnails)
    {
        entity = null;
        Result requestResult = Result.Cancelled;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) || !IsValidString(fileID))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return requestResult;
        }

        try
        {
            Stream responseStream = null;
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string uri = fileContentsPath;
            uri = uri.Replace("$$$", fileID);

            requestResult = HTTPUtils._PerformHttpGET("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                                           uri, null, requestCustomHeaders, "application/json", Timeout, out responseStream);
            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string responseText = readStream.ReadToEnd();
                if (null != responseText)
                {
                    JSONNode oJsonResult = JSON.Parse(responseText);
                    entity = ConstructFileFromJSON(oJsonResult, project);
                    if (null != entity)
                    {
                        if (downloadThumbnails &&
                            entity.thumbNailURLs != null)
                        {
                            // Only the first thumbnail URL is used, even when the server lists
                            // several.
                            string thumbnailurl = entity.thumbNailURLs[0];
                            // A URL not starting with "http" is replaced by null.
                            // DownloadEntityImage then logs a warning and returns null, so
                            // thumbNailPath ends up null.
                            if (thumbnailurl.StartsWith("http")
                                == false && thumbnailurl.StartsWith("https")
                                == false)
                            {
                                thumbnailurl = null;
                            }
                            // Model thumbnails are cached under the file name in the model image
                            // folder (isModelImg true). Other files are cached under their id. Two
                            // models with the same name therefore share one cached image.
                            if (entity.type == FileTypeEnum.kTypeModelFile)
                            {
                                entity.thumbNailPath = DownloadEntityImage(thumbnailurl, entity.name, false, true);
                            }
                            else
                            {
                                entity.thumbNailPath = DownloadEntityImage(thumbnailurl, entity.id);
                            }
                        }
                    }
                    requestResult = Result.Success;
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            requestResult = Result.LogException(e);
        }

        return requestResult;
    }

    public List<AttachmentEntity> GetAttachments(string projectURL, ToDoEntity todo)
    {
        List<AttachmentEntity> attachments = null;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) || todo == null || !IsValidString(todo.id))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return attachments;
        }

        try
        {
            Stream responseStream = null;
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string uri = todoAttachmentsPath;
            uri = uri.Replace("$$$", todo.id);

            var result = HTTPUtils._PerformHttpGET("https", projectURL + "/" + TCAPI + TCAPIVersion,
                                      uri, null, requestCustomHeaders, "application/json", Timeout, out responseStream);
            // The stream is read only after a successful GET. Otherwise attachments stays null.
            if (result == Result.Success)
            {
                using (StreamReader readStream = new StreamReader(responseStream))
                {
                    string responseText = readStream.ReadToEnd();
                    if (null != responseText)
                    {
                        // ParseAttachments also downloads thumbnails for model-file and non-file
                        // attachments, so this call can trigger further image requests.
                        attachments = ParseAttachments(responseText);
                    }
                }

            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
        }
        return attachments;
    }

    /// <summary>
    /// Attaches items to a to-do by POSTing a JSON array of {"id", "type"} pairs. For one file it
    /// sends [{"id":"a1","type":"FILE"}]. The method returns true only when the POST succeeds and
    /// the response text is read; the reply's content is not examined.
    /// </summary>
    public bool AddAttachments(ProjectEntity project, string sToDoID, List<AttachmentEntity> attachmentsList)
    {
        bool opResult = false;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) || sToDoID == null ||
            attachmentsList == null || !IsValidString(project.id))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return opResult;
        }

        try
        {
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string uri = todoAttachmentsPath;
            uri = uri.Replace("$$$", sToDoID);

            JSONArray attachments = new JSONArray();
            // An empty list skips the loop and still posts "[]".
            if (attachmentsList.Count > 0)
            {
                foreach (AttachmentEntity attachEntity in attachmentsList)
                {
                    JSONClass oJsonObj = new JSONClass();
                    oJsonObj.Add(BIM_OBJ_ID_TAG, new JSONData(attachEntity.id));
                    oJsonObj.Add("type", new JSONData(attachEntity.type));
                    attachments.Add(oJsonObj);
                }
            }

            String requestBodyForAttachmentsToAdd = attachments.ToString();

            Stream responseStream = null;
            var result = HTTPUtils._PerformHttpPost("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                       uri, null, requestCustomHeaders, requestBodyForAttachmentsToAdd, "application/json", Timeout, out responseStream);

            if (result == Result.Success)
            {
                using (StreamReader readStream = new StreamReader(responseStream))
                {
                    string responseText = readStream.ReadToEnd();
                    if (null != responseText)
                    {
                        opResult = true;
                    }
                }

            }
        }
        catch (Exception e)
        {
            opResult = false;
            Debug.Log("Exception " + e.ToString());
        }

        return opResult;
    }

    /// <summary>
    /// Mirror of AddAttachments. It builds the same JSON array of {"id", "type"} pairs but sends it
    /// as the body of an HTTP DELETE to the to-do's attachments path. It returns true only when the
    /// request succeeds and the response is read.
    /// </summary>
    public bool RemoveAttachments(ProjectEntity project, string sToDoID, List<AttachmentEntity> attachmentsList)
    {
        bool opResult = false;
        if (null == CurrentUser || !IsValidString(CurrentUser.AuthenticationToken) || sToDoID == null ||
            attachmentsList == null || !IsValidString(project.id))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return opResult;
        }

        try
        {
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string uri = todoAttachmentsPath;
            uri = uri.Replace("$$$", sToDoID);

            JSONArray attachments = new JSONArray();
            if (attachmentsList.Count > 0)
            {
                foreach (AttachmentEntity attachEntity in attachmentsList)
                {
                    JSONClass oJsonObj = new JSONClass();
                    oJsonObj.Add(BIM_OBJ_ID_TAG, new JSONData(attachEntity.id));
                    oJsonObj.Add("type", new JSONData(attachEntity.type));
                    attachments.Add(oJsonObj);
                }
            }

            String requestBodyForAttachmentsToRemove = attachments.ToString();

            Stream responseStream = null;
            var result = HTTPUtils._PerformHttpDelete("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                       uri, null, requestCustomHeaders, requestBodyForAttachmentsToRemove, "application/json", Timeout, out responseStream);

            if (result == Result.Success)
            {
                using (StreamReader readStream = new StreamReader(responseStream))
                {
                    string responseText = readStream.ReadToEnd();
                    if (null != responseText)
                    {
                        opResult = true;
                    }
                }

            }
        }
        catch (Exception e)
        {
            opResult = false;
            Debug.Log("Exception " + e.ToString());
        }

        return opResult;
    }



    public List<ToDoEntity> GetToDos(ProjectEntity project)
    {
        List<ToDoEntity> todos = null;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) ||
            project == null || !IsValidString(project.id))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return todos;
        }

        try
        {
            Dictionary<String, String> bodyParams = new Dictionary<string, string>();
            bodyParams.Add(PROJECTID_TAG, project.id);
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            Stream responseStream = null;
            var result = HTTPUtils._PerformHttpGET("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                      todosPath, bodyParams, requestCustomHeaders, "application/json", Timeout, out responseStream);

            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string responseText = readStream.ReadToEnd();
                if (null != responseText)
                {
                    // ParseToDos resolves creator and modifier through UserEntity.GetUserById, so
                    // those fields are filled only for users already known to that lookup.
                    todos = ParseToDos(responseText);
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            todos = null;
        }

        return todos;

    }

    /// <summary>
    /// Creates a to-do from inputToDo. The JSON body holds projectId, description, priority as a
    /// string, dueDate when set, and assignees as {"id", "type":"USER"} objects. The server's reply
    /// is parsed only for logging, and inputToDo is not updated with the new id. UpdateToDo, by
    /// contrast, writes its reply back.
    /// </summary>
    public bool CreateToDo(ProjectEntity project, ToDoEntity inputToDo)
    {
        bool opResult = false;
        if ((null == CurrentUser)
            || !IsValidString(CurrentUser.AuthenticationToken) || project == null || !IsValidString(project.id)
            || inputToDo == null)
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument in CreateToDo");
            return opResult;
        }

        JSONClass oJsonObj = new JSONClass();
        oJsonObj.Add(PROJECTID_TAG, new JSONData(project.id));
        oJsonObj.Add("description", new JSONData(inputToDo.description));
        // Priority is sent as its string form from GetPriorityString, the inverse of the
        // GetPriority used when parsing replies.
        oJsonObj.Add("priority", new JSONData(ToDoEntity.GetPriorityString(inputToDo.priority)));
        if (null != inputToDo.dueDate)
        {
            oJsonObj.Add("dueDate", new JSONData(inputToDo.dueDate));
        }

        // inputToDo.assignees must not be null. This block runs outside the try, so a null list
        // throws to the caller instead of returning false. An empty list omits the "assignees"
        // key.
        if (inputToDo.assignees.Count > 0)
        {
            JSONArray assignees = new JSONArray();
            foreach (UserEntity user in inputToDo.assignees)
            {
                JSONClass assigneeObj = new JSONClass();
                assigneeObj.Add(BIM_OBJ_ID_TAG, new JSONData(user.id));
                assigneeObj.Add("type", new JSONData("USER"));
                assignees.Add(assigneeObj);
            }
            oJsonObj.Add("assignees", assignees);
        }

        String createRequestBody = oJsonObj.ToString();

        try
        {
            Stream responseStream = null;
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            HTTPUtils._PerformHttpPost("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                      todosPath, null, requestCustomHeaders, createRequestBody, "application/json", Timeout, out responseStream);

            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string responseText = readStream.ReadToEnd();
                JSONNode oJsonResult = JSON.Parse(responseText);
                if (null != oJsonResult)
                {
                    // A fresh entity is built here, so inputToDo keeps its own values.
                    ToDoEntity entity = ConstructToDoFromJSON(oJsonResult, null);
                    Debug.Log("CreateToDo - Success " + entity.ToString());
                    opResult = true;
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            opResult = false;
        }

        return opResult;
    }

    public bool UpdateToDo(ProjectEntity project, ref ToDoEntity inputToDo)
    {
        bool opResult = false;
        if ((null == CurrentUser)
            || !IsValidString(CurrentUser.AuthenticationToken) || project == null || !IsValidString(project.id)
            || inputToDo == null)
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument in CreateToDo");
            return opResult;
        }

        JSONClass oJsonObj = new JSONClass();
        oJsonObj.Add("description", new JSONData(inputToDo.description));
        oJsonObj.Add("priority", new JSONData(ToDoEntity.GetPriorityString(inputToDo.priority)));
        oJsonObj.Add("status", new JSONData(ToDoEntity.GetStatusString(inputToDo.todoStatus)));
        if (null != inputToDo.dueDate)
        {
            oJsonObj.Add("dueDate", new JSONData(inputToDo.dueDate));
        }

        // As in CreateToDo, a null assignee list throws outside the try, and an empty list sends
        // no "assignees" key.
        if (inputToDo.assignees.Count > 0)
        {
            JSONArray assignees = new JSONArray();
            foreach (UserEntity user in inputToDo.assignees)
            {
                JSONClass assigneeObj = new JSONClass();
                assigneeObj.Add(BIM_OBJ_ID_TAG, new JSONData(user.id));
                assigneeObj.Add("type", new JSONData("USER"));
                assignees.Add(assigneeObj);
            }
            oJsonObj.Add("assignees", assignees);
        }

        String editRequestBody = oJsonObj.ToString();

        try
        {
            Stream responseStream = null;
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string uri = todosPathWithID;
            uri = uri.Replace("$$$", inputToDo.id);

            var requestResult = HTTPUtils._PerformHttpPatch("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                                            uri, null, requestCustomHeaders, editRequestBody, "application/json",
                                                            Timeout, out responseStream);
            if (requestResult == Result.Success)
            {
                using (StreamReader readStream = new StreamReader(responseStream))
                {
                    string responseText = readStream.ReadToEnd();
                    JSONNode oJsonResult = JSON.Parse(responseText);
                    if (null != oJsonResult)
                    {
                        // ConstructToDoFromJSON fills the passed entity in place and returns it.
                        // The ref assignment therefore keeps the same object the caller holds.
                        inputToDo = ConstructToDoFromJSON(oJsonResult, inputToDo);
                        Debug.Log("EditToDo: " + inputToDo.label + " - Success");
                        opResult = true;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            opResult = false;
        }

        return opResult;
    }

    public bool DeleteToDo(ProjectEntity project, string sToDoID)
    {
        bool opResult = false;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) ||
            project == null || !IsValidString(project.id))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return opResult;
        }

        try
        {
            Dictionary<String, String> bodyParams = new Dictionary<string, string>();
            bodyParams.Add(PROJECTID_TAG, project.id);
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string uri = todosPathWithID;
            uri = uri.Replace("$$$", sToDoID);
            Stream responseStream = null;
            var result = HTTPUtils._PerformHttpDelete("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                       uri, bodyParams, requestCustomHeaders, "application/json",
                                       Timeout, out responseStream);

            if (Result.Success == result)
            {
                using (StreamReader readStream = new StreamReader(responseStream))
                {
                    string responseText = readStream.ReadToEnd();
                    if (null != responseText)
                    {
                        opResult = true;
                    }
                }
            }
        }
        catch (Exception e)
        {
            opResult = false;
            Debug.Log("Exception " + e.ToString());
        }

        return opResult;
    }

    /// <summary>
    /// Lists the members of a project from "/projects/{id}/users". It returns null on invalid input
    /// or on an exception.
    /// </summary>
    public List<UserEntity> GetUsers(ProjectEntity project)
    {
        List<UserEntity> users = null;
        if ((null == CurrentUser)
            || !IsValidString(CurrentUser.AuthenticationToken) || project == null || !IsValidString(project.id))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return users;
        }

        try
        {
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string uri = usersPath;
            uri = usersPath.Replace("$$$", project.id);
            Stream responseStream = null;
            var result = HTTPUtils._PerformHttpGET("https", project.baseURL + "/" + TCAPI + TCAPIVersion, uri,
                                                       null, requestCustomHeaders, "application/json", Timeout, out responseStream);

            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string Text = readStream.ReadToEnd();
                if (null != Text)
                {
                    // ParseUsers keeps every entry, because ConstructUserFromJSON returns a user
                    // object even when some fields fail to parse.
                    users = ParseUsers(Text);
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
        }

        return users;
    }

    /// <summary>
    /// Lists the saved views of a project. ParseViews enriches each view with further requests: its
    /// assignees, camera, markups and thumbnail. A project with 10 views costs this GET plus up to
    /// 40 more, fewer when thumbnails are already cached.
    /// </summary>
    public List<ViewEntity> GetViews(ProjectEntity project)
    {
        List<ViewEntity> views = null;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) ||
            project == null || !IsValidString(project.id))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return views;
        }

        try
        {
            Dictionary<String, String> bodyParams = new Dictionary<string, string>();
            bodyParams.Add(PROJECTID_TAG, project.id);
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            Stream responseStream = null;
            var result =
                HTTPUtils._PerformHttpGET("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                          viewsPath, bodyParams, requestCustomHeaders,
                                          "application/json", Timeout, out responseStream);

            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string responseText = readStream.ReadToEnd();
                if (null != responseText)
                {
                    views = ParseViews(project, responseText);
                }
            }

        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            views = null;
        }
        return views;
    }

    /// <summary>
    /// Fetches one view's details and returns only its "assignees" subtree, serialized back to JSON
    /// text. ParseViews parses that text again. The method returns null on invalid input or on an
    /// exception.
    /// </summary>
    public string GetViewAssignees(ProjectEntity project, string viewID)
    {
        string responseText = null;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) ||
            !IsValidString(viewID))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return responseText;
        }

        try
        {
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string uri = viewDetailsPath;
            uri = uri.Replace("$$$", viewID);
            Stream responseStream = null;
            var requestResult = HTTPUtils._PerformHttpGET("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                      uri, null, requestCustomHeaders, "application/json", Timeout, out responseStream);

            using (StreamReader readStream = new StreamReader(responseStream))
            {
                responseText = readStream.ReadToEnd();
                if (null != responseText)
                {
                    JSONNode oJsonResult = JSON.Parse(responseText);
                    // A reply without "assignees" leaves the indexer's result to SimpleJSON.
                    // Anything thrown here is caught and turns into a null return.
                    responseText = oJsonResult["assignees"].ToString();
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            responseText = null;
        }

        return responseText;
    }

    /// <summary>
    /// Fetches a single view and fills it completely. The camera, markups and cached thumbnail path
    /// are loaded with three more calls after the view JSON is parsed. Success is set only inside
    /// the entity check, so exceptions return the logged error result.
    /// </summary>
    public Result GetViewDetails(ProjectEntity project, string viewID, out ViewEntity entity)
    {
        entity = null;
        Result requestResult = Result.Cancelled;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) ||
            !IsValidString(viewID))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return requestResult;
        }

        try
        {
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string uri = viewDetailsPath;
            uri = uri.Replace("$$$", viewID);
            Stream responseStream = null;
            var getResult = HTTPUtils._PerformHttpGET("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                      uri, null, requestCustomHeaders, "application/json", Timeout, out responseStream);

            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string responseText = readStream.ReadToEnd();
                if (null != responseText)
                {
                    JSONNode oJsonResult = JSON.Parse(responseText);
                    entity = ConstructViewFromJSON(oJsonResult);
                    if (null != entity)
                    {
                        // ConstructViewFromJSON sets camera and markups to null, so these calls
                        // are what populate them.
                        entity.camera = GetCameraForView(project, entity);
                        entity.markups = GetMarkupsForView(project, entity);
                        entity.thumbFilePath = DownloadEntityImage(entity.thumbURL, entity.id);
                        requestResult = Result.Success;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            requestResult = Result.LogException(e);
        }

        return requestResult;
    }

    /// <summary>
    /// Fetches a view's camera from "/views/{id}/camera". The camera starts as an empty
    /// CameraEntity, so an exception after this point leaves the caller with an empty camera. A
    /// parse failure inside ParseCamera yields null instead. Invalid input also yields null.
    /// </summary>
    public CameraEntity GetCameraForView(ProjectEntity project, ViewEntity view)
    {
        CameraEntity camera = null;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) ||
            view == null || project == null || !IsValidString(view.id) ||
            !IsValidString(project.id))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return camera;
        }

        try
        {
            camera = new CameraEntity();

            Dictionary<String, String> bodyParams = new Dictionary<string, string>();
            bodyParams.Add(PROJECTID_TAG, project.id);
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string uri = viewCameraPath;
            uri = viewCameraPath.Replace("$$$", view.id);
            Stream responseStream = null;
            var result =
                HTTPUtils._PerformHttpGET("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                          uri, bodyParams, requestCustomHeaders,
                                          "application/json", Timeout, out responseStream);

            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string responseText = readStream.ReadToEnd();
                if (null != responseText)
                {
                    JSONNode oJsonResult = JSON.Parse(responseText);
                    camera = ParseCamera(oJsonResult);
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
        }
        return camera;
    }

    /// <summary>
    /// Fetches the markups placed in a view from "/views/{id}/markups". Each markup is stamped with
    /// the view id. The method returns null when the array is empty, when validation fails or on an
    /// exception.
    /// </summary>
    public List<MarkupEntity> GetMarkupsForView(ProjectEntity project, ViewEntity view)
    {
        List<MarkupEntity> markups = null;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) || view == null || project == null
            || !IsValidString(view.id) || !IsValidString(project.id))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return markups;
        }

        try
        {
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            string uri = viewMarkupsPath;
            uri = uri.Replace("$$$", view.id);
            Stream responseStream = null;
            var result = HTTPUtils._PerformHttpGET("https", project.baseURL + "/" + TCAPI + TCAPIVersion,
                                      uri, null, requestCustomHeaders, "application/json", Timeout, out responseStream);

            using (StreamReader readStream = new StreamReader(responseStream))
            {
                string responseText = readStream.ReadToEnd();
                if (null != responseText)
                {
                    JSONArray oJsonResultArray = JSON.Parse(responseText).AsArray;
                    markups = ParseMarkups(oJsonResultArray, view.id);
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
        }

        return markups;
    }

    /// <summary>
    /// Downloads an image to a local PNG cache and returns its path, or null. Project images go to
    /// the current user's directory. Other images go to the projects data path, with isModelImg
    /// selecting the model folder. The file name is imageName + ".png", and a file already on disk
    /// is returned without any request.
    /// </summary>
    public string DownloadEntityImage(string imageURL, string imageName, bool isProjImg = false, bool isModelImg = false)
    {
        string imageFilePath = null;
        if (null == CurrentUser || !IsValidString(CurrentUser.AuthenticationToken)
            || !IsValidString(imageURL) || !IsValidString(imageName))
        {
            // A null URL is the expected "no thumbnail" case and only warns. The label reads
            // "Model: " for every non-project image. Any other invalid input is reported as an
            // error.
            if (null == imageURL)
            {
                Debug.LogWarning("No Thumbnail found for " + (isProjImg ? "Project: " : "Model: ") + imageName + ", so using default image");
            }
            else
            {
                Debug.LogError("Invalid Argument: DownloadEntityImage()");
            }
            return imageFilePath;
        }

        string imageFolderPath = isProjImg ? UnitySingleton<BrimetoConnectController>.Instance().GetCurrentUserDirectoryPath()
                                  : UnitySingleton<BrimetoConnectController>.Instance().GetProjectsDataPath(isModelImg);
		imageFilePath = Path.Combine(imageFolderPath, imageName + ".png");
		UnityEngine.Debug.Log (imageFilePath);
        // Rejects names that resolve outside the cache folder. For example, imageName "../x"
        // produces a path whose full form leaves imageFolderPath, so null is returned before any
        // download or write.
        if (!IsPathInsideFolder(imageFilePath, imageFolderPath))
        {
            Debug.LogError("Invalid image name: DownloadEntityImage()");
            return null;
        }
        // Cached images are never refreshed. Delete the file to force a new download.
        if (File.Exists(imageFilePath))
        {
            return imageFilePath; //already downloaded
        }
        try
        {
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            Stream responseStream = null;
            // This overload takes the complete image URL, not a base and a path, because thumbnail
            // URLs come from the server fully formed.
            var requestResult = HTTPUtils._PerformHttpGET(imageURL, requestCustomHeaders, "application/json", Timeout, out responseStream);

            // The bytes are read through the BinaryReader. Disposing the readers also disposes the
            // response stream they wrap.
            using (StreamReader readStream = new StreamReader(responseStream))
            {
                byte[] outputBuffer = null;
                byte[] buffer = null;
                using (BinaryReader br = new BinaryReader(responseStream))
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // Copies the image in 1024-byte chunks until ReadBytes returns an empty
                        // array at end of stream. A 2500-byte image is read as 1024, 1024, 452 and
                        // then 0 bytes.
                        buffer = br.ReadBytes(1024);
                        while (buffer.Length > 0)
                        {
                            ms.Write(buffer, 0, buffer.Length);
                            buffer = br.ReadBytes(1024);
                        }
                        outputBuffer = new byte[ms.Length];
                        ms.Position = 0;
                        ms.Read(outputBuffer, 0, outputBuffer.Length);
                    }
                }
                if (outputBuffer != null)
                {
                    // FileMode.Create truncates any existing file, so a rewrite replaces the whole
                    // image.
                    using (FileStream writer = new FileStream(imageFilePath, FileMode.Create))
                    {
                        writer.Write(outputBuffer, 0, outputBuffer.Length);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            imageFilePath = null;
            Debug.Log("Exception " + ex.ToString());
        }
        return imageFilePath;
    }

    /// <summary>
    /// Opens an authenticated GET on an arbitrary full URL and hands the open stream to the caller,
    /// who owns it and must dispose it. This method does not run the CurrentUser check. Any
    /// exception, including one from a null CurrentUser, is returned as a Result.
    /// </summary>
    public Result GetURLStream(string url, out Stream dataStream)
    {
        dataStream = null;
        try
        {
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            return HTTPUtils._PerformHttpGET(url, requestCustomHeaders, "application/json", Timeout, out dataStream);
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            return Result.FromException(e);
        }
    }

    /// <summary>
    /// Downloads a model file to filePath from project host +
    /// "/tc/api/models/bsqfile?storageId={file.id}". Note that this path has no "/2.0" version
    /// segment. The body is decompressed as gzip when possible, otherwise copied raw. The saved
    /// path is then recorded against the file id and host.
    /// </summary>
    public Result GetBSQModelFile(FileEntity file, string filePath, Func<float, bool> progress = null)
    {
        Result result = Result.Cancelled;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) || !IsValidString(filePath))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return result;
        }

        try
        {
            Stream responseStream = null;
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);

            Dictionary<String, String> reqUriParams = new Dictionary<string, string>();
            reqUriParams.Add(modelQueryParams, file.id);

            result = HTTPUtils._PerformHttpGET("https", file.parentProject.baseURL + "/tc/api",
                                                   modelsPath, reqUriParams, requestCustomHeaders, string.Empty,
                                                   Timeout, out responseStream, true, progress);
            if (result == Result.Success)
            {
                long totalBytesDownloaded = 0;
                // File.Create truncates, so a cancelled or failed download leaves a partial file
                // at filePath.
                using (Stream writeStream = File.Create(filePath))
                {
                    using (responseStream)
                    {
                        try
                        {
                            // LeaveStreamOpen keeps the response stream usable after the reader is
                            // disposed, which the raw-copy fallback below depends on.
                            using (GZipReader zipReader = GZipReader.Open(responseStream, new ReaderOptions { LeaveStreamOpen = true }))
                            {
                                while (zipReader.MoveToNextEntry())
                                {
                                    if (!zipReader.Entry.IsDirectory)
                                    {
                                        Debug.Log(zipReader.Entry.Key);
                                        // Every non-directory entry is appended to the same output
                                        // file in archive order.
                                        zipReader.WriteEntryTo(writeStream);

                                        totalBytesDownloaded += PlatformUtils.GetFileSize(filePath);

                                        if (progress != null)
                                        {
                                            // The callback receives the downloaded fraction of
                                            // file.size. For example, 4096 of 8192 bytes gives
                                            // 0.5. Returning true stops the download with
                                            // Cancelled and skips recording the model id.
                                            if (progress((float)totalBytesDownloaded / (float)file.size))
                                            {
                                                return Result.Cancelled;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Fallback for a body that is not gzip: rewind and copy the raw bytes.
                            // Seek needs a seekable stream; otherwise it throws, and the outer
                            // catch returns the error result.
                            responseStream.Seek(0, SeekOrigin.Begin);
                            byte[] buffer = new byte[8192];
                            int bytesRead;
                            while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Write contents of buffer to File from internet /*Stream*/
                                writeStream.Write(buffer, 0, bytesRead);

                                totalBytesDownloaded += bytesRead;

                                if (progress != null)
                                {
                                    if (progress((float)totalBytesDownloaded / (float)file.size))
                                    {
                                        return Result.Cancelled;
                                    }
                                }
                            }
                        }
                    }
                }

                result = Result.Success;

                // Records filePath against "id:host", for example "f1:host". The update is queued
                // through UiDispatcher.Dispatch instead of calling AppSettings directly from this
                // method.
                UnitySingleton<UiDispatcher>.Instance()
                                            .Dispatch(() =>
                                                      {
                                                          AppSettings.Instance()
                                                                     .SaveModelID(filePath,
                                                                                   file.id + ":" + file.parentProject.baseURL);
                                                      });
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            result = Result.LogException(e);
        }

        return result;
    }

    /// <summary>
    /// Same download as GetBSQModelFile, but addressed by a raw file id and host, with no progress
    /// callback. The body must be gzip: there is no raw fallback here, so a non-gzip reply throws
    /// and is returned as the error result.
    /// </summary>
    public Result GetBSQModelFileByID(string fileID, String fileParentURL, string filePath)
    {
        Result result = Result.Cancelled;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) || !IsValidString(filePath))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return result;
        }

        try
        {
            Stream responseStream = null;
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);

            Dictionary<String, String> reqUriParams = new Dictionary<string, string>();
            reqUriParams.Add(modelQueryParams, fileID);

            result = HTTPUtils._PerformHttpGET("https", fileParentURL + "/tc/api",
                                                     modelsPath, reqUriParams, requestCustomHeaders, string.Empty,
                                                     Timeout, out responseStream);
            if (result == Result.Success)
            {
                using (Stream writeStream = File.Create(filePath))
                {
                    using (responseStream)
                    {
                        GZipReader zipReader = GZipReader.Open(responseStream, new ReaderOptions { LeaveStreamOpen = true });
                        while (zipReader.MoveToNextEntry())
                        {
                            if (!zipReader.Entry.IsDirectory)
                            {
                                Debug.Log(zipReader.Entry.Key);
                                zipReader.WriteEntryTo(writeStream);
                            }
                        }
                    }
                }

                result = Result.Success;

                UnitySingleton<UiDispatcher>.Instance()
                                            .Dispatch(() =>
                                                      {
                                                          AppSettings.Instance()
                                                                     .SaveModelID(filePath,
                                                                                   fileID + ":" + fileParentURL);
                                                      });
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            result = Result.LogException(e);
        }
        return result;
    }

    /// <summary>
    /// Fetches the placement of a model from "/files/{id}/alignment". The result is Success once a
    /// reply is read, even if ParseAlignment rejects it and entity stays null. Exceptions are only
    /// logged, so they come back as Cancelled.
    /// </summary>
    public Result DownloadAlignmentForModel(FileEntity file, out AlignmentEntity entity)
    {
        entity = null;
        Result requestResult = Result.Cancelled;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) || file == null ||
            !IsValidString(file.parentProject.id))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return requestResult;
        }

        try
        {
            Stream responseStream = null;
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);

            string uri = alignmentPath;
            uri = uri.Replace("$$$", file.id);

            var getResult = HTTPUtils._PerformHttpGET("https", file.parentProject.baseURL + "/" + TCAPI + TCAPIVersion,
                                                           uri, null, requestCustomHeaders, "application/json", Timeout,
                                                           out responseStream);

            // Only a successful GET is read. Otherwise requestResult stays Cancelled.
            if (getResult == Result.Success)
            {
                using (StreamReader readStream = new StreamReader(responseStream))
                {
                    string responseText = readStream.ReadToEnd();
                    if (null != responseText)
                    {
                        JSONNode oJsonResult = JSON.Parse(responseText);
                        entity = ParseAlignment(oJsonResult);
                        requestResult = Result.Success;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
        }

        return requestResult;
    }

    /// <summary>
    /// Downloads any file's raw content from "/files/{id}/content", with no decompression.
    /// versionID takes priority over id. For example, versionID "v3" gives "/files/v3/content". The
    /// file is streamed to filePath in 8192-byte chunks with optional progress and cancellation,
    /// then filePath is recorded against "id:host".
    /// </summary>
    public Result GetFileByID(FileEntity file, string filePath, Func<float, bool> progress = null)
    {
        Result result = Result.Cancelled;
        if ((null == CurrentUser) || !IsValidString(CurrentUser.AuthenticationToken) || !IsValidString(filePath))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return result;
        }

        try
        {
            Stream responseStream = null;

            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            // The same id is used for the request and for the record saved afterwards, so a
            // versioned download is remembered by its version id.
            string useFileId = (!string.IsNullOrEmpty(file.versionID)) ? file.versionID : file.id;

            string uri = fileServerPath.Replace("$$$", useFileId);

            result = HTTPUtils._PerformHttpGET("https", file.parentProject.baseURL + "/" + TCAPI + TCAPIVersion,
                                                     uri, null, requestCustomHeaders, string.Empty,
                                                     Timeout, out responseStream, true, progress);
            if (result == Result.Success)
            {
                Stream fileStream;
                long totalBytesDownloaded = 0;
                using (FileStream localFileToSave = File.Create(filePath))
                {
                    fileStream = localFileToSave;
                    using (Stream inputStream = responseStream)
                    {
                        byte[] buffer = new byte[8192];
                        int bytesRead;
                        while ((bytesRead = inputStream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Write contents of buffer to File from internet /*Stream*/
                            fileStream.Write(buffer, 0, bytesRead);

                            totalBytesDownloaded += bytesRead;

                            if (progress != null)
                            {
                                if (progress((float)totalBytesDownloaded / (float)file.size))
                                {
                                    // Returning from inside the using blocks still closes both
                                    // streams, but it leaves the partial file on disk and skips
                                    // recording it.
                                    return Result.Cancelled;
                                }
                            }
                        }
                    }
                }

                result = Result.Success;

                UnitySingleton<UiDispatcher>.Instance()
                                            .Dispatch(() =>
                                                      {
                                                          AppSettings.Instance()
                                                                     .SaveModelID(filePath,
                                                                                   useFileId + ":" +
                                                                                   file.parentProject.baseURL);
                                                      });
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            result = Result.LogException(e);
        }
        return result;
    }

    /// <summary>
    /// Looks up the BIM property sets of one object. It sends GET to project host +
    /// "/tc/app/query/getPropertySets" with id and prjId as parameters, then groups the returned
    /// rows by set name. Every failure path returns Cancelled with bimProperties null.
    /// </summary>
    public Result GetPropertiesForObject(ProjectEntity project, string objectId, out List<BIMPropertyEntity> bimProperties)
    {
        bimProperties = null;
        Result requestResult = Result.Cancelled;
        if (null == CurrentUser || !IsValidString(CurrentUser.AuthenticationToken) || project == null || !IsValidString(project.id)
            || !IsValidString(objectId))
        {
            Result.LogError(WINERROR.ERROR_BAD_ARGUMENTS, "Invalid argument");
            return requestResult;
        }

        try
        {
            Dictionary<String, String> requestCustomHeaders = new Dictionary<string, string>();
            requestCustomHeaders.Add(AUTHORIZATION_HEADER_TAG, "Bearer " + CurrentUser.AuthenticationToken);
            Dictionary<String, String> reqUriParams = new Dictionary<string, string>();
            reqUriParams.Add(BIM_OBJ_ID_TAG, objectId);
            reqUriParams.Add(BIM_PROJ_ID_TAG, project.id);
            Stream responseStream = null;
            var getResult = HTTPUtils._PerformHttpGET("https", project.baseURL + "/" + TCAPP + bimPropertiesPath,
                                      string.Empty, reqUriParams, requestCustomHeaders, "application/json", Timeout, out responseStream);

            if (getResult == Result.Success)
            {
                using (StreamReader readStream = new StreamReader(responseStream))
                {
                    string responseText = readStream.ReadToEnd();
                    if (null != responseText)
                    {
                        JSONNode oJsonResult = JSON.Parse(responseText);
                        // The "properties" array holds one flat row per property.
                        // ParseBIMPropertySets regroups the rows into sets.
                        JSONArray propertySets = oJsonResult[BIM_PROPERTIES_TAG].AsArray;
                        bimProperties = ParseBIMPropertySets(propertySets);
                        requestResult = Result.Success;
                    }
                }
            }
        }
        catch (Exception e)
        {
            Debug.Log("Exception " + e.ToString());
            requestResult = Result.Cancelled;
            bimProperties = null;
        }

        return requestResult;
    }

    /// <summary>
    /// Parses a JSON array of projects and stamps each one with the host it came from.
    /// CreateProject already sets baseURL. Setting it again here keeps the two in step if
    /// CreateProject changes.
    /// </summary>
    public List<ProjectEntity> ParseProjects(string projectsJSON, string baseServerURL)
    {
        List<ProjectEntity> entities = new List<ProjectEntity>();
        if (null != projectsJSON)
        {
            JSONArray oJsonResultArray = JSON.Parse(projectsJSON).AsArray;
            foreach (JSONNode oProjectsArray in oJsonResultArray)
            {
                ProjectEntity entry = CreateProject(oProjectsArray, baseServerURL);
                if (null != entry)
                {
                    entry.baseURL = baseServerURL;
                    entities.Add(entry);
                }
            }
        }
        return entities;
    }

    /// <summary>
    /// Builds FileEntity objects from a folder listing. Entries that ConstructFileFromJSON rejects
    /// are dropped. When downloadThumbnails is set, each item's first http thumbnail is cached
    /// through DownloadEntityImage, using the same naming rule as GetFileDetails.
    /// </summary>
    private List<FileEntity> ParseFolderFiles(string contents, ProjectEntity project, Boolean downloadThumbnails)
    {
        List<FileEntity> files = new List<FileEntity>();
        if (null != contents)
        {
            JSONArray oJsonResultArray = JSON.Parse(contents).AsArray;
            foreach (JSONNode oFileDetail in oJsonResultArray)
            {
                FileEntity entry = ConstructFileFromJSON(oFileDetail, project);
                if (null != entry)
                {
                    if (downloadThumbnails && entry.thumbNailURLs != null)
                    {
                        string thumbnailurl = entry.thumbNailURLs[0];
                        if (thumbnailurl.StartsWith("http")
                            == false && thumbnailurl.StartsWith("https")
                            == false)
                        {
                            thumbnailurl = null;
                        }
                        if (entry.type == FileTypeEnum.kTypeModelFile)
                        {
                            entry.thumbNailPath = DownloadEntityImage(thumbnailurl, entry.name, false, true);
                        }
                        else
                        {
                            entry.thumbNailPath = DownloadEntityImage(thumbnailurl, entry.id);
                        }
                    }
                    files.Add(entry);
                }
            }
        }
        return files;
    }

    /// <summary>
    /// Builds RegionEntity objects from the regions array. CreateRegion returns an object even when
    /// it fails partway, so every array element yields an entry.
    /// </summary>
    public List<RegionEntity> ParseRegions(string regionsJSON)
    {
        List<RegionEntity> entities = new List<RegionEntity>();
        if (null != regionsJSON)
        {
            JSONArray oJsonResultArray = JSON.Parse(regionsJSON).AsArray;
            foreach (JSONNode oRegionsArray in oJsonResultArray)
            {
                RegionEntity entry = CreateRegion(oRegionsArray);
                if (null != entry)
                {
                    entities.Add(entry);
                }
            }
        }
        return entities;
    }

    /// <summary>
    /// Builds AttachmentEntity objects and caches their thumbnails. For "FILE" attachments, matched
    /// case-insensitively, only model files get a cached image, stored under their name. FILE
    /// attachments that are not models get no thumbnail path. Attachments of other types are cached
    /// under their id.
    /// </summary>
    private List<AttachmentEntity> ParseAttachments(string contents)
    {
        List<AttachmentEntity> attachments = new List<AttachmentEntity>();
        if (null != contents)
        {
            JSONArray oJsonResultArray = JSON.Parse(contents).AsArray;
            foreach (JSONNode oAttachmentsDetail in oJsonResultArray)
            {
                AttachmentEntity entry = ConstructAttachmentFromJSON(oAttachmentsDetail);
                if (null != entry)
                {
                    if (entry.thumbnailUrl != null)
                    {
                        string thumbnailurl = entry.thumbnailUrl;
                        if (thumbnailurl.StartsWith("http")
                            == false && thumbnailurl.StartsWith("https")
                            == false)
                        {
                            thumbnailurl = null;
                        }
                        if (String.Compare(entry.type, "FILE", true) == 0)
                        {
                            if (BrimetoConnectController.IsModelFile(entry.name))
                            {
                                entry.thumbNailPath = DownloadEntityImage(thumbnailurl, entry.name, false, true);
                            }
                        }
                        else
                        {
                            entry.thumbNailPath = DownloadEntityImage(thumbnailurl, entry.id);
                        }
                    }
                    attachments.Add(entry);
                }
            }
        }
        return attachments;
    }

    private List<ToDoEntity> ParseToDos(string contents)
    {
        List<ToDoEntity> todos = new List<ToDoEntity>();
        JSONArray oJsonResultArray = JSON.Parse(contents).AsArray;

        foreach (JSONNode oTODOsDetail in oJsonResultArray)
        {
            ToDoEntity entry = ConstructToDoFromJSON(oTODOsDetail);
            if (null != entry)
            {
                todos.Add(entry);
            }
        }
        return todos;
    }

    /// <summary>
    /// Builds an AlignmentEntity from strings the server sends for numbers. Parsing with the
    /// invariant culture makes "1.5" read the same on every device locale. A single missing or
    /// malformed value throws, and the whole alignment becomes null. Creator and modifier come from
    /// the GetUserById lookup and are not parsed here.
    /// </summary>
    private AlignmentEntity ParseAlignment(JSONNode alignmentNode)
    {
        AlignmentEntity alignEntity = new AlignmentEntity();

        try
        {
            alignEntity.id = (string)alignmentNode[BIM_OBJ_ID_TAG];

            alignEntity.versionId = (string)alignmentNode["versionId"];
            alignEntity.fileId = (string)alignmentNode["fileId"];
            alignEntity.createdOndate = (string)alignmentNode["createdOn"];
            alignEntity.createdByUser = UserEntity.GetUserById(ConstructUserIDFromJSON(alignmentNode["createdBy"]));
            alignEntity.modifiedOndate = (string)alignmentNode["modifiedOn"];
            alignEntity.modifiedByUser = UserEntity.GetUserById(ConstructUserIDFromJSON(alignmentNode["modifiedBy"]));
            alignEntity.locationX = float.Parse((string)alignmentNode["locationX"], CultureInfo.InvariantCulture);
            alignEntity.locationY = float.Parse((string)alignmentNode["locationY"], CultureInfo.InvariantCulture);
            alignEntity.locationZ = float.Parse((string)alignmentNode["locationZ"], CultureInfo.InvariantCulture);
            alignEntity.axisX = float.Parse((string)alignmentNode["axisX"], CultureInfo.InvariantCulture);
            alignEntity.axisY = float.Parse((string)alignmentNode["axisY"], CultureInfo.InvariantCulture);
            alignEntity.axisZ = float.Parse((string)alignmentNode["axisZ"], CultureInfo.InvariantCulture);
            alignEntity.refDirectionX = float.Parse((string)alignmentNode["refDirectionX"], CultureInfo.InvariantCulture);
            alignEntity.refDirectionY = float.Parse((string)alignmentNode["refDirectionY"], CultureInfo.InvariantCulture);
            alignEntity.refDirectionZ = float.Parse((string)alignmentNode["refDirectionZ"], CultureInfo.InvariantCulture);
            alignEntity.scale = float.Parse((string)alignmentNode["scale"], CultureInfo.InvariantCulture);
        }
        catch (Exception e)
        {
            Debug.Log(e);
            alignEntity = null;
        }

        return alignEntity;
    }

    /// <summary>
    /// Builds MarkupEntity objects and stamps each with the given view id, because ViewId is not
    /// read from the markup JSON. An empty array yields null, not an empty list, and markups that
    /// fail to parse are skipped.
    /// </summary>
    private List<MarkupEntity> ParseMarkups(JSONArray markups, string mashupId)
    {
        List<MarkupEntity> markupEntities = null;
        if (markups.Count > 0)
        {
            markupEntities = new List<MarkupEntity>();
            foreach (JSONNode oMarkupDetails in markups)
            {
                MarkupEntity entry = ConstructMarkupFromJSON(oMarkupDetails);
                if (null != entry)
                {
                    entry.ViewId = mashupId;
                    markupEntities.Add(entry);
                }
            }
        }
        return markupEntities;
    }

    /// <summary>
    /// Regroups flat property rows into sets keyed by "psetName", compared case-insensitively. Rows
    /// named "Dims" and "dims" land in one set named "Dims", after the first row seen. A set is
    /// created before its row is parsed, so a set can remain empty when all its rows fail.
    /// </summary>
    private List<BIMPropertyEntity> ParseBIMPropertySets(JSONArray propertySets)
    {
        List<BIMPropertyEntity> bimProperties = null;
        if (null != propertySets && propertySets.Count > 0)
        {
            bimProperties = new List<BIMPropertyEntity>();
            foreach (JSONNode oPropSetDetails in propertySets)
            {
                string propSetName = (string)oPropSetDetails["psetName"];
                BIMPropertyEntity bimPropset = FindPropertySetInList(propSetName, bimProperties);
                if (null == bimPropset)
                {
                    bimPropset = new BIMPropertyEntity(propSetName);
                    bimProperties.Add(bimPropset);
                }

                BIMPropertySetItemEntity propertySetItem = ConstructBIMPropertySetItemFromJSON(oPropSetDetails);
                if (null != propertySetItem)
                {
                    bimPropset.AddPropertySetItem(propertySetItem);
                }
            }
        }
        return bimProperties;
    }

    /// <summary>
    /// Linear search, so grouping n rows costs O(n²) comparisons in the worst case. This is fine
    /// for the small per-object property lists.
    /// </summary>
    private BIMPropertyEntity FindPropertySetInList(string propName, List<BIMPropertyEntity> propsList)
    {
        foreach (BIMPropertyEntity bimProp in propsList)
        {
            if (propName.Equals(bimProp.GetPropertySetName(), StringComparison.OrdinalIgnoreCase))
            {
                return bimProp;
            }
        }
        return null;
    }

    /// <summary>
    /// Reads one property row. Rank is parsed with int.Parse in the current culture. A missing or
    /// non-numeric rank makes the whole item null, and ParseBIMPropertySets skips it.
    /// </summary>
    private BIMPropertySetItemEntity ConstructBIMPropertySetItemFromJSON(JSONNode propSetItemNode)
    {
        BIMPropertySetItemEntity propertySetItem = new BIMPropertySetItemEntity();
        try
        {
            propertySetItem.name = (string)propSetItemNode["pName"];
            propertySetItem.value = (string)propSetItemNode["val"];
            propertySetItem.valueType = (string) propSetItemNode["magnitude"];
            propertySetItem.rank = int.Parse((string)propSetItemNode["rank"]);
        }
        catch (Exception e)
        {
            Debug.Log(e);
            propertySetItem = null;
        }
        return propertySetItem;
    }

    /// <summary>
    /// Reads a camera. Target coordinates and distance are divided by 1000, so "2500" becomes 2.5,
    /// while pitch and yaw are kept as sent. A missing target, distance, pitch or yaw makes the
    /// camera null.
    /// </summary>
    private CameraEntity ParseCamera(JSONNode cameraNode)
    {
        CameraEntity camera = new CameraEntity();
        try
        {
            camera.cameraId = (string)cameraNode["cameraId"];
            camera.targetX = float.Parse((string)cameraNode["targetX"], CultureInfo.InvariantCulture)/1000.0f;
            camera.targetY = float.Parse((string)cameraNode["targetY"], CultureInfo.InvariantCulture)/1000.0f;
            camera.targetZ = float.Parse((string)cameraNode["targetZ"], CultureInfo.InvariantCulture)/1000.0f;
            camera.distance = float.Parse((string)cameraNode["distance"], CultureInfo.InvariantCulture)/1000.0f;
            camera.pitch = float.Parse((string)cameraNode["pitch"], CultureInfo.InvariantCulture);
            camera.yaw = float.Parse((string)cameraNode["yaw"], CultureInfo.InvariantCulture);
            camera.projectionType = (string)cameraNode["projectionType"];
            camera.ViewId = (string)cameraNode["viewId"];
            
            // The up vector, view angle and view scale are optional. A missing field becomes 0
            // instead of failing the whole camera.
            string csImageString = (string)cameraNode["upX"];
            camera.upX = csImageString == null ? 0f : float.Parse(csImageString, CultureInfo.InvariantCulture);
            csImageString = (string)cameraNode["upY"];
            camera.upY = csImageString == null ? 0f : float.Parse(csImageString, CultureInfo.InvariantCulture);
            csImageString = (string)cameraNode["upZ"];
            camera.upZ = csImageString == null ? 0f : float.Parse(csImageString, CultureInfo.InvariantCulture);
            csImageString = (string)cameraNode["viewAngle"];
            camera.ViewAngle = csImageString == null ? 0f : float.Parse(csImageString, CultureInfo.InvariantCulture);
            csImageString = (string)cameraNode["viewScale"];
            camera.ViewScale = csImageString == null ? 0f : float.Parse(csImageString, CultureInfo.InvariantCulture);
        }
        catch (Exception e)
        {
            Debug.Log(e);
            camera = null;
        }
        return camera;
    }

    /// <summary>
    /// Builds views and fills each one through network calls: GetViewAssignees, GetCameraForView,
    /// GetMarkupsForView and DownloadEntityImage. The parse is therefore as slow as the number of
    /// views times four requests.
    /// </summary>
    private List<ViewEntity> ParseViews(ProjectEntity project, string contents)
    {
        List<ViewEntity> viewList = new List<ViewEntity>();
        if (null != contents)
        {
            JSONArray oJsonResultArray = JSON.Parse(contents).AsArray;

            foreach (JSONNode oViewDetails in oJsonResultArray)
            {
                ViewEntity entry = ConstructViewFromJSON(oViewDetails);
                if (null != entry)
                {
                    // The detailed view's assignees replace those read from the list entry when
                    // the detail request returns text.
                    string assignees = GetViewAssignees(project, entry.id);
                    if (null != assignees)
                    {
                        JSONNode oAssigneesNode = JSON.Parse(assignees);
                        entry.assignees = ConstructAssigneesFromJSON(oAssigneesNode);
                    }
                    entry.camera = GetCameraForView(project, entry);
                    entry.markups = GetMarkupsForView(project, entry);
                    entry.thumbFilePath = DownloadEntityImage(entry.thumbURL, entry.id);
                    viewList.Add(entry);
                }
            }
        }
        return viewList;
    }

    /// <summary>
    /// Builds UserEntity objects from a members array. No entry is dropped, because
    /// ConstructUserFromJSON always returns an object.
    /// </summary>
    private List<UserEntity> ParseUsers(string contents)
    {
        List<UserEntity> users = new List<UserEntity>();
        if (null != contents)
        {
            JSONArray oJsonResultArray = JSON.Parse(contents).AsArray;
            foreach (JSONNode oUserDetail in oJsonResultArray)
            {
                UserEntity entry = ConstructUserFromJSON(oUserDetail);
                if (null != entry)
                {
                    users.Add(entry);
                }
            }
        }
        return users;
    }

    // JSON Parsers
    public RegionEntity CreateRegion(JSONNode regionNode)
    {
        RegionEntity regionEntity = new RegionEntity();
        try
        {
            regionEntity.isMaster = regionNode["isMaster"].AsBool;
            regionEntity.origin = (string)regionNode["origin"];
            regionEntity.location = (string)regionNode["location"];
        }
        catch (Exception jse)
        {
            Debug.Log(jse.ToString());
        }

        return regionEntity;
    }

    /// <summary>
    /// Turns an assignee array into users. A user already known to UserEntity.GetUserById is
    /// reused. Otherwise a minimal user is built with the id, with "name" as firstName, and with no
    /// email. A missing or empty array yields null.
    /// </summary>
    private System.Collections.ArrayList ConstructAssigneesFromJSON(JSONNode arrayListAssigneesNode)
    {
        System.Collections.ArrayList assignees = null;
        JSONArray jsonArrayAssigneesNode = arrayListAssigneesNode as JSONArray;

        if (null != jsonArrayAssigneesNode && jsonArrayAssigneesNode.Count > 0)
        {
            assignees = new System.Collections.ArrayList(jsonArrayAssigneesNode.Count);
            for (int i = 0; i < jsonArrayAssigneesNode.Count; i++)
            {
                UserEntity userEntity = UserEntity.GetUserById(ConstructUserIDFromJSON(jsonArrayAssigneesNode[i]));
                if (null == userEntity)
                {
                    userEntity = new UserEntity();
                    userEntity.id = ConstructUserIDFromJSON(jsonArrayAssigneesNode[i]);
                    userEntity.firstName = (string)jsonArrayAssigneesNode[i]["name"];
                    userEntity.email = null;
                }
                assignees.Add(userEntity);
            }
        }
        return assignees;
    }

    /// <summary>
    /// Reads one attachment. "embedded" is optional, and bool.Parse accepts "true" or "false" in
    /// any case. Any other value throws, and the fields after it stay unset, but the entity is
    /// still returned.
    /// </summary>
    public AttachmentEntity ConstructAttachmentFromJSON(JSONNode attachmentNode)
    {
        AttachmentEntity attachEntity = new AttachmentEntity();
        try
        {
            attachEntity.id = (string)attachmentNode[BIM_OBJ_ID_TAG];
            attachEntity.name = (string)attachmentNode["name"];
            attachEntity.type = (string)attachmentNode["type"];
            if (attachmentNode["embedded"] != null)
            {
                attachEntity.isEmbedded = bool.Parse((string)attachmentNode["embedded"]);
            }
            attachEntity.modifiedOndate = (string)attachmentNode["modifiedOn"];
            attachEntity.modifiedByUser = UserEntity.GetUserById(ConstructUserIDFromJSON(attachmentNode["modifiedBy"]));
            attachEntity.thumbnailUrl = (string)attachmentNode["thumbnailUrl"];
        }
        catch (Exception jse)
        {
            Debug.Log(jse.ToString());
        }

        return attachEntity;
    }

    /// <summary>
    /// Fills a to-do from JSON. When entity is passed, as UpdateToDo does, its fields are
    /// overwritten in place. Otherwise a new object is made. An exception leaves the fields read so
    /// far set and returns the entity anyway.
    /// </summary>
    public ToDoEntity ConstructToDoFromJSON(JSONNode todoNode, ToDoEntity entity = null)
    {
        if (entity == null) entity = new ToDoEntity();

        try
        {
            entity.id = (string)todoNode[BIM_OBJ_ID_TAG];
            entity.label = (string)todoNode["label"];
            entity.description = (string)todoNode["description"];
            entity.dueDate = (string)todoNode["dueDate"];
            entity.todoStatus = ToDoEntity.GetToDoStatus((string)todoNode["status"]);
            entity.priority = ToDoEntity.GetPriority((string)todoNode["priority"]);
            entity.createdOndate = (string)todoNode["createdOn"];
            entity.createdByUser = UserEntity.GetUserById(ConstructUserIDFromJSON(todoNode["createdBy"]));
            entity.modifiedOndate = (string)todoNode["modifiedOn"];
            entity.modifiedByUser = UserEntity.GetUserById(ConstructUserIDFromJSON(todoNode["modifiedBy"]));
            entity.projectID = (string)todoNode["projectId"];

            entity.assignees = ConstructAssigneesFromJSON(todoNode["assignees"]);
        }
        catch (Exception jse)
        {
            Debug.Log(jse.ToString());
        }

        return entity;
    }

    /// <summary>
    /// Reads one markup. The common fields are read first, then the switch on the type enum adds
    /// the fields that type needs. Positions and text offsets are divided by 1000, for example
    /// "1500" becomes 1.5, while the cloud plane, width and height are kept as sent. Any parse
    /// failure makes the markup null.
    /// </summary>
    private MarkupEntity ConstructMarkupFromJSON(JSONNode markupNode)
    {
        MarkupEntity entity = new MarkupEntity();
        try
        {
            entity.markupId = (string)markupNode["markupId"];
            entity.projectId = (string)markupNode["projectId"];
            entity.type = (string)markupNode["type"];
            entity.color = ConstructViewBgColorFromJSON(markupNode["color"]);
            entity.positionX = float.Parse((string)markupNode["positionX"], CultureInfo.InvariantCulture)/1000.0f;
            entity.positionY = float.Parse((string)markupNode["positionY"], CultureInfo.InvariantCulture)/1000.0f;
            entity.positionZ = float.Parse((string)markupNode["positionZ"], CultureInfo.InvariantCulture)/1000.0f;
            entity.markupType = MarkupEntity.GetMarkupType(entity.type);

            // Types outside the four listed cases carry only the common fields.
            switch (entity.markupType)
            {
                case MarkupTypeEnum.kCloud:
                    entity.planeA = float.Parse((string)markupNode["planeA"], CultureInfo.InvariantCulture);
                    entity.planeB = float.Parse((string)markupNode["planeB"], CultureInfo.InvariantCulture);
                    entity.planeC = float.Parse((string)markupNode["planeC"], CultureInfo.InvariantCulture);
                    entity.planeD = float.Parse((string)markupNode["planeD"], CultureInfo.InvariantCulture);
                    entity.width = float.Parse((string)markupNode["width"], CultureInfo.InvariantCulture);
                    entity.height = float.Parse((string)markupNode["height"], CultureInfo.InvariantCulture);
                    break;
                case MarkupTypeEnum.kText:
                    entity.screenSpaceDistance = float.Parse((string)markupNode["screenSpaceDistance"], CultureInfo.InvariantCulture)/1000.0f;
                    entity.text = (string)markupNode["text"];
                    entity.position2X = float.Parse((string)markupNode["position2X"], CultureInfo.InvariantCulture)/1000.0f;
                    entity.position2Y = float.Parse((string)markupNode["position2Y"], CultureInfo.InvariantCulture)/1000.0f;
                    entity.position2Z = float.Parse((string)markupNode["position2Z"], CultureInfo.InvariantCulture)/1000.0f;
                    break;
                case MarkupTypeEnum.kLine:
                case MarkupTypeEnum.kArrow:
                    entity.position2X = float.Parse((string)markupNode["position2X"], CultureInfo.InvariantCulture)/1000.0f;
                    entity.position2Y = float.Parse((string)markupNode["position2Y"], CultureInfo.InvariantCulture)/1000.0f;
                    entity.position2Z = float.Parse((string)markupNode["position2Z"], CultureInfo.InvariantCulture)/1000.0f;
                    break;
            }

            entity.createdOndate = (string)markupNode["createdOn"];
            entity.createdByUser = ConstructUserFromJSON(markupNode["createdBy"]);
            entity.modifiedOndate = (string)markupNode["modifiedOn"];
            entity.modifiedByUser = ConstructUserFromJSON(markupNode["modifiedBy"]);
        }
        catch (Exception e)
        {
            Debug.Log(e);
            entity = null;
        }
        return entity;
    }

    /// <summary>
    /// Keeps the color channels as strings, exactly as sent. On an exception the whole color
    /// becomes null.
    /// </summary>
    private ColorEntity ConstructViewBgColorFromJSON(JSONNode viewNode)
    {
        ColorEntity colorEntity = new ColorEntity();
        try
        {
            colorEntity.r = (string)viewNode["r"];
            colorEntity.g = (string)viewNode["g"];
            colorEntity.b = (string)viewNode["b"];
            colorEntity.a = (string)viewNode["a"];
        }
        catch (Exception e)
        {
            Debug.Log(e);
            colorEntity = null;
        }
        return colorEntity;
    }

    /// <summary>
    /// Copies a JSON array of ids into a string array through SimpleJSON's implicit string
    /// conversion. A missing or empty array yields null.
    /// </summary>
    private string[] ConstructModelIdsForViewFromJSON(JSONNode arrayListViewNode)
    {
        string[] modelIds = null;
        JSONArray jsonArrayViewNode = arrayListViewNode as JSONArray;

        if (null != jsonArrayViewNode && jsonArrayViewNode.Count > 0)
        {
            modelIds = new string[jsonArrayViewNode.Count];
            for (int i = 0; i < jsonArrayViewNode.Count; i++)
            {
                modelIds[i] = jsonArrayViewNode[i];
            }
        }
        return modelIds;
    }

    /// <summary>
    /// Reads one view. Camera and markups are cleared here, and callers fill them with separate
    /// requests. On an exception, the fields read so far are kept and the entity is still returned.
    /// </summary>
    public ViewEntity ConstructViewFromJSON(JSONNode viewNode)
    {
        ViewEntity entity = new ViewEntity();
        try
        {
            entity.id = (string)viewNode[BIM_OBJ_ID_TAG];
            entity.name = (string)viewNode["name"];
            entity.description = (string)viewNode["description"];
            entity.projectID = (string)viewNode["projectId"];
            entity.models = ConstructModelIdsForViewFromJSON(viewNode["models"]);
            entity.files = ConstructModelIdsForViewFromJSON(viewNode["files"]);
            entity.thumbURL = (string)viewNode["thumbnail"];
            entity.createdOndate = (string)viewNode["createdOn"];
            entity.createdByUser = ConstructUserFromJSON(viewNode["createdBy"]);
            entity.modifiedOndate = (string)viewNode["modifiedOn"];
            entity.modifiedByUser = ConstructUserFromJSON(viewNode["modifiedBy"]);
            entity.assignees = ConstructAssigneesFromJSON(viewNode["assignees"]);
            string bgColorJsonString = (string)viewNode["backgroundColor"];
            // The background color arrives as a JSON string containing JSON text, so it is parsed
            // a second time before its channels are read.
            entity.backgroundColor = (bgColorJsonString == null) ? null : ConstructViewBgColorFromJSON(JSON.Parse(bgColorJsonString));
            entity.camera = null;
            entity.markups = null;
        }
        catch (Exception jse)
        {
            Debug.Log(jse.ToString());
        }

        return entity;
    }

    /// <summary>
    /// Returns the "id" field of a nested user object, or null if reading it throws. The result
    /// feeds UserEntity.GetUserById lookups.
    /// </summary>
    public string ConstructUserIDFromJSON(JSONNode userNode)
    {
        try
        {
            string str = (string)userNode[BIM_OBJ_ID_TAG];
            return str;
        }
        catch (Exception jse)
        {
            Debug.Log(jse.ToString());
        }

        return null;
    }

    /// <summary>
    /// Reads a full user object. It always returns an entity: an exception leaves the remaining
    /// fields unset.
    /// </summary>
    public UserEntity ConstructUserFromJSON(JSONNode userNode)
    {
        UserEntity userEntity = new UserEntity();
        try
        {
            userEntity.id = (string)userNode[BIM_OBJ_ID_TAG];
            userEntity.firstName = (string)userNode["firstName"];
            userEntity.lastName = (string)userNode["lastName"];
            userEntity.email = (string)userNode["email"];
            userEntity.title = (string)userNode["title"];
            userEntity.linkedinID = (string)userNode["linkedinId"];
            userEntity.skypeID = (string)userNode["skypeId"];
            userEntity.thumbURL = (string)userNode["thumbnail"];
            userEntity.company = (string)userNode["company"];
            userEntity.role = (string)userNode["role"];
            userEntity.status = (string)userNode["status"];
            userEntity.createdOndate = (string)userNode["createdOn"];
            userEntity.modifiedOndate = (string)userNode["modifiedOn"];
        }
        catch (Exception jse)
        {
            Debug.Log(jse.ToString());
        }

        return userEntity;
    }

    /// <summary>
    /// Reads one project and records baseServerURL as its host. Thumbnails are kept only when they
    /// start with "http", so DownloadEntityImage is later given null for relative or missing URLs.
    /// Size is read as Int64, while the counts are read as int.
    /// </summary>
    public ProjectEntity CreateProject(JSONNode projectNode, string baseServerURL)
    {
        ProjectEntity projectEntity = new ProjectEntity();
        try
        {
            projectEntity.id = (string)projectNode[BIM_OBJ_ID_TAG];
            projectEntity.baseURL = baseServerURL;
            projectEntity.name = (string)projectNode["name"];
            projectEntity.description = (string)projectNode["description"];
            projectEntity.startDate = (string)projectNode["startDate"];
            projectEntity.endDate = (string)projectNode["endDate"];

            string thumbnailurl = (string)projectNode["thumbnail"];
            if (thumbnailurl != null && (thumbnailurl.StartsWith("http") || thumbnailurl.StartsWith("https")))
            {
                projectEntity.thumbURL = thumbnailurl;
            }
            else
            {
                projectEntity.thumbURL = null;
            }

            projectEntity.size = projectNode["size"].AsInt64;
            projectEntity.rootID = (string)projectNode["rootId"];
            projectEntity.filesCount = projectNode["filesCount"].AsInt;
            projectEntity.versionsCount = projectNode["versionsCount"].AsInt;
            projectEntity.usersCount = projectNode["usersCount"].AsInt;
            projectEntity.createdOndate = (string)projectNode["createdOn"];
            projectEntity.createdByUser = ConstructUserFromJSON(projectNode["createdBy"]);
            projectEntity.modifiedOndate = (string)projectNode["modifiedOn"];
            projectEntity.modifiedByUser = ConstructUserFromJSON(projectNode["modifiedBy"]);
            projectEntity.lastVisitedOn = (string)projectNode["lastVisitedOn"];
        }
        catch (Exception jse)
        {
            Debug.Log(jse.ToString());
        }

        return projectEntity;
    }

    /// <summary>
    /// Reads one folder item. Classification order is exact "FOLDER" type first, then model file by
    /// name, image by name, and otherwise a generic file. Folders record hasChildren, while other
    /// items record their thumbnail URLs. Any exception, including a missing "type", makes Equals
    /// throw, and the result is null so the item is dropped.
    /// </summary>
    public FileEntity ConstructFileFromJSON(JSONNode fileNode, ProjectEntity project)
    {
        FileEntity fileEntity = new FileEntity();
        try
        {
            fileEntity.id = (string)fileNode[BIM_OBJ_ID_TAG];
            fileEntity.name = (string)fileNode["name"];
            fileEntity.versionID = (string)fileNode["versionId"];
            fileEntity.projectID = (string)fileNode["projectId"];
            fileEntity.size = fileNode["size"].AsInt64;
            fileEntity.parentProject = project;
            string fileType = (string)fileNode["type"];

            if (fileType.Equals("FOLDER"))
            {
                fileEntity.type = FileTypeEnum.kTypeFolder;
            }
            else if (BrimetoConnectController.IsModelFile(fileEntity.name))
            {
                fileEntity.type = FileTypeEnum.kTypeModelFile;
            }
            else if (BrimetoConnectController.IsImageFile(fileEntity.name))
            {
                fileEntity.type = FileTypeEnum.kTypeImageFile;
            }
            else
            {
                fileEntity.type = FileTypeEnum.kTypeFile;
            }
            fileEntity.createdOndate = (string)fileNode["createdOn"];
            fileEntity.modifiedOndate = (string)fileNode["modifiedOn"];

            if (fileEntity.type == FileTypeEnum.kTypeFolder)
            {
                fileEntity.hasChildren = fileNode["hasChildren"].AsBool;
            }
            else
            {
                // The "as" cast yields null for a missing or non-array field, which leaves
                // thumbNailURLs null and disables thumbnail download for that item.
                JSONArray thumbNailArray = fileNode["thumbnailUrl"] as JSONArray;
                if (null != thumbNailArray && thumbNailArray.Count > 0)
                {
                    fileEntity.thumbNailURLs = new string[thumbNailArray.Count];
                    for (int i = 0; i < thumbNailArray.Count; i++)
                    {
                        fileEntity.thumbNailURLs[i] = thumbNailArray[i];
                    }
                }
            }
        }
        catch (Exception jse)
        {
            string jsonParsingError = jse.Message;
            Debug.Log(jsonParsingError);
            return null;
        }

        return fileEntity;
    }

    private bool breakOnProcessErrorCode(JSONNode oJsonNode)
    {
        bool opResult = false;
        JSONNode retsult = oJsonNode[ERRORCODE_TAG];
        if ((null == retsult) || !retsult.Equals(ERRORCODE_TAG))
        {
            opResult = true;
        }
        return opResult;
    }

    /// <summary>
    /// Accepts any non-null, non-empty string. Whitespace passes, so " " counts as valid.
    /// </summary>
    public bool IsValidString(string str)
    {
        if (null != str && str.Length > 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Decides whether path stays inside folder after both are resolved to full paths. A separator
    /// is appended to the root so that "/data/img" does not accept "/data/imgX/a.png". The
    /// comparison is ordinal and case-sensitive. An empty folder means the current directory, and a
    /// path that cannot be resolved counts as outside.
    /// </summary>
    private static bool IsPathInsideFolder(string path, string folder)
    {
        try
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) &&
                !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(root, StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
