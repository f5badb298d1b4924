using System;
using System.Threading.Tasks;

using UnityEngine;

/// <summary>
/// Runs work off the main thread, on the thread pool. Results go back to the main thread through
/// UiDispatcher.
/// </summary>
public static class TaskPool
{
    /// <summary>
    /// Queues oAction on a pool thread. An exception it throws is logged.
    /// </summary>
    public static void AddTask(Action oAction)
    {
        Task.Run(() =>
        {
            try
            {
                oAction();
            }
            catch (Exception oException)
            {
                Debug.LogException(oException);
            }
        });
    }
}
