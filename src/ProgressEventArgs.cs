using System;

/// <summary>
/// Arguments of a progress panel's update event.
/// </summary>
public class ProgressEventArgs : EventArgs
{
}
