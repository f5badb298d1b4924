using System;
using System.Collections.Generic;
using System.IO;

using Brimeto.Core;

/// <summary>
/// The app's way into Brimeto Connect. It owns the communicator, built for the service address
/// in AppSettings.ConnectServiceUrl, and keeps the signed-in user, the chosen region and project,
/// the users and tasks of the project last opened, and where downloads and thumbnails go
/// (under the app data folder, BrimetoConnect/&lt;user id&gt;/).
/// The calls block; the tabs run them on TaskPool threads.
/// </summary>
public class BrimetoConnectController : UnitySingleton<BrimetoConnectController>
{
    private const int REQUEST_TIMEOUT = 30000;

    private static readonly string[] ModelExtensions = new string[]
    {
        ".bsq", ".skp", ".rvt", ".dwg", ".dxf", ".ifc", ".dgn", ".fbx",
        ".obj", ".stl", ".3dm", ".kmz", ".dae", ".3ds"
    };
    private static readonly string[] ImageExtensions = new string[]
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"
    };

    private TConnectCommunicator m_oCommunicator;
    private List<UserEntity> m_oUsers = new List<UserEntity>();
    private List<ToDoEntity> m_oToDos = new List<ToDoEntity>();

    public RegionEntity SelectedRegion { get; set; }
    public ProjectEntity SelectedProject { get; set; }

    /// <summary>The users of the project last opened (GetFolderContentsForProject).</summary>
    public IEnumerable<UserEntity> usersList
    {
        get { return m_oUsers; }
    }

    /// <summary>The tasks of the project last opened.</summary>
    public IEnumerable<ToDoEntity> listCurrentToDos
    {
        get { return m_oToDos; }
    }

    public override void Awake()
    {
        base.Awake();
        m_oCommunicator = new TConnectCommunicator(AppSettings.Instance().ConnectServiceUrl, REQUEST_TIMEOUT);
    }

    /// <summary>
    /// Signs in with an identity token (a JWT from BrimetoIdentityHelper.GetTIDToken) for the
    /// user sUser; Connect gives its own token for the later calls.
    /// </summary>
    public Result SessionLogin(string sJwt, string sUser)
    {
        Result oResult;
        m_oCommunicator.Login(sJwt, out oResult);
        if (oResult == Result.Success && m_oCommunicator.CurrentUser != null)
        {
            m_oCommunicator.CurrentUser.Email = sUser;
        }
        return oResult;
    }

    /// <summary>Signs in with an e-mail address and an API key.</summary>
    public Result Login(string sUser, string sApiKey)
    {
        string sToken;
        Result oResult = m_oCommunicator.GetAuthToken(sUser, sApiKey, out sToken);
        if (oResult == Result.Success && m_oCommunicator.CurrentUser != null)
        {
            m_oCommunicator.CurrentUser.Email = sUser;
        }
        return oResult;
    }

    public void Logout()
    {
        m_oCommunicator.CurrentUser = null;
        SelectedRegion = null;
        SelectedProject = null;
        m_oUsers = new List<UserEntity>();
        m_oToDos = new List<ToDoEntity>();
    }

    public string GetCurrentUserId()
    {
        return m_oCommunicator.CurrentUser == null ? null : m_oCommunicator.CurrentUser.UserId;
    }

    /// <summary>The signed-in user's e-mail address; null when no one is signed in.</summary>
    public string GetCurrentUserEmail()
    {
        return m_oCommunicator.CurrentUser == null ? null : m_oCommunicator.CurrentUser.Email;
    }

    public Result GetRegions(out List<RegionEntity> oRegions)
    {
        return m_oCommunicator.GetRegions(out oRegions);
    }

    public Result GetProjectsForUser(RegionEntity oRegion, out List<ProjectEntity> oProjects)
    {
        return m_oCommunicator.GetProjects(oRegion, out oProjects);
    }

    /// <summary>
    /// The project's root folder. Opening a project also loads its users and tasks
    /// (usersList, listCurrentToDos); the users first, as the tasks name them.
    /// </summary>
    public Result GetFolderContentsForProject(ProjectEntity oProject, out List<FileEntity> oFiles)
    {
        Result oResult = m_oCommunicator.GetRootFolderContents(oProject, out oFiles, false);
        if (oResult == Result.Success)
        {
            m_oUsers = m_oCommunicator.GetUsers(oProject) ?? new List<UserEntity>();
            m_oToDos = m_oCommunicator.GetToDos(oProject) ?? new List<ToDoEntity>();
        }
        return oResult;
    }

    public Result GetFolderContents(FileEntity oFolder, out List<FileEntity> oFiles)
    {
        return m_oCommunicator.GetFolderContents(oFolder, out oFiles, false);
    }

    /// <summary>A stream of the resource at sUrl (a thumbnail), fetched with the user's token.</summary>
    public Result GetURLStream(string sUrl, out Stream oStream)
    {
        return m_oCommunicator.GetURLStream(sUrl, out oStream);
    }

    /// <summary>
    /// Downloads a model as the service's BSQ conversion (any other file as it is) into the
    /// project's download folder. bIsModel tells whether the file is a model. fnProgress gets the
    /// fraction done and cancels by returning true.
    /// </summary>
    public Result DownloadFile(FileEntity oFile, out string sFilePath, out bool bIsModel, Func<float, bool> fnProgress)
    {
        bIsModel = IsModelFile(oFile.name);
        if (!bIsModel)
        {
            return DownloadOriginalFile(oFile, out sFilePath, out bIsModel, fnProgress);
        }
        sFilePath = _PrepareDownloadPath(oFile, Path.ChangeExtension(_SafeName(oFile.name), ".bsq"));
        return m_oCommunicator.GetBSQModelFile(oFile, sFilePath, fnProgress);
    }

    /// <summary>Downloads the file's content as it was uploaded (a .skp model is read as it is).</summary>
    public Result DownloadOriginalFile(FileEntity oFile, out string sFilePath, out bool bIsModel, Func<float, bool> fnProgress)
    {
        bIsModel = IsModelFile(oFile.name);
        sFilePath = _PrepareDownloadPath(oFile, _SafeName(oFile.name));
        return m_oCommunicator.GetFileByID(oFile, sFilePath, fnProgress);
    }

    /// <summary>The signed-in user's folder (project thumbnails), created when missing.</summary>
    public string GetCurrentUserDirectoryPath()
    {
        string sPath = Path.Combine(AppSettings.Instance().GetAppDataFolder(), "BrimetoConnect", _SafeName(GetCurrentUserId() ?? "anonymous"));
        Directory.CreateDirectory(sPath);
        return sPath;
    }

    /// <summary>Where the thumbnails of models (bIsModelImg) or of other items go, created when missing.</summary>
    public string GetProjectsDataPath(bool bIsModelImg)
    {
        string sPath = Path.Combine(GetCurrentUserDirectoryPath(), "projects");
        if (bIsModelImg)
        {
            sPath = Path.Combine(sPath, "models");
        }
        Directory.CreateDirectory(sPath);
        return sPath;
    }

    public static bool IsModelFile(string sFileName)
    {
        return _HasExtension(sFileName, ModelExtensions);
    }

    public static bool IsImageFile(string sFileName)
    {
        return _HasExtension(sFileName, ImageExtensions);
    }

    private static bool _HasExtension(string sFileName, string[] rgExtensions)
    {
        if (string.IsNullOrEmpty(sFileName))
        {
            return false;
        }
        string sExtension = Path.GetExtension(sFileName).ToLowerInvariant();
        return Array.IndexOf(rgExtensions, sExtension) >= 0;
    }

    /// <summary>
    /// &lt;projects&gt;/&lt;project id&gt;/&lt;file id&gt;/sName, with its folder made and an
    /// earlier download removed (the download writes over the file without shortening it).
    /// </summary>
    private string _PrepareDownloadPath(FileEntity oFile, string sName)
    {
        string sProjectId = oFile.parentProject == null ? "project" : oFile.parentProject.id;
        string sFolder = Path.Combine(GetProjectsDataPath(false), _SafeName(sProjectId), _SafeName(oFile.id));
        Directory.CreateDirectory(sFolder);
        string sPath = Path.Combine(sFolder, sName);
        if (File.Exists(sPath))
        {
            File.Delete(sPath);
        }
        return sPath;
    }

    /// <summary>A name the service gave, made safe as one file name.</summary>
    private static string _SafeName(string sName)
    {
        string sSafe = Path.GetFileName(sName ?? string.Empty);
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            sSafe = sSafe.Replace(c, '_');
        }
        return (sSafe.Length == 0 || sSafe == "." || sSafe == "..") ? "_" : sSafe;
    }
}
