/// <summary>
/// Where a tabbed menu puts its tab buttons: a strip along the top or down the left side.
/// </summary>
public enum TabLayout
{
	Horizontal,
	Vertical
}
