/*
 * Edits one numeric axis value through a text field that holds the value as display text: a
 * prefix, fixed decimals, a space and a unit. AxisValue parses that text back, and when
 * DisplaysLengths is set it converts between display units and internal units with DimensionUtils'
 * scale, so the text field is the only store of the value. The up and down buttons step by one
 * unit of the last shown decimal place. Every value change or active toggle is announced through
 * the two UnityEvents.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class AxisController : MonoBehaviour
{
    public enum AxisSelection
    {
        X = 0,
        Y,
        Z
    };

    [System.Serializable]
    public class OnChangeEvent : UnityEvent<float> { }

    [System.Serializable]
    public class OnActiveChangedEvent : UnityEvent<bool> { }
    
    public NumPadInputField ManualInput;

    public ThemeObject ActiveSelection;

    public OnChangeEvent onAxisValueUpdated = new OnChangeEvent();
    public OnActiveChangedEvent onAxisActiveUpdated = new OnActiveChangedEvent();

    public float InitialValue;

    public AxisSelection CurrentAxis;

    public Text AxisText;

    public int DecimalPlaces = 2;

    public bool DisplaysLengths = true;

    public string AltUnit = string.Empty;

    public string ValuePrefix = string.Empty;
    
    private float _incrementValue = 0.01f;

    public float AxisValue
    {
        get
        {
            // We use the internal representation, but we need to strip off our unit:
            //  we need to remove the unit && cast back to a float.
            string val = ManualInput.text;
            // A missing prefix leaves the text as it is. Everything after the first space is
            // treated as the unit and dropped, an empty number reads as 0, and a non-numeric
            // number makes float.Parse throw.
            if( val.StartsWith( ValuePrefix ) )
            {
                val = val.Substring( ValuePrefix.Length );
            }

            // Strip off our unit.
            val = val.Split(' ')[0];
            return _FromAxisUnit( val.Length == 0 ? 0f : float.Parse( val ) );
        }
        set
        {
            var stringValue = DisplaysLengths ? DimensionUtils.GetDimensionUnitText(false) : AltUnit;
            // The format is built at runtime, so DecimalPlaces 2 gives "{2}{0:F2} {1}". With an
            // empty prefix, a display value of 1.5 and unit text u, this produces "1.50 u".
            ManualInput.text = string.Format("{2}{0:F" + DecimalPlaces + "} {1}",
                                              _ToAxisUnit( value ), stringValue, ValuePrefix);
        }
    }

    public bool Active
    {
        // Active has no field of its own; it is read from and written to the theme element of
        // ActiveSelection.
        get { return ActiveSelection.ElementType == ActiveTheme.ThemeElement.ActiveAxisToggleBackground;  }
        set
        {
            ActiveSelection.SetElementType(value ? ActiveTheme.ThemeElement.ActiveAxisToggleBackground : ActiveTheme.ThemeElement.InactiveAxisToggleBackground);
        }
    }
    
    // Use this for initialization
	void Start ()
	{
		AxisValue = InitialValue;
	    AxisText.text = CurrentAxis.ToString().ToLower();
        AxisText.GetComponent<ThemeObject>().SetElementType(GetThemeElementForAxis(CurrentAxis));
	}

	private void OnEnable()
	{
	    if (DisplaysLengths)
	    {
	        // Millimeters show whole numbers and other units show two decimals, giving increments
	        // of 10^-0 = 1 and 10^-2 = 0.01. Unity calls OnEnable before Start, so the first
	        // formatting in Start already uses this precision.
	        DecimalPlaces = Singleton<RoomSettings>.Instance().DimensionUnits ==
	                        DimensionUtils.DisplayUnits.Millimeters
	            ? 0
	            : 2;
	    }
	    _incrementValue = Mathf.Pow(10, -DecimalPlaces);
	}

	private float _FromAxisUnit(float value)
	{
	    if (DisplaysLengths)
	    {
	        return value*DimensionUtils.GetDimensionScale();
	    }
	    else
	    {
	        return value;
	    }
	}

	private float _ToAxisUnit(float value)
	{
	    if (DisplaysLengths)
	    {
	        return value/DimensionUtils.GetDimensionScale();
	    }
	    else
	    {
	        return value;
	    }
	}

    private ActiveTheme.ThemeElement GetThemeElementForAxis(AxisSelection val)
    {
        switch (val)
        {
            case AxisSelection.X:
                return ActiveTheme.ThemeElement.AxisX;
            case AxisSelection.Y:
                return ActiveTheme.ThemeElement.AxisY;
            case AxisSelection.Z:
                return ActiveTheme.ThemeElement.AxisZ;
        }

        // Fallback for values outside the three named axes.
        return ActiveTheme.ThemeElement.AxisX;
    }

    public void OnClickUp()
    {
        // The increment is in display units, so it is scaled to internal units before adding; the
        // setter then scales the sum back for display.
        AxisValue += _FromAxisUnit( _incrementValue );
        RaiseAxisValueUpdated();
    }

    public void OnClickDown()
    {
        AxisValue -= _FromAxisUnit( _incrementValue );
        RaiseAxisValueUpdated();
    }

    public void OnToggleActive()
    {
        Active = !Active;
        RaiseAxisActiveUpdated();
    }

    public void OnUpdateValueManual()
    {
        // Just use the current value, it doesn't update correctly with the 1/100th of mm screwing up.  :-/
        AxisValue = AxisValue;
        RaiseAxisValueUpdated();
    }

    private void RaiseAxisValueUpdated()
    {
        onAxisValueUpdated.Invoke( AxisValue );
    }

    private void RaiseAxisActiveUpdated()
    {
        onAxisActiveUpdated.Invoke( Active );
    }

}
