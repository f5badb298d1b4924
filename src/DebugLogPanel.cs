/*
 * Shows Unity log messages and explicit console calls as colour-tagged rich text in one shared
 * Text field. Awake stores the inspector Text in a static and subscribes HandleLog to
 * Application.logMessageReceived, and InConsole and OnClearLog then act through that static.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
public class DebugLogPanel : PanelBase
{
    public enum E_Level {
        E_None,
        E_Low,
        E_Medium,
        E_High
    };
    public Text m_logText;
    
    /// <summary>
    /// Messages pass when their level is at or above this threshold. It defaults to E_Low, so
    /// E_None calls are dropped unless it is lowered to E_None.
    /// </summary>
    public static E_Level m_Level = E_Level.E_Low;
    protected static Text LogText;
    static public void InConsole(string mess_, E_Level level_) {
        if (level_ >= m_Level) {
            LogText.color = Color.green;
            LogText.text += "\n<color=green>" + mess_ + "</color>";
        }
    }

    static string GetTime() {
        return string.Format("{0:yyyy-MM-ddTHH:mm:ss.fffffffzzzz}", DateTime.Now);
    }
    // Use this for initialization
    public override void Awake() {

        LogText = m_logText;
        LogText.text = string.Empty;
        // This handler removes itself on the first log received after this panel is destroyed.
        Application.logMessageReceived += HandleLog;

        base.Awake();
    }
    void HandleLog(string logString, string stackTrace, LogType type)
    {

        // Unity's overloaded equality makes a destroyed panel compare equal to null, which is how
        // this handler detects that case.
        if (this == null) {
            Application.logMessageReceived -= HandleLog;
            return;
        }

        string htmlString = string.Empty;

        if (type == LogType.Error) {
            // For errors the message text is shown.
            htmlString = "\n<color=red>" + type.ToString() + " : " + logString + "</color>";
        }
        else if (type == LogType.Exception)
        {
            htmlString = "\n<color=yellow>" + type.ToString() + " : " + logString + "</color>";
        }
        else
        {
            htmlString = "\n<color=white>" + type.ToString() + " : " + logString + "</color>";
        }    
        LogText.text += htmlString;
    }

    public void ShowMainMenu()
    {
    }

    public void OnClearLog() {
        LogText.text = string.Empty;
    }
}
