using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A short message shown in front of the viewer for a while. One toast shows at a time: a new one
/// replaces the last.
/// </summary>
public class ToastPanel : PanelBase
{
    public Text MessageText;

    protected static ToastPanel m_oCurrentToast;

    public static ToastPanel Toast(string sMessage, Color oColor, float fShowTime = 3f)
    {
        ClearToast();
        ToastPanel oToast = LoadPanel<ToastPanel>("Panels/ToastPanel");
        oToast.MessageText.text = sMessage;
        oToast.MessageText.color = oColor;
        oToast.ShowPanel();
        oToast.StartCoroutine(oToast._CloseAfter(fShowTime));
        m_oCurrentToast = oToast;
        return oToast;
    }

    /// <summary>
    /// Closes the toast on screen, if any.
    /// </summary>
    public static void ClearToast()
    {
        if (m_oCurrentToast != null)
        {
            m_oCurrentToast.ClosePanel();
        }
        m_oCurrentToast = null;
    }

    private IEnumerator _CloseAfter(float fShowTime)
    {
        yield return new WaitForSeconds(fShowTime);
        if (m_oCurrentToast == this)
        {
            m_oCurrentToast = null;
        }
        ClosePanel();
    }
}
