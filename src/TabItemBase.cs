using UnityEngine;

/// <summary>
/// Simple base class that handles general tabbed menu transitioning functions
/// </summary>
public class TabItemBase : ToolBase, ITabItem
{
	/// <summary>
	/// Whether or not to save the color from the Image component on the tab icon or use the tab default icon color
	/// </summary>
	/// <value><c>true</c> if preserve icon color; otherwise, <c>false</c>.</value>
	public bool PreserveIconColor { get; protected set; }

	/// <summary>
	/// The icon asset for this tab button if the menu uses icons instead of text
	/// </summary>
	public Sprite UseImage;

	/// <summary>
	/// Tooltip to use for what this tab button does
	/// </summary>
	public string ToolTipText;

	/// <summary>
	/// The tab's content below its button, which touch screens show and hide
	/// </summary>
	public GameObject ContentArea;

	/// <summary>
	/// The actual tab item button in active memory
	/// </summary>
	protected TabItemButton _tabButton;
	/// <summary>
	/// Assigned by TabbedMenuTool when it loads this tab. It is null until that happens.
	/// </summary>
	public virtual TabItemButton TabButton { get { return _tabButton; } set { _tabButton = value; } }

	/// <summary>
	/// Gets the asset for the tab button
	/// </summary>
	public virtual Sprite TabImage { get { return UseImage; } }

	protected ITabbedMenu _tabMenu;
	/// <summary>
	/// Gets or sets the tab menu container this belongs to
	/// </summary>
	/// <value>The menu.</value>
	public virtual ITabbedMenu TabMenu { get { return _tabMenu; } set { _tabMenu = value; } }

	/// <summary>
	/// Gets the tooltip to use for what this tab button does
	/// </summary>
	public string ToolTip { get { return ToolTipText; } }

	/// <summary>
	/// Gets the tab title
	/// </summary>
	public string TabTitle { get; protected set; }

	/// <summary>
	/// When the user has attempted to close this tab
	/// </summary>
	public virtual bool OnBackSelected()
	{
		// Returning false hands Back to the provider's OnGlobalBackSelected. An override returns
		// true when it has handled Back itself.
		return false;
	}

	/// <summary>
	/// Called when this tab is being deselected
	/// </summary>
	public virtual void OnTabDeselected(ITabItem newTab) { }

	/// <summary>
	/// Called when this tab is being selected
	/// </summary>
	public virtual void OnTabSelected(ITabItem previousTab) { }

	/// <summary>
	/// The base implementation never produces a popout.
	/// </summary>
	public virtual ITabItem Popout()
	{
		return null;
	}
}
