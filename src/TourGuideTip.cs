/// <summary>
/// The tour guide's tips; each is shown once and its seen state is kept in RoomSettings under
/// its name.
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
