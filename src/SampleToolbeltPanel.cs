/// <summary>
/// The toolbelt demo: a toolbelt that follows the viewer, with a button back to the start.
/// </summary>
public class SampleToolbeltPanel : ToolbeltPanel
{
    public void OnButtonClose()
    {
        SampleStateManager.Instance().Notify(SM_INPUT2.OperationCancelled);
    }
}
