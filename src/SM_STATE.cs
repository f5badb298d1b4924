/// <summary>
/// States of the main app's StateManager. ANY matches every state (StateManagerT.ANY_STATE).
/// </summary>
public enum SM_STATE
{
    Start,
    StartBruno,
    WarehouseSearch,
    StartEmbedded,
    WaitForVRDevice,
    EmbeddedWaitForModel,
    EmbeddedLoadModel,
    WaitForDownload,
    LoadRemoteModel,
    PlaceModel,
    Explore,
    ManipulateModel,
    ANY = StateManagerT<SM_STATE, SM_INPUT>.ANY_STATE
}
