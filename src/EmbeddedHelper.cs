using System;
using System.Collections.Generic;
using System.Globalization;

using UnityEngine;

/// <summary>
/// The link to a host app that embeds this viewer (the model, units, analytics and leaving AR go
/// through the host). This build is a standalone app, never embedded: IsEmbedded is false and the
/// calls below that only an embedded viewer makes fall back to the standalone behaviour.
/// </summary>
public static class EmbeddedHelper
{
    /// <summary>
    /// Kinds of analytics record handed to the host.
    /// </summary>
    public enum AnalyticsEvent
    {
        Screen,
        Event,
        StartEvent,
        EndEvent
    }

    private static readonly Dictionary<string, SystemLanguage> s_oLanguages = new Dictionary<string, SystemLanguage>
    {
        { "af", SystemLanguage.Afrikaans }, { "ar", SystemLanguage.Arabic }, { "eu", SystemLanguage.Basque },
        { "be", SystemLanguage.Belarusian }, { "bg", SystemLanguage.Bulgarian }, { "ca", SystemLanguage.Catalan },
        { "cs", SystemLanguage.Czech }, { "da", SystemLanguage.Danish }, { "nl", SystemLanguage.Dutch },
        { "en", SystemLanguage.English }, { "et", SystemLanguage.Estonian }, { "fo", SystemLanguage.Faroese },
        { "fi", SystemLanguage.Finnish }, { "fr", SystemLanguage.French }, { "de", SystemLanguage.German },
        { "el", SystemLanguage.Greek }, { "he", SystemLanguage.Hebrew }, { "hu", SystemLanguage.Hungarian },
        { "is", SystemLanguage.Icelandic }, { "id", SystemLanguage.Indonesian }, { "it", SystemLanguage.Italian },
        { "ja", SystemLanguage.Japanese }, { "ko", SystemLanguage.Korean }, { "lv", SystemLanguage.Latvian },
        { "lt", SystemLanguage.Lithuanian }, { "nb", SystemLanguage.Norwegian }, { "nn", SystemLanguage.Norwegian },
        { "no", SystemLanguage.Norwegian }, { "pl", SystemLanguage.Polish }, { "pt", SystemLanguage.Portuguese },
        { "ro", SystemLanguage.Romanian }, { "ru", SystemLanguage.Russian }, { "sr", SystemLanguage.SerboCroatian },
        { "hr", SystemLanguage.SerboCroatian }, { "bs", SystemLanguage.SerboCroatian }, { "sk", SystemLanguage.Slovak },
        { "sl", SystemLanguage.Slovenian }, { "es", SystemLanguage.Spanish }, { "sv", SystemLanguage.Swedish },
        { "th", SystemLanguage.Thai }, { "tr", SystemLanguage.Turkish }, { "uk", SystemLanguage.Ukrainian },
        { "vi", SystemLanguage.Vietnamese }
    };

    /// <summary>
    /// Running inside a host app.
    /// </summary>
    public static bool IsEmbedded
    {
        get { return false; }
    }

    /// <summary>
    /// The device's language, from the current UI culture (Unknown for the invariant culture).
    /// </summary>
    public static SystemLanguage GetDeviceLanguage()
    {
        CultureInfo oCulture = CultureInfo.CurrentUICulture;
        SystemLanguage nLanguage;
        if (oCulture.TwoLetterISOLanguageName == "zh")
        {
            // Traditional script: zh-Hant and the regions that write it.
            string sName = oCulture.Name;
            bool bTraditional = sName.Contains("Hant") || sName.EndsWith("TW") || sName.EndsWith("HK") || sName.EndsWith("MO");
            return bTraditional ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
        }
        if (s_oLanguages.TryGetValue(oCulture.TwoLetterISOLanguageName, out nLanguage))
        {
            return nLanguage;
        }
        return SystemLanguage.Unknown;
    }

    /// <summary>
    /// Leaves AR: back to the host app; a standalone app quits.
    /// </summary>
    public static void QuitARMode()
    {
        Application.Quit();
    }

    /// <summary>
    /// Tells the host the model was closed; a standalone app only logs it.
    /// </summary>
    public static void ModelUnloaded()
    {
        Debug.Log("EmbeddedHelper: model unloaded");
    }

    /// <summary>
    /// Tells the host the display units chosen; a standalone app only logs them.
    /// </summary>
    public static void SetModelUnits(DimensionUtils.DisplayUnits nUnits)
    {
        Debug.Log("EmbeddedHelper: model units " + nUnits);
    }

    /// <summary>
    /// The native model the host has loaded; a standalone app has none (IntPtr.Zero).
    /// </summary>
    public static void GetLoadedModel(out IntPtr pModel)
    {
        pModel = IntPtr.Zero;
    }

    /// <summary>
    /// Hands an analytics record to the host; a standalone app only logs it.
    /// </summary>
    public static void RecordAnalytics(AnalyticsEvent nEvent, string sName, string sParam, string sParam2)
    {
        Debug.Log(string.Format("EmbeddedHelper: analytics {0} {1} {2} {3}", nEvent, sName, sParam, sParam2));
    }
}
