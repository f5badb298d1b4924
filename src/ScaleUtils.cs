/*
 * Converts between scale text in "numerator:denominator" form and numbers. Malformed or missing
 * text falls back to 1, except that ScaleTextToFloat throws on non-numeric parts.
 */
using System;
using UnityEngine;

public static class ScaleUtils
{
    /// <summary>
    /// For example, "1:50" gives 0.02. Null, or text without exactly one colon, gives 1. The parse
    /// uses the current culture, and a zero denominator gives infinity or NaN.
    /// </summary>
    public static float ScaleTextToFloat(string scaleTxt)
    {
        if (scaleTxt == null)
            return 1.0f;
        string[] splitText = scaleTxt.Split(':');
        if (splitText.Length != 2)
            return 1.0f;
        float numer = float.Parse(splitText[0]);
        float denom = float.Parse(splitText[1]);
        return numer / denom;
    }

    /// <summary>
    /// Truncates the denominator text to maxLength characters, so "1:12345678" gives "12345".
    /// </summary>
    public static string GetDenomUI(string scaleTxt, int maxLength = 5)
    {
        string denom = GetDenomFloat(scaleTxt).ToString();
        return denom.Substring(0, Mathf.Min(maxLength,denom.Length));
    }
    /// <summary>
    /// Returns the text before the first colon, or the whole string when there is no colon.
    /// </summary>
    public static string GetNumUI(string scaleTxt)
    {
        if (string.IsNullOrEmpty(scaleTxt))
        {
            return "1";
        }
        string[] split = scaleTxt.Split(':');
        return split[0];
    }

    public static string BuildScale(string num, string denom)
    {
        return num + ":" + denom;
    }



    /// <summary>
    /// Tries an int first and then a float for the part after the colon. It returns 1 for empty
    /// text, for text without exactly one colon, or when both parses fail.
    /// </summary>
    public static float GetDenomFloat(string scaleTxt)
    {
        if (string.IsNullOrEmpty(scaleTxt))
        {
            return 1.0f;
        }
        string[] split = scaleTxt.Split(':');
        if (split.Length != 2)
        {
            return 1.0f;
        }
        int output;
        if (int.TryParse(split[1], out output))
        {
            return output;
        }
        else
        {
            float foutput;
            if (float.TryParse(split[1], out foutput))
            {
                return foutput;
            }
        }
        return 1.0f;
    }
    /// <summary>
    /// Inverts the value into "1:" form, so 0.02 gives "1:50".
    /// </summary>
    public static string ScaleFloatToText(float val)
    {
        return "1:" + (1.0f / val).ToString();
    }
}
