/*
 * Builds the tabs shown while a room is being edited and hands them to a tabbed menu. Awake starts
 * a coroutine that loads each tab tool on its own frame, points each at the shared model holder,
 * then sets the menu's icon and layout. The model holder from Attach and the menu from TabMenu
 * must be set before the coroutine uses them. Going back passes the same model holder to the
 * manipulation tabs.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Manipulate panel tabs when editing in Virtual Home Room.
/// </summary>
public class BrunoRoomTabs : MonoBehaviour, ITabbedMenuProvider, IModelHolderAttachment
{
    private string[] _menuItems;
    /// <summary>
    /// Stays null until LoadTabs finishes, and holds the tabs in the order they were loaded.
    /// </summary>
    private ITabItem[] _tabItems;
    private ITabbedMenu _tabMenu;

    private PickSceneTab _sceneTab;
    private PickLayerTab _layerTab;
    private MiniMapTab _mapTab;
    private SettingsTab _settingsTab;
    private CollaborationTab _collabTab;

    private BrunoModelHolder _modelHolder;

    public string[] MenuItems { get { return _menuItems; } }
    public ITabItem[] TabItems { get { return _tabItems; } }

    public ITabbedMenu TabMenu
    {
        get
        {
            return _tabMenu;
        }
        set
        {
            _tabMenu = value;
        }
    }

    public ITabItem InitialTabItem { get { return null; } }

    public void OnCloseUI(PanelBase panel)
    {
        panel.ClosePanel();
    }

    public void OnClosePanel(PanelBase panel)
    {
    }

    public void OnHomeSelected()
    {
    }


    public bool OnMenuSelected()
    {
        return false;
    }

    /// <summary>
    /// Ends room editing by switching the menu to the manipulation tabs and attaching the same
    /// model holder to them.
    /// </summary>
    public void OnGlobalBackSelected()
    {
        // End room editing
        _tabMenu.TransitionToProvider<ManipulateTabs>().Attach(_modelHolder);
    }

    public void OnSelectMenuItem(int idx)
    {

    }

    private void Awake()
    {
        StartCoroutine(LoadTabs());
    }

    public IEnumerator LoadTabs()
    {
        List<ITabItem> tabItems = new List<ITabItem>();

        // Waits one frame before loading, which leaves time for Attach and the TabMenu setter to
        // run after Awake.
        yield return null;

        tabItems.Add(_sceneTab = ToolBase.LoadTool<PickSceneTab>(null, true));
        _sceneTab.ShowPanelForModel(_modelHolder);

        yield return null;

        tabItems.Add(_layerTab = ToolBase.LoadTool<PickLayerTab>(null, true));
        _layerTab.ShowPanelForModel(_modelHolder);

        yield return null;

        // no mini map on touch screens
        if (!InputManager.Instance().IsTouchScreen)
        {
            tabItems.Add(_mapTab = ToolBase.LoadTool<MiniMapTab>(null, true));
            _mapTab.ShowPanelForModel(_modelHolder);
            yield return null;
        }

        tabItems.Add(_settingsTab = ToolBase.LoadTool<SettingsTab>(null, true));
        _settingsTab.ShowPanelForModel(_modelHolder);
        yield return null;

        // The collaboration tab is attached rather than shown, and is added only when
        // collaboration is supported.
        if (BrunoCollaborationManager.Instance().IsSupported)
        {
            tabItems.Add(_collabTab = ToolBase.LoadTool<CollaborationTab>(null, true));
            _collabTab.Attach(_modelHolder);
            yield return null;
        }

        // On a touch screen without collaboration support this holds three tabs: scene, layer and
        // settings.
        _tabItems = tabItems.ToArray();

        _tabMenu.LoadComplete();
        _tabMenu.SetMenuIcon(TabMenuIcon.Back);
        _tabMenu.SetTabLayout(TabLayout.Vertical);

        // The window layout changes only when a MainWindowPanel is found on this object or a
        // parent.
        MainWindowPanel panel = GetComponentInParent<MainWindowPanel>();
        if (panel != null)
        {
            panel.SetWindowLayout(MainWindowLayout.Standard);
        }
    }

    private void Start()
    {

    }

    public void Attach(BrunoModelHolder modelHolder)
    {
        _modelHolder = modelHolder;
    }
}
