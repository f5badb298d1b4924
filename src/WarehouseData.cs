/*
 * Model-listing entries for items from the Warehouse source: a record of size and popularity
 * fields, marked temporary with a Warehouse origin, that can look up collections containing it and
 * format its size for display; a collection subtype adds an entity count.
 */
using System.Collections.Generic;

public class WarehouseData : BrunoModelData
{
    long _entitySize;

    public WarehouseData(string id, string dispName, string modelURL, string previewURL, ModelFileType fileType, long entitySz) :
        base(id, dispName, modelURL, previewURL, fileType)
    {
        _entitySize = entitySz;
        Temporary = true;
        Origin = ModelSource.Warehouse;
    }

    public long EntitySize { get { return _entitySize; } }

    public int Polygons { get; set; }
    public int Materials { get; set; }
    public int Popular { get; set; }
    public int Liked { get; set; }
    public string Author { get; set; }
    public string Description { get; set; }

    public void LoadParentCollections(System.Action<List<BrunoModelData>> onDone)
    {
        WarehouseModelSource whs = new WarehouseModelSource();
        var filterVals = new Dictionary<string, string>();
        filterVals["containsId"] = ID;
        // The class filter follows the runtime type, so a collection instance asks for collections
        // that contain that collection.
        filterVals["containsClass"] = this is WarehouseCollectionData ? "collection" : "entity";
        // Only the returned items reach onDone; the provider and result string are dropped.
        whs.Search(string.Empty, 0, 50, null, delegate (IModelSource provider, string result, List<BrunoModelData> items)
        {
            // Note that the collections that your entity is a part of actually
            // contain the EXACT amount of entities your collection has ... so
            // a collection with two entities in it will also appear under 'collections
            // that include that other entity'
            onDone(items);
        }, filterVals);
    }

    public string EntitySizePretty
    {
        get
        {
            string suffix = "bytes";
            long bytes = _entitySize;
            // Integer division truncates at each step: 1500 gives "1 KB", and 1572864 becomes 1536
            // and then "1 MB"; MB is the top unit, so 5 GB reads "5120 MB".
            if (bytes >= 1024)
            {
                bytes /= 1024;
                suffix = "KB";
            }
            if (bytes >= 1024)
            {
                bytes /= 1024;
                suffix = "MB";
            }
            return bytes.ToString() + " " + suffix;
        }
    }
}

public class WarehouseCollectionData : WarehouseData
{
    int _entityCount;

    public WarehouseCollectionData(string id, string dispName, string modelURL, string previewURL, ModelFileType fileType, int entityCnt) :
        base(id, dispName, modelURL, previewURL, fileType, entityCnt)
    {
        _entityCount = entityCnt;
    }

    public int EntityCount { get { return _entityCount; } }
}
