using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ToolPalette is a UI container that will attach, arrange, and and make available a set of tools for users to interact with.
/// Each tool will determine if it warrants an available button (e.g. size is only in stage 2), relocation, etc, which will
/// then be managed by the ToolPalette later.  This allows us to define features at a higher level, despite having different
/// requirements on the lower level (e.g. size tool shows up only in stage 2, but shows a slider in view mode, not entry mode).
/// </summary>
public class ToolPalette : PinnablePanel
{
	#region Inspector Properties
	public Text TitleText;
	public GridLayoutGroup ButtonGroup;
	public RectTransform ToolArea;
	public Image PanelBackground;
	public Button CloseButton;
	#endregion

	#region Private Member Data
	/// <summary>
	/// Whether to scale all cells with the largest button dimensions
	/// </summary>
	private bool _growCellsToFit = false;

	/// <summary>
	/// The maximum number of columns we would like the menu to be
	/// </summary>
	private int _maxCols = int.MaxValue;

	/// <summary>
	/// A collection of tools we are interested in supporting for display
	/// </summary>
	private List<ToolBase> _tools = new List<ToolBase>();

	/// <summary>
	/// A collection of tools that will be docking left/Right
	/// </summary>
	private List<ToolBase> _dockedTools = new List<ToolBase>();

	/// <summary>
	/// The initial tool to activate when we arrive
	/// </summary>
	private ToolBase _initialTool;

	/// <summary>
	/// The tool currently being displayed
	/// </summary>
	private ToolBase _activeTool;
	#endregion

	#region Public Member Properties
	/// <summary>
	/// Returns an existing panel of type T if one is found; otherwise it instantiates the palette
	/// prefab and adds T to it.
	/// </summary>
	public static T Create<T>(bool showPalette = true) where T : MonoBehaviour
	{
		// Try to find an existing one first - this will allow users of tools to simply call some API version
		//  followed by UpdateElement as needed...
		T instance = FindPanel<T>();
		if(instance != null)
		{
			ToolPalette paletteInstance = instance.GetComponent<ToolPalette>();

			if(showPalette)
			{
				paletteInstance.ShowPanel(true);
			}
			return instance;
		}

		// If not, then find the prefab, instantiate it, then instantiate the tool and attach it
		ToolPalette palette = LoadPanel<ToolPalette>("Tools/ToolPalette", true);

		T result = palette.gameObject.AddComponent<T>();
		if(showPalette)
		{
			palette.ShowPanel(true);
		}

		return result;
	}

	public static void ClosePalette<T>() where T: MonoBehaviour
	{
		T instance = UnitySingleton<PinnablePanelRoot>.Instance().gameObject.GetComponentInChildren<T>();
		if(instance == null)
		{
			return;
		}

		ToolPalette palette = instance.gameObject.GetComponent<ToolPalette>();
		if(palette == null)
		{
			return;
		}

		palette.ClosePanel();
	}

	public int MaxCols
	{
		get { return _maxCols; }
		set { _maxCols = value; }
	}

	public bool ShowHeader
	{
		// Getters report activeInHierarchy, so they return false while any parent is inactive,
		// even after the setter passed true.
		get { return DialogHeader.gameObject.activeInHierarchy; }
		set { DialogHeader.gameObject.SetActive(value); }
	}

	public bool ShowBackground
	{
		get { return PanelBackground.enabled; }
		set { PanelBackground.enabled = value; }
	}

	public bool ShowButtons
	{
		get { return ButtonGroup.gameObject.activeInHierarchy; }
		set { ButtonGroup.gameObject.SetActive(value); }
	}

	public string Title
	{
		get { return TitleText.text; }
		set { TitleText.text = value; }
	}

	public bool AllowPinning
	{
		get { return PinButton.gameObject.activeInHierarchy; }
		set { PinButton.gameObject.SetActive(value); }
	}

	public bool AllowClose
	{
		get { return CloseButton.gameObject.activeInHierarchy; }
		set { CloseButton.gameObject.SetActive(value); }
	}

	public bool GrowCellToFit
	{
		get { return _growCellsToFit; }
		set { _growCellsToFit = value; }
	}

	public ToolBase InitialTool
	{
		get { return _initialTool; }
		set { _initialTool = value; }
	}
	#endregion

	#region Events
	public event System.Action LeaveEvent;
	protected override void LeavePanel()
	{
		if(LeaveEvent != null)
		{
			LeaveEvent();
		}
	}
	#endregion

	#region Public Member Functions
	/// <summary>
	/// Tools added after Start are never parented or given button listeners, because that wiring
	/// happens only in Start.
	/// </summary>
	public T AddTool<T>() where T: ToolBase
	{
		T tool = ToolBase.LoadTool<T>(this, true);
		_tools.Add(tool);

		return tool;
	}

	public override void Start()
	{
		base.Start();

		// As we add tools, we want to know the maximum size so that the strip looks seamless
		float maxWidth = 0.0f;
		float maxHeight = 0.0f;

		// Add our tools...
		foreach(ToolBase baseTool in _tools)
		{
			GameObject trackedButton = baseTool.ButtonObject;

			// Figure out what the best spot for this button and content are for this tool's layout style
			switch(baseTool.DockLocation)
			{
			// Left and right docked tools have no button, so they are skipped below and never
			// counted in cell sizing.
			case ToolBase.ToolDock.Left:
			case ToolBase.ToolDock.Right:
				// Don't display the button - we'll deal with that in a special way
				trackedButton.SetActive(false);

				// Setup the content to sit in a special area, independet of the palette
				baseTool.transform.SetParent(ToolArea.transform.parent, false);

				// Remember it so that we can setup the active tool
				_dockedTools.Add(baseTool);
				continue;

			default:
				trackedButton.transform.SetParent(ButtonGroup.transform, false);

				// Setup the content to sit in the center of the panel
				baseTool.transform.SetParent(ToolArea.transform, false);
				break;
			}

			// Wire up the events per button
			Button b = trackedButton.GetComponent<Button>();
			if(b != null)
			{
				// A local copy gives each listener its own tool.
				ToolBase localTool = baseTool;
				b.onClick.AddListener(delegate { OnToolClicked(localTool); });
			}

			RectTransform buttonRT = trackedButton.transform as RectTransform;
			maxWidth = Mathf.Max(maxWidth, buttonRT.sizeDelta.x);
			maxHeight = Mathf.Max(maxHeight, buttonRT.sizeDelta.y);

			// Make sure that it doesn't accidentally show up
			baseTool.gameObject.SetActive(false);
		}

		// Cells take the size of the largest button, so all the buttons line up as one seamless
		// strip.
		ButtonGroup.cellSize = new Vector2(maxWidth, maxHeight);

		// If we have an initial tool to activate (automatically), do that
		if (_initialTool != null)
		{
			ActivateTool(_initialTool);
		}
		LayoutToolButtons();
	}

	public ToolBase ActiveTool
	{
		get { return _activeTool; }
	}

	private void OnToolClicked(ToolBase tool)
	{
		ActivateTool(tool);
	}

	public void ActivateTool(ToolBase tool)
	{
		// Clicking the active tool toggles it off only when ShouldDisableOnSelect is set;
		// otherwise it stays active.
		bool isSameTool = (tool != null && tool == _activeTool);

		// Don't want to clash with engine anims when pinning/unpinning
		if (!IsPinned)
		{
			if (tool == null || !tool.ShouldQuickPinWhenActive)
			{
				BumpDistance bumpDistance = GetComponent<BumpDistance>();
				if (bumpDistance != null)
				{
					bumpDistance.m_bBumpHorizontal = bumpDistance.m_bBumpVertical = true;
				}
			}
		}

		// If we already have an active tool - shut it off
		if (_activeTool != null)
		{
			if (!isSameTool || (isSameTool && _activeTool.ShouldDisableOnSelect))
			{
				// Turn off the old one
				_activeTool.gameObject.SetActive(false);
				_activeTool = null;
			}
		}

		// Did that on purpose - BrunoEntityTabs GameObject.Destory(base.gameObject) when menu is 
		//  selected...  don't want to get into a state of flux based on that..

		// If it's different, turn on the new one
		if (!isSameTool)
		{
			_activeTool = tool;
			if (_activeTool != null)
			{
				_activeTool.gameObject.SetActive(true);

				if (!IsPinned && _activeTool.ShouldQuickPinWhenActive)
				{
					BumpDistance bumpDistance = GetComponent<BumpDistance>();
					if (bumpDistance != null)
					{
						bumpDistance.m_bBumpHorizontal = bumpDistance.m_bBumpVertical = false;
					}
				}
			}
		}

		LayoutToolButtons();
	}

	/// <summary>
	/// If any tools determine if they can display, then show them and layout as needed
	/// </summary>
	public override void Update()
	{
		base.Update();

		bool reLayout = false;
		// Based on capabilities, determine which tools, if any, should be visible
		foreach (ToolBase tool in _tools)
		{
			if(tool.DockLocation == ToolBase.ToolDock.Left || tool.DockLocation == ToolBase.ToolDock.Right)
			{
				continue;
			}

			bool avail = tool.IsToolAvailable();

			// If the tool's availability changes, we'll need to re-layout because its either appearing or disappearing without a user activating it
			reLayout |= (tool.ButtonObject.gameObject.activeInHierarchy != avail);

			// If it's available, they might not allow it to be activated
			tool.ButtonObject.gameObject.SetActive(avail);

			if (avail)
			{
				Button b = tool.ButtonObject.GetComponent<Button>();
				if (b != null)
				{
					bool interactive = tool.IsButtonEnabled();

					// If the tool goes from active to not, deselect it so that we don't still show the tool
					if (!interactive && _activeTool == tool)
					{
						// A tool that becomes non-interactive, or unavailable below, is
						// deactivated so its panel is not left showing.
						ActivateTool(null);
					}

					b.SetInteractable(interactive);
				}
			}
			else
			{
				// Hide it, deselect it if active
				if (_activeTool == tool)
				{
					ActivateTool(null);
				}
			}
		}

		// If any changes, need to recalc button sizes/layout
		if(reLayout)
		{
			LayoutToolButtons();
		}
	}
	#endregion

	#region Private Member Functions
	private void LayoutToolButtons()
	{
		// How many tools are available
		int countActive = _tools.Where(t => t.IsToolAvailable()).Count();

		// Given the number desired per row, how much do we actually have access to
		int numCols = Math.Min(countActive, _maxCols);
		// With no tools this avoids dividing by zero and keeps at least a one-by-one grid.
		if (numCols == 0)
		{
			numCols = 1;
		}
		int rows = countActive / numCols;
		// This is ceiling division: 5 tools with MaxCols 3 give 2 rows.
		int numRows = (rows + ((countActive % numCols) == 0 ? 0 : 1));
		numRows = numRows == 0 ? 1 : numRows;

		float targetWidth = numCols;

		// Given the padding + size, determine the final dimensions of the button group
		float buttonGroupWidth = targetWidth * ButtonGroup.cellSize.x + (targetWidth - 1) * ButtonGroup.spacing.x + ButtonGroup.padding.horizontal + 10;
		float buttonGroupHeight = numRows * ButtonGroup.cellSize.y + (numRows - 1) * ButtonGroup.spacing.y + ButtonGroup.padding.vertical + 40;

		buttonGroupWidth = Mathf.Max(buttonGroupWidth, 300);

		// Make the panel bigger to accomodate the length
		if (_activeTool != null)
		{
			float height = ((_activeTool.transform as RectTransform).sizeDelta.y);
			float width = ((_activeTool.transform as RectTransform).sizeDelta.x);

			buttonGroupHeight += height;

			if (_activeTool.ShouldGrowPaletteWidth)
			{
				buttonGroupWidth = Mathf.Max(buttonGroupWidth, width);
			}

			float positionOffsetX = 0.0f;
			switch (_activeTool.Align)
			{
				case ToolBase.ToolAlignment.Left:
					// Shifts the content by half the width difference so its left edge lines up
					// with the panel.
					positionOffsetX = (width - buttonGroupWidth) / 2f;
					break;
				case ToolBase.ToolAlignment.Center:
					// Nothing to do here - for now
					break;
				case ToolBase.ToolAlignment.Expand:
					// Takes up as much space as the rest of the panel requires
					(_activeTool.transform as RectTransform).sizeDelta = new Vector2(buttonGroupWidth, height);
					break;
			}

			// Always need to move this up though... so it's covering the top of the panel,
			ToolArea.anchoredPosition3D = new Vector3(positionOffsetX, (height / 2f), ToolArea.anchoredPosition3D.z);
		}

		// Adjust the overall panel to be top aligned, cover bottom of our stuff up until
		// highlight, so that we can look like a smmoth drop
		(transform as RectTransform).sizeDelta = new Vector2(buttonGroupWidth, buttonGroupHeight);

		_LayoutDockedTools();
	}

	private void _LayoutDockedTools()
	{
		if (_dockedTools.Count == 0)
		{
			return;
		}

		// Existing information
		Vector2 sz = (transform as RectTransform).sizeDelta;
		// Docked tools double the palette width; the docked content fills the left half and the
		// buttons move to the right.
		Vector2 newSz = new Vector2(sz.x * 2, sz.y);

		// The original work panel is shifted by half its width
		ToolArea.anchoredPosition = new Vector2(sz.x / 2f, ToolArea.anchoredPosition.y);
		RectTransform btnGroup = ButtonGroup.transform as RectTransform;
		btnGroup.offsetMin = new Vector2(5 + sz.x, btnGroup.offsetMin.y);

		// Setup the actual content
		foreach(ToolBase tool in _dockedTools)
		{
			// These don't have a button, but they do have content that we need to position... roughly
			RectTransform trt = tool.transform as RectTransform;
			// 40 matches the header allowance in the height computed in LayoutToolButtons.
			trt.sizeDelta = new Vector2(sz.x, sz.y - 40);
			trt.anchoredPosition = new Vector2(-sz.x / 2f, ToolArea.anchoredPosition.y - trt.sizeDelta.y / 2f);
		}

		// Finally adjust the root of the palette to look nice...
		(transform as RectTransform).sizeDelta = newSz;
	}

	protected override PRIROVEXRaycastHit? _HitTestCursor(Ray oRay)
	{
		m_nHitTestType = HITTEST_TYPE.UIPanel;
		PRIROVEXRaycastHit? oResult = base._HitTestCursor(oRay);

		// If there was no UI hit (via UI coodinate space or PRIROVEXRaycastHit) and we have a tool with a physics collider - make it interactive
		if(!UnitySingleton<CursorManager>.Instance().IsUIHit && _activeTool != null && _activeTool.ShouldQuickPinWhenActive)
		{
			m_nHitTestType = HITTEST_TYPE.Model;

			// See if the tool wants to override the hit details (for instance snap it to a grid, turn specific subpanels on/off, etc)
			oResult = _activeTool.OverrideRaycastHit(base._HitTestCursor(oRay));
		}

		return oResult;
	}
	#endregion
}
