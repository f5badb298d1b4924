/*
 * Opens a QR position reader as a modal dialog; when it completes, opens a hot-spot panel whose
 * axes are set from the position, rotation and scale the reader decoded.
 */
using UnityEngine;
using System;


public  class QRSamplePanelDemo : PanelBase
{
    public QRSamplePanelDemo()
    {
    }

    public  void OnButtonQrPosDemo()
    {
        try
        {
            QRPositionReader oDlg = LoadPanel<QRPositionReader>("Panels/QrCodePosReader");

            oDlg.ShowModal(this,
            delegate()
            {
                HotSpotPanelDemo _hotSpotPanel = PanelBase.LoadPanel<HotSpotPanelDemo>("Panels/HotSpotPanel");
                _hotSpotPanel.ShowPanel(this, true);
                _hotSpotPanel.SetAxes(oDlg.m_position, oDlg.m_rotation, oDlg.m_scale);
            },
            null);

        }
        catch (Exception e)
        {
            // Failures while loading or showing the reader are logged and shown in an error box.
            Debug.Log("OnQrPosDecoded error called ,panel dismiss");
            MessageBox.ShowError(e.Message.ToString());
        }
    }
}
