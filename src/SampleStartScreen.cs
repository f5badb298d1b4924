/// <summary>
/// The sample app's start screen: each button opens one demo through the state machine.
/// </summary>
public class SampleStartScreen : PanelBase
{
    public void OnButtonControlDemo()
    {
        SampleStateManager.Instance().Notify(SM_INPUT2.ShowControlDemo);
    }

    public void OnButtonPanelDemo()
    {
        SampleStateManager.Instance().Notify(SM_INPUT2.ShowPanelDemo);
    }

    public void OnButtonToolbeltDemo()
    {
        SampleStateManager.Instance().Notify(SM_INPUT2.ShowToolbeltDemo);
    }

    public void OnButtonBrimetoConnectDemo()
    {
        SampleStateManager.Instance().Notify(SM_INPUT2.ShowBrimetoConnectDemo);
    }
}
