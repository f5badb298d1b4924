/*
 * Converts lengths, areas and volumes in meters into display text in the unit chosen in
 * RoomSettings or passed in. Every conversion goes through GetDimensionScale, the number of meters
 * in one display unit. Feet are shown as feet and inches, and helpers split a length into whole
 * feet and inches and combine them back. Unit suffixes come from GetDimensionUnitText.
 */
using UnityEngine;

public static class DimensionUtils
{
    public const float InchesToMeters = 0.0254f;

    public enum DisplayUnits
    {
        Meters,
        Centimeters,
        Millimeters,
        Inches,
        Feet
    }

    public static string GetDimensionText( float lengthMeters ) {
        return GetDimensionText( lengthMeters, Singleton<RoomSettings>.Instance().DimensionUnits );
    }

    public static float GetDimensionScale() {
        return GetDimensionScale( Singleton<RoomSettings>.Instance().DimensionUnits );
    }

    /// <summary>
    /// Returns meters per display unit; an unlisted value falls back to 1, as for meters.
    /// </summary>
    public static float GetDimensionScale( DisplayUnits displayFormat ) {
        switch (displayFormat)
        {
            case DisplayUnits.Meters:
                return 1f;
            case DisplayUnits.Millimeters:
                return 0.001f;
            case DisplayUnits.Centimeters:
                return 0.01f;
            case DisplayUnits.Inches:
                return InchesToMeters;
            case DisplayUnits.Feet:
                return 0.3048f;
        }
        return 1f;
    }
    
    public static string GetDimensionText( float lengthMeters, DisplayUnits displayFormat, bool wholeNumbers = false )
    {
        string ret;
        float scale = GetDimensionScale( displayFormat );
        // E.g. 1.5 m in centimeters: 1.5 / 0.01 = 150, printed as "150.000 cm", or "150 cm" with
        // wholeNumbers.
        float displayValue = lengthMeters / scale;

        if (displayFormat == DisplayUnits.Feet) {
            // Feet are handled on the absolute length: 1.0 m is 39.37 in, so 3 ft and 3.37 in
            // remain.
            float inches = (Mathf.Sign(lengthMeters) * lengthMeters) / InchesToMeters;
            int lenFeet = (int)(inches / 12f);
            // The 0.001 pushes a value just under a whole inch over it before truncation; a result
            // of 12 inches rolls over into one more foot and zero inches.
            float lenInches = inches - lenFeet * 12.0f + 0.001f;
            var ii = (int)lenInches;
            if (ii == 12) {
                lenFeet += 1;
                lenInches = ii = 0;
            }

            // A minus sign is added only when the shown value is non-zero, so a tiny negative
            // length prints without "-".
            if (wholeNumbers) {
                ret = string.Format( "{2}{0} ' {1} \"", lenFeet, ii,
                    Mathf.Sign(lengthMeters) < 0 && (lenFeet != 0 || ii != 0) ? "-"
                    : string.Empty);
            } else {
                string val = lenInches.ToString( "F2" );
                ret = string.Format( "{2}{0} ' {1} \"", lenFeet, val,
                    Mathf.Sign(lengthMeters) < 0 && (lenFeet != 0 || val != "0.00") ? "-"
                    : string.Empty);
            }
        } else {
            // Metric units and inches print with the symbol form of the unit, so inches appear as
            // the double-quote mark.
            ret = string.Format( wholeNumbers ? "{0:F0} {1}" : "{0:F3} {1}", displayValue, GetDimensionUnitText( displayFormat, true ) );
        }

        return ret;
    }

    public static void SplitFeetInchesWhole( float lengthMeters, out int lenFeet, out int lenInches )
    {
        // Rounds to the nearest whole inch, e.g. 1.0 m gives 39.87, truncated to 39, which is 3 ft
        // 3 in; for a negative length the sign multiply keeps the inches part non-negative.
        int inches = (int)((lengthMeters / InchesToMeters) + 0.5f);
        int feet = inches / 12;
        int insOver12 = System.Math.Sign(lengthMeters) * (inches - feet * 12);
        lenFeet = feet;
        lenInches = insOver12;
    }

    public static float CombineFeetInchesToMeters( float lenFeet, float lenInches )
    {
        // The inches take the sign of the feet, e.g. (3, 3) gives 39 in = 0.9906 m; Mathf.Sign(0)
        // is 1, so with zero feet the inches keep their own sign.
        return (lenFeet * 12 + Mathf.Sign(lenFeet) * lenInches) * InchesToMeters;
    }

    public static float MPHToMetersPerSecond( float mph ) {
        return mph * 0.44704f;
    }
	
	public static string GetAreaText(float areaSqMeters) {
		return GetAreaText(areaSqMeters, Singleton<RoomSettings>.Instance().DimensionUnits);
	}
	
    public static string GetAreaText( float areaSqMeters, DisplayUnits displayFormat  )
    {
        float scale = GetDimensionScale( displayFormat );
        // The scale is applied squared, e.g. 2 m² in centimeters is 2 × 100² = 20000, printed
        // "20000.0 cm^2"; feet use "ft" rather than the symbol.
        float displayValue = areaSqMeters * Mathf.Pow( 1f/scale, 2f );
        string ret = string.Format( "{0:0.0} {1}^2", displayValue, GetDimensionUnitText( displayFormat ) );
        return ret;
    }
	
	public static string GetVolumeText(float volCuMeters) {
		return GetVolumeText(volCuMeters, Singleton<RoomSettings>.Instance().DimensionUnits);
	}
		
	public static string GetVolumeText(float volCuMeters, DisplayUnits displayFormat) {
        float scale = GetDimensionScale( displayFormat );
        // The scale is applied cubed here, e.g. 1 m³ in centimeters becomes 1000000.
        float displayValue = volCuMeters * Mathf.Pow( 1f/scale, 3f );
        string ret = string.Format( "{0:0.0} {1}^3", displayValue, GetDimensionUnitText( displayFormat ) );
        return ret;
	}
	
    public static string GetDimensionUnitText(bool useFtInSymbol = false) {
        return GetDimensionUnitText( Singleton<RoomSettings>.Instance().DimensionUnits, useFtInSymbol );
    }

    public static string GetDimensionUnitText( DisplayUnits displayFormat, bool useFtInSymbol = false ) {
        switch (displayFormat)
        {
            case DisplayUnits.Meters:
                return "m";
            case DisplayUnits.Millimeters:
                return "mm";
            case DisplayUnits.Centimeters:
                return "cm";
            case DisplayUnits.Inches:
                return useFtInSymbol ? "\"" : "in";
            case DisplayUnits.Feet:
                return useFtInSymbol ? "'" : "ft";
        }
        return string.Empty;
    }
}
