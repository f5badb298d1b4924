/*
 * Drives an image or item browser panel: it lays out preview cells in a grid or list, filters,
 * searches and sorts them, pages through them with animated or joystick scrolling, and asks for
 * more results near the bottom. Most behaviour is delegated to _parent.Delegate, which supplies
 * sort and filter titles, filter tests, comparisons, searches and more results. Parent must be set
 * before Start runs, since Start and nearly every handler read _parent. Content changes flow
 * through _UpdateList, which shows and hides and reorders cells, then defers
 * _UpdateContentGridAndScroll to resize the grid and recompute the page step. Update runs the
 * scroll animation, watches the grid width and closes the sort or filter menu on a press outside
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public partial class AdvancedImageListEmbed : MonoBehaviour {

	public ScrollRect ContentScroll;
	public GridLayoutGroup ContentGrid;
	public Text HeaderText;
	public HorizontalLayoutGroup HeaderIcons;
	public VerticalLayoutGroup MenuArea;
	public PRIROVEXInputField SearchField;
	public Button ScrollUpButton;
	public Button ScrollDownButton;

	public Animator SearchAnimator;
	public RuntimeAnimatorController OpenController;
	public RuntimeAnimatorController CloseController;

	public VerticalLayoutGroup RecentSearchArea;

	public RectTransform BreadcrumbItems;
	public GameObject BreadcrumbArea;
	public GameObject ContentArea;
	public GameObject ScrollNextPageButtonArea;

	public GameObject SortButton;
	public GameObject FilterButton;
	public GameObject PopoutButton;
	public GameObject GridToggleButton;
	public GameObject SearchButton;
	public GameObject FolderButton;
	public GameObject FullSearchBar;
	public GameObject GridLayoutImage;
	public GameObject ListLayoutImage;

	AdvancedImageList _parent;

	/// <summary>
	/// NaN in _destScrollPos means no animated scroll is running; OnScrollUp, OnScrollDown and
	/// ScrollToTop set a source and a target, and Update lerps between them.
	/// </summary>
	float _destScrollPos = Single.NaN;
	float _srcScrollPos = Single.NaN;
	private Vector2 _cellSizeGrid;
	private Vector2 _cellSizeList;
	/// <summary>
	/// Zero means the animation has not started; Update stamps the start time on its first frame,
	/// so the 0.5 second run begins when Update first sees it.
	/// </summary>
	private float _scrollStartTime;
	private float _scrollTime = 0.5f;

	/// <summary>
	/// Normalized scroll distance of one viewport of whole rows, set by
	/// _UpdateContentGridAndScroll; it is also the threshold near the bottom where OnScroll asks
	/// for more results.
	/// </summary>
	private float _pageScrollSize;

	TrackedSpriteDisplay _viveSprite;
	string[] _breadcrumbItems;


	const float _joystickScrollSpeed = 1;


	private FlatMenuItem[] _recentSearches;

	private float _gridWidth;

	/// <summary>
	/// Set by OnSort or OnFilter so Update skips its outside-press check once, letting the press
	/// that opened a menu leave it open.
	/// </summary>
	private bool _menuAreaOpened;
	/// <summary>
	/// Set when a press outside closed the menu and cleared once the finger is up, so if that same
	/// press lands on the sort or filter button, the button does not reopen the menu.
	/// </summary>
	private bool _menuAreaClosed;

	//Sort and Filter

	private int _currentSort;
	private FlatMenuItem[] _sortItems;

	/// <summary>
	/// Bit mask over _filterTitles, with bit i standing for title i; Start replaces this value with
	/// the delegate's DefaultFilter.
	/// </summary>
	private int _currentFilter = 1;
	private string[] _filterTitles;
	private FlatMenuItem[] _filterItems;

	// Pop Out
	private MainWindowPanel _activePinning;

	/// <summary>
	/// set when waiting for more results from a search to append to the bottom
	/// </summary>
	private bool _isWaitingForMoreResults;

	public AdvancedImageList Parent {
		get {
			return _parent;
		}
		set {
			_parent = value;
		}
	}


	private string[] SortTitles {
		get {
			return _parent.Delegate.SortOptions;
		}
	}

	/// <summary>
	/// Shows or hides the page scroll bar beside the content.
	/// </summary>
	public bool ShowScrollNextPageBar {
		get {
			return ScrollNextPageButtonArea.activeInHierarchy;
		}
		set {
			ScrollNextPageButtonArea.SetActive(value);
			RectTransform scrollRt = ContentScroll.transform as RectTransform;
			// Narrowing by 84 more units and shifting left by 42, half of that, leaves the freed
			// width on the right side for the page buttons.
			if (value) {
				scrollRt.sizeDelta = new Vector2(-94, -10);
				scrollRt.anchoredPosition = new Vector2(-42, 0);
			} else {
				scrollRt.sizeDelta = new Vector2(-10, -10);
				scrollRt.anchoredPosition = Vector2.zero;
			}
		}
	}

	/// <summary>
	/// If this instance is displaying a list, show the list header.
	/// </summary>
	public bool ShowListHeader {
		get {
			return HeaderText.gameObject.activeInHierarchy;
		}
		set {
			HeaderText.gameObject.SetActive(value);
			RectTransform header = HeaderIcons.transform as RectTransform;
			if (value) {
				// Anchoring the icons' left edge to the right edge of the header lets
				// _UpdateHeaderIconSize grow them leftward from there.
				header.anchorMin = new Vector2 (1, 0);
				_UpdateHeaderIconSize();
			} else {
				header.anchorMin = Vector2.zero;
				header.anchoredPosition = Vector2.zero;
				header.sizeDelta = Vector2.zero;
			}
		}
	}

	public string[] Breadcrumbs {
		get {
			return _breadcrumbItems;
		}
		set {
			_breadcrumbItems = value;
			// The area shows only for a non-empty array, but any non-null array still sets the
			// taller trim of 158 below.
			BreadcrumbArea.SetActive(!ArrayHelper.IsNullOrEmpty(_breadcrumbItems));
			Vector2 areaSize = new Vector2 (0f, -88f);
			if (_breadcrumbItems != null) {
				areaSize = new Vector2(0f, -158f);
			}

			RectTransform contentArea = ContentArea.transform as RectTransform;
			contentArea.sizeDelta = areaSize;
			// Moving by half the size change keeps the bottom edge fixed, so the whole trim comes
			// off the top: -158 shrinks the area by 158 and lowers its centre by 79.
			contentArea.anchoredPosition = areaSize * 0.5f;

			// Old crumbs are cleared first so that repeated assignments replace the trail rather
			// than appending to it.
			TransformUtils.Clear (BreadcrumbItems);

			if (_breadcrumbItems != null) {
				int bcIdx = 0;
				GameObject breadcrumbPrefab = Resources.Load<GameObject>("Prefabs/AdvancedImageList/Breadcrumb");

				foreach (string breadcrumb in _breadcrumbItems) {
					AdvancedImageListBreadcrumb crumb = GameObject.Instantiate (breadcrumbPrefab).GetComponent<AdvancedImageListBreadcrumb> ();
					crumb.BreadcrumbDisplayText = breadcrumb;
					// bcIdx keeps changing after the lambda is made, so each crumb captures its
					// own copy; without it every crumb would report the final count.
					int capturedIdx = bcIdx;
					crumb.OnClick += () => {
						_parent.Delegate.OnBreadcrumb (capturedIdx);
						AnalyticsManager.RecordEvent("Breadcrumb", _parent.HeaderText);
					};
					crumb.transform.SetParent (BreadcrumbItems, false);
					bcIdx++;
				}
			}
		}
	}

	// Use this for initialization
	void Start () {
		// Update toggles this component on and off as the pointer enters and leaves the panel.
		_viveSprite = GetComponent<TrackedSpriteDisplay>();

		_filterTitles = _parent.Delegate.FilterCategories;
		if (ArrayHelper.IsNullOrEmpty(SortTitles)) {
			SortButton.SetActive(false);
		}
		if (ArrayHelper.IsNullOrEmpty(_filterTitles)) {
			FilterButton.SetActive(false);
		}
		// Popout is never offered on touch screens, even when the delegate allows it.
		PopoutButton.SetActive(_parent.Delegate.CanPopout && !UnitySingleton<InputManager>.Instance().IsTouchScreen);
		GridToggleButton.SetActive(_parent.Delegate.HasThumbnails);
		SearchButton.SetActive(_parent.Delegate.CanSearch);
		FolderButton.SetActive(_parent.Delegate.HasFolderOption);

		MenuArea.gameObject.SetActive(false);
		RecentSearchArea.gameObject.SetActive(false);

		_currentFilter = _parent.Delegate.DefaultFilter;
		_currentSort = _parent.Delegate.DefaultSort;

		// The header may already be showing, in which case the ShowListHeader setter never ran, so
		// the icon width has to be computed here.
		if (ShowListHeader) {
			_UpdateHeaderIconSize();
		}

		UpdateCellSize();
	}

	void _UpdateHeaderIconSize() {
		// Buttons are treated as squares as tall as the strip. For example, a height of 60 and 2
		// buttons give a width of 120, offset by -60 so the strip extends left from its right
		// anchor.
		int numButtons = HeaderIcons.GetComponentsInChildren<Button>().Length;
		float imageSize = (HeaderIcons.transform as RectTransform).rect.height;
		float margin = imageSize * numButtons;
		(HeaderIcons.transform as RectTransform).sizeDelta = new Vector2(margin, (HeaderIcons.transform as RectTransform).sizeDelta.y);
		(HeaderIcons.transform as RectTransform).anchoredPosition3D = new Vector3(-margin / 2, (HeaderIcons.transform as RectTransform).anchoredPosition3D.y, (HeaderIcons.transform as RectTransform).anchoredPosition3D.z);
		//Margin left of 30 for the back button
		RectTransform header = HeaderText.rectTransform;
		// With a margin of 120 the text shrinks by 150 and sits at -75 + 30 = -45, which leaves 30
		// clear on the left for the back button and 120 on the right for the icons.
		header.sizeDelta = new Vector2(-(30 + margin), header.sizeDelta.y);
		header.anchoredPosition = new Vector2((-30-margin)/2 + 30, header.anchoredPosition.y);
	}

	// Update is called once per frame
	void Update () {

		if (!Single.IsNaN(_destScrollPos)) {
			// The animation ends by snapping to the exact target once _scrollTime has passed,
			// since the lerp fraction rarely lands on 1.
			if (_scrollStartTime != 0 && Time.time > _scrollStartTime + _scrollTime) {
				ContentScroll.verticalNormalizedPosition = _destScrollPos;
				_destScrollPos = _srcScrollPos = Single.NaN;
				_scrollStartTime = 0;
			} else {
				if (_scrollStartTime == 0){
					_scrollStartTime = Time.time;
				}
				ContentScroll.verticalNormalizedPosition = Mathf.Lerp (_srcScrollPos, _destScrollPos, (Time.time - _scrollStartTime) / _scrollTime);
			}
		}

		// Cell sizes follow the grid width, so a change of more than one unit from the last
		// measured width recomputes them and relays out the grid.
		if (Mathf.Abs (_gridWidth - (ContentGrid.transform as RectTransform).rect.width) > 1) {
			UpdateCellSize();
			UpdateGridSize();
		}

		// OnScroll turns cell selectables off while content moves, and they come back only once
		// the finger is up. The dispatched check against null covers a panel destroyed in the
		// meantime.
		if (_isScrolling && !UnitySingleton<InputManager>.Instance().IsFingerDown()) {
			_isScrolling = false;
			UnitySingleton<UiDispatcher>.Instance().Dispatch(() => {
                if (ContentScroll == null) return; 
				foreach (Selectable sel in ContentScroll.GetComponentsInChildren<Selectable>(true)) {
					if (sel == null) continue;
					sel.interactable = true;
				}
				ThemeObject.NotifySelectableChange(ContentScroll);
			});
		}

		if (_menuAreaClosed && !UnitySingleton<InputManager>.Instance().IsFingerDown()) {
			_menuAreaClosed = false;
		}

		// Only a fresh press is tested, and one that misses the open menu closes it and drops both
		// item arrays so the next OnSort or OnFilter rebuilds it.
		if (!_menuAreaOpened && MenuArea.gameObject.activeInHierarchy && UnitySingleton<InputManager>.Instance().IsFingerPressed()) {
			PRIROVEXRaycastHit? hit = RaycastUtils.RaycastUIRectTransform(MenuArea.transform as RectTransform);
			//No hit, deselect
			if (!hit.HasValue) {
				MenuArea.gameObject.SetActive(false);
				_filterItems = _sortItems = null;
				_menuAreaClosed = true;
			}
		}
		_menuAreaOpened = false;

		AdvancedImageListBreadcrumb[] breadcrumbs = BreadcrumbItems.GetComponentsInChildren<AdvancedImageListBreadcrumb>();
		// Aggregate without a seed needs at least one element, and Any returning true guarantees
		// there is one.
		if (breadcrumbs.Any(b => b.DidChangeSize)) {
			float width = breadcrumbs.Select(b => b.BreadcrumbLayout.minWidth).Aggregate((a, b) => a + b);
			if (width != BreadcrumbItems.sizeDelta.x) {
				BreadcrumbItems.sizeDelta = new Vector2(width, 0);
				// Scrolling to 1 shows the right-hand end of the trail, where the last crumb sits.
				BreadcrumbArea.GetComponentInChildren<ScrollRect>().horizontalNormalizedPosition = 1;
			}
		}

		//enable the raycast overlay while this panel is pointed at, disable it otherwise
		if (RaycastUtils.RaycastUIRectTransform(transform as RectTransform).HasValue) {
			_viveSprite.enabled = true;

			//scroll by joystick/touchpad while this panel is pointed at
			if (UnitySingleton<InputManager>.Instance().HasTouchPad() && UnitySingleton<InputManager>.Instance().IsTouchPadClicked()) {
				Vector2 axisInputs = UnitySingleton<InputManager>.Instance().GetJoystickXYAxis();
				if (axisInputs != Vector2.zero) {
					if (axisInputs.y < 0) {
						OnScrollDown();
					} else {
						OnScrollUp();
					}
				}
			} else if (UnitySingleton<InputManager>.Instance().HasJoystick() && !UnitySingleton<InputManager>.Instance().HasTouchPad()) {
				Vector2 axisInputs = UnitySingleton<InputManager>.Instance().GetJoystickXYAxis();
				if (Mathf.Abs(axisInputs.y) > 0.1f) {
					// A pure joystick scrolls continuously at one page per second at full tilt.
					// For example, with a page size of 0.25 and y = 1, a 0.1 s frame moves the
					// view by 0.025, clamped to 0..1, and any running animation is cancelled so
					// the two don't fight.
					ContentScroll.verticalNormalizedPosition = Mathf.Clamp(ContentScroll.verticalNormalizedPosition + (_joystickScrollSpeed * _pageScrollSize) * axisInputs.y * Time.deltaTime, 0, 1);
					_destScrollPos = _srcScrollPos = Single.NaN;
					_scrollStartTime = 0;
				}
			}
		} else {
			_viveSprite.enabled = false;
		}
	}

	void UpdateCellSize() {
		_gridWidth = (ContentGrid.transform as RectTransform).rect.width;
		// With a width of 600 and spacing of 10, list cells are 590 by 90 and grid cells are 190
		// by 133, three to a row.
		_cellSizeList = new Vector2(_gridWidth - ContentGrid.spacing.x, 90);
		float gridSize = _gridWidth / 3f - ContentGrid.spacing.x;
		_cellSizeGrid = new Vector2(gridSize, gridSize * 0.7f);

		// An active GridLayoutImage means list mode is showing, with its icon offering the switch
		// to grid; grid cells are used only when the delegate has thumbnails.
		ContentGrid.cellSize = (_parent.Delegate.HasThumbnails && !GridLayoutImage.activeSelf) ? _cellSizeGrid : _cellSizeList;
	}

	public void OnSearch() {
		AnalyticsManager.RecordEvent("SearchClicked", _parent.HeaderText);
		foreach (ButtonController button in FullSearchBar.GetComponentsInChildren<ButtonController>()) {
			button.OnPointerExit(null);
		}
		// The open controller plays here, and OnOpenAnimationComplete later turns the animator off
		// and shows the keyboard.
		SearchAnimator.runtimeAnimatorController = OpenController;
		SearchAnimator.enabled = true;
		UnitySingleton<UiDispatcher>.Instance().Dispatch(() => {
 			FullSearchBar.SetActive(true);
 		});
		_ShowRecentSearches();
	}

	public void OnDoSearch() {
		// Whitespace-only text counts as empty, so no event is recorded and no search runs.
		if (string.IsNullOrEmpty(SearchField.text) || SearchField.text.Trim().Length == 0) {
			return;
		}
		AnalyticsManager.RecordEvent("Search", _parent.HeaderText);

		_DoSearch();
	}

	void _DoSearch() {
		if (string.IsNullOrEmpty(SearchField.text) || SearchField.text.Trim().Length == 0) {
			return;
		}

		SearchField.HideKeyboard();
		_HideRecentSearches();
		// A false return from the delegate means it did not handle the search itself, so the cells
		// are filtered locally by _UpdateList.
		if (!_parent.Delegate.OnSearch(SearchField.text)) {
			_UpdateList();
		}
	}

	public void OnSearchChange() {
		// Live filtering on each edit happens only when the delegate treats search as a filter;
		// otherwise the search waits for OnDoSearch.
		if (_parent.Delegate.SearchIsFilter) {
			_UpdateList();
		}
	}

	public void OnGridListToggle() {
		// The two icons are flipped together, so exactly one of them stays active as long as they
		// start in opposite states.
		GridLayoutImage.SetActive(!GridLayoutImage.activeInHierarchy);
		ListLayoutImage.SetActive(!ListLayoutImage.activeInHierarchy);
		if (GridLayoutImage.activeInHierarchy) {
			ContentGrid.cellSize = _cellSizeList;
			AnalyticsManager.RecordEvent("ViewList", _parent.HeaderText);
		} else {
			ContentGrid.cellSize = _cellSizeGrid;
			AnalyticsManager.RecordEvent("ViewGrid", _parent.HeaderText);
		}

		foreach (AdvancedImageListItemPreview preview in ContentGrid.GetComponentsInChildren<AdvancedImageListItemPreview>(true)) {
			preview.LayoutGrid = ListLayoutImage.activeInHierarchy;
		}

		UpdateGridSize();
	}

	public void UpdateGridSize() {
		_UpdateContentGridAndScroll();

		_UpdateList();
	}

	void _UpdateContentGridAndScroll() {
		if (ContentGrid == null) {
			return;
		}
		RectTransform contentTransform = ContentGrid.transform as RectTransform;

		// Neither posY, scrollY nor contentPos is read after this point.
		float posY = contentTransform.sizeDelta.y;
		//prevent NaN
		float scrollY = ContentScroll.verticalNormalizedPosition;
		if (posY == 0) {
			scrollY = 1;
		}
		float contentPos = contentTransform.anchoredPosition.y;

		//Number of items
		int itemCount = contentTransform.GetComponentsInChildren< AdvancedImageListItemPreview>().Length;
		//Number of cells in a row
		int columnCount = Mathf.Max(1, (int)(contentTransform.rect.width / ContentGrid.cellSize.x));
		//Number of rows
		int rowCount = Mathf.Max(1, itemCount / columnCount  + (itemCount % columnCount == 0 ? 0 : 1));

		// Padding is added once per row here, rather than once for the whole grid; with a cell
		// height of 90, no padding and a spacing of 10, three rows are 300 high.
		float contentHeight = rowCount * (ContentGrid.cellSize.y + ContentGrid.padding.top + ContentGrid.padding.bottom + ContentGrid.spacing.y);
		contentTransform.sizeDelta = new Vector2(contentTransform.sizeDelta.x, contentHeight);

		float scrollHeight = (ContentScroll.viewport.transform as RectTransform).rect.height;

		// When everything fits, scrolling and its buttons are switched off and the view is pinned
		// to the top, which is 1 in normalized vertical terms.
		bool tooBig = contentHeight > scrollHeight;
		ScrollUpButton.gameObject.SetActive(tooBig);
		ScrollDownButton.gameObject.SetActive(tooBig);
		ContentScroll.enabled = tooBig;
		if (!tooBig) {
			ContentScroll.verticalNormalizedPosition = 1;
		}

		// Only whole rows that fit in the viewport count toward a page. For example, a viewport of
		// 250 with rows of 100 gives 200, and against 1000 of content that leaves 750 scrollable,
		// so the page step is 200 / 750 ≈ 0.27.
		float rowFullHeight = (int) (scrollHeight / (ContentGrid.cellSize.y + ContentGrid.padding.top + ContentGrid.padding.bottom + ContentGrid.spacing.y)) * (ContentGrid.cellSize.y + ContentGrid.padding.top + ContentGrid.padding.bottom + ContentGrid.spacing.y);

		// When one page covers the whole scrollable range, or the content does not scroll at all,
		// the page step becomes the full range of 1.
		if (rowFullHeight > (contentHeight - scrollHeight)) {
			_pageScrollSize = 1;
		}
		else {
			_pageScrollSize = rowFullHeight / (contentHeight - scrollHeight);
		}

		//Done updating stuff caused by grid size, reset if waiting for more results
		_isWaitingForMoreResults = false;

		//Nudge the content grid to refresh its transform within the ScrollRect
		Vector2 oldSpacing = ContentGrid.spacing;
		// Assigning a different value marks the layout for rebuild, and restoring the old value
		// keeps the spacing unchanged while the rebuild still happens.
		ContentGrid.spacing = oldSpacing - new Vector2(1, 1);
		ContentGrid.spacing = oldSpacing;
	}

	void _ShowRecentSearches() {
		string[] items = _parent.Delegate.RecentSearches;
		if (ArrayHelper.IsNullOrEmpty(items)) {
			RecentSearchArea.gameObject.SetActive(false);
			return;
		}
		// Recent searches are listed in reverse of the order the delegate gives them.
		items = items.Reverse().ToArray();
		_recentSearches = FlatMenuItem.LoadIntoMenu(RecentSearchArea.transform as RectTransform, null, items, OnRecentSearch);
		RecentSearchArea.gameObject.SetActive(true);
	}

	void _HideRecentSearches() {
		RecentSearchArea.gameObject.SetActive(false);
	}

	void OnRecentSearch(string searchItem) {
		AnalyticsManager.RecordEvent("RecentSearch", _parent.HeaderText);
		SearchField.text = searchItem;
		_DoSearch();
	}

	public int CurrentSort {
		get {
			return _currentSort;
		}
		set {
			_currentSort = value;
		}
	}

	public void OnSort() {
		AnalyticsManager.RecordEvent("SortClick", _parent.HeaderText);
		// A second press on the button while the menu is open takes the else branch and closes it,
		// as does a press that just closed the menu from outside.
		if (_sortItems == null && !_menuAreaClosed) {
			_sortItems = FlatMenuItem.LoadIntoMenu(MenuArea.transform as RectTransform, SM.T("Sort", null), SortTitles, OnSortClicked);
			_sortItems[_currentSort].Checked = true;
			MenuArea.gameObject.SetActive(true);
			_menuAreaOpened = true;
		}
		else {
			MenuArea.gameObject.SetActive(false);
			_sortItems = null;
		}
	}

	public void OnSortClicked(string item) {
		AnalyticsManager.RecordEvent("Sort", _parent.HeaderText, item);

		_sortItems[_currentSort].Checked = false;
		// The menu is built from SortTitles, so the clicked title's position there gives the new
		// sort index.
		_currentSort = Array.IndexOf(SortTitles, item);
		_sortItems[_currentSort].Checked = true;

		// When the parent already holds sorted results, the delegate is passed only the new index
		// with no cells; otherwise the cells are reordered locally.
		if (_parent.ResultsAreSorted) {
			_parent.Delegate.Compare(_currentSort, null, null);
		} else {
			_UpdateList();
		}
	}

	public int CurrentFilter {
		get {
			return _currentFilter;
		}
		set {
			_currentFilter = value;
		}
	}

	public void OnFilter() {
		AnalyticsManager.RecordEvent("FilterClick", _parent.HeaderText);
		if (_filterItems == null && !_menuAreaClosed) {
			_filterItems = FlatMenuItem.LoadIntoMenu(MenuArea.transform as RectTransform, SM.T("Filter", null), _filterTitles, OnFilterClicked);
			int itemIndex = 0;
			// One bit is tested per title: with 3 titles maxBit is 4, so bits 1, 2 and 4 map to
			// items 0, 1 and 2, and a filter of 5 checks items 0 and 2.
			int maxBit = 1 << _filterTitles.Length-1;
			for (int bit = 1; bit <= maxBit; bit <<= 1) {
				if ((_currentFilter & bit) != 0) {
					_filterItems[itemIndex].Checked = true;
				}
				itemIndex++;
			}
			MenuArea.gameObject.SetActive(true);
			_menuAreaOpened = true;
		}
		else {
			MenuArea.gameObject.SetActive(false);
			_filterItems = null;
		}
	}

	public void OnFilterClicked(string item) {
		AnalyticsManager.RecordEvent("Filter", _parent.HeaderText, item);

		int index = Array.IndexOf(_filterTitles, item);
		// Item 1, for example, is bit 2; a checked item has its bit cleared and an unchecked item
		// has it set, then the check mark flips to match.
		int bit = 1 << index;
		if (_filterItems[index].Checked) {
			_currentFilter &= ~bit;
		} else {
			_currentFilter |= bit;
		}
		_filterItems[index].Checked = !_filterItems[index].Checked;
		_UpdateList();
	}

	public void OnFolder() {
		_parent.Delegate.OnFolder();
	}

	public void OnPopout() {
		// Popping out requires the delegate to be both an ITabItem and a MonoBehaviour; in any
		// other case the toast below is shown.
		ITabItem inner = _parent.Delegate as ITabItem;
		if (inner != null) {
			ITabItem newPopout = inner.Popout();
			if (newPopout != null) {
				GameObject parentPanel = (inner as MonoBehaviour).gameObject;
				var newMainPanel = MainWindowPanel.LoadPopout<TabbedMenuTool>();
				newMainPanel.AttachSingleProvider(newPopout);

				//disable pinning mechanism since this will be closed when the popout mainwindow is closed
				_activePinning = (newPopout as MonoBehaviour).GetComponentInParent<MainWindowPanel>();
				// The handler stays subscribed until the pin completes, and Mw_PinComplete removes
				// it itself.
				_activePinning.PinComplete += Mw_PinComplete;
				// An unpinned host panel stops following the view while the popout is pinned, and
				// Mw_PinComplete turns tag-along back on.
				if (!GetComponentInParent<MainWindowPanel>().IsPinned) {
					GetComponentInParent<MainWindowPanel>().DisableTagAlong();
				}
				_activePinning.OnPin();

				AnalyticsManager.RecordEvent("Popout", _parent.HeaderText);
				return;
			}
		}
		StatusPanelManager.Toast(SM.T("Unable to pop out this panel", null), Color.red, 3);
	}

	private void Mw_PinComplete()
	{
		if (!GetComponentInParent<MainWindowPanel>().IsPinned) {
			GetComponentInParent<MainWindowPanel>().EnableTagAlong();
		}
		_activePinning.PinComplete -= Mw_PinComplete;
	}

	public void OnCloseSearch() {
		SearchAnimator.runtimeAnimatorController = CloseController;
		SearchAnimator.enabled = true;
		SearchField.HideKeyboard();
		// The list is refreshed as the search closes, so local filtering is rerun against the
		// field's current text.
		_UpdateList();
		_HideRecentSearches();
	}

	public void OnOpenAnimationComplete() {
		SearchAnimator.enabled = false;
		SearchField.ShowKeyboard();
	}

	public void OnCloseAnimationComplete() {
		SearchAnimator.enabled = false;
		FullSearchBar.SetActive(false);
	}

	public void ApplySort() {
		_UpdateList();
	}

	/// <summary>
	/// Lays out the items just loaded: each in the current grid or list layout, then filtered,
	/// searched and sorted, and the grid sized to them.
	/// </summary>
	public void OnResults() {
		// Grid or list mode is read from the current cell size, and new cells are given the
		// matching layout before they are counted and sized.
		bool isGrid = ContentGrid.cellSize == _cellSizeGrid;
		foreach (AdvancedImageListItemPreview preview in ContentGrid.GetComponentsInChildren<AdvancedImageListItemPreview>(true)) {
			preview.LayoutGrid = isGrid;
		}
		UpdateGridSize();
	}

	void _UpdateList() {
		if (ContentGrid == null) {
			return;
		}
		AdvancedImageListItemPreview[] cells = ContentGrid.GetComponentsInChildren<AdvancedImageListItemPreview>(true);
		// Without filter titles every cell is shown again, so the search below starts from the
		// full set.
		if (!ArrayHelper.IsNullOrEmpty(_filterTitles)) {
			foreach (AdvancedImageListItemPreview cell in cells) {
				cell.gameObject.SetActive(_parent.Delegate.PassesFilter(_currentFilter, cell));
			}
		} else {
			foreach (AdvancedImageListItemPreview cell in cells) {
				cell.gameObject.SetActive(true);
			}
		}
		if (_parent.Delegate.SearchIsFilter) {
			// Every space-separated term must occur in the lowercased display name, and empty
			// terms from repeated spaces are skipped; the text "red  car" therefore matches only
			// names containing both "red" and "car".
			string[] searchTerms = SearchField.text.ToLower().Split(' ');
			foreach (AdvancedImageListItemPreview cell in cells) {
				// Cells already hidden by the filter stay hidden, and the search can only hide
				// more.
				if (cell.gameObject.activeInHierarchy) {
					bool allMatch = true;
					foreach (string searchTerm in searchTerms) {
						if (string.IsNullOrEmpty(searchTerm)) {
							continue;
						}
						allMatch &= cell.ModelData.DisplayName.ToLower().Contains(searchTerm);
					}
					cell.gameObject.SetActive(allMatch);
				}
			}
		}

		if (!ArrayHelper.IsNullOrEmpty(SortTitles) && !_parent.ResultsAreSorted) {
			// Only active cells are gathered here, and each one is moved to the sibling slot of
			// its position in the sorted list.
			List<AdvancedImageListItemPreview> cs = ContentGrid.GetComponentsInChildren<AdvancedImageListItemPreview>().ToList();
			cs.Sort((AdvancedImageListItemPreview a, AdvancedImageListItemPreview b) => _parent.Delegate.Compare(_currentSort, a, b));
			for (int i = 0; i < cs.Count; ++i) {
				cs[i].transform.SetSiblingIndex(i);
			}
		}

		// The grid size and page step are recomputed through the dispatcher instead of inline.
		UnitySingleton<UiDispatcher>.Instance().Dispatch(()=>_UpdateContentGridAndScroll());
	}

	public void ScrollToTop(bool animated) {
        if (ContentScroll == null) return;
		if (animated) {
			_srcScrollPos = ContentScroll.verticalNormalizedPosition;
			_destScrollPos = 1;
			_scrollStartTime = 0;
		} else {
			ContentScroll.verticalNormalizedPosition = 1;
		}
	}

	public void CancelScroll() {
		_srcScrollPos = _destScrollPos = Single.NaN;
		_scrollStartTime = 0;
	}

	public void OnScrollUp() {
		_srcScrollPos = ContentScroll.verticalNormalizedPosition;
		// The target is clamped to 1, the top, so a step near the top stops there instead of
		// overshooting.
		_destScrollPos = Mathf.Min(1, ContentScroll.verticalNormalizedPosition + _pageScrollSize);
		_scrollStartTime = 0;
		AnalyticsManager.RecordEvent("ScrollUp", _parent.HeaderText);
	}

	public void OnScrollDown()
	{
		_srcScrollPos = ContentScroll.verticalNormalizedPosition;
		_destScrollPos = Mathf.Max(0, ContentScroll.verticalNormalizedPosition - _pageScrollSize);
		_scrollStartTime = 0;
		AnalyticsManager.RecordEvent("ScrollDown", _parent.HeaderText);
	}

    /// <summary>
    /// Starting at -2, far outside 0..1, means the first OnScroll call always passes the 0.1 change
    /// threshold.
    /// </summary>
    private float _lastScrollPos = -2;
    private bool _isScrolling = false;

	public Image DictationImage;
	public Sprite MicrophoneOn;
	public Sprite MicrophoneOff;

	public void OnScroll() {
        // Until scrolling has started, changes smaller than 0.1 are ignored; once it is under way,
        // each call goes through.
        if (!_isScrolling && Mathf.Abs(ContentScroll.verticalNormalizedPosition - _lastScrollPos) < 0.1f) return;
        _lastScrollPos = ContentScroll.verticalNormalizedPosition;

		ScrollUpButton.interactable = ContentScroll.verticalNormalizedPosition < 0.999f;
		ScrollDownButton.interactable = ContentScroll.verticalNormalizedPosition > 0.001f;

		// Cell selectables are turned off while the content moves, and Update turns them back on
		// once the finger lifts.
		if (!_isScrolling) {
			_isScrolling = true;
			foreach (Selectable sel in ContentScroll.GetComponentsInChildren<Selectable>()) {
				sel.interactable = false;
			}
		}

		ThemeObject.NotifySelectableChange(ContentScroll, ScrollUpButton, ScrollDownButton);

		// A normalized position of 0 is the bottom, so more results are requested once the view is
		// within one page of it. The flag blocks repeat requests until _UpdateContentGridAndScroll
		// clears it.
		if (_parent.HasMoreResults && ContentScroll.verticalNormalizedPosition < _pageScrollSize && !_isWaitingForMoreResults) {
			_isWaitingForMoreResults = true;
			_parent.Delegate.LoadMoreResults();
		}
	}
}
