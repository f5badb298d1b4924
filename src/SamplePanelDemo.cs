using UnityEngine;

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

    /// <summary>
    /// The demo moves a cube of its own, kept by the scene manager, so closing the demo removes it.
    /// </summary>
    public void OnButtonMoveRotateScale()
    {
        GameObject oCenter = new GameObject("MoveRotateScale-Cube");
        ModelHolder oHolder = oCenter.AddComponent<ModelHolder>();
        // The cube primitive becomes the holder's model, not a child built here.
        oHolder.SetModel(new ModelWrapper(GameObject.CreatePrimitive(PrimitiveType.Cube)));
        oHolder.SetModelScale(0.2f, false);
        // Places the cube 1 unit in front of the camera center. Normalizing forward keeps that
        // distance whatever the vector's length.
        oHolder.SetModelPosition(UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().position + UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().forward.normalized * 1f, false);
        // The GameObject's name is the key, and every press uses the same name.
        ModelSceneManager.Instance().AddModel(oCenter.name, oHolder);
        SampleMoveRotateScale oPanel = LoadPanel<SampleMoveRotateScale>("Panels/SampleMoveRotateScale");
        oPanel.Attach(oHolder);
        oPanel.ShowPanel(this);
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
        // Closing goes through the state manager as an OperationCancelled input, not through
        // ClosePanel.
        SampleStateManager.Instance().Notify(SM_INPUT2.OperationCancelled);
    }
}
