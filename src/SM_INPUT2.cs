/// <summary>
/// Inputs sent to the sample app's SampleStateManager. The Show* inputs come from the start screen.
/// </summary>
public enum SM_INPUT2
{
    OperationCancelled,
    ShowStartDemo,
    ShowControlDemo,
    ShowPanelDemo,
    ShowToolbeltDemo,
    ShowBrimetoConnectDemo,
    BrimetoConnectAuthenticated,
    BrimetoConnectRegionSelected,
    BrimetoConnectProjectSelected,
    BrimetoConnectModelSelected,
    ModelSelected,
    CubeSelected
}
