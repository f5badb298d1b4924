using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A page of the tabbed menu that browses the local file system: folders open, a model file is
/// handed to the caller, Back returns to the tab that opened the page.
/// </summary>
public class FileBrowserTabItem : TabItemBase
{
    public Text FolderText;
    public RectTransform ListContent;

    /// <summary>
    /// The files the room can open, by extension.
    /// </summary>
    static readonly string[] ModelExtensions = { ".bsq", ".dae", ".kmz", ".zip", ".z", ".pts", ".skp" };

    /// <summary>
    /// The folder the browser opened last, where the next browse starts.
    /// </summary>
    static string _lastFolder;

    private ITabItem _prevItem;
    private Action<string> _onFile;
    private string _folder;

    /// <summary>
    /// Only desktop platforms have a file system a person browses.
    /// </summary>
    public static bool IsAvailable
    {
        get
        {
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.LinuxPlayer:
                    return true;
            }
            return false;
        }
    }

    public static void Attach(ITabbedMenu menu, ITabItem prevItem, Action<string> onFile)
    {
        FileBrowserTabItem page = LoadTool<FileBrowserTabItem>(null, false);
        page._prevItem = prevItem;
        page._onFile = onFile;
        page._folder = _lastFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        page.TabMenu = menu;
        menu.SetMenuIcon(TabMenuIcon.Back);
        menu.LoadMainContent(page.gameObject);
    }

    void Start()
    {
        ShowFolder(_folder);
    }

    public override bool OnBackSelected()
    {
        _tabMenu.SetMenuIcon(TabMenuIcon.Menu);
        _tabMenu.SelectTab(_prevItem);
        return true;
    }

    void ShowFolder(string folder)
    {
        _folder = _lastFolder = folder;
        FolderText.text = folder;
        foreach (Transform row in ListContent.Cast<Transform>().ToList())
            Destroy(row.gameObject);

        DirectoryInfo dir = new DirectoryInfo(folder);
        if (dir.Parent != null)
            AddRow("..", () => ShowFolder(dir.Parent.FullName));
        try
        {
            foreach (DirectoryInfo sub in dir.GetDirectories().Where(d => !d.Name.StartsWith(".")).OrderBy(d => d.Name))
                AddRow(sub.Name + "/", () => ShowFolder(sub.FullName));
            foreach (FileInfo file in dir.GetFiles().Where(f => ModelExtensions.Contains(f.Extension.ToLower())).OrderBy(f => f.Name))
                AddRow(file.Name, () => PickFile(file.FullName));
        }
        catch (Exception e)
        {
            // An unreadable folder shows only the way back up.
            Debug.LogWarning("Can't list " + folder + ": " + e.Message);
        }
    }

    void PickFile(string path)
    {
        OnBackSelected();
        _onFile(path);
    }

    void AddRow(string label, Action onClick)
    {
        GameObject row = new GameObject(label, typeof(RectTransform), typeof(Button));
        row.transform.SetParent(ListContent, false);
        GameObject textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
        textObject.transform.SetParent(row.transform, false);
        textObject.GetComponent<Text>().text = label;
        row.GetComponent<Button>().onClick.AddListener(() => onClick());
    }
}
