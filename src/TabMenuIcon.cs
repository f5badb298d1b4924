/// <summary>
/// What the tabbed menu's corner button shows and does.
/// </summary>
public enum TabMenuIcon
{
	Menu,
	Back,
	Home,
	None
}
