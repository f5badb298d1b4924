/// <summary>
/// The tool a MainWindowPanel holds; told when the window's close button is pressed and when the
/// window closes.
/// </summary>
public interface IMainWindowContent
{
	void OnCloseUI(MainWindowPanel panel);
	void OnClosePanel(MainWindowPanel panel);
}
