using UnityEngine;

/// <summary>
/// Base class for any simple tool which represents a tool of any type
/// </summary>
public class ToolBase : MonoBehaviour
{
	/// <summary>
	/// Initial active tool when opening the palette
	/// </summary>
	public ToolDock DockLocation;

	/// <summary>
	/// Where the icon should align itself
	/// </summary>
	public ToolAlignment Align = ToolAlignment.Center;
	private ToolPalette _palette;

	private bool _didFind;
	private UnityEngine.GameObject _button;
	private bool _shouldDisableOnSelect = true;
	private bool _shouldQuickPinWhenActive;
	private bool _shouldGrowPaletteWidth;

	/// <summary>
	/// Align the tool to the edge of the palette
	/// </summary>
	public enum ToolAlignment
	{
		Left,
		Center,
		Expand
	}

	/// <summary>
	/// Describes where an icon is docked in the tool palette
	/// </summary>
	public enum ToolDock
	{
		/// <summary>
		/// Not docked: a button in the palette, the content above it
		/// </summary>
		None,

		/// <summary>
		/// Docked: no button, the content beside the palette's buttons
		/// </summary>
		Left,

		Right
	}

	/// <summary>
	/// Returns an initialized tool prefab
	/// </summary>
	/// <typeparam name="T"></typeparam>
	/// <param name="palette"></param>
	/// <returns></returns>
	public static T LoadTool<T>(ToolPalette palette, bool deactivated = true) where T : ToolBase
	{
		// Loads the prefab named exactly after the tool type from Resources/Tools. The prefab must
		// carry a T component.
		UnityEngine.Object prefab = Resources.Load("Tools/" + typeof(T).Name);
		GameObject o = (GameObject)UnityEngine.Object.Instantiate(prefab);
		T tool = o.GetComponent<T>();
		tool.Palette = palette;
		// Tools start inactive by default, so nothing runs until the caller activates them.
		if(deactivated)
			o.SetActive(false);
		return tool;
	}

	/// <summary>
	/// Gets a reference to the parent palette
	/// </summary>
	public ToolPalette Palette
	{
		get { return this._palette; }
		private set { this._palette = value; }
	}

	/// <summary>
	/// Finds the first button child down the object tree if an object
	/// can't be assigned directly
	/// </summary>
	/// <returns></returns>
	protected virtual GameObject FindButtonObject()
	{
		this._didFind = true;
		// Throws if this object has no children.
		return this.transform.GetChild(0).gameObject;
	}

	/// <summary>
	/// The main tool button object which is the first child of the parent gameobject
	/// </summary>
	public GameObject ButtonObject
	{
		// Found lazily on first access and then cached. A subclass override that returns without
		// setting _didFind is searched again on every access.
		get { return this._didFind ? this._button : this._button = this.FindButtonObject(); }
	}

	/// <summary>
	/// Returns whether or not the tool is button
	/// </summary>
	/// <returns></returns>
	public virtual bool IsButtonEnabled()
	{
		return true;
	}

	/// <summary>
	/// Overrides a raycast from the ray manager
	/// </summary>
	/// <param name="hitInfo"></param>
	/// <returns></returns>
	public virtual PRIROVEXRaycastHit? OverrideRaycastHit(PRIROVEXRaycastHit? hitInfo)
	{
		return hitInfo;
	}

	/// <summary>
	/// Returns whether or not the tool is available
	/// </summary>
	/// <returns></returns>
	public virtual bool IsToolAvailable()
	{
		// Tabbed menus use this to show or hide the tab's button and to move away from the tab
		// once it returns false.
		return true;
	}

	/// <summary>
	/// If the tool should quick-pin the palette open when active
	/// </summary>
	public bool ShouldQuickPinWhenActive
	{
		get { return _shouldQuickPinWhenActive; }
		set { _shouldQuickPinWhenActive = value; }
	}

	/// <summary>
	/// If the tool should be disabled when selected.  If not the tools must be 
	/// chosen such that exclusivity isn't a problem.
	/// </summary>
	public bool ShouldDisableOnSelect
	{
		get { return this._shouldDisableOnSelect; }
		set { this._shouldDisableOnSelect = value; }
	}

	/// <summary>
	/// If the tool should grow the palette when activated.
	/// </summary>
	public bool ShouldGrowPaletteWidth
	{
		get { return this._shouldGrowPaletteWidth; }
		set { this._shouldGrowPaletteWidth = value; }
	}
}
