/*
 * Builds a small support menu from two translated entries and, when one is picked, records an
 * analytics event and opens the matching help page in the system browser.
 */
using UnityEngine;
using System;

public class SupportTabItem : ToolBase
{
    private string[] SupportMenu = new string[]
    {
        SM.T("Help Center", "Link to the help center for the application"),
        SM.T("User Forums", "Link to the application user forums")
    };

    void Start()
    {
        FlatMenuItem.LoadIntoMenu(transform as RectTransform, SM.T("Support", "Title of the menu for support options"), SupportMenu, OnMenuSelected);
    }

    void OnMenuSelected(string text)
    {
        // The picked text is matched by its position in SupportMenu, so the case numbers must
        // follow the array order; text that is not found gives −1 and falls to the help center
        // through the default case.
        switch(Array.IndexOf(SupportMenu, text))
        {
            case 0:
            default:
                OnHelpCenter();
                break;
            case 1:
                OnUserForums();
                break;
        }
    }

    public void OnHelpCenter()
    {
        AnalyticsManager.RecordEvent("SupportHelp");
        Application.OpenURL("https://help.viewer.example/viewer-vr/");
    }

    public void OnUserForums()
    {
        AnalyticsManager.RecordEvent("SupportUserForums");
        Application.OpenURL("http://forums.viewer.example/c/mobile-viewer/ar-vr");
    }
}
