/// <summary>
/// Base of the Connect records (regions, projects, files, views, tasks, users, ...): each one
/// carries the id the server gave it. A class rather than an interface, because the records use
/// the id field without declaring it.
/// </summary>
public class IConnectEntity
{
    public string id;
}
