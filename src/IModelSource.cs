/// <summary>
/// A place models can be searched for and downloaded from.
/// </summary>
public interface IModelSource
{
    string DisplayName { get; }

    void Search(string query, int pageNum, int numPerPage, ModelSourceSearchResult result);
}
