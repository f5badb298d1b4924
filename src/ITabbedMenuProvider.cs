using System.Collections;

/// <summary>
/// Gives a tabbed menu its tabs and menu items and takes its menu, back, home and close calls.
/// </summary>
public interface ITabbedMenuProvider
{
	ITabbedMenu TabMenu { get; set; }
	/// <summary>
	/// Null until the provider has loaded its tabs.
	/// </summary>
	ITabItem[] TabItems { get; }
	/// <summary>
	/// Null lets the menu start on the first tab.
	/// </summary>
	ITabItem InitialTabItem { get; }
	string[] MenuItems { get; }

	void OnCloseUI(PanelBase panel);
	void OnClosePanel(PanelBase panel);
	void OnGlobalBackSelected();
	void OnHomeSelected();
	void OnSelectMenuItem(int idx);
	/// <summary>
	/// True when the provider handled the menu button itself.
	/// </summary>
	bool OnMenuSelected();
	IEnumerator LoadTabs();
}
