/// <summary>
/// What an AdvancedImageList asks of the tab that owns it: its sort and filter options, search,
/// breadcrumbs, folders and paging.
/// </summary>
public interface IAdvancedImageListDelegate
{
    string[] SortOptions { get; }
    /// <summary>
    /// One filter bit per category: category i is bit 1 &lt;&lt; i.
    /// </summary>
    string[] FilterCategories { get; }
    string[] RecentSearches { get; }
    int DefaultSort { get; }
    int DefaultFilter { get; }
    bool CanPopout { get; }
    bool CanSearch { get; }
    bool HasFolderOption { get; }
    bool HasThumbnails { get; }
    /// <summary>
    /// True when a search only filters the items already listed.
    /// </summary>
    bool SearchIsFilter { get; }

    /// <summary>
    /// False when the list should not show the search as done.
    /// </summary>
    bool OnSearch(string searchQuery);
    bool PassesFilter(int currFilter, AdvancedImageListItemPreview item);
    /// <summary>
    /// Orders two items by the sort; with both null, the sort itself changed (for lists sorted by
    /// their source).
    /// </summary>
    int Compare(int currSort, AdvancedImageListItemPreview a, AdvancedImageListItemPreview b);
    void OnBreadcrumb(int idx);
    void OnFolder();
    void LoadMoreResults();
}
