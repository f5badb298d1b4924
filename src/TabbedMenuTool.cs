using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Tool base that allows the container to hold different UI tabs
/// </summary>
public partial class TabbedMenuTool : ToolBase, ITabbedMenu, IMainWindowContent
{
	/// <summary>
	/// The horizontal tab buttons
	/// </summary>
	public HorizontalOrVerticalLayoutGroup TabButtons;

	/// <summary>
	/// The menu button
	/// </summary>
	public VerticalLayoutGroup MenuArea;

	/// <summary>
	/// The image for the Menu button
	/// </summary>
	public Image MenuImage;

	/// <summary>
	/// The menu image sprite when Menu is desired
	/// </summary>
	public Sprite MenuSprite;

	/// <summary>
	/// The menu image sprite when Back is desired
	/// </summary>
	public Sprite BackSprite;

	/// <summary>
	/// The menu image sprite when Home is desired
	/// </summary>
	public Sprite HomeSprite;

	/// <summary>
	/// The strip holding TabButtons
	/// </summary>
	public GameObject TabArea;

	/// <summary>
	/// Parent of the tabs' content and of custom content
	/// </summary>
	public GameObject TabContentArea;

	/// <summary>
	/// Shown until the provider's tabs are loaded
	/// </summary>
	public GameObject InactiveToolArea;

	/// <summary>
	/// Shown once the provider's tabs are loaded
	/// </summary>
	public GameObject ActiveToolArea;

	/// <summary>
	/// Content loaded through LoadMainContent, in place of a tab
	/// </summary>
	private GameObject _activeCustomContent;

	/// <summary>
	/// An event arg containing the old tab item and a new tab item
	/// </summary>
	public event Action<ITabItem, ITabItem> OnTabChanged;
	private ITabbedMenuProvider _provider;
	private TabMenuIcon _icon;

	/// <summary>
	/// The currently selected tab item
	/// </summary>
	public ITabItem CurrentTab { get { return _selectedItem; } }
	/// <summary>
	/// Null until the provider's tabs are loaded; null also means no tab is selected or custom
	/// content is showing.
	/// </summary>
	private ITabItem _selectedItem;
	/// <summary>
	/// Set once Start has run. Tabs loaded before that are opened by Start; tabs loaded after it
	/// are opened at the end of _LoadTabs.
	/// </summary>
	private bool _hasStarted;
	/// <summary>
	/// Set for a single frame when OnMenu opens the menu, so the same press is not taken as a click
	/// outside the menu.
	/// </summary>
	private bool _menuAreaOpened;
	/// <summary>
	/// Set when an outside press closes the menu. It stays set until the finger lifts, so that
	/// press cannot reopen the menu through OnMenu.
	/// </summary>
	private bool _menuAreaClosed;

	/// <summary>
	/// The default horizontal width in Pixels
	/// </summary>
	public const float DefaultHorizontalWidth = 90f;

	/// <summary>
	/// The wide horizontal width in Pixels
	/// </summary>
	public const float DefaultHorizontalWideWidth = 150f;
	private float _horizontalWidth = DefaultHorizontalWidth;

	/// <summary>
	/// Gets the tool provider which investigates the current tab item
	/// </summary>
	/// <value>The provider.</value>
	public ITabbedMenuProvider Provider { get { return _provider; } }

	/// <summary>
	/// Whether or not the content area background is shown
	/// </summary>
	/// <value><c>true</c> if show content background; otherwise, <c>false</c>.</value>
	public bool ShowContentBackground
	{
		get { return TabContentImageBackground.enabled; }
		// A single flag drives both images, so they are always shown or hidden together.
		set { TabContentImageBackground.enabled = TabContentImageBorder.enabled = value; }
	}

	/// <summary>
	/// Whether or not the tab menu background is shown
	/// </summary>
	/// <value><c>true</c> if show tab menu border; otherwise, <c>false</c>.</value>
	public bool ShowTabMenuBorder
	{
		get { return TabMenuBorder.enabled; }
		set { TabMenuBorder.enabled = value; }
	}
	
	/// <summary>
	/// Image used when there's tabbed menu content (this is only shown if the tabbed menus
	/// are set to not use the whole width)
	/// </summary>
	public Image TabContentImageBackground;

	/// <summary>
	/// Image used behind the tabbed menu content (this is only shown if the tabbed menus
	/// are set to not use the whole width)
	/// </summary>
	public Image TabContentImageBorder;

	/// <summary>
	/// The tab menu border
	/// </summary>
	public Image TabMenuBorder;

	/// <summary>
	/// Gets the main window panel this is attached to.
	/// </summary>
	public MainWindowPanel parentPanel
	{
		// Looked up on every access, so this reflects the current parent; it is null when there is
		// no MainWindowPanel above.
		get { return GetComponentInParent<MainWindowPanel>(); }
	}
	
	/// <summary>
	/// Attaches a provider to the tabbed menu
	/// </summary>
	/// <typeparam name="T">The provider type</typeparam>
	/// <returns></returns>
	public T AttachProvider<T>() where T : Component, ITabbedMenuProvider
	{
		// The new component becomes the provider, but tabs are not loaded here. The caller must
		// call LoadComplete once it is set up.
		T p = gameObject.AddComponent<T>();
		_provider = p;

		_provider.TabMenu = this;
		return p;
	}

	/// <summary>
	/// Attaches a single tab provider to the tabbed menu
	/// </summary>
	/// <param name="singleItem">The single tab to attach</param>
	public void AttachSingleProvider(ITabItem singleItem)
	{
		SingleTabProvider p = gameObject.AddComponent<SingleTabProvider>();
		p.AttachTab(singleItem);
		_provider = p;

		_provider.TabMenu = this;
		// With only one tab the tab strip is hidden. Zeroing the content rect's offset and size
		// delta lets it fill its anchors.
		TabArea.SetActive(false);

		RectTransform contentArea = TabContentArea.transform as RectTransform;
		contentArea.anchoredPosition = contentArea.sizeDelta = Vector2.zero;

		LoadComplete();
	}

	/// <summary>
	/// Attaches an existing provider to the tabbed menu
	/// of the specific class type
	/// </summary>
	/// <param name="provider">The provider to attach</param>
	public void AttachProvider(ITabbedMenuProvider provider)
	{
		_provider = provider;
		_provider.TabMenu = this;
		LoadComplete();
	}

	/// <summary>
	/// Attaches a provider based on the active provider type
	/// and transitions away from the current provider
	/// </summary>
	/// <typeparam name="T">The provider type</typeparam>
	/// <returns></returns>
	public T TransitionToProvider<T>()
		where T : Component, ITabbedMenuProvider
	{
		// The outgoing tabs get OnTabDeselected while the old provider still exists, because
		// DeselectTabs reads its TabItems.
		DeselectTabs(_selectedItem, null);
		_selectedItem = null;
		// Destroy is deferred to the end of the frame, so the old component stays reachable until
		// then. No tabs are reloaded here; the caller must call LoadComplete.
		UnityEngine.Object.Destroy(_provider as Component);
		T result = gameObject.AddComponent<T>();
		_provider = result;
		_provider.TabMenu = this;
		return result;
	}

	/// <summary>
	/// Call once all providers have been added to the tabbed menu
	/// </summary>
	public void LoadComplete()
	{
		this.InactiveToolArea.SetActive(false);
		this.ActiveToolArea.SetActive(true);
		// Runs on the dispatcher rather than on this object, so the load still continues if this
		// object is inactive.
		UnitySingleton<UiDispatcher>.Instance().StartCoroutine(_LoadTabs());
	}

	private void Start()
	{
		ApplySelectedItem();
		_hasStarted = true;
	}

	// Update is called once per frame
	private void Update()
	{
		// Stops here until the provider has tab items. It also assumes a provider is attached
		// before the first frame.
		if (_provider.TabItems == null) return;

		//Close the current tab menu when exiting out
		MainWindowPanel panel = parentPanel;
		if (panel != null && panel.IsClosing) return;

		// Show or hide all of the tabs based on their availability
		bool currItemNoLongerValid = false;
		ITabItem initialItem = this._provider.InitialTabItem;
		foreach (ITabItem tab in this._provider.TabItems)
		{
			// Only ToolBase tabs with a created button take part in availability checks. Any other
			// tab is never hidden here.
			if (!(tab is ToolBase) || tab.TabButton == null)
				continue;

			ToolBase tool = tab as ToolBase;
			tab.TabButton.gameObject.SetActive(tool.IsToolAvailable());
			if (!tool.IsToolAvailable() && tab == _selectedItem)
				currItemNoLongerValid = true;
			// When the provider gives no initial tab, the first available tab becomes the
			// fallback.
			if (tool.IsToolAvailable() && initialItem == null)
				initialItem = tab;
		}

		//If the user has no tab selected or they no longer have an active tab selected, force a transition to an available tab
		if (_selectedItem == null 
			&& _activeCustomContent == null 
			&& initialItem != null 
			&& (initialItem as ToolBase).IsToolAvailable())
		{
			currItemNoLongerValid = true;
		}

		// The user isn't in any tab and there's a valid initial mode
		// Or the current mode is no longer valid
		if (currItemNoLongerValid)
		{
			DeselectTabs(_selectedItem, initialItem);
			SelectTab(initialItem);
		}

		// Clears the outside-close latch once the finger lifts.
		if (_menuAreaClosed && !UnitySingleton<InputManager>.Instance().IsFingerDown())
		{
			_menuAreaClosed = false;
		}

		// A press that falls outside the open menu's rect closes the menu. The frame in which
		// OnMenu opened it is skipped.
		if (!_menuAreaOpened && MenuArea.gameObject.activeInHierarchy && UnitySingleton<InputManager>.Instance().IsFingerPressed())
		{
			PRIROVEXRaycastHit? hitInfo = RaycastUtils.RaycastUIRectTransform(MenuArea.transform as RectTransform);
			if (!hitInfo.HasValue)
			{
				MenuArea.gameObject.SetActive(false);
				_menuAreaClosed = true;
			}
		}
		// Cleared every frame so that the open-frame skip lasts exactly one frame.
		_menuAreaOpened = false;
	}
	
	private void ApplySelectedItem()
	{
		// Open a newly selected tab
		if (this._selectedItem != null)
		{
			// Without TabButtons the selection is deferred to a later dispatch, giving layout
			// changes time to finish.
			if (this.TabButtons == null)
			{
				// By the time the Dispatch method is called, the item might 
				// have been fully loaded. In that case, just load it.
				UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
				{
					SelectTab(this._selectedItem);
				});
			}
			else
			{
				SelectTab(this._selectedItem);
			}
		}
	}

	// Load in the different tab buttons and tab content
	private IEnumerator _LoadTabs()
	{
		// Waits, one frame at a time, for both areas to be assigned, for example while
		// SetTabLayout is replacing TabButtons.
		while (this.TabContentArea == null || this.TabButtons == null)
			yield return null;

		// Remove all buttons and tab items
		this.TabContentArea.GetComponentsInChildren<ITabItem>(true).Where(x => { if (x != null && ((x as MonoBehaviour).gameObject) != null) UnityEngine.Object.Destroy((x as MonoBehaviour).gameObject); return true; }).Count();
		this.TabButtons.GetComponentsInChildren<TabItemButton>(true).Where(x => { if (x != null && x.gameObject != null) UnityEngine.Object.Destroy(x.gameObject); return true; }).Count();
		if (this._activeCustomContent != null)
		{
			UnityEngine.Object.Destroy(this._activeCustomContent);
			this._activeCustomContent = null;
		}

		GameObject p_TabButton = Resources.Load<GameObject>("Prefabs/DlgControls/TabItemButton");
		ITabItem initialItem = this._provider.InitialTabItem;

		ITabItem[] itms = this._provider.TabItems;
		for (int i = 0; i < itms.Length; ++i)
		{
			ITabItem tab = itms[i];
			{
				// Each tab is moved under the content area and starts hidden. Only SelectTab makes
				// one visible.
				tab.TabMenu = this;
				MonoBehaviour mb = tab as MonoBehaviour;
				mb.gameObject.SetActive(false);
				mb.transform.SetParent(this.TabContentArea.transform, false);

				TabItemButton btn = UnityEngine.Object.Instantiate(p_TabButton).GetComponent<TabItemButton>();
				tab.TabButton = btn;
				btn.transform.SetParent(this.TabButtons.transform, false);
				btn.ItemSprite = tab.TabImage;
				btn.BackgroundTheme = ActiveTheme.ThemeElement.TabBarBackground;
				btn.ButtonText = tab.TabTitle;
				// Non-tool tabs always show their button.
				if (tab as ToolBase != null)
				{
					btn.gameObject.SetActive((tab as ToolBase).IsToolAvailable());
				}

				if (!string.IsNullOrEmpty(tab.ToolTip) && btn.ItemButton != null)
				{
					btn.ItemButton.text = tab.ToolTip;
				}

				if (tab.PreserveIconColor)
				{
					btn.ItemForeground.Reset(true);
				}
				else
				{
					btn.ForegroundTheme = ActiveTheme.ThemeElement.TabBarForeground;
				}
				btn.HighlightColor = Color.black;

				// A per-iteration copy, so each button's click selects its own tab.
				ITabItem pCopy = tab;
				btn.OnClick += () => this.SelectTab(pCopy);
			}
			// With no initial tab from the provider, the first tab in the list is used.
			if (initialItem == null)
			{
				initialItem = tab;
			}
		}

		//Selected the initial item by default
		this._selectedItem = initialItem;
		UpdateButtonSpacing();

		// If Start has not run yet, Start will open this selection instead.
		if (_hasStarted)
		{
			ApplySelectedItem();
		}

		//Update listeners with newly select tab
		if (this.OnTabChanged != null)
		{
			// Listeners see null as the previous tab because the whole tab set was just rebuilt.
			this.OnTabChanged(null, this._selectedItem);
		}

		//Load the elements for the menu
		this._LoadMenu();
	}

	private void UpdateButtonSpacing()
	{
	}

	private void DeselectTabs(ITabItem currSelItem, ITabItem newTabItem)
	{
		// Every tab item must have a TabButton, since btn is used without a null check.
		if (this._provider == null || this._provider.TabItems == null) return;

		for (int i = 0; i < this._provider.TabItems.Length; i++)
		{
			ITabItem item = this._provider.TabItems[i];
			TabItemButton btn = item.TabButton;

			// If the item is being deselected by the user
			if (currSelItem != null && btn.BackgroundTheme == ActiveTheme.ThemeElement.TabBarSelectedBackground)
			{
				currSelItem.OnTabDeselected(newTabItem);
			}

			btn.BackgroundTheme = ActiveTheme.ThemeElement.TabBarBackground;
			btn.ItemBackground.UseGraphic.enabled = false;

			if (item as MonoBehaviour != null)
			{
				if (!item.PreserveIconColor)
				{
					btn.ForegroundTheme = ActiveTheme.ThemeElement.TabBarForeground;
				}
				if ((item as MonoBehaviour).gameObject != null)
				{
					(item as MonoBehaviour).gameObject.SetActive(false);
				}
			}
			btn.ShowBorder = false;
		}

		// Custom content is destroyed but the field is left set. Callers that need it cleared
		// handle that themselves.
		if (_activeCustomContent != null)
		{
			UnityEngine.Object.Destroy(_activeCustomContent);
		}
	}

	/// <summary>
	/// Go to a specific tab
	/// </summary>
	/// <param name="item"></param>
	public void SelectTab(ITabItem item)
	{
		OnSelectTab((item == null) ? null : item.TabButton, item);
	}

	private void OnSelectTab(TabItemButton itemTab, ITabItem item)
	{
		TabContentArea.SetActive(true);
		ITabItem prev = this._selectedItem;
		// Runs even when item is null, so SelectTab(null) clears the whole selection.
		DeselectTabs(this._selectedItem, item);

		if (item == null || (item as MonoBehaviour) == null)
		{
			// Deselect all tab notifying each deselected inactive tab
			this._selectedItem = null;
			return;
		}

		itemTab.BackgroundTheme = ActiveTheme.ThemeElement.TabBarSelectedBackground;
		itemTab.ItemBackground.UseGraphic.enabled = true;
		if (!item.PreserveIconColor)
		{
			itemTab.ForegroundTheme = ActiveTheme.ThemeElement.TabBarSelectedForeground;
		}
		(item as MonoBehaviour).gameObject.SetActive(true);

		//Notify current tab that it's being selected
		item.OnTabSelected(prev);
		this._selectedItem = item;

		// Update the visual border
		itemTab.ShowBorder = true;

		//Update listeners with newly select tab
		if (this.OnTabChanged != null)
		{
			this.OnTabChanged(prev, this._selectedItem);
		}
	}

	private void _LoadMenu()
	{
		FlatMenuItem.LoadIntoMenu(MenuArea.transform as RectTransform, SM.T("Menu", "Title indicating that this is a menu"), _provider.MenuItems, OnMenuItemClicked);
	}

	private void OnMenuItemClicked(string menuText)
	{
		// IndexOf returns -1 when the text is not one of the provider's MenuItems.
		this._provider.OnSelectMenuItem(Array.IndexOf(this._provider.MenuItems, menuText));

		//Close the menu
		if (MenuArea.gameObject.activeInHierarchy) OnMenu();
	}

	/// <summary>
	/// Perform an action based on the tool icon
	/// </summary>
	public void OnMenu()
	{
		switch (this._icon)
		{
			case TabMenuIcon.Menu:
				//Show the menu by default
				if (!this._provider.OnMenuSelected() && !_menuAreaClosed)
				{
					this.MenuArea.gameObject.SetActive(!this.MenuArea.gameObject.activeInHierarchy);
					_menuAreaOpened = MenuArea.gameObject.activeInHierarchy;
				}
				break;
			case TabMenuIcon.Back:
				if (this._selectedItem != null)
				{
					// The tab handles Back first. If it returns false, the provider's global back
					// is used.
					if (!this._selectedItem.OnBackSelected())
					{
						this._provider.OnGlobalBackSelected();
					}
				}
				else
				{
					this._provider.OnGlobalBackSelected();
				}
				break;
			case TabMenuIcon.Home:
				this._provider.OnHomeSelected();
				break;
			case TabMenuIcon.None:
				break;
		}
	}

	public void SetMenuIcon(TabMenuIcon newIcon)
	{
		// Repeating the current icon does nothing, so the tooltip and sprite are not set again.
		if (_icon == newIcon) return;

		// The button is the parent of MenuImage, and its tooltip is optional.
		ToolTip menuTip = MenuImage.transform.parent.GetComponent<ToolTip>();

		switch (newIcon)
		{
			case TabMenuIcon.Menu:
				MenuImage.transform.parent.gameObject.SetActive(true);
				MenuImage.sprite = MenuSprite;
				if (menuTip != null)
				{
					menuTip.ToolTipText = SM.T("Additional options", "Tooltip indicating that this option has additional options");
				}
				break;
			case TabMenuIcon.Back:
				MenuImage.transform.parent.gameObject.SetActive(true);
				MenuImage.sprite = BackSprite;
				if (menuTip != null)
				{
					menuTip.ToolTipText = SM.T("Go back", "Return to the previous menu");
				}
				break;
			case TabMenuIcon.Home:
				MenuImage.transform.parent.gameObject.SetActive(true);
				MenuImage.sprite = HomeSprite;
				if (menuTip != null)
				{
					menuTip.ToolTipText = SM.T("Home menu", "Return to the home menu for the application");
				}
				break;
			case TabMenuIcon.None:
				MenuImage.transform.parent.gameObject.SetActive(false);
				break;
		}
		_icon = newIcon;
	}

	public void LoadMainContent(GameObject customContent)
	{
		// If the user loaded custom content
		// Go down the tree and notify all children
		ITabItem prev = this._selectedItem;
		
		// The previous tab is told the custom content's ITabItem, if it has one, is replacing it.
		DeselectTabs(_selectedItem, customContent == null ? null : customContent.GetComponent<ITabItem>());
		this._selectedItem = null;

		// Passing null only clears the current selection.
		if (customContent == null)
			return;

		customContent.transform.SetParent(this.TabContentArea.transform, false);
		this._activeCustomContent = customContent;
		this.MenuArea.gameObject.SetActive(false);

		//Notify current tab that it's being selected
		this._selectedItem = customContent.GetComponent<ITabItem>();
		if (this._selectedItem != null)
		{
			this._selectedItem.TabMenu = this;
			this._selectedItem.OnTabSelected(prev);
		}
	}

	public void ClosePanel()
	{
		OnCloseUI(this.parentPanel);
	}

	/// <summary>
	/// When the user closes the UI
	/// </summary>
	public void OnCloseUI(MainWindowPanel panel)
	{
		this._provider.OnCloseUI(panel);
	}

	/// <summary>
	/// When the main window panel is closing
	/// </summary>
	/// <param name="panel"></param>
	public void OnClosePanel(MainWindowPanel panel)
	{
		if (this._selectedItem != null)
		{
			DeselectTabs(this._selectedItem, null);
			this._selectedItem = null;
		}
	}

	public class SingleTabProvider : MonoBehaviour, ITabbedMenuProvider
	{
		private ITabItem[] _tabItems;
		private ITabbedMenu _tabMenu;

		/// <summary>
		/// There is no menu, so OnMenuSelected falls through and FlatMenuItem receives null items.
		/// </summary>
		public string[] MenuItems { get { return null; } }

		public ITabItem[] TabItems { get { return _tabItems; } }

		public ITabbedMenu TabMenu { get { return _tabMenu; } set { _tabMenu = value; } }

		/// <summary>
		/// Null makes the tabbed menu fall back to the single tab as its initial selection.
		/// </summary>
		public ITabItem InitialTabItem { get { return null; } }

		public void OnCloseUI(PanelBase panel)
		{
			panel.ClosePanel();
		}

		public void OnClosePanel(PanelBase panel) { }

		public void OnGlobalBackSelected() { }

		public void OnHomeSelected() { }

		public void OnSelectMenuItem(int idx) { }

		public bool OnMenuSelected()
		{
			return false;
		}

		public void AttachTab(ITabItem item)
		{
			this._tabItems = new ITabItem[] { item };
		}

		public IEnumerator LoadTabs()
		{
			yield return null;
		}
	}

	/// <summary>
	/// The default horizontal width in Pixels
	/// </summary>
	public float HorizontalWidth
	{
		get { return _horizontalWidth; }
		set { _horizontalWidth = value; }
	}

	/// <summary>
	/// Set your tabbed menu as horizontal by using a horizontal tab area
	/// </summary>
	public void SetTabLayout(TabLayout layout)
	{
		// Set the panel to be horizontal
		switch (layout)
		{
			case TabLayout.Horizontal:
				if (this.TabButtons != null && this.TabButtons.gameObject != null)
				{
					// Only a vertical group is replaced. If the group is already horizontal,
					// nothing changes at all, including the rects.
					if (this.TabButtons is VerticalLayoutGroup)
					{
						// Get the previous group's GameObject
						GameObject go = this.TabButtons.gameObject;

						// Remove the previous layout group
						UnityEngine.Object.Destroy(this.TabButtons);

						// Wait until the old one is destroyed before updating
						UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
						{
							if (go != null)
							{
								Action setHorizontalLayout =
									() =>
									{
										this.TabButtons = go.AddComponent<HorizontalLayoutGroup>();
										UnitySingleton<UiDispatcher>.Instance().Dispatch(UpdateButtonSpacing);
									};

								// If TabButtons still refers to the destroyed group, the add waits
								// one more dispatch. Otherwise it adds the group only if one does
								// not already exist.
								if (this.TabButtons != null &&
								    !(this.TabButtons is HorizontalLayoutGroup))
								{
									UnitySingleton<UiDispatcher>.Instance().Dispatch(setHorizontalLayout);
								}
								else if (go.GetComponent<HorizontalLayoutGroup>() == null)
								{
									setHorizontalLayout();
								}
							}
						});

						RectTransform tabArea = (this.TabArea.transform as RectTransform);
						float width = this._horizontalWidth;
						// Anchors the strip across the top edge with height = width. With 90 it is
						// sized (0,90) and offset to (0,-45).
						tabArea.anchorMin = Vector2.up;
						tabArea.anchorMax = Vector2.one;
						tabArea.sizeDelta = new Vector2(0, width);
						tabArea.anchoredPosition = tabArea.sizeDelta * -0.5f;

						RectTransform contentArea = (this.TabContentArea.transform as RectTransform);
						// The content shrinks by the same height. With 90 it gets (0,-90) at
						// (0,-45), so it sits directly below the strip.
						contentArea.sizeDelta = new Vector2(0, -width);
						contentArea.anchoredPosition = contentArea.sizeDelta * 0.5f;
					}
				}
				break;
			case TabLayout.Vertical:
				{
					RectTransform tabArea = (this.TabArea.transform as RectTransform);
					float width = this._horizontalWidth;
					// Vertical layout puts a strip of the same width at the left. With 90, the
					// strip is (90,0) at (45,0) and the content is (-90,0) at (45,0).
					tabArea.sizeDelta = new Vector2(width, 0);
					tabArea.anchoredPosition = tabArea.sizeDelta * 0.5f;

					RectTransform contentArea = (this.TabContentArea.transform as RectTransform);
					contentArea.sizeDelta = new Vector2(-width, 0);
					contentArea.anchoredPosition = contentArea.sizeDelta * -0.5f;

					// Update the spacing to be effective immediately
					UnitySingleton<UiDispatcher>.Instance().Dispatch(UpdateButtonSpacing);
				}
				break;
		}
		_currentLayout = layout;
	}

	private TabLayout _currentLayout = TabLayout.Vertical;
}
