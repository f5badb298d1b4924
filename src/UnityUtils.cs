using System.Collections;

/// <summary>
/// Utility functions for unity.
/// </summary>
public static class UnityUtils
{
    /// <summary>
    /// Executes a coroutine synchronously.
    /// </summary>
    /// <param name="func">Function enumerator.</param>
    public static void StartCoroutineSync(IEnumerator func)
    {
        // Yielded values are ignored, so waits pass instantly and nested enumerators never run.
        while (func.MoveNext())
        {
        }
    }
}
