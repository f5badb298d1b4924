/// <summary>
/// The tips of the app tour; each is shown once.
/// </summary>
public enum TourGuideTip
{
    ApplicationMenu,
    BrowseLocalFilesystem,
    ImmersiveWalkMode,
    MainMenuCollab,
    ManipulateHome,
    ManipulateImmersive,
    ManipulateMainMenu,
    ManipulateTransformation,
    MultiTouchGestures,
    WarehouseConnect,
    WarehouseSearch
}
