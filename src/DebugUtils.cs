/*
 * Calls to Assert are compiled only when the DEBUG symbol is defined.
 */
using System.Diagnostics;

public static class DebugUtils
{
    [Conditional("DEBUG")]
    public static void Assert(bool condition)
    {
    }
}
