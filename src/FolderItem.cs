/// <summary>
/// One entry of a FolderBrowserPanel: the title shown and the record it stands for.
/// </summary>
public class FolderItem
{
    public string title;
    public object metadata;
}
