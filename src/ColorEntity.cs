/// <summary>
/// Keeps the four colour channels as strings and parses each to a byte when asked, so null,
/// non-numeric text or a value outside 0 to 255 makes Byte.Parse throw.
/// </summary>
public class ColorEntity
{	
	public const string R_TAG = "r";
	public const string G_TAG = "g";
	public const string B_TAG = "b";
	public const string A_TAG = "a";
	
	public string r;
	public string g;
	public string b;
	public string a;
	
	public byte Red()
	{
		return System.Byte.Parse(r);
	}
	public byte Green()
	{
		return System.Byte.Parse(g);
	}
	public byte Blue()
	{
		return System.Byte.Parse(b);
	}
	public byte Alpha()
	{
		return System.Byte.Parse(a);
	}
}
