/// <summary>
/// Holds one property in a BIM property set: its name, value text, value type and the rank used to
/// order it.
/// </summary>
public class BIMPropertySetItemEntity {
	public const string PROP_SET_ITEM_NAME_TAG = "pName";
	public const string PROP_SET_ITEM_VAL_TAG = "val";
	public const string PROP_SET_ITEM_RANK_TAG = "rank";
	public const string PROP_SET_ITEM_MAGNITUDE_TAG = "magnitude";
		
	public string name;
	public string value;
	public int rank; 
	public string valueType;
}
