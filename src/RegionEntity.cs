/// <summary>
/// Holds a region's master flag together with its origin and location strings.
/// </summary>
public class RegionEntity : IConnectEntity {
	
	public const string MASTER_TAG = "isMaster";
	public const string ORIGIN_TAG = "origin";
	public const string LOCATION_TAG = "location";

	public bool isMaster;
	public string origin;
	public string location;
}
