using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Start-screen provider: a fixed list of menu items (accounts, about, support, tour, legal) plus
/// model-source tabs that are loaded one per frame.
/// </summary>
public class BrunoStartTabs : MonoBehaviour, ITabbedMenuProvider
{
	#region Private Member Data
	private ITabItem[] _tabItems;
	private ITabbedMenu _tabMenu;

	private string[] _menuItems = new string[0];

	private MessageBoxPanel _activeMessage = null;
	#endregion

	#region Unity Lifetime Functions
	private void Awake()
	{
		// Setup the menu items before we start loading the tab items, since the menu is often loaded first
		_menuItems = new string[] {
			SM.T("Accounts", "Available accounts the user can log into"),
			SM.T("About", "About this application"),
			SM.T("Support", "Where to find support for this application"),
			SM.T("App tour", "A quick tour of this application"),
			SM.T("Legal", "Legal details and licenses")
		};

		// Start loading the tabs in the background
		StartCoroutine(LoadTabs());
	}

	public System.Collections.IEnumerator LoadTabs()
	{
		List<ITabItem> tabItems = new List<ITabItem>();

		// Each yield spreads tool loading across frames; TabItems stays null until the coroutine
		// finishes, so callers must wait for LoadComplete.
		yield return null;

		// Local Models are first
		tabItems.Add(ToolBase.LoadTool<LocalModelTab>(null, true));
		yield return null;

		// Load warehouse next
		tabItems.Add(ToolBase.LoadTool<WarehouseTab>(null, true));
		yield return null;

		// Load the Connect tab after warehouse, since we'll often highlight Warehouse first
		tabItems.Add(ToolBase.LoadTool<BrimetoConnectTab>(null, true));
		yield return null;

		// The collaboration tab is appended only when collaboration is supported, so TabItems
		// holds four or five entries.
		if(UnitySingleton<BrunoCollaborationManager>.Instance().IsSupported)
		{
			// Finally Room Hosting
			tabItems.Add(ToolBase.LoadTool<CollaborationTab>(null, true));
			yield return null;
		}

		// The array is assigned before LoadComplete so the menu sees the finished list when it is
		// notified.
		_tabItems = tabItems.ToArray();
		TabMenu.LoadComplete();
	}

	private void Start()
	{
		MainWindowPanel mainWindow = GetComponentInParent<MainWindowPanel>();
		if(mainWindow != null)
		{
			mainWindow.SetWindowLayout(MainWindowLayout.Standard);
			mainWindow.ForceInFront();
		}
	}

	private void OnDestroy()
	{
		if(_activeMessage != null)
		{
			_activeMessage.ClosePanel();
		}
		_activeMessage = null;
	}
	#endregion

	#region ITabbedMenuProvider Implementation
	/// <summary>
	/// Gets or sets the current tab menu that is using us for content
	/// </summary>
	/// <value>The tab menu.</value>
	public ITabbedMenu TabMenu
	{
		get { return _tabMenu; }
		set { _tabMenu = value; }
	}

	/// <summary>
	/// Gets a series of toggles for each menu item that the tab system will use to select/return content
	/// </summary>
	/// <value>The menu items.</value>
	public string[] MenuItems
	{
		get { return _menuItems; }
	}

	/// <summary>
	/// Gets the tabs that will be displayed based on MenuItems
	/// </summary>
	/// <value>The tab items.</value>
	public ITabItem[] TabItems
	{
		get { return _tabItems; }
	}


	/// <summary>
	/// Gets the initial content to page to when the menu is opened.
	/// </summary>
	/// <value>The initial tab item.</value>
	public ITabItem InitialTabItem
	{
		get { return null; }
	}

	/// <summary>
	/// Called by the tab menu when one of the menu item toggles has been selected
	/// </summary>
	/// <param name="idx">The index of the menu item selected</param>
	public void OnSelectMenuItem(int idx)
	{
		// Indices follow the order of _menuItems built in Awake; reordering that array without
		// updating these cases opens the wrong content.
		switch(idx)
		{
		case 0:
			AnalyticsManager.RecordScreen("Accounts");
			_LoadCustomContent<AccountTabItem>();
			break;
		case 1:
			AnalyticsManager.RecordScreen("About");
			_LoadCustomContent<AboutTabItem>();
			break;
		case 2:
			AnalyticsManager.RecordScreen("Support");
			_LoadCustomContent<SupportTabItem>();
			break;
		case 3:
			AnalyticsManager.RecordEvent("StartTourGuide");
			// Index 3 loads no content; it resets the tour and jumps to the first loaded tab.
			Singleton<RoomSettings>.Instance().ClearTourGuide();
			// Selection is dispatched instead of done inline, and it reads _tabItems[0], which is
			// set only after LoadTabs completes.
			UnitySingleton<UiDispatcher>.Instance().Dispatch(delegate() {
				_tabMenu.SelectTab(_tabItems[0]);
			});
			break;
		case 4:
			AnalyticsManager.RecordScreen("Legal");
			_LoadCustomContent<LegalTabItem>();
			break;
		default:
			StatusPanelManager.Toast("Not yet implemented", Color.red, 3.0f);
			break;
		}
	}

	/// <summary>
	/// Loads a fresh tool each time with the second argument false, unlike the tabs in LoadTabs,
	/// and hands its GameObject to the menu as main content.
	/// </summary>
	private void _LoadCustomContent<T>() where T : ToolBase
	{
		T meTab = ToolBase.LoadTool<T>(null, false);
		_tabMenu.LoadMainContent(meTab.gameObject);
	}

	public void OnCloseUI(PanelBase panel)
	{
		// Only one confirmation box is kept open; a previous one is closed before another is
		// shown.
		if (_activeMessage != null)
		{
			_activeMessage.ClosePanel();
		}
		_activeMessage = null;

		_activeMessage = MessageBoxPanel.ShowYesNo(GetComponentInParent<Canvas>(), SM.T("This will close the application. Continue?"), HandleCloseUI, null);
	}

	private void HandleCloseUI()
	{
		// When embedded, leave AR mode instead of quitting the host process.
		if(EmbeddedHelper.IsEmbedded)
		{
			EmbeddedHelper.QuitARMode();
		}
		else
		{
			Application.Quit();
		}
	}

	public void OnClosePanel(PanelBase panel)
	{
	}

	public void OnHomeSelected()
	{
	}

	public void OnGlobalBackSelected()
	{
	}

	public bool OnMenuSelected()
	{
		return false;
	}
	#endregion
}
