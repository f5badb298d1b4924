using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Provider for the tabs shown while a model is placed; the tab set depends on whether the room
/// uses a single tool panel.
/// </summary>
public class ManipulateTabs : MonoBehaviour, ITabbedMenuProvider, IModelHolderAttachment
{
	#region Inspector Properties
	private ToolPalette _palette;
	private BrunoModelHolder _modelHolder = null;
	private bool _isLoaded = false;
	#endregion

	#region Private Members
	private ITabItem[] _tabItems;
	private string[] _menuItems;
	private ITabbedMenu _tabMenu;

	private TransformTab _transformTab;
	private DimensionTab _dimensionTab;
	private EntityInfoTab _entityInfoTab;
    private PlaceMeHereTab _placeMeHereTab;
	private MainMenuTab _mainMenuTab;
	private WalkTab _walkTab;
	private TableTopTab _tableTab;
	private PickSceneTab _sceneTab;
	private PickLayerTab _layerTab;
	private SettingsTab _settingsTab;
	private CollaborationTab _collabTab;

	private bool _hasAllButtons;
	#endregion

	#region Public Properties
	/// <summary>
	/// Gets the set of menus to show within the palette system.
	/// </summary>
	/// <value>The menu items.</value>
	public ITabItem[] TabItems
	{
		get { return _tabItems; }
	}

	public string[] MenuItems
	{
		get { return _menuItems; }
	}

	/// <summary>
	/// Gets or sets the tab menu that is being driven by the provider.
	/// </summary>
	/// <value>The tab menu.</value>
	public ITabbedMenu TabMenu
	{
		get { return _tabMenu; }
		set
		{
			_tabMenu = value;
		}
	}

	public ITabItem InitialTabItem
	{
		get
		{
			// Reads tabs created in LoadTabs; in the single-panel branch _transformTab and
			// _walkTab are loaded later than the other tabs, and none of them exist before the
			// coroutine runs.
			if (_transformTab.IsToolAvailable())
			{
				return _transformTab;
			}

			if (_walkTab.IsToolAvailable())
			{
				return _walkTab;
			}

			// if all else fails
			return _dimensionTab;
		}
	}
	#endregion

	#region Unity Lifetime Functions
	private void Awake()
	{
		StartCoroutine(LoadTabs());
	}

	public System.Collections.IEnumerator LoadTabs()
	{
		List<ITabItem> tabItems = new List<ITabItem>();

		// Waiting one frame lets Start set _hasAllButtons and Attach supply the model holder
		// before any branch is chosen.
		yield return null;

		// _hasAllButtons is read after the first yield because it is assigned in Start, which runs
		// after Awake has launched this coroutine.
		if (!_hasAllButtons)
		{
			// Start with whatever is stage 2 selection
			tabItems.Add(_mainMenuTab = ToolBase.LoadTool<MainMenuTab>(null, true));
			_mainMenuTab.Attach(_modelHolder);
			yield return null;

			tabItems.Add(_transformTab = ToolBase.LoadTool<TransformTab>(null, false));
			_transformTab.Attach(_modelHolder);
			yield return null;

			tabItems.Add(_walkTab = ToolBase.LoadTool<WalkTab>(null, true));
			_walkTab.Attach(_modelHolder);
			yield return null;

			tabItems.Add(_dimensionTab = ToolBase.LoadTool<DimensionTab>(null, true));
			_dimensionTab.Attach(_modelHolder);
			yield return null;

			tabItems.Add(_entityInfoTab = ToolBase.LoadTool<EntityInfoTab>(null, false));
			_entityInfoTab.Attach(_modelHolder);
			yield return null;

            tabItems.Add(_placeMeHereTab = ToolBase.LoadTool<PlaceMeHereTab>(null, true));
            _placeMeHereTab.Attach(_modelHolder);
            yield return null;

			// This tab is always enabled, but will auto-hide when a model is not tabletop scaled
			tabItems.Add(_tableTab = ToolBase.LoadTool<TableTopTab>(null, true));
			yield return null;


			// Collaboration are always dispalyed last when available
			if(UnitySingleton<BrunoCollaborationManager>.Instance().IsSupported)
			{
				tabItems.Add(_collabTab = ToolBase.LoadTool<CollaborationTab>(null, true));
				yield return null;
			}
		}

		else
		{
			// Start with whatever is stage 2 selection
			tabItems.Add(_dimensionTab = ToolBase.LoadTool<DimensionTab>(null, true));
			_dimensionTab.Attach(_modelHolder);
			yield return null;

			tabItems.Add(_sceneTab = ToolBase.LoadTool<PickSceneTab>(null, true));
			_sceneTab.ShowPanelForModel(_modelHolder);
			yield return null;

			tabItems.Add(_layerTab = ToolBase.LoadTool<PickLayerTab>(null, true));
			_layerTab.ShowPanelForModel(_modelHolder);
			yield return null;

			tabItems.Add(_settingsTab = ToolBase.LoadTool<SettingsTab>(null, true));
			_settingsTab.ShowPanelForModel(_modelHolder);
			yield return null;

            tabItems.Add(_placeMeHereTab = ToolBase.LoadTool<PlaceMeHereTab>(null, true));
            _placeMeHereTab.Attach(_modelHolder);
            yield return null;

			// This tab is always enabled, but will auto-hide when a model is not tabletop scaled
			tabItems.Add(_tableTab = ToolBase.LoadTool<TableTopTab>(null, true));
			yield return null;

			tabItems.Add(_transformTab = ToolBase.LoadTool<TransformTab>(null, false));
			_transformTab.Attach(_modelHolder);
			yield return null;

			// Wait for transform to load so that it can (potentially) hide the walk tab
			while(!_transformTab.IsLoaded)
			{
				yield return null;
			}

			tabItems.Add(_walkTab = ToolBase.LoadTool<WalkTab>(null, true));
			_walkTab.Attach(_modelHolder);
			yield return null;
		}

		_tabItems = tabItems.ToArray();

		// This dereferences TabMenu, so the menu must be assigned before the coroutine reaches
		// this point.
		TabMenu.LoadComplete();

		// Always try to come up on the transform tab since this
		// is the main page for usage, regardless of where we were before
		if(_hasAllButtons)
		{
			// In single-panel mode no tab is preselected; otherwise transform is always opened
			// first.
			TabMenu.SelectTab(null);
		}
		else
		{
			TabMenu.SelectTab(_transformTab);
		}
	}

	private void Start()
	{
		// Start runs after the first frame of Awake's coroutine, so this value is ready when
		// LoadTabs checks it.
		_hasAllButtons = UnitySingleton<RoomManager>.Instance().UseSingleToolPanel;

		_isLoaded = true;
		if(_hasAllButtons)
		{
			_tabMenu.SetMenuIcon(TabMenuIcon.Back);
		}
		else
		{
			_tabMenu.SetMenuIcon(TabMenuIcon.Menu);
		}
		_tabMenu.SetTabLayout(TabLayout.Vertical);

		// The panel on the manipulate is slightly different, looks better with this mode selected
		MainWindowPanel mainWnd = GetComponentInParent<MainWindowPanel>();
		if(mainWnd != null)
		{
			if(_hasAllButtons)
			{
				mainWnd.HideHeader = true;
			}

			mainWnd.SetWindowLayout(MainWindowLayout.StandardNarrow);
			// Stay is paired with Follow in OnDestroy, so the window is held in place only while
			// these tabs exist.
			mainWnd.Stay();

			// if touchscreen, fill in the background
			TouchScreenPanel touchScreen = mainWnd.GetComponent<TouchScreenPanel>();
			if(touchScreen != null)
			{
				touchScreen.ShowInsetBars = true;
				touchScreen.ImageBackgroundColor = Singleton<ActiveTheme>.Instance().GetElementColor(ActiveTheme.ThemeElement.TabBarBackground);
				_tabMenu.ShowTabMenuBorder = false;
			}
		}
	}

	private void Update()
	{
		// The icon is reasserted every frame, overriding any change made elsewhere.
		if(_hasAllButtons)
		{
			_tabMenu.SetMenuIcon(TabMenuIcon.Back);
		}
		else
		{
			// This button has 2 purposes, first on the manipulate tabs it should always display the menu button
			_tabMenu.SetMenuIcon(TabMenuIcon.Menu);
		}
	}

	private void OnDestroy()
	{
		MainWindowPanel mainWnd = GetComponentInParent<MainWindowPanel>();
		if(mainWnd != null)
		{
			mainWnd.Follow();
		}
	}
	#endregion

	#region Public Member Functions
	public void Attach(BrunoModelHolder model)
	{
		_modelHolder = model;
	}

	private void _palette_LeaveEvent()
	{
		UnitySingleton<RoomManager>.Instance().DidTransitionToExplore();
		_palette.ClosePanel();
	}
	#endregion

	#region ITabbedMenuProvider Implementation

	public void OnSelectMenuItem(int idx)
	{
	}
	#endregion

	#region Callback Handlers
	public void OnCloseUI(PanelBase panel)
	{
		panel.ClosePanel();
	}

	public void OnClosePanel(PanelBase panel)
	{
		UnitySingleton<RoomManager>.Instance().DidTransitionToExplore();
	}

	public void OnHomeSelected()
	{
	}

	/// <summary>
	/// Swaps the whole provider for room tabs and passes the same model holder; true tells the menu
	/// the selection was handled.
	/// </summary>
	public bool OnMenuSelected()
	{
		// Change the whole tab collection
		BrunoRoomTabs roomTabs = _tabMenu.TransitionToProvider<BrunoRoomTabs>();
		roomTabs.Attach(_modelHolder);
		return true;
	}

	public void OnGlobalBackSelected()
	{
		// NOTE:
		// We'll instantiate this tab into the root, ask it to ask the user a question, wait for a close event, and then
		//  destory it before continuing 
		GameObject mainGO = new GameObject("LeavePrompt", new System.Type[] { typeof(MainMenuTab) });
		MainMenuTab menu = mainGO.GetComponent<MainMenuTab>();
		menu.PromptClosed += delegate() {
			GameObject.Destroy(mainGO);
		};
		menu.LeaveToMainMenu(_tabMenu.CurrentTab);
	}
	#endregion
}
