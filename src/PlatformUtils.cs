using System.Threading;

/// <summary>
/// Platform helpers.
/// </summary>
public static class PlatformUtils
{
    public static int GetCurrentThreadId()
    {
        return Thread.CurrentThread.ManagedThreadId;
    }
}
