/*
 * Lists the user's locally stored models and, when signed in to the warehouse, merges them with
 * warehouse search results and lets the user browse into warehouse collections. _ReloadModels
 * fills the list from DownloadManager and then calls _LoadWarehouseResults, which either searches
 * or pages a collection through _LoadCollection. Both requests finish in _SearchResults, which
 * merges, sorts and decorates the items and then rebuilds the breadcrumbs. Navigation state lives
 * in static fields shared by every instance, with _bkContext as a stack of visited searches and
 * collections. OnBack, OnBreadcrumb and item selection push or pop that stack and reload its top
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Core;
using UnityEngine;
using UnityEngine.UI;

public class LocalModelTab : TabItemBase, IAdvancedImageListDelegate
{
  // The page index for loading warehouse results.
  private static int _currPage = 0;
  // The last queried search term (used in pagination).
  private static string _lastSearchQuery = string.Empty;
  // The query sort method, starts alphabetical.
  private static string _currentSort = "title ASC";
  // If the last results had collections.
  private static bool _resultsHasCollections = false;
  // Stack for pagination context.
  private static Stack<WarehouseTab.PageContext> _bkContext = new Stack<WarehouseTab.PageContext>();
  // Last selected collection.
  private static string _currCollection = null;
  private static string _currCollectionName = null;

  private int _lastIndex = -1;
  // Set when a page is reloaded in place rather than added to the list.
  private bool _replacePage = false;

  /// <summary>
  /// Each value is a single bit, so several sources can be enabled at once; PassesFilter tests them
  /// one at a time with HasFlag.
  /// </summary>
  [Flags]
  private enum FilterMode
  {
    None = 0,
    ValnoTec = 1,
    ThreeDWarehouse = 2,
    BrimetoConnect = 4,
    External = 8
  };
  /// <summary>
  /// The labels follow the FilterMode bit order: ValnoTec, 3D Warehouse, Brimeto Connect, External.
  /// </summary>
  private string[] _filterCategories = new string[]
  {
    "ValnoTec",
    "3D Warehouse",
    "Brimeto Connect",
    SM.T("External", "Indicates model was loaded from an external source")
  };

  /// <summary>
  /// The list hands back a sort as an int that is cast to this enum, so index i of _sortOptions
  /// means the value i here, for example 3 means RecentNewOld.
  /// </summary>
  private enum SortMode
  {
    TitleAZ, TitleZA, RecentOldNew, RecentNewOld
  }
  private string[] _sortOptions = new string[]
  {
    SM.T("Title A-Z"),
    SM.T("Title Z-A"),
    SM.T("Recent (Old to New)"),
    SM.T("Recent (New to Old)")
  };

  public AdvancedImageList LocalModelSelection;

  private List<BrunoModelData> _allModels;
  private WarehouseModelSource _warehouse;
  /// <summary>
  /// RoomSettings keeps the recent searches for this tab under this key.
  /// </summary>
  private const string SEARCH_KEY = "local";

  public override bool IsToolAvailable()
  {
    return UnitySingleton<BrunoCollaborationManager>.Instance().CanLoadModel();
  }

  private void Awake()
  {
    // Awake runs before Start, so the list events and the warehouse source exist before the tab is
    // shown.
    ShouldDisableOnSelect = false;
    ShouldGrowPaletteWidth = true;
    LocalModelSelection.ItemSelected += LocalModelSelection_ItemSelected;
    LocalModelSelection.InfoSelected += LocalModelSelection_InfoSelected;
    _warehouse = new WarehouseModelSource();
  }

  private void Start()
  {
    LocalModelSelection.HeaderText = SM.T("My Models");
  }

  private void OnEnable()
  {
  }

  #region IAdvancedImageListDelegate Impl

  public string[] FilterCategories
  {
    get { return _filterCategories; }
  }

  public string[] SortOptions
  {
    get { return _sortOptions; }
  }

  public int DefaultFilter
  {
    // 1|2|4|8 = 15, so items from every source are shown by default.
    get { return (int)(FilterMode.ValnoTec | FilterMode.ThreeDWarehouse |
      FilterMode.BrimetoConnect | FilterMode.External); }
  }

  public int DefaultSort
  {
    get { return (int)(SortMode.RecentNewOld); }
  }

  public bool CanPopout
  {
    get { return false; }
  }

  public bool CanSearch
  {
    get { return true; }
  }

  public bool HasFolderOption
  {
    get { return FileBrowserTabItem.IsAvailable; }
  }

  public bool TitleIsEditable
  {
    get { return false; }
  }

  public void OnNewTitle(string newTitle)
  {
  }

  public void OnFolder()
  {
    FileBrowserTabItem.Attach(TabMenu, this, (filePath) =>
    {
      LaunchURLManager.OnFile("Local", filePath);
    });
  }

  public bool HasThumbnails
  {
    get { return true; }
  }

  public bool SearchIsFilter
  {
    // Without a warehouse sign-in, the search box filters the local list, and OnSearch returns
    // false without loading anything.
    get { return !WarehouseTab.IsSignedIn(); }
  }

  public string[] RecentSearches
  {
    get { return Singleton<RoomSettings>.Instance().GetRecentSearches(SEARCH_KEY); }
  }

  #endregion

  #region Private Methods

  /// <summary>
  /// LoadData with false replaces the whole list, and the breadcrumbs are cleared. When signed in,
  /// the last query is searched again; on page 0 those results are merged with these local models.
  /// </summary>
  private void _ReloadModels()
  {
    _tabMenu.SetMenuIcon(TabMenuIcon.Menu);
    _allModels = DownloadManager.GetModels(DownloadManager.ModelOrder.None);
    LocalModelSelection.LoadData(_allModels.Cast<IPreviewProvider>(), false);
    LocalModelSelection.Control.Breadcrumbs = null;
    if (WarehouseTab.IsSignedIn())
    {
      LocalModelSelection.ResultsAreSorted = true;
      _LoadWarehouseResults(_lastSearchQuery);
    }
    else
    {
      LocalModelSelection.ResultsAreSorted = false;
    }
  }

  private void _LoadWarehouseResults(string searchQuery)
  {
    _lastSearchQuery = searchQuery;
    LocalModelSelection.HasMoreResults = false;
    // The Back icon shows whenever there is a later page or a pushed context to return to.
    _tabMenu.SetMenuIcon(_currPage == 0 && _bkContext.Count <= 0 ? TabMenuIcon.Menu : TabMenuIcon.Back);
    // LoadMoreResults and OnPrevPage pass an empty query, so paging inside an open collection goes
    // through _LoadCollection and not a search.
    if (string.IsNullOrEmpty(searchQuery) && _currCollection != null)
    {
      _LoadCollection(_currCollection, _currCollectionName);
      return;
    }

    // The page size is 21, and _SearchResults compares against the same number.
    _warehouse.Search(searchQuery, _currPage, 21, _currentSort,
      new ModelSourceSearchResult(_SearchResults), null);
  }

  private void _SearchResults(IModelSource modelSrc, string errorMsg,
    List<BrunoModelData> results)
  {
    // The callback's work is handed to the UiDispatcher and is not run directly in the callback.
    UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
    {
      // Empty or failed results leave the list unchanged; only a toast appears, and errorMsg
      // decides which one.
      if (results == null || results.Count == 0)
      {
        if (errorMsg == null)
        {
          StatusPanelManager.Toast(SM.T("Search returned no results"), Color.red);
        }
        else
        {
          StatusPanelManager.Toast(SM.T("Search failed, try again"), Color.red);
        }
      }
      else
      {
        _resultsHasCollections = results.Any(res => res is WarehouseCollectionData);
        // A full page of 21 suggests there may be more. If exactly 21 results exist, the next load
        // will return none.
        LocalModelSelection.HasMoreResults = results.Count == 21;

        List<BrunoModelData> displayResults;
        // Only the first page of a plain search is merged with local models; collections and later
        // pages show warehouse results alone.
        if (_currCollection != null || _currPage != 0)
        {
          displayResults = results;
        }
        else
        {
          displayResults = MergeWarehouseLocal(results, _allModels);
        }
        // Sorts with the list's current sort through the BrunoModelData overload of Compare.
        displayResults.Sort((a, b) => Compare(LocalModelSelection.Control.CurrentSort, a, b));

        // IDs in results must be unique, because ToDictionary throws on a duplicate key.
        var warehouseDict = results.ToDictionary(m => m.ID);
        // The page is appended only after the first page and when not reloading in place; page 0
        // and OnPrevPage replace the list.
        LocalModelSelection.LoadData(displayResults.Cast<IPreviewProvider>(), _currPage != 0 && !_replacePage, (item) =>
        {
          // Collections get a badge with their entity count, and warehouse-only models are marked
          // for download. A local model that is also in the results but has a different Modified
          // gets the warehouse URLs and NeedsRefresh, with NewModified kept for _LoadModel.
          var isCollection = item.ModelData as WarehouseCollectionData;
          var isWarehouseSource = item.ModelData as WarehouseData;
          if (isCollection != null)
          {
            item.HasBadge = true;
            item.BadgeContent = isCollection.EntityCount.ToString();
          }
          else if (isWarehouseSource != null)
          {
            item.NeedsDownload = true;
          }
          else if (warehouseDict.ContainsKey(item.ModelData.ID))
          {
            var warehouseRes = warehouseDict[item.ModelData.ID];
            if (warehouseRes.Modified != (item.ModelData as BrunoModelData).Modified)
            {
              (item.ModelData as BrunoModelData).PreviewURL = warehouseRes.PreviewURL;
              (item.ModelData as BrunoModelData).DownloadURL = warehouseRes.DownloadURL;
              item.NeedsRefresh = true;
              item.NewModified = warehouseRes.Modified;
            }
          }
        });
        _UpdateBreadcrumbs();
      }
    });
  }

  /// <summary>
  /// Stack enumeration starts at the top, so Reverse lists contexts from oldest to newest after
  /// "Start". For example, a search for chair followed by the Kitchen collection gives Start,
  /// "chair", Kitchen. Crumb i then matches stack depth i, which OnBreadcrumb relies on.
  /// </summary>
  private void _UpdateBreadcrumbs()
  {
    // Construct the breadcrumb history.
    var breadcrumbs = new List<String>();
    breadcrumbs.Add(SM.T("Start", "The beginning of the folder hierarchy navigation"));
    foreach (var item in _bkContext.Reverse())
    {
      // A search query, shown in quotes, takes precedence over a collection name.
      if (!string.IsNullOrEmpty(item.searchQuery))
      {
        breadcrumbs.Add(string.Format("\"{0}\"", item.searchQuery));
      }
      else if (!string.IsNullOrEmpty(item.collectionName))
      {
        breadcrumbs.Add(item.collectionName);
      }
    }
    if (breadcrumbs.Count > 1)
    {
      LocalModelSelection.Control.Breadcrumbs = breadcrumbs.ToArray();
    }
    else
    {
      LocalModelSelection.Control.Breadcrumbs = null;
    }
  }


  /// <summary>
  /// The local models come first, followed by warehouse results whose ID is not already local, so
  /// the local copy wins. For example, local {A,B} and warehouse {B,C} give A, B (local) and C.
  /// </summary>
  private static List<BrunoModelData> MergeWarehouseLocal(
    List<BrunoModelData> warehouseResults, List<BrunoModelData> local)
  {
    var warehouseDict = warehouseResults.ToDictionary(m => m.ID);
    var allModels = new List<BrunoModelData>(local);

    foreach (var item in allModels)
    {
      if (warehouseDict.ContainsKey(item.ID))
      {
        warehouseDict.Remove(item.ID);
      }
    }
    allModels.AddRange(warehouseDict.Values);
    return allModels;
  }

  /// <summary>
  /// The query is cleared and the collection is recorded so that later paging goes through this
  /// method again.
  /// </summary>
  private void _LoadCollection(string collectionId, string collectionName)
  {
    _lastSearchQuery = string.Empty;
    _currCollection = collectionId;
    _currCollectionName = collectionName;

    LocalModelSelection.HasMoreResults = false;
    _tabMenu.SetMenuIcon(_currPage == 0 && _bkContext.Count <= 0 ? TabMenuIcon.Menu : TabMenuIcon.Back);

    _warehouse.GetCollection(collectionId, _currPage, 21, _currentSort,
      new ModelSourceSearchResult(_SearchResults));
  }

  public void LoadMoreResults()
  {
    ++_currPage;
    _replacePage = false;
    _LoadWarehouseResults(string.Empty);
  }

  public void OnPrevPage()
  {
    // Clamped so the page never drops below 0.
    _currPage = Math.Max(0, _currPage - 1);
    _replacePage = true;
    _LoadWarehouseResults(string.Empty);
  }

  /// <summary>
  /// Pops the current context; if none remain, it goes back to the plain local list at page 0, and
  /// otherwise it reloads the new top.
  /// </summary>
  public void OnBack()
  {
    if (_bkContext.Count == 0)
    {
      return;
    }
    _tabMenu.SetMenuIcon(TabMenuIcon.Back);
    _bkContext.Pop();
    _currCollection = null;
    _currCollectionName = null;
    if (_bkContext.Count == 0)
    {
      _currPage = 0;
      LocalModelSelection.SearchQuery = string.Empty;
      _lastSearchQuery = string.Empty;
      _ReloadModels();
    }
    else
    {
      _LoadTopContext();
    }
  }

  /// <summary>
  /// The collection fields are cleared first so that the collection check in _LoadWarehouseResults
  /// does not divert a search context to the collection left behind.
  /// </summary>
  private void _LoadTopContext()
  {
    var topContext = _bkContext.Peek();
    _currPage = topContext.currPage;
    _currCollection = null;
    _currCollectionName = null;
    LocalModelSelection.SearchQuery = topContext.searchQuery;
    if (topContext.collectionId == null)
    {
      _LoadWarehouseResults(LocalModelSelection.SearchQuery);
    }
    else
    {
      _LoadCollection(topContext.collectionId, topContext.collectionName);
    }
  }

  /// <summary>
  /// Returns true after OnBack, including when the stack is empty and nothing changes.
  /// </summary>
  public override bool OnBackSelected()
  {
    OnBack();
    return true;
  }

  private void ModelAvailable()
  {
    _ReloadModels();
  }

  private void PreviewAvailable()
  {
    _ReloadModels();
  }

  private void LocalModelSelection_ItemSelected(IPreviewProvider item)
  {
    // Entering a collection pushes a context with page 0 and no query, so the back stack and
    // breadcrumbs can return to it.
    if (item is WarehouseCollectionData)
    {
      _tabMenu.SetMenuIcon(TabMenuIcon.Back);
      _bkContext.Push(new WarehouseTab.PageContext(
        (item as WarehouseCollectionData).ID, (item as WarehouseCollectionData).DisplayName,
        0, null));
      _currPage = 0;
      _LoadCollection((item as WarehouseCollectionData).ID, (item as WarehouseCollectionData).DisplayName);
    }
    else
    {
      _LoadModel(item as BrunoModelData);
    }
  }

  private void LocalModelSelection_InfoSelected(IPreviewProvider item)
  {
    // The preview panel gets callbacks that select the item as a tap would, or delete it.
    ModelPreviewTabItem.Attach(_tabMenu, item as BrunoModelData, LocalModelSelection.GetItemSprite(item),
      this, () => LocalModelSelection_ItemSelected(item), () => OnDeleteModel(item), null);
  }

  /// <summary>
  /// Warehouse-only models are downloaded through WarehouseTab. A local model flagged NeedsRefresh
  /// asks first: Yes marks it temporary, drops its InternalDataFile, takes the newer Modified and
  /// downloads it; No opens the local copy. Only these two actions are supplied.
  /// </summary>
  private void _LoadModel(IPreviewProvider item)
  {
    if (item is WarehouseData)
    {
      WarehouseTab._LoadModel(item as BrunoModelData);
    }
    else
    {
      var prevItem = LocalModelSelection.GetItemPreview(item);
      if (prevItem.NeedsRefresh)
      {
        MessageBoxPanel.ShowYesNoCancel(GetComponentInParent<Canvas>(),
          SM.T("Do you want to download the new version (Yes) or open the old version (No)?"),
          () =>
          {
            (item as BrunoModelData).Temporary = true;
            (item as BrunoModelData).InternalDataFile = null;
            (item as BrunoModelData).Modified = prevItem.NewModified;
            WarehouseTab._LoadModel(item as BrunoModelData);
          },
          () =>
          {
            _LoadLocalModel(item as BrunoModelData);
          });
      }
      else
      {
        _LoadLocalModel(item as BrunoModelData);
      }
    }
  }

  private void _LoadLocalModel(BrunoModelData item)
  {
    // Records the analytics event before announcing the picked model to the state manager.
    AnalyticsManager.RecordEvent("LoadModel", "Local");
    StateManager.Instance().NotifyDispatched(SM_INPUT.ModelPicked, item);
  }
  #endregion


  #region UI Methods

  public void OnDeleteModel(IPreviewProvider item)
  {
    // A failure is logged, as its exception when there is one and otherwise as its error text; the
    // list is reloaded either way.
    var didDelete = DownloadManager.DeleteModel(item as BrunoModelData);
    if (didDelete.Failed())
    {
      if (didDelete.m_oException != null)
      {
        Debug.LogException(didDelete.m_oException);
      }
      else
      {
        Debug.LogError(didDelete.m_sError);
      }
    }
    _ReloadModels();
  }

  /// <summary>
  /// After the reload, the tour guides are chained through callbacks: warehouse and connect first,
  /// then the application menu, then the folder button if the file browser is available. Tab items
  /// 1 and 2 must exist, and _tabMenu must be a TabbedMenuTool.
  /// </summary>
  public override void OnTabSelected(ITabItem previousTab)
  {
    _ReloadModels();
    var warehouseButton = _tabMenu.Provider.TabItems[1].TabButton.transform as RectTransform;
    var connectButton = _tabMenu.Provider.TabItems[2].TabButton.transform as RectTransform;
    var appMenu = (_tabMenu as TabbedMenuTool).MenuImage.transform as RectTransform;
    TourGuide.ShowGuide(TourGuideTip.WarehouseConnect,
      new Vector3(400, 0, 0),
      SM.T("Browse and download models from the 3D Warehouse or access models via your Brimeto Connect account."),
      true, () =>
      {
        TourGuide.ShowGuide(TourGuideTip.ApplicationMenu,
          new Vector3(400, -200, 0),
          SM.T("More options are available in the Application Menu"),
          true,
          () =>
          {
            if (FileBrowserTabItem.IsAvailable)
            {
              TourGuide.ShowGuide(TourGuideTip.BrowseLocalFilesystem,
                new Vector3(-400, -100, 0),
                SM.T("Browse your computer for models"), true, null,
                LocalModelSelection.transform.GetChild(0).GetComponent<AdvancedImageListEmbed>().FolderButton.transform as RectTransform);
            }
          },
          appMenu);
      }, warehouseButton, connectButton);
  }
  #endregion

  /// <summary>
  /// Every search is recorded and resets navigation. When signed in, the search becomes the only
  /// context on the stack and the method returns true; otherwise it returns false.
  /// </summary>
  public bool OnSearch(string searchQuery)
  {
    Singleton<RoomSettings>.Instance().AddSearchItem(SEARCH_KEY, searchQuery);
    _bkContext.Clear();
    _currPage = 0;

    if (WarehouseTab.IsSignedIn())
    {
      _bkContext.Push(new WarehouseTab.PageContext(null, null, 0, searchQuery));
      _LoadWarehouseResults(searchQuery);
      return true;
    }

    return false;
  }

  /// <summary>
  /// An item passes if any enabled flag matches its origin, so a filter of 0 rejects everything.
  /// For example, 5 (ValnoTec|BrimetoConnect) lets through only those two origins.
  /// </summary>
  public bool PassesFilter(int currFilter, AdvancedImageListItemPreview item)
  {
    var flags = (FilterMode)currFilter;
    var itemOrigin = (item.ModelData as BrunoModelData).Origin;
    if ((flags).HasFlag(FilterMode.ValnoTec) &&
        itemOrigin == BrunoModelData.ModelSource.ValnoTec)
    {
      return true;
    }
    if ((flags).HasFlag(FilterMode.ThreeDWarehouse) &&
        itemOrigin == BrunoModelData.ModelSource.Warehouse)
    {
      return true;
    }
    if ((flags).HasFlag(FilterMode.BrimetoConnect) &&
        itemOrigin == BrunoModelData.ModelSource.BrimetoConnect)
    {
      return true;
    }
    if ((flags).HasFlag(FilterMode.External) &&
        itemOrigin == BrunoModelData.ModelSource.External)
    {
      return true;
    }
    return false;
  }

  public int Compare(int currSort, AdvancedImageListItemPreview a, AdvancedImageListItemPreview b)
  {
    var mode = (SortMode)currSort;
    // Two null items signal a sort change. The sort is mapped to the warehouse sort string, the
    // page is reset and the last query is reloaded, and no ordering is returned.
    if (a == null && b == null)
    {
      switch (mode)
      {
        case SortMode.TitleAZ:
          _currentSort = "title ASC";
          break;
        case SortMode.TitleZA:
          _currentSort = "title DESC";
          break;
        case SortMode.RecentOldNew:
          _currentSort = "createTime ASC";
          break;
        case SortMode.RecentNewOld:
          _currentSort = "createTime DESC";
          break;
      }
      _currPage = 0;
      _LoadWarehouseResults(_lastSearchQuery);
      return 0;
    }

    var aData = a.ModelData as BrunoModelData;
    var bData = b.ModelData as BrunoModelData;
    return Compare(currSort, aData, bData);
  }

  /// <summary>
  /// Titles are compared by DisplayName and recency by LastOpened, with descending order made by
  /// swapping the operands. An unknown mode falls back to A-Z.
  /// </summary>
  public int Compare(int currSort, BrunoModelData aData, BrunoModelData bData)
  {
    switch ((SortMode)currSort)
    {
      case SortMode.TitleAZ:
        return aData.DisplayName.CompareTo(bData.DisplayName);
      case SortMode.TitleZA:
        return bData.DisplayName.CompareTo(aData.DisplayName);
      case SortMode.RecentOldNew:
        return aData.LastOpened.CompareTo(bData.LastOpened);
      case SortMode.RecentNewOld:
        return bData.LastOpened.CompareTo(aData.LastOpened);
    }
    return aData.DisplayName.CompareTo(bData.DisplayName);
  }

  /// <summary>
  /// Crumb 0 (Start) resets everything to the local list, and a crumb equal to the stack count is
  /// the current view, so nothing happens. Otherwise the stack is popped down to idx entries; for
  /// example, with 3 entries, idx 1 pops twice and loads the first context.
  /// </summary>
  public void OnBreadcrumb(int idx)
  {
    if (idx == 0)
    {
      _bkContext.Clear();
      _currCollection = null;
      _currCollectionName = null;
      _currPage = 0;
      _lastSearchQuery = string.Empty;
      _ReloadModels();
    }
    else if (idx != _bkContext.Count)
    {
      while (_bkContext.Count > idx)
      {
        _bkContext.Pop();
      }
      _LoadTopContext();
    }
  }
}
