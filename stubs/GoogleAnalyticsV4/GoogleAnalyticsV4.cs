// Stand-in for the Google Analytics V4 Unity plug-in (no analytics service here): the members the
// project calls; a session is opened and closed, and nothing is sent anywhere.
using UnityEngine;

public class GoogleAnalyticsV4 : MonoBehaviour
{
    public string otherTrackingCode;
    public string bundleVersion;
    public string bundleIdentifier;
    public string productName;

    public bool SessionStarted { get; private set; }

    public void StartSession()
    {
        SessionStarted = true;
    }

    public void StopSession()
    {
        SessionStarted = false;
    }

    public void LogScreen(string title)
    {
    }

    public void LogEvent(string eventCategory, string eventAction, string eventLabel, long value)
    {
    }

    public void LogTiming(string timingCategory, long timingInterval, string timingName, string timingLabel)
    {
    }
}
