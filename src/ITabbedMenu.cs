using UnityEngine;

/// <summary>
/// A container of tabs (TabbedMenuTool, PlaceModelPalette) as its tabs and providers use it.
/// </summary>
public interface ITabbedMenu
{
	ITabItem CurrentTab { get; }
	ITabbedMenuProvider Provider { get; }
	bool ShowContentBackground { get; set; }
	bool ShowTabMenuBorder { get; set; }
	float HorizontalWidth { get; set; }

	void ClosePanel();
	void LoadMainContent(GameObject customContent);
	void SelectTab(ITabItem item);
	void SetMenuIcon(TabMenuIcon newIcon);
	void SetTabLayout(TabLayout layout);
	T TransitionToProvider<T>() where T : Component, ITabbedMenuProvider;
	/// <summary>
	/// Called by the provider once its TabItems are ready.
	/// </summary>
	void LoadComplete();
}
