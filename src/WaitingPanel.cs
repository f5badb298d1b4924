using UnityEngine;
using System.Collections;
using UnityEngine.UI;

public class WaitingPanel : PanelBase
{
    /// <summary>
    /// Sprites that will be cycled to produce the animation.
    /// </summary>
    public Sprite[] m_oTextures;

    /// <summary>
    /// Text component where messages will be displayed.
    /// </summary>
    public Text m_oLabel;

    /// <summary>
    /// Background image that will be animated.
    /// </summary>
    public Image m_oImage;

    /// <summary>
    /// Current panel.
    /// </summary>
    protected static WaitingPanel m_oCurrentToast;

    public static WaitingPanel Show(PanelBase oParent, string sMessage, Color nColor, float nStartDelay)
	{
        // Only one waiting panel exists at a time, so any previous one is closed before the new
        // one loads.
        ClearToast();
        WaitingPanel oPanel = LoadPanel<WaitingPanel>("Panels/WaitingPanel");
        m_oCurrentToast = oPanel;
        oPanel.m_oLabel.text = sMessage;
        oPanel.m_oLabel.color = nColor;

        // With a positive delay, the panel is live at once but its graphics stay hidden until the
        // delay passes. A zero or negative delay shows them immediately.
        if (nStartDelay > 0)
        {
            // The object is activated before the coroutine starts because an inactive object
            // cannot run coroutines.
            oPanel.gameObject.SetActive(true);
            oPanel.StartCoroutine(oPanel._ShowPanelDelayed(nStartDelay));
            oPanel.m_oPanelGraphics.SetActive(false);
        }

        oPanel.ShowPanel(oParent, true);
        return oPanel;
    }

    /// <summary>
    /// Changes the text label on the waiting panel.
    /// </summary>
    /// <param name="sText">Text message to show.</param>
    public virtual void SetText(string sText)
    {
        m_oLabel.text = sText;
    }

    public override void Update()
    {
        base.Update();

        int nFps = 10;
        // Cycles at 10 frames per second. For example, with 4 sprites at Time.time 2.35, 23.5 % 4
        // = 3.5, which gives index 3. The sprite array must not be empty.
        int nIndex = (int)((Time.time * nFps) % m_oTextures.Length);
        m_oImage.sprite = m_oTextures[nIndex];
    }

    public override void ClosePanel()
    {
        base.ClosePanel();
        // Stops a pending delayed show so it cannot re-enable the graphics after close.
        base.StopAllCoroutines();
    }

    public static void ClearToast()
    {
        if (m_oCurrentToast != null)
        {
            m_oCurrentToast.ClosePanel();
            m_oCurrentToast = null;
        }
    }

    protected virtual IEnumerator _ShowPanelDelayed(float nStartDelay)
    {
        yield return new WaitForSeconds(nStartDelay);
        m_oPanelGraphics.SetActive(true);
    }
}
