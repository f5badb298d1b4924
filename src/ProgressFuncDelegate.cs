/// <summary>
/// Reports a message and the fraction done (below 0 when unknown); returns true when the operation
/// should be cancelled.
/// </summary>
public delegate bool ProgressFuncDelegate(string msg, float perc);
