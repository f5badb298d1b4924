/*
 * Panel that shows a line of text, loaded from the Panels/StickyNote prefab, optionally kept
 * facing the viewer by a Billboard, and closed by its close button.
 */
using UnityEngine.UI;
using UnityEngine;
using HoloToolkit.Unity;

public class StickyNote : PanelBase
{
  public Text m_oLabelText = null;

  public static PanelBase Create(string sText,bool bBillboard)
  {
    StickyNote oPanel = LoadPanel<StickyNote>("Panels/StickyNote");

    //...set text...
    oPanel.SetText(sText);

    //...add billboard support...
    if (bBillboard)
    {
      oPanel.gameObject.AddComponent<HoloToolkit.Unity.Billboard>();
    }

    oPanel.ShowPanel(false);

    return oPanel;
  }

  public virtual void SetText(string sText)
  {
    m_oLabelText.text = sText;
  }

  public void OnButtonClose()
  {
    ClosePanel();
  }
}
