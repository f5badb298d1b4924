/*
 * Drives a tab that browses a 3D Warehouse model source: it shows search results and collections
 * in an AdvancedImageList and downloads the chosen model. Navigation state lives in static fields,
 * so it is kept when the tab is selected again. A stack of PageContext entries, each a search
 * query or a collection plus a page, backs the back button and breadcrumbs. _currPage,
 * _currCollection and _currentSort describe the page being requested. _LoadResults and
 * _LoadCollection send requests whose callback, _SearchResults, fills the list on the UI
 * dispatcher. The list calls back through the delegate members for filtering, sorting, paging and
 * breadcrumb clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class WarehouseTab : TabItemBase, IAdvancedImageListDelegate
{
    /// <summary>
    /// Labels in the same order as the FilterMode flags: Models, then Collections.
    /// </summary>
    private string[] _filterCategories = new string[] { SM.T("Models"), SM.T("Collections") };
    private string[] _sortOptionsModelOnlyWithSize = new string[] { SM.T("Title A-Z"), SM.T("Title Z-A"), SM.T("Recent (Old to New)"), SM.T("Recent (New to Old)"), SM.T("Liked"), SM.T("Popular"), SM.T("File Size (small to large)"), SM.T("File Size (large to small)") };
    /// <summary>
    /// Labels follow SortMode order, so a label's index is its SortMode value. The collection list
    /// stops at Liked.
    /// </summary>
    private string[] _sortOptionsModelOnly = new string[] { SM.T("Title A-Z"), SM.T("Title Z-A"), SM.T("Recent (Old to New)"), SM.T("Recent (New to Old)"), SM.T("Liked"), SM.T("Popular") };
    private string[] _sortOptionsCollection = new string[] { SM.T("Title A-Z"), SM.T("Title Z-A"), SM.T("Recent (Old to New)"), SM.T("Recent (New to Old)"), SM.T("Liked") };
    public AdvancedImageList SearchResults;

    /// <summary>
    /// Page size. A page that comes back full is taken to mean more results may follow.
    /// </summary>
    public const int NumPerPage = 21;

    public struct PageContext
    {
        public string collectionId;
        public int currPage;
        public string searchQuery;
        public string collectionName;

        public PageContext(string collId, string colName, int pg, string search)
        {
            collectionId = collId;
            currPage = pg;
            searchQuery = search;
            collectionName = colName;
        }
    }
    static int _currPage = 0;
    /// <summary>
    /// Navigation history. Bottom is the first context entered, top is the current one.
    /// </summary>
    static Stack<PageContext> _bkContext = new Stack<PageContext>();
    static string _lastSearchQuery = string.Empty;
    private WarehouseModelSource _warehouse;
    static private string _currCollection = null;
    static private string _currCollectionName = null;
    private const string SEARCH_KEY = "warehouse";
    /// <summary>
    /// Server-side sort string. Compare sets it when the user picks a sort option.
    /// </summary>
    static private string _currentSort = "title ASC";
    private System.Collections.Generic.Dictionary<string, string> _extraParams;
    // Set when a page is reloaded in place rather than added to the list.
    private bool _replacePage = false;

    /// <summary>
    /// Flags combine. DefaultFilter is Models | Collections = 3.
    /// </summary>
    [Flags]
    private enum FilterMode
    {
        None = 0x0,
        Models = 0x1,
        Collections = 0x2
    }

    private enum SortMode
    {
        TitleAZ,
        TitleZA,
        RecentOldNew,
        RecentNewOld,
        Liked,
        Popular,
        SizeSmallLarge,
        SizeLargeSmall
    }


    public override bool IsToolAvailable()
    {
        return UnitySingleton<BrunoCollaborationManager>.Instance().CanLoadModel();
    }

    private void Awake()
    {
        PreserveIconColor = true;
        ShouldDisableOnSelect = false;
        ShouldGrowPaletteWidth = true;
        _warehouse = new WarehouseModelSource() { UseLoggedInCredentials = false };
    }

    public static bool IsSignedIn()
    {
        // Signed in needs both a warehouse user id and a session expiry later than now.
        return !String.IsNullOrEmpty(Singleton<RoomSettings>.Instance().WarehouseUID) &&
            Singleton<RoomSettings>.Instance().WarehouseSIDExp > DateTime.Now;
    }

    private void Start()
    {
        SearchResults.HeaderText = "3D Warehouse";

        SearchResults.ItemSelected += SearchResults_ItemSelected;
        SearchResults.InfoSelected += SearchResults_InfoSelected;
        SearchResults.ResultsAreSorted = true;
    }

    private static bool _resultsHasCollections = false;

    private void _LoadInitialState()
    {
        // With navigation history, the last search is repeated. Otherwise the featured (empty)
        // view is shown.
        if (_bkContext.Count > 0)
            _LoadResults(_lastSearchQuery);
        else
            _LoadFeaturedItems();
    }

    private void _OnSignedIn()
    {
        _currPage = 0;
        SearchResults.SearchQuery = string.Empty;
        _LoadResults(SearchResults.SearchQuery);
    }     

    private void _LoadCollection(string collectionId, string collectionName)
    {
        _lastSearchQuery = string.Empty;
        _currCollection = collectionId;
        _currCollectionName = collectionName;
        // Cleared until the callback knows whether a full page arrived.
        SearchResults.HasMoreResults = false;
        // The Menu icon shows only at the root: page 0 with no history. Anywhere else it is Back.
        _tabMenu.SetMenuIcon(_currPage == 0 && _bkContext.Count <= 0 ? TabMenuIcon.Menu : TabMenuIcon.Back);
        
        _warehouse.GetCollection(collectionId, _currPage, NumPerPage, _currentSort, new ModelSourceSearchResult(_SearchResults));
    }

    private void SearchResults_ItemSelected(IPreviewProvider item)
    {
        if (item is WarehouseCollectionData)
        {
            _tabMenu.SetMenuIcon(TabMenuIcon.Back);
            // Pushes the collection as a new context at page 0 with no query, so Back returns to
            // whatever was shown before.
            _bkContext.Push(new PageContext((item as WarehouseCollectionData).ID, (item as WarehouseCollectionData).DisplayName, 0, null));
            _currPage = 0;
            SearchResults.SearchQuery = string.Empty;
            _LoadCollection((item as WarehouseCollectionData).ID, (item as WarehouseCollectionData).DisplayName);
        }
        else
            _LoadModel(item as BrunoModelData);
    }

    private void SearchResults_InfoSelected(IPreviewProvider item)
    {
        // The preview panel's callbacks route back to ItemSelected, which loads a model or opens a
        // collection.
        ModelPreviewTabItem.Attach(_tabMenu, item as BrunoModelData, SearchResults.GetItemSprite(item), this, () => SearchResults_ItemSelected(item),
            null, (IPreviewProvider collection) => SearchResults_ItemSelected(collection));
    }

    /// <summary>
    /// Creates the model folder, resets the progress flags and announces ModelSelected. It then
    /// downloads the preview, and only after that succeeds, the model itself.
    /// </summary>
    public static void _LoadModel(BrunoModelData md)
    {
        PlatformUtils.CreateFolder(DownloadManager.GetModelDataFolder(md));

        md.DownloadProgress = 0.0f;
        md.DownloadComplete = false;
        md.DownloadCancelled = false;
        StateManager.Instance().NotifyDispatched(SM_INPUT.ModelSelected, md);
        // On either download failure, the files are deleted and DownloadFailed is sent through
        // UiDispatcher.
        DownloadManager.DownloadPreview(md, (bool successPreview) =>
        {
            if (!successPreview)
            {
                UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
                {
                    StatusPanelManager.Toast(SM.T("Unable to download preview"), Color.red, 3.0f);
                    DownloadManager.DeleteModel(md);
                    StateManager.Instance().NotifyDispatched(SM_INPUT.DownloadFailed, null);
                });

                return;
            }

            DownloadManager.DownloadModel(md, (bool success) =>
            {
                if (!success)
                {
                    UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
                    {
                        DownloadManager.DeleteModel(md);
                        StatusPanelManager.Toast(SM.T("Unable to download model"), Color.red, 3.0f);
                        StateManager.Instance().NotifyDispatched(SM_INPUT.DownloadFailed, null);

                    });
                    return;
                }
                md.Origin = BrunoModelData.ModelSource.Warehouse;
                md.DownloadComplete = true;
                DownloadManager.SaveModelData(md);

                AnalyticsManager.RecordEvent("LoadModel", "Warehouse");
            },
            (float progress) =>
            {
                md.DownloadProgress = progress;
                // Each progress report returns the cancel flag to the downloader.
                return md.DownloadCancelled;
            });
        });
    }
    
    public void OnBack()
    {
        if (_bkContext.Count <= 0)
            return;
        
        _tabMenu.SetMenuIcon(TabMenuIcon.Back);
        // Drops the current context. An empty stack returns to the featured view; otherwise the
        // new top is reloaded.
        _bkContext.Pop();
        _currCollection = null;
        _currCollectionName = null;

        if (_bkContext.Count == 0)
        {
            _currPage = 0;
            SearchResults.SearchQuery = string.Empty;
            _LoadFeaturedItems();
        }
        else
            _LoadTopContext();
    }

    private void _LoadTopContext()
    {
        // Peek rather than Pop, because the top entry stays as the current context.
        var top = _bkContext.Peek();
        _currPage = top.currPage;
        // Clearing the collection makes a context without a collectionId run a search instead of
        // reopening the old collection.
        _currCollection = null;
        _currCollectionName = null;

        SearchResults.SearchQuery = top.searchQuery;
        if (top.collectionId == null)
            _LoadResults(SearchResults.SearchQuery);
        else
            _LoadCollection(top.collectionId, top.collectionName);
    }

    public string[] FilterCategories
    {
        get { return _filterCategories; }
    }

    public string[] SortOptions
    {
        // Results containing collections get the shorter list, which has no Popular option.
        get { return !_resultsHasCollections ? _sortOptionsModelOnly : _sortOptionsCollection; }  
    }

    public int DefaultFilter
    {
        get { return (int)FilterMode.Models | (int)FilterMode.Collections; }
    }

    public int DefaultSort
    {
        get { return (int)SortMode.TitleAZ; }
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
        get { return false; }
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
    }

    public bool HasThumbnails
    {
        get { return true; }
    }

    public bool SearchIsFilter
    {
        get { return false; }
    }

    public string[] RecentSearches
    {
        get { return Singleton<RoomSettings>.Instance().GetRecentSearches(SEARCH_KEY); }
    }

    private void _LoadFeaturedItems()
    {
        _tabMenu.SetMenuIcon(TabMenuIcon.Menu);
        SearchResults.Control.Breadcrumbs = null;
        SearchResults.HasMoreResults = false;
        // The featured view is an empty list, with more-results turned off.
        SearchResults.LoadData(new List<IPreviewProvider>(), false);
    }

    public void OnSearch()
    {
        _currPage = 0;
        _LoadResults(SearchResults.SearchQuery);
    }

    private void _LoadResults(string searchQuery)
    {
        _lastSearchQuery = searchQuery;
        SearchResults.HasMoreResults = false;
        _tabMenu.SetMenuIcon(_currPage == 0 && _bkContext.Count <= 0 ? TabMenuIcon.Menu : TabMenuIcon.Back);

        // An empty query with a current collection pages inside that collection. Anything else,
        // including an empty query with no collection, goes to Search.
        if (string.IsNullOrEmpty(searchQuery) && _currCollection != null)
            _LoadCollection(_currCollection, _currCollectionName);
        else
            _warehouse.Search(searchQuery, _currPage, NumPerPage, _currentSort, new ModelSourceSearchResult(_SearchResults), _extraParams);
    }

    private void _SearchResults(IModelSource modelSrc, string errorMsg, List<BrunoModelData> results)
    {
        UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
            {
                // A null errorMsg with no results counts as an empty search. Otherwise the search
                // failed. The list shown before is left as it was in both cases.
                if (results == null || results.Count == 0)
                {
                    if (errorMsg == null)
                        StatusPanelManager.Toast(SM.T("Search returned no results"), Color.red, 3.0f);
                    else
                        StatusPanelManager.Toast(SM.T("Search failed, try again"), Color.red, 3.0f);
                }
                else
                {
                    _resultsHasCollections = results.Any(res => res is WarehouseCollectionData);
                    // For example, 21 results means more may follow, and 15 means this is the last
                    // page.
                    SearchResults.HasMoreResults = results.Count == NumPerPage;
                    // Pages after the first are appended unless _replacePage is set. Collections
                    // get a badge with their entity count.
                    SearchResults.LoadData(results.Cast<IPreviewProvider>(), _currPage != 0 && !_replacePage, (item) => {
                        var col = item.ModelData as WarehouseCollectionData;
                        if (col != null)
                        {
                            item.HasBadge = true;
                            item.BadgeContent = col.EntityCount.ToString();
                        }
                    });
                    _UpdateBreadcrumbs();
                }
            });
    }

    private void _UpdateBreadcrumbs()
    {
        List<string> crumbs = new List<string>();
        crumbs.Add(SM.T("Start"));
        // A Stack enumerates top-first, so Reverse gives bottom-first order. Pushing search
        // "chair" then collection Kitchen gives Start, "chair", Kitchen. A context with neither a
        // query nor a name adds no crumb.
        foreach (var context in _bkContext.Reverse())
        {
            if (!string.IsNullOrEmpty(context.searchQuery))
                crumbs.Add(string.Format("\"{0}\"", context.searchQuery));
            else if (!string.IsNullOrEmpty(context.collectionName))
                crumbs.Add(context.collectionName);
        }

        // A lone Start crumb hides the breadcrumbs.
        if (crumbs.Count > 1)
            SearchResults.Control.Breadcrumbs = crumbs.ToArray();
        else
            SearchResults.Control.Breadcrumbs = null;
    }

    public void LoadMoreResults()
    {
        _currPage++;
        // Cleared so _SearchResults appends the next page.
        _replacePage = false;
        _LoadResults(SearchResults.SearchQuery);
    }

    public void OnPrevPage()
    {
        // Clamped at page 0, and the page replaces the list instead of being appended.
        _currPage = Mathf.Max(0, _currPage - 1);
        _replacePage = true;
        _LoadResults(SearchResults.SearchQuery);
    }

    public override void OnTabSelected(ITabItem previousTab)
    {
        _LoadInitialState();
        if (_bkContext.Count > 0)
        {
            _tabMenu.SetMenuIcon(TabMenuIcon.Back);
        }

        var targetButton = SearchResults.Control.SearchButton.transform as RectTransform;
        TourGuide.ShowGuide(TourGuideTip.WarehouseSearch, new Vector3(-200f, -200f, 0f),
                          SM.T("Tap here to search the 3D Warehouse"),true,null, new RectTransform[] { targetButton });
    }

    public bool OnSearch(string searchQuery)
    {
        // Saves the query to recent searches. It then resets history to a single search context at
        // page 0.
        Singleton<RoomSettings>.Instance().AddSearchItem(SEARCH_KEY, searchQuery);

        _bkContext.Clear();
        _extraParams = null;
        _currPage = 0;
        _bkContext.Push(new PageContext(null, null, 0, searchQuery));
        _LoadResults(searchQuery);
        return true;
    }

    public override bool OnBackSelected()
    {
        OnBack();
        return true;
    }    

    public bool PassesFilter(int currFilter, AdvancedImageListItemPreview item)
    {
        // An item passes when its kind's flag is set. A filter of 0 hides everything.
        var filter = (FilterMode)currFilter;
        var isCollection = item.ModelData is WarehouseCollectionData;

        if (filter.HasFlag(FilterMode.Models) && !isCollection)
            return true;

        if (filter.HasFlag(FilterMode.Collections))
        {
            if (isCollection)
                return true;
        }

        return false;
    }

    public int Compare(int currSort, AdvancedImageListItemPreview a, AdvancedImageListItemPreview b)
    {
        var sort = (SortMode)currSort;

        // Two null items signal a sort change. The mode maps to a server sort string, for example
        // Liked becomes "averageRating DESC". Results then reload from page 0, and 0 is returned.
        if (a == null && b == null)
        {
            switch (sort)
            {
                case SortMode.TitleAZ: _currentSort = "title ASC"; break;
                case SortMode.TitleZA: _currentSort = "title DESC"; break;
                case SortMode.RecentOldNew: _currentSort = "createTime ASC"; break;
                case SortMode.RecentNewOld: _currentSort = "createTime DESC"; break;
                case SortMode.Liked: _currentSort = "averageRating DESC"; break;
                case SortMode.Popular: _currentSort = "popularity DESC"; break;
                case SortMode.SizeSmallLarge: _currentSort = "entityCount ASC"; break;
                case SortMode.SizeLargeSmall: _currentSort = "entityCount DESC"; break;
            }

            _currPage = 0;
            _LoadResults(SearchResults.SearchQuery);
            return 0;
        }

        // Otherwise items are compared locally. Descending orders swap a and b.
        var a_data = a.ModelData as WarehouseData;
        var b_data = b.ModelData as WarehouseData;

        switch (sort)
        {
            case SortMode.TitleAZ: return a_data.DisplayName.CompareTo(b_data.DisplayName);
            case SortMode.TitleZA: return b_data.DisplayName.CompareTo(a_data.DisplayName);
            case SortMode.RecentOldNew: return a_data.LastOpened.CompareTo(b_data.LastOpened);
            case SortMode.RecentNewOld: return b_data.LastOpened.CompareTo(a_data.LastOpened);
            case SortMode.SizeSmallLarge: return a_data.EntitySize.CompareTo(b_data.EntitySize);
            case SortMode.SizeLargeSmall: return b_data.EntitySize.CompareTo(a_data.EntitySize);
            case SortMode.Liked: return b_data.Liked.CompareTo(a_data.Liked);
            case SortMode.Popular: return b_data.Popular.CompareTo(a_data.Popular);
        }

        // Title ascending for any mode not listed.
        return ((a_data.DisplayName).CompareTo(b_data.DisplayName));
    }

    public void OnBreadcrumb(int idx)
    {
        // Index 0 is Start: all history and the collection are cleared, and the featured view is
        // shown.
        if (idx == 0)
        {
            _bkContext.Clear();
            _currCollection = null;
            _currCollectionName = null;
            _currPage = 0;
            SearchResults.SearchQuery = string.Empty;
            _LoadFeaturedItems();
        }
        else if (idx != _bkContext.Count)
        {
            while (_bkContext.Count > idx)
                _bkContext.Pop();
            _LoadTopContext();
        }
    }
}
