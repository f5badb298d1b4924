/// <summary>
/// Inputs sent to the main app's StateManager.
/// </summary>
public enum SM_INPUT
{
    StartBruno,
    StartWarehouse,
    StartEmbedded,
    VRNotPresent,
    Cancel,
    DownloadComplete,
    DownloadFailed,
    ModelReceived,
    ModelSelected,
    ModelPicked,
    ModelPlaced,
    RoomCleared,
    ReAnchor
}
