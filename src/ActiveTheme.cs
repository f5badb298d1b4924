using System;
using System.Collections.Generic;

using UnityEngine;

/// <summary>
/// The colours of the app's themed UI elements (ThemeObject), one per ThemeElement.
/// </summary>
public class ActiveTheme : Singleton<ActiveTheme>
{
    /// <summary>
    /// The themed kinds of UI element.
    /// </summary>
    public enum ThemeElement
    {
        TabBarBackground,
        TabBarForeground,
        TabBarSelectedBackground,
        TabBarSelectedForeground,
        ListContentBackground,
        ListContentBorder,
        PreviewItemForeground,
        ActiveAxisToggleBackground,
        InactiveAxisToggleBackground,
        AxisX,
        AxisY,
        AxisZ,
        CollabMuteOn,
        CollabMuteOff,
        MuteButtonOn,
        MuteButtonOff
    }

    private static readonly Color s_oAccent = new Color(0.0f, 0.47f, 0.84f);
    private static readonly Color s_oDark = new Color(0.16f, 0.16f, 0.18f);
    private static readonly Color s_oMuted = new Color(0.85f, 0.2f, 0.2f);

    private Dictionary<ThemeElement, Color> m_oColors = new Dictionary<ThemeElement, Color>
    {
        { ThemeElement.TabBarBackground, s_oDark },
        { ThemeElement.TabBarForeground, new Color(0.8f, 0.8f, 0.8f) },
        { ThemeElement.TabBarSelectedBackground, s_oAccent },
        { ThemeElement.TabBarSelectedForeground, Color.white },
        { ThemeElement.ListContentBackground, new Color(0.24f, 0.24f, 0.26f) },
        { ThemeElement.ListContentBorder, s_oAccent },
        { ThemeElement.PreviewItemForeground, Color.white },
        { ThemeElement.ActiveAxisToggleBackground, s_oAccent },
        { ThemeElement.InactiveAxisToggleBackground, new Color(0.4f, 0.4f, 0.42f) },
        { ThemeElement.AxisX, new Color(0.9f, 0.2f, 0.2f) },
        { ThemeElement.AxisY, new Color(0.3f, 0.8f, 0.3f) },
        { ThemeElement.AxisZ, new Color(0.25f, 0.45f, 0.95f) },
        // "On" is muted (red), "Off" is live.
        { ThemeElement.CollabMuteOn, s_oMuted },
        { ThemeElement.CollabMuteOff, Color.white },
        // "On" is the microphone on, "Off" is muted (red).
        { ThemeElement.MuteButtonOn, Color.white },
        { ThemeElement.MuteButtonOff, s_oMuted }
    };

    /// <summary>
    /// Raised when the colours change; themed elements then recolour.
    /// </summary>
    public event Action ThemeChanged;

    public Color GetElementColor(ThemeElement nElement)
    {
        return m_oColors[nElement];
    }
}
