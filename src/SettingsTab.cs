/*
 * Runs the settings tab: it keeps the display units, the automatic immersive or tabletop choice
 * and a real-world scale calibration in RoomSettings, saving after each change. The calibration is
 * a percentage applied as a uniform localScale on the model holder's transform, so
 * ShowPanelForModel must be given the holder before any calibration handler runs. The automatic
 * calibration moves the model's current scale into that percentage and then resets the model to
 * 1:1.
 */
using UnityEngine;
using UnityEngine.UI;

public class SettingsTab : TabItemBase
{
    public DropdownControl DimensionUnits;
    public NumPadInputField CalibrationValue;
    public Toggle AutoSelectImmersiveOrTabletop;
    public GameObject CalibrationControls;

    private BrunoModelHolder _modelHolder;
    /// <summary>
    /// The step for the plus and minus calibration buttons, in percentage points.
    /// </summary>
    private const float AdjustmentValue = .05f;

    public void ShowPanelForModel(BrunoModelHolder modelHolder)
    {
        _modelHolder = modelHolder;
    }

    // Use this for initialization
    void Start ()
    {
        DimensionUnits.SetCurrentSelection(GetIndexFromUnits(RoomSettings.Instance().DimensionUnits));
        DimensionUnits.DropdownChangedEvent += DimensionUnits_DropdownChangedEvent;

        AutoSelectImmersiveOrTabletop.isOn = RoomSettings.Instance().AutoSelectImmersiveOrTabletop;
        AutoSelectImmersiveOrTabletop.onValueChanged.AddListener(val =>
        {
            AnalyticsManager.RecordEvent("SettingsAutoSelect", val.ToString());
            RoomSettings.Instance().AutoSelectImmersiveOrTabletop = val;
            RoomSettings.Instance().Save();
        }
        );

        _UpdateCalibrationDisplay();
        CalibrationControls.SetActive(false);
    }

    /// <summary>
    /// Saves the chosen units. When the app runs embedded, the units are also passed to the host.
    /// </summary>
    void DimensionUnits_DropdownChangedEvent(int newIndex, string newOption)
    {
        AnalyticsManager.RecordEvent("SettingsUnits", newOption);

        RoomSettings.Instance().DimensionUnits = GetUnitsFromIndex(newIndex);
        RoomSettings.Instance().Save();
        
        if (EmbeddedHelper.IsEmbedded)
        {
            EmbeddedHelper.SetModelUnits(RoomSettings.Instance().DimensionUnits);
        }
    }

    /// <summary>
    /// The dropdown index order is Meters, Centimeters, Millimeters, Inches, Feet. This method and
    /// GetUnitsFromIndex must stay mirror images of each other; unknown values fall back to index
    /// 0, which is Meters.
    /// </summary>
    public static int GetIndexFromUnits(DimensionUtils.DisplayUnits units)
    {
        switch (units)
        {
            case DimensionUtils.DisplayUnits.Meters:
                return 0;
            case DimensionUtils.DisplayUnits.Centimeters:
                return 1;
            case DimensionUtils.DisplayUnits.Millimeters:
                return 2;
            case DimensionUtils.DisplayUnits.Inches:
                return 3;
            case DimensionUtils.DisplayUnits.Feet:
                return 4;
        }

        return 0;
    }

    public static DimensionUtils.DisplayUnits GetUnitsFromIndex(int idx)
    {
        switch (idx)
        {
            case 0:
                return DimensionUtils.DisplayUnits.Meters;
            case 1:
                return DimensionUtils.DisplayUnits.Centimeters;
            case 2:
                return DimensionUtils.DisplayUnits.Millimeters;
            case 3:
                return DimensionUtils.DisplayUnits.Inches;
            case 4:
                return DimensionUtils.DisplayUnits.Feet;
        }

        return DimensionUtils.DisplayUnits.Meters;
    }

    public void OnClose()
    {
        StateManager.Instance().NotifyDispatched(SM_INPUT.Cancel);
    }

    public void OnAbout()
    {
        AboutWindow.Toggle(transform);
    }

    // ITabPanel

    public override void OnTabSelected(ITabItem previousTab)
    {
        AnalyticsManager.RecordScreen("SettingsTab");

        _tabMenu.ShowContentBackground = false;
        _tabMenu.SetMenuIcon(TabMenuIcon.Back);

        if (InputManager.Instance().IsTouchScreen)
        {
            if (previousTab as object == this)
            {
                ContentArea.SetActive(!ContentArea.activeInHierarchy);
            }
            else
            {
                ContentArea.SetActive(previousTab != null);
            }
        }
    }

    public override void OnTabDeselected(ITabItem newTab)
    {
        _tabMenu.ShowContentBackground = true;
    }

    // Callbacks

    private void _UpdateCalibrationDisplay()
    {
        CalibrationValue.text = RoomSettings.Instance().RealWorldScaleAdjustment.ToString("F3");
    }

    /// <summary>
    /// The value is a percentage: 2.5 gives a uniform localScale of 1.025, and −10 gives 0.9.
    /// </summary>
    public static void ApplyRealWorldAdjustment(Transform transform, float newValue)
    {
        transform.localScale = Vector3.one * (1.0f + (newValue / 100.0f));
    }

    /// <summary>
    /// The value is saved before it is applied, so the stored setting and the model's transform
    /// stay the same.
    /// </summary>
    private void _ApplyNewAdjustment(float newValue)
    {
        RoomSettings.Instance().RealWorldScaleAdjustment = newValue;
        RoomSettings.Instance().Save();

        ApplyRealWorldAdjustment(_modelHolder.transform, newValue);
      
        _UpdateCalibrationDisplay();
    }


    public void OnCalibrationIncrease()
    {
        _ApplyNewAdjustment(RoomSettings.Instance().RealWorldScaleAdjustment + AdjustmentValue);
    }

    public void OnCalibrationDecrease()
    {
        _ApplyNewAdjustment(RoomSettings.Instance().RealWorldScaleAdjustment - AdjustmentValue);
    }

    /// <summary>
    /// Whatever the user typed is parsed as a float and then handled like a button step.
    /// </summary>
    public void OnCalibrationEditEnd()
    {
        _ApplyNewAdjustment(float.Parse(CalibrationValue.text));
    }

    /// <summary>
    /// Multiplies the current calibration factor by the model scale and turns the product back into
    /// a percentage. An adjustment of 0 with a model scale of 0.5 gives −50, which is over 25 in
    /// size, so the "large value" note is added. An adjustment of 2 with a scale of 1.1 gives (1.02
    /// × 1.1 − 1) × 100 = 12.2.
    /// </summary>
    public void OnCalibrationAuto()
    {
        float modelScale = _modelHolder.GetModelScale();

        float newValue = 
            ((1.0f + (RoomSettings.Instance().RealWorldScaleAdjustment / 100.0f)) * modelScale  - 1.0f) * 100.0f;

        string largeValueText = string.Empty;

        if(Mathf.Abs(newValue) > 25)
        {
            largeValueText = SM.T(" Note: this new value seems quite large", "The value here refers to a percentage that will optionally be displayed before this message if the value is too large");
        }

        MessageBoxPanel.ShowYesNo(null, 
            string.Format(SM.T("This will apply the current model scale to the current adjustment value. New value will be {0:F3} %{1}. Continue?", "The #1 will be filled in with a message about the value if it is too large"),
            newValue, largeValueText), () =>
        {
            //position change due to this adjustment gets applied (to offset)
            var pos = _modelHolder.GetModelPosition();
            // Applying the new adjustment here, before the reset to 1:1 below, keeps the model's
            // apparent size unchanged in the end.
            _ApplyNewAdjustment(newValue);

            //reset model scale back to 1:1
            _modelHolder.SetModelScale("1:1",false);

            // Putting back the position saved before the change keeps the model where it was.
            _modelHolder.SetModelPosition(pos,false);
        });
    }
}
