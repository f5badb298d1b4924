/// <summary>
/// States of the sample app's SampleStateManager. ANY matches every state (StateManagerT.ANY_STATE).
/// </summary>
public enum SM_STATE2
{
    Start,
    ControlDemo,
    PanelDemo,
    ToolbeltDemo,
    BrimetoConnectDemo,
    BrimetoConnectRegionListing,
    BrimetoConnectProjectListing,
    BrimetoConnectFolderListing,
    BrimetoConnectToDoListing,
    BrimetoConnectToDoSelected,
    ModelPPE,
    ModelRC,
    CubeRC,
    ANY = StateManagerT<SM_STATE2, SM_INPUT2>.ANY_STATE
}
