/*
 * Drives the scale tool for one attached model, through a preset ratio list, typed numerator and
 * denominator fields, a drag gesture, and per-axis controllers with an on-model gizmo. Attach must
 * run first: it stores the model holder, fills the preset list, wires every UI event and opens the
 * preset panel. While a model is attached, Update feeds _ProcessGestures, which records the
 * starting scale on press, rescales on each drag frame and ends the drag on release. Every scale
 * change goes through the static SetModelScale or SetModelScaleFull, which also move the model so
 * the point at the model offset keeps its place, and then refreshes the label, fields and axis
 * controllers. A static reference to the enabled panel lets ApplyScaleDelta apply only the axes
 * picked in the manual panel.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

public class ScaleModelTab : TabItemBase
{
    public Text ScaleLabel;
    public DropdownControl ScaleOptionsDropdown;
    public NumPadInputField Scale1;
    public NumPadInputField Scale2;
    public Text Scale1Unit;
    public Text Scale2Unit;
    public TabItemButton PresetTabButton;
    public TabItemButton CustomTabButton;
    public TabItemButton ManualTabButton;

    public AxisController XScale;
    public AxisController YScale;
    public AxisController ZScale;
    public GameObject ScaleGizmoPrefab;
    public GameObject ManualPanel;
    public GameObject PresetPanel;
    public GameObject CustomScalePanel;

    public const float MinScaleValue = 0.0001f;
    public const float MaxScaleValue = 100;

    /// <summary>
    /// Drag sensitivity: the vertical finger travel is multiplied by this before it becomes a
    /// relative scale change.
    /// </summary>
    protected float m_nScaleFactor = 4;

    /// <summary>
    /// Uniform scale when the drag started; read on every drag frame and cleared when the drag
    /// ends.
    /// </summary>
    protected Nullable<float> m_nStartingScale = null;

    protected BrunoModelHolder _modelHolder;
    protected ScaleGizmo _scaleGizmo;
    // From the model's pivot to the centre of its bounds, in the model's space
    private Vector3 _modelOffset;
    // The model's per-axis scale and the hit point when a drag started; null while not dragging
    private Vector3? m_nStartingScaleManual;
    private Vector3? m_oStartPosition;

    /// <summary>
    /// Unit names for the two custom scale fields; each entry of _unitScales below is the size in
    /// meters of the unit at the same index, so both arrays must keep the same order and length.
    /// </summary>
    private string[] _availableUnits = new string[] { "Inches", "Feet", "Meters", "cm", "mm" };

    // https://en.wikipedia.org/wiki/List_of_unit_conversion_factors#Length

    private double[] _unitScales = new double[] {
        0.0254,
        0.3048,
        1,
        0.01,
        0.001
    };

    /// <summary>
    /// Set in OnEnable and cleared in OnDisable, so it is non-null only while a scale panel is
    /// enabled; the static ApplyScaleDelta reads the axis choice from it.
    /// </summary>
    private static ScaleModelTab _activePanel;

    public static bool IsPanelActive
    {
        get { return _activePanel != null; }
    }

    /// <summary>
    /// Builds the gizmo from its prefab once and keeps it hidden until the manual panel is shown.
    /// </summary>
    void Awake()
    {
        TabTitle = SM.T("Scale", "Title to indicate the active tool is the scale tool");
		_scaleGizmo = GameObject.Instantiate(ScaleGizmoPrefab).GetComponent<ScaleGizmo>();
		_scaleGizmo.gameObject.SetActive(false);
    }

    /// <summary>
    /// Recomputes the model offset on each selection, because the model's bounds may have changed
    /// since the last time. OnEnable is called directly to refresh the label, show the gizmo if the
    /// manual panel is open and register this panel as active.
    /// </summary>
    public override void OnTabSelected(ITabItem previousTab)
    {
        AnalyticsManager.RecordScreen("ScaleTab");
        _modelOffset = GetModelOffset(_modelHolder);
        _UpdateScaleGizmo();
        OnEnable();
    }

    /// <summary>
    /// Places the gizmo at the rotate object's position plus that object's rotation applied to
    /// RotateModelTab's model offset, copies the rotation, then parents it with world position
    /// kept, so it follows the model from then on.
    /// </summary>
    void _UpdateScaleGizmo()
    {
       var modelGizmoTransform = _modelHolder.GetRotateGameObject().transform;
       _scaleGizmo.transform.position = modelGizmoTransform.position + modelGizmoTransform.rotation * RotateModelTab.GetModelOffset(_modelHolder);
       _scaleGizmo.transform.rotation = modelGizmoTransform.rotation;
       _scaleGizmo.transform.SetParent(modelGizmoTransform, true);
    }

    /// <summary>
    /// Uses the bounds centre with y set to 0, so the anchor lies on the bounds' base height. If
    /// the model supplies a non-null insertion point, that point replaces the centre, y included.
    /// </summary>
    public static Vector3 GetModelOffset(BrunoModelHolder modelHolder)
    {
        var bound = modelHolder.GetBoundBox().Bound;

        var offset = bound.center;
        offset.y = 0;
        if (modelHolder.GetModel() is IInsertionPointProvider)
        {
            Vector3? insertionPoint = (modelHolder.GetModel() as IInsertionPointProvider).InsertionPoint;
			if (insertionPoint != null)
            {
                offset = (Vector3)insertionPoint;
            }
        }

        return offset;
    }

    /// <summary>
    /// Closing the keyboard first keeps a half-typed value from being left open after the tab is
    /// hidden.
    /// </summary>
    public override void OnTabDeselected(ITabItem newTab)
    {
        _CloseKeyboard();
        OnDisable();
    }

    void OnDisable()
    {
        if (_scaleGizmo != null)
        {
            _scaleGizmo.gameObject.SetActive(false);
        }

        _activePanel = null;
    }

    void OnEnable()
    {
        _UpdateScaleLabel();
        
        if (_scaleGizmo != null && ManualPanel.activeInHierarchy)
        {
            _scaleGizmo.gameObject.SetActive(true);
        }

        _activePanel = this;
    }

    void OnDestroy()
    {
        _CloseKeyboard();

        if (_scaleGizmo != null)
        {
            GameObject.Destroy(_scaleGizmo.gameObject);
            _scaleGizmo = null;
        }
    }

    void _CloseKeyboard()
    {
        Scale1.CloseKeyboard();
        Scale2.CloseKeyboard();
    }
    
	/// <summary>
	/// A null holder returns at once and leaves everything unchanged. The listeners are added here
	/// and not in Awake, because the handlers need _modelHolder. The last call opens the preset
	/// panel, which also hides the gizmo.
	/// </summary>
	public void Attach(BrunoModelHolder oModelHolder)
	{
        if (oModelHolder == null)
        {
            return;
        }

        _modelHolder = oModelHolder;

		_UpdateScaleGizmo();
        UpdateScaleOptions();
        _UpdateScaleLabel();

        Scale1.onEndEdit.AddListener(OnScale1Changed);
        Scale2.onEndEdit.AddListener(OnScale2Changed);

        Scale1.onKeyboardShown.AddListener(OnScale1Shown);
        Scale2.onKeyboardShown.AddListener(OnScale2Shown);
        
        ScaleOptionsDropdown.DropdownChangedEvent += ScaleOptionsDropdown_DropdownChangedEvent;

        PresetTabButton.OnClick += PresetTabButton_OnClick;
        CustomTabButton.OnClick += CustomTabButton_OnClick;
        ManualTabButton.OnClick += ManualTabButton_OnClick;

        PresetTabButton_OnClick();
	}


    /// <summary>
    /// The panel's visibility and the button's theme are switched together, so the tab bar
    /// highlight always matches the visible panel.
    /// </summary>
    void DeactivateTab(TabItemButton itemButton, GameObject itemGO)
    {
        itemGO.SetActive(false);
        itemButton.BackgroundTheme = ActiveTheme.ThemeElement.TabBarBackground;
        itemButton.ForegroundTheme = ActiveTheme.ThemeElement.TabBarForeground;
    }

    void ActivateTab(TabItemButton itemButton, GameObject itemGO)
    {
        itemGO.SetActive(true);
        itemButton.BackgroundTheme = ActiveTheme.ThemeElement.TabBarSelectedBackground;
        itemButton.ForegroundTheme = ActiveTheme.ThemeElement.TabBarSelectedForeground;
    }

    private void CustomTabButton_OnClick()
    {
        DeactivateTab(PresetTabButton, PresetPanel);
        DeactivateTab(ManualTabButton, ManualPanel);

        ActivateTab(CustomTabButton, CustomScalePanel);
        if (_scaleGizmo != null)
        {
            _scaleGizmo.gameObject.SetActive(false);
        }
    }

    private void PresetTabButton_OnClick()
    {
        DeactivateTab(ManualTabButton, ManualPanel);
        DeactivateTab(CustomTabButton, CustomScalePanel);

        ActivateTab(PresetTabButton, PresetPanel);
        if (_scaleGizmo != null)
        {
            _scaleGizmo.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The axis controllers are refreshed from the model before the panel shows, so they never show
    /// stale values.
    /// </summary>
    private void ManualTabButton_OnClick()
    {
        DeactivateTab(CustomTabButton, CustomScalePanel);
        DeactivateTab(PresetTabButton, PresetPanel);

        ActivateTab(ManualTabButton, ManualPanel);

        _UpdateManualScale();

        _scaleGizmo.gameObject.SetActive(true);
    }

    public override bool IsToolAvailable()
    {
        return (RoomManager.Instance().Mode == RoomManager.RoomMode.ExploreMode);
    }

    public override bool IsButtonEnabled()
    {
        return RemoteRegistrationManager.Instance().CanMoveAround;
    }

    void Start ()
    {
    }
    
    MainWindowPanel _mainWindow;
    /// <summary>
    /// Gestures are ignored until a model is attached and while the parent main window is doing its
    /// own transform. The window is looked up lazily and again on each frame while none is found.
    /// </summary>
    void Update()
    {
        if(_modelHolder == null) return;

        if (_mainWindow == null)
        {
            _mainWindow = GetComponentInParent<MainWindowPanel>();
        }

        if(_mainWindow == null || _mainWindow.IsTransforming) return;

        _ProcessGestures();
    }

    /// <summary>
    /// On a touch screen with a finger down, the first touch position is scaled by the screen
    /// height in inches, the inch-to-meter factor and 0.05, then divided by m_nScaleFactor;
    /// _ProcessGestures later multiplies the delta by that same factor, so for touch it cancels. In
    /// all other cases the input manager's finger position is used as is.
    /// </summary>
    Nullable<Vector3> GetFingerPosition()
    {
        Vector3? oFinger = InputManager.Instance().GetFingerPosition();

        if (InputManager.Instance().IsTouchScreen)
        {
            if (InputManager.Instance().IsFingerDown())
            {
                oFinger = 
                    (Screen.height / Screen.dpi) * 
                    InputManager.Instance().GetFirstTouchPosition() * DimensionUtils.InchesToMeters * 0.05f / m_nScaleFactor;
            }
        }
        return oFinger;
    }

	/// <summary>
	/// Does nothing while multi-touch gestures are on. A press that misses the UI records the start
	/// state, a release ends the drag, and frames with no drag in progress return. Any other frame
	/// is a drag step: the vertical delta times m_nScaleFactor is a relative change. For example, a
	/// start scale of 0.5 and a rise of 0.1 give 0.1 × 4 = 0.4 and 0.5 + 0.5 × 0.4 = 0.7, clamped
	/// to [MinScaleValue, MaxScaleValue].
	/// </summary>
	protected virtual void _ProcessGestures()
	{
        if (InputManager.Instance().EnableMultiTouchGestures)
        {
            return;
        }
        
		if(InputManager.Instance().IsFingerPressed() &&
			!CursorManager.Instance().IsUIHit)
		{
            AnalyticsManager.StartEvent("ScaleModel");

            m_nStartingScale = _modelHolder.GetModelScale();
            m_nStartingScaleManual = _modelHolder.GetModelScaleFull();
            m_oStartPosition = GetFingerPosition();

            _modelHolder.BeginScalingOperation();
		}
		else if(InputManager.Instance().IsFingerReleased())
		{
			_EndDrag();
		}
		else if(m_oStartPosition == null)
		{
			return;
		}
		else
		{
            var fingerPosition = GetFingerPosition();
            // A lost finger position ends the drag at once, so the code below never reads .Value
            // from a null position.
            if (fingerPosition == null)
            {
                _EndDrag();
                return;
            }

            float nScale = (fingerPosition.Value.y - m_oStartPosition.Value.y);
			nScale *= m_nScaleFactor;
            float nNewScale = m_nStartingScale.Value + m_nStartingScale.Value * nScale;

			nNewScale = Mathf.Clamp(nNewScale, MinScaleValue, MaxScaleValue);

            if (ManualPanel.activeInHierarchy)
            {
                // Only the active axes change, because inactive axes get a zero mask and keep
                // their starting value. With X active, a start of (1,2,1) and nScale 0.5 give
                // (1.5,2,1).
                Vector3 nNewScaleManual = m_nStartingScaleManual.Value + (Vector3Utils.ComponentMultiply(m_nStartingScaleManual.Value, GetActiveAxes() * nScale));
                nNewScaleManual.x = Mathf.Clamp(nNewScaleManual.x, MinScaleValue, MaxScaleValue);
                nNewScaleManual.y = Mathf.Clamp(nNewScaleManual.y, MinScaleValue, MaxScaleValue);
                nNewScaleManual.z = Mathf.Clamp(nNewScaleManual.z, MinScaleValue, MaxScaleValue);

                _SetModelScaleFull(nNewScaleManual);
            }
            else
            {
                // The uniform scale goes through the text form, so the value the holder gets is
                // exactly what the label will show.
                _SetModelScale(ScaleUtils.ScaleFloatToText(nNewScale));
            }
		}
    }

    /// <summary>
    /// Multiplies the current scale by nNewScale. When no panel is active or its manual panel is
    /// hidden, the multiplier applies to every axis. Otherwise inactive axes get a factor of 1, so
    /// with only X active and nNewScale 1.2 the multiplier is (1.2,1,1). The label is refreshed
    /// only if a panel is active.
    /// </summary>
    public static void ApplyScaleDelta(float nNewScale, BrunoModelHolder modelHolder, Vector3 modelOffset)
    {
        if (_activePanel == null || !_activePanel.ManualPanel.activeInHierarchy)
        {
            SetModelScaleFull(modelHolder.GetModelScaleFull() * nNewScale,modelHolder,modelOffset);
        }
        else
        {
            Vector3 nNewScaleManual = _activePanel.GetInActiveAxes() + (_activePanel.GetActiveAxes() * nNewScale);
            Vector3 result = Vector3Utils.ComponentMultiply(modelHolder.GetModelScaleFull(), nNewScaleManual);
            SetModelScaleFull(result,modelHolder,modelOffset);

        }

        if (_activePanel != null)
        {
            _activePanel._UpdateScaleLabel();
        }
    }

    /// <summary>
    /// The old and new scales are read back from the holder, so the shift uses the scale it really
    /// applied. The model then moves by its rotation times offset × (old − new), which keeps the
    /// world point at the scaled, rotated offset fixed. For example, an offset of (1,0,0) scaled
    /// from 1 to 2 moves the model by −1 along its own x.
    /// </summary>
    public static void SetModelScale(string newScale,BrunoModelHolder modelHolder, Vector3 modelOffset)
    {
        float oldScale = modelHolder.GetModelScale();
        modelHolder.SetModelScale(newScale,false);
        float currentScale = modelHolder.GetModelScale();

        modelHolder.SetModelPosition(modelHolder.GetModelPosition() + (modelHolder.GetModelRotation() * (modelOffset * (oldScale - currentScale))), false);
    }

    /// <summary>
    /// Works per axis like SetModelScale: each offset component is multiplied by the change in that
    /// axis's scale before it is rotated and added to the position.
    /// </summary>
    public static void SetModelScaleFull(Vector3 newScale, BrunoModelHolder modelHolder, Vector3 modelOffset)
    {
        Vector3 oldScale = modelHolder.GetModelScaleFull();
        modelHolder.SetModelScaleFull(newScale);
        Vector3 currentScale = modelHolder.GetModelScaleFull();

        modelHolder.SetModelPosition(modelHolder.GetModelPosition() + (modelHolder.GetModelRotation() * Vector3Utils.ComponentMultiply(modelOffset, oldScale - currentScale)), false);
    }

    protected virtual void _SetModelScale(string newScale)
    {
        SetModelScale(newScale, _modelHolder, _modelOffset);
		_UpdateScaleLabel();
    }

    protected virtual void _SetModelScaleFull(Vector3 newScale)
    {
        SetModelScaleFull(newScale,_modelHolder, _modelOffset);
        _UpdateScaleLabel();
    }

    /// <summary>
    /// The label takes the holder's scale text. The dropdown selection follows it, and a ratio that
    /// is not a preset gives an index of −1. The numerator and denominator fields and the axis
    /// controllers are filled from the same text, so all views agree.
    /// </summary>
    protected virtual void _UpdateScaleLabel()
    {
        if(_modelHolder == null || ScaleLabel == null)
        {
            return;
        }

        string scaleText = _modelHolder.GetModelScaleText();
        ScaleLabel.text = scaleText;

        int newIndex = Array.IndexOf(ScaleOptionsDropdown.Options, ScaleLabel.text);
        if (newIndex != ScaleOptionsDropdown.CurrentSelection)
        {
            ScaleOptionsDropdown.SetCurrentSelection(newIndex);
            ScaleOptionsDropdown.ShowDropdown();
        }

        Scale1.text = ScaleUtils.GetNumUI(scaleText);
        Scale2.text = ScaleUtils.GetDenomUI(scaleText, Scale2.MaxLength);

        _UpdateManualScale();
    }

    /// <summary>
    /// Each option string is passed straight to _SetModelScale when picked, so it must be in the
    /// ratio form that the holder's SetModelScale accepts.
    /// </summary>
    void UpdateScaleOptions()
    {
        ScaleOptionsDropdown.Options = new string[] {
                "1:1",
                "1:5",
                "1:20",
                "1:50",
                "1:100",
                "1:200"
            };
        ScaleOptionsDropdown.ShowDropdown();
    }

	/// <summary>
	/// The analytics event and the holder's scaling operation are always closed. The drag state is
	/// cleared and the anchor saved only when a drag was in progress; after the clear,
	/// _ProcessGestures returns early until the next press.
	/// </summary>
	protected virtual void _EndDrag()
	{
        AnalyticsManager.EndEvent("ScaleModel");
        _modelHolder.EndScalingOperation();

        if(m_oStartPosition == null)
		{
			return;
		}

        m_oStartPosition = null;
        m_nStartingScale = null;
        _modelHolder.SaveAnchorOffset();
    }

	public virtual void OnLabelClick()
	{
	}

    int GetUnitIndex(string unit)
    {
        return Array.FindIndex(_availableUnits, u => u == unit);
    }

    /// <summary>
    /// Moves the text to the next unit and wraps after the last, so "mm" goes to "Inches". An
    /// unknown name has index −1, which also gives "Inches".
    /// </summary>
    void SetNextUnitIndex(Text itemText)
    {
        itemText.text = _availableUnits[(GetUnitIndex(itemText.text) + 1) % _availableUnits.Length];
    }

    double GetUnitScale(Text itemText)
    {
        return _unitScales[GetUnitIndex(itemText.text)];
    }

    /// <summary>
    /// The size of the first field's unit divided by the second's, both in meters; Inches over Feet
    /// gives 0.0254 / 0.3048 ≈ 0.0833.
    /// </summary>
    float GetUnitScale()
    {
        return (float)(GetUnitScale(Scale1Unit) / GetUnitScale(Scale2Unit));
    }

    public void OnScale1Unit()
    {
        SetNextUnitIndex(Scale1Unit);
    }

    public void OnScale2Unit()
    {
        SetNextUnitIndex(Scale2Unit);
    }

    void ScaleOptionsDropdown_DropdownChangedEvent(int newIndex, string newOption)
    {
        // An empty option is ignored, so clearing the dropdown never sends an empty scale to the
        // model.
        if (string.IsNullOrEmpty(newOption))
        {
            return;
        }

        AnalyticsManager.RecordEvent("SelectScale", newOption);

        _SetModelScale(newOption);
    }

    /// <summary>
    /// Highlights the field whose keyboard just opened and sets the other one back to the normal
    /// list background.
    /// </summary>
    void OnScale1Shown()
    {
        Scale2.GetComponent<ThemeObject>().SetElementType(ActiveTheme.ThemeElement.ListContentBackground);
        Scale1.GetComponent<ThemeObject>().SetElementType(ActiveTheme.ThemeElement.TabBarSelectedBackground);
    }

    void OnScale2Shown()
    {
        Scale1.GetComponent<ThemeObject>().SetElementType(ActiveTheme.ThemeElement.ListContentBackground);
        Scale2.GetComponent<ThemeObject>().SetElementType(ActiveTheme.ThemeElement.TabBarSelectedBackground);
    }

    /// <summary>
    /// Empty text, text that does not parse and values at or below MinScaleValue all restore the
    /// numerator from the current label. Otherwise the new numerator is joined with the current
    /// denominator, and the result must also fall within [MinScaleValue, MaxScaleValue] before it
    /// is applied.
    /// </summary>
    void OnScale1Changed(string newValue)
    {
        Scale1.GetComponent<ThemeObject>().SetElementType(ActiveTheme.ThemeElement.ListContentBackground);

        float newX = 0;
        if(newValue.Length == 0 || !float.TryParse(newValue,out newX) || newX <= MinScaleValue)
        {
            Scale1.text = ScaleUtils.GetNumUI(ScaleLabel.text);
            return;
        }

        string scale = ScaleUtils.BuildScale(newValue, Scale2.text);                     
        float scaleValue = ScaleUtils.ScaleTextToFloat(scale);
        if (scaleValue < MinScaleValue || scaleValue > MaxScaleValue)
        {
            Scale1.text = ScaleUtils.GetNumUI(ScaleLabel.text);
            return;
        }

        _SetModelScale(scale);
        AnalyticsManager.RecordEvent("SetCustomScale", ScaleLabel.text);
    }

    /// <summary>
    /// Works like OnScale1Changed for the denominator: invalid input restores the denominator from
    /// the label, and a valid value is joined with the current numerator and range-checked before
    /// it is applied.
    /// </summary>
    void OnScale2Changed(string newValue)
    {
        Scale2.GetComponent<ThemeObject>().SetElementType(ActiveTheme.ThemeElement.ListContentBackground);

        float newY = 0;
        if (newValue.Length == 0 || !float.TryParse(newValue, out newY) || newY <= MinScaleValue)
        {
            Scale2.text = ScaleUtils.GetDenomUI(ScaleLabel.text, Scale2.MaxLength);
            return;
        }

        string scale = ScaleUtils.BuildScale(Scale1.text, newValue);
        float scaleValue = ScaleUtils.ScaleTextToFloat((scale));
        if (scaleValue < MinScaleValue || scaleValue > MaxScaleValue)
        {
            Scale2.text = ScaleUtils.GetDenomUI(ScaleLabel.text, Scale2.MaxLength); 
            return;
        }

        _SetModelScale(scale);
        AnalyticsManager.RecordEvent("SetCustomScale", ScaleLabel.text);
    }

    public void CloseCustomScalePanel()
    {
        CustomScalePanel.SetActive(false);
    }

    public void OnCustomScalePanel()
    {
        CustomScalePanel.SetActive(true);
    }

    /// <summary>
    /// YScale drives the vector's z component and ZScale its y component, the same pairing
    /// _UpdateManualScale and _ApplyManualScale use with the model scale.
    /// </summary>
    Vector3 GetActiveAxes()
    {
        return new Vector3(XScale.Active ? 1 : 0, ZScale.Active ? 1 : 0, YScale.Active ? 1 : 0);
    }

    /// <summary>
    /// The exact complement of GetActiveAxes: each component is 1 where that mask is 0, so adding
    /// the two always gives (1,1,1).
    /// </summary>
    Vector3 GetInActiveAxes()
    {
        return new Vector3(XScale.Active ? 0 : 1, ZScale.Active ? 0 : 1, YScale.Active ? 0 : 1);
    }

    /// <summary>
    /// Each controller shows the reciprocal of its axis scale, so an axis scale of 0.5 shows as 2.
    /// Both the value and the initial value are set, so the controllers start from the current
    /// scale.
    /// </summary>
    void _UpdateManualScale()
    {
        Vector3 scale = _modelHolder.GetModelScaleFull();

        XScale.AxisValue = 1/scale.x;
        XScale.InitialValue = 1 / scale.x;

        YScale.AxisValue = 1 / scale.z;
        YScale.InitialValue = 1 / scale.z;
        
        ZScale.AxisValue = 1 / scale.y;
        ZScale.InitialValue = 1 / scale.y;
    }

    /// <summary>
    /// A zero in a controller is refused with a toast and reset to the current value, so the
    /// reciprocal below never divides by zero. Each reciprocal is clamped, so a value of 50 gives
    /// 0.02. The scale is set directly on the holder, without the position shift that
    /// SetModelScaleFull applies, and the controllers are then re-synced to the stored scale.
    /// </summary>
    void _ApplyManualScale()
    {
        Vector3 scale = _modelHolder.GetModelScaleFull();
        if(XScale.AxisValue == 0)
        {
            StatusPanelManager.Toast(SM.T("Scale cannot be zero"), Color.black, 3f);
            XScale.AxisValue = (1 / scale.x);
        }
        if (YScale.AxisValue == 0)
        {
            StatusPanelManager.Toast(SM.T("Scale cannot be zero"), Color.black, 3f);
            YScale.AxisValue = (1 / scale.z);
        }

        if(ZScale.AxisValue == 0)
        {
            StatusPanelManager.Toast(SM.T("Scale cannot be zero"), Color.black, 3f);
            ZScale.AxisValue = (1 / scale.y);
        }

        Vector3 newScale = new Vector3(Mathf.Clamp(1 / XScale.AxisValue, MinScaleValue, MaxScaleValue),
                                             Mathf.Clamp(1 / ZScale.AxisValue, MinScaleValue, MaxScaleValue),
                                             Mathf.Clamp(1 / YScale.AxisValue, MinScaleValue, MaxScaleValue));
        _modelHolder.SetModelScaleFull(newScale);
        _UpdateManualScale();
    }

    /// <summary>
    /// Copies the axis toggles to the gizmo without remapping, so the gizmo's Y and Z flags follow
    /// the YScale and ZScale controllers.
    /// </summary>
    void _UpdateGizmoWithAxis()
    {
        _scaleGizmo.XAxisActive = XScale.Active;
        _scaleGizmo.YAxisActive = YScale.Active;
        _scaleGizmo.ZAxisActive = ZScale.Active;
    }

    public void OnXScaleUpdated(float newScale)
    {
        _ApplyManualScale();
    }

    public void OnYScaleUpdated(float newScale)
    {
        _ApplyManualScale();
    }

    public void OnZScaleUpdated(float newScale)
    {
        _ApplyManualScale();
    }

    public void OnXScaleActivated(bool value)
    {
        _UpdateGizmoWithAxis();
    }

    public void OnYScaleActivated(bool value)
    {
        _UpdateGizmoWithAxis();
    }

    public void OnZScaleActivated(bool value)
    {
        _UpdateGizmoWithAxis();
    }
}
