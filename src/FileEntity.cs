/// <summary>
/// A file or folder inside a Connect project. parentProject gives the region address
/// (parentProject.baseURL) that the file calls go to. Folders have hasChildren; files may have
/// thumbNailURLs (null when the server gives none).
/// </summary>
public class FileEntity : IConnectEntity
{
    public string name;
    public string versionID;
    public string projectID;
    public long size;
    public ProjectEntity parentProject;
    public FileTypeEnum type;
    public string createdOndate;
    public string modifiedOndate;
    public bool hasChildren;
    public string[] thumbNailURLs;
    public string thumbNailPath;
}
