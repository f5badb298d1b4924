/// <summary>
/// The sample app's states: the start screen opens each demo, and each demo returns to the start.
/// </summary>
public class SampleStateManager : StateManagerT<SM_STATE2, SM_INPUT2>
{
    protected SampleStateManager()
    {
        // start screen to each demo
        AddState(SM_STATE2.Start, SM_INPUT2.ShowControlDemo, SM_STATE2.ControlDemo);
        AddState(SM_STATE2.Start, SM_INPUT2.ShowPanelDemo, SM_STATE2.PanelDemo);
        AddState(SM_STATE2.Start, SM_INPUT2.ShowToolbeltDemo, SM_STATE2.ToolbeltDemo);
        AddState(SM_STATE2.Start, SM_INPUT2.ShowBrimetoConnectDemo, SM_STATE2.BrimetoConnectDemo);

        // Connect: sign in, then regions, projects and folders down to a model
        AddState(SM_STATE2.BrimetoConnectDemo, SM_INPUT2.ShowStartDemo, SM_STATE2.Start);
        AddState(SM_STATE2.BrimetoConnectDemo, SM_INPUT2.BrimetoConnectAuthenticated, SM_STATE2.BrimetoConnectRegionListing);
        AddState(SM_STATE2.BrimetoConnectRegionListing, SM_INPUT2.BrimetoConnectRegionSelected, SM_STATE2.BrimetoConnectProjectListing);
        AddState(SM_STATE2.BrimetoConnectProjectListing, SM_INPUT2.BrimetoConnectProjectSelected, SM_STATE2.BrimetoConnectFolderListing);
        AddState(SM_STATE2.BrimetoConnectFolderListing, SM_INPUT2.BrimetoConnectModelSelected, SM_STATE2.ModelPPE);

        // collaboration: a model or the cube picked in a room
        AddState(SM_STATE2.ANY, SM_INPUT2.ModelSelected, SM_STATE2.ModelRC);
        AddState(SM_STATE2.ANY, SM_INPUT2.CubeSelected, SM_STATE2.CubeRC);

        // every demo returns to the start screen
        AddState(SM_STATE2.ANY, SM_INPUT2.OperationCancelled, SM_STATE2.Start);
    }

    public static SampleStateManager Instance()
    {
        return m_oInstance;
    }

    /// <summary>
    /// Built once on type load; the protected constructor keeps this the only instance.
    /// </summary>
    protected static SampleStateManager m_oInstance = new SampleStateManager();
}
