using UnityEngine;

/// <summary>
/// One tab of a tabbed menu: its button, its icon and title, and the calls the menu makes when the
/// tab is selected, deselected, backed out of or popped out.
/// </summary>
public interface ITabItem
{
	TabItemButton TabButton { get; set; }
	ITabbedMenu TabMenu { get; set; }
	Sprite TabImage { get; }
	string TabTitle { get; }
	string ToolTip { get; }
	bool PreserveIconColor { get; }

	void OnTabSelected(ITabItem previousTab);
	void OnTabDeselected(ITabItem newTab);
	/// <summary>
	/// True when the tab handled Back itself.
	/// </summary>
	bool OnBackSelected();
	/// <summary>
	/// A new tab showing this tab's content in a window of its own, or null.
	/// </summary>
	ITabItem Popout();
}
