/// <summary>
/// Opens the sample dialogs and panels that no state opens.
/// </summary>
public class SamplePanelDemo : PanelBase
{
    public void OnButtonInputDemo()
    {
        DlgBase.CreateDialog<SampleInputDemo>("Panels/SampleInputDemo").ShowModal(this, null, null);
    }

    public void OnButtonCursorDemo()
    {
        DlgBase.CreateDialog<SampleCursorPanel>("Panels/SampleCursorPanel").ShowModal(this, null, null);
    }

    public void OnButtonMoveRotateScale()
    {
        LoadPanel<SampleMoveRotateScale>("Panels/SampleMoveRotateScale").ShowPanel(this);
    }

    public void OnButtonQRDemo()
    {
        LoadPanel<QRSamplePanelDemo>("Panels/QRSamplePanelDemo").ShowPanel(this);
    }

    public void OnButtonDebugLog()
    {
        LoadPanel<DebugLogPanel>("Panels/DebugLogPanel").ShowPanel(this);
    }

    public void OnButtonStickyNote()
    {
        StickyNote.Create("Sticky note", true);
    }

    public void OnButtonRoomBrowser()
    {
        LoadPanel<RoomBrowserPanel>("Panels/Collaboration/RoomBrowserPanel").ShowPanel(this);
    }

    public void OnButtonClose()
    {
        SampleStateManager.Instance().Notify(SM_INPUT2.OperationCancelled);
    }
}
