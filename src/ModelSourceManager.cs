/*
 * Keeps one shared manager, created by the static constructor, whose source list starts with a
 * WarehouseModelSource; Search passes the query, paging values and one shared result object to
 * every source in turn.
 */
using System.Collections.Generic;
using UnityEngine;

public class ModelSourceManager
{
    static ModelSourceManager()
    {
        _instance = new ModelSourceManager();
    }
    
    List<IModelSource> _sources = new List<IModelSource>();
    
    public ModelSourceManager()
    {
        _sources.Add(new WarehouseModelSource());
    }

    private static ModelSourceManager _instance;
    public static ModelSourceManager Instance
    {
        get
        {
            return _instance;
        }
    }

    public void Search(string query, int pageNum, int numPerPage, ModelSourceSearchResult result)
    {
        foreach (IModelSource source in _sources)
        {
            source.Search(query, pageNum, numPerPage, result);
        }
    }
}
