/// <summary>
/// A progress display that a long operation reports to and polls for cancellation.
/// </summary>
public interface IProgressPanel
{
    event UpdateEventDelegate OnUpdate;

    bool DidCancel { get; }

    void CancelOperation();

    void ClosePanel();

    /// <summary>
    /// Shows the message and fraction done; returns true when the operation should stop.
    /// </summary>
    bool SetProgress(string message, float perc);
}
