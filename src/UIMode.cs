/// <summary>
/// How the app's canvases are shown (CanvasEx.m_CanvasMode). No code names a mode yet.
/// </summary>
public enum UIMode
{
}
