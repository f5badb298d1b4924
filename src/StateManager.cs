// document all states and how transitions are disposed here
public class StateManager : StateManagerT<SM_STATE, SM_INPUT>
{
    /// <summary>
    /// Each AddState maps a current state and an input to the next state.
    /// </summary>
    protected StateManager()
    {
        /*
            START
        */

        // export Bruno
        AddState(SM_STATE.Start, SM_INPUT.StartBruno, SM_STATE.StartBruno);

        // search warehouse
        AddState(SM_STATE.Start, SM_INPUT.StartWarehouse, SM_STATE.WarehouseSearch);

        // embedded only
        AddState(SM_STATE.Start, SM_INPUT.StartEmbedded, SM_STATE.StartEmbedded);

        // immersive only
        AddState(SM_STATE.StartBruno, SM_INPUT.VRNotPresent, SM_STATE.WaitForVRDevice);
        // Cancelling while waiting for a VR device returns to Start.
        AddState(SM_STATE.WaitForVRDevice, SM_INPUT.Cancel, SM_STATE.Start);

        // search warehouse
        AddState(SM_STATE.WarehouseSearch, SM_INPUT.DownloadComplete, SM_STATE.PlaceModel);
        // Cancelling a warehouse search goes to Explore, not back to Start.
        AddState(SM_STATE.WarehouseSearch, SM_INPUT.Cancel, SM_STATE.Explore);

        // export Bruno
        AddState(SM_STATE.StartBruno, SM_INPUT.StartBruno, SM_STATE.StartBruno);

        // can only select a new one
        AddState(SM_STATE.StartBruno, SM_INPUT.Cancel, SM_STATE.Explore);
        AddState(SM_STATE.StartBruno, SM_INPUT.ModelPicked, SM_STATE.PlaceModel);

        // tabletop, or both immersive and tabletop
        AddState(SM_STATE.StartBruno, SM_INPUT.ModelSelected, SM_STATE.WaitForDownload);

        // infinite loop while waiting
        AddState(SM_STATE.StartEmbedded, SM_INPUT.StartEmbedded, SM_STATE.StartEmbedded);
        // Embedded starts loading only once the room is cleared.
        AddState(SM_STATE.StartEmbedded, SM_INPUT.RoomCleared, SM_STATE.EmbeddedLoadModel);

        // player skipped (will complete when scene is loaded already)
        AddState(SM_STATE.StartEmbedded, SM_INPUT.Cancel, SM_STATE.EmbeddedWaitForModel);

        // just ignore any input / cancel while waiting
        AddState(SM_STATE.EmbeddedWaitForModel, SM_INPUT.Cancel, SM_STATE.EmbeddedWaitForModel);

        // can go between these two
        AddState(SM_STATE.EmbeddedWaitForModel, SM_INPUT.RoomCleared, SM_STATE.EmbeddedLoadModel);
        // Re-anchoring while waiting stays in the same state.
        AddState(SM_STATE.EmbeddedWaitForModel, SM_INPUT.ReAnchor, SM_STATE.EmbeddedWaitForModel);
        AddState(SM_STATE.EmbeddedLoadModel, SM_INPUT.ModelPicked, SM_STATE.PlaceModel);

        /*
            commonly-shared parts of the data-flow
        */

        // exporting content
        AddState(SM_STATE.WaitForDownload, SM_INPUT.Cancel, SM_STATE.StartBruno);
        AddState(SM_STATE.WaitForDownload, SM_INPUT.DownloadFailed, SM_STATE.StartBruno);
        AddState(SM_STATE.WaitForDownload, SM_INPUT.ModelReceived, SM_STATE.LoadRemoteModel);
        // Selecting a model during download skips loading and goes straight to placement.
        AddState(SM_STATE.WaitForDownload, SM_INPUT.ModelSelected, SM_STATE.PlaceModel);

        // after downloading, loading it and placing it
        AddState(SM_STATE.LoadRemoteModel, SM_INPUT.Cancel, SM_STATE.StartBruno);
        AddState(SM_STATE.LoadRemoteModel, SM_INPUT.ModelPlaced, SM_STATE.Explore);

        // choose new model
        AddState(SM_STATE.PlaceModel, SM_INPUT.ModelPlaced, SM_STATE.Explore);
        // Picking another model while placing restarts placement with the new one.
        AddState(SM_STATE.PlaceModel, SM_INPUT.ModelPicked, SM_STATE.PlaceModel);
        AddState(SM_STATE.PlaceModel, SM_INPUT.Cancel, SM_STATE.Start);
        // Clearing the room during placement goes back to waiting for an embedded model.
        AddState(SM_STATE.PlaceModel, SM_INPUT.RoomCleared, SM_STATE.EmbeddedWaitForModel); // only embedded

        // can switch to manipulating 
        AddState(SM_STATE.ANY, SM_INPUT.ModelSelected, SM_STATE.ManipulateModel);

        /*
            only exploring or manipulating the model
        */
        AddState(SM_STATE.Explore, SM_INPUT.RoomCleared, SM_STATE.Start);
        AddState(SM_STATE.Explore, SM_INPUT.ModelPicked, SM_STATE.PlaceModel);
        AddState(SM_STATE.Explore, SM_INPUT.ModelPlaced, SM_STATE.Explore);
        AddState(SM_STATE.Explore, SM_INPUT.ReAnchor, SM_STATE.PlaceModel);
        // The explicit Explore entry above gives the same target for RoomCleared.
        AddState(SM_STATE.ANY, SM_INPUT.RoomCleared, SM_STATE.Start);

        // stops manipulating, keep current model
        AddState(SM_STATE.ManipulateModel, SM_INPUT.Cancel, SM_STATE.Explore);
    }

    // @begin StateManager
    public static StateManager Instance()
    {
        return m_oInstance;
    }

    /// <summary>
    /// Built once on type load; the protected constructor keeps this the only instance.
    /// </summary>
    protected static StateManager m_oInstance = new StateManager();
    // @end StateManager
}
