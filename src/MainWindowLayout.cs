/// <summary>
/// The main window's layouts; StandardNarrow uses the small header.
/// </summary>
public enum MainWindowLayout
{
	Standard,
	StandardNarrow
}
