using System;
using System.Collections.Generic;
using System.Threading;

using UnityEngine;

/// <summary>
/// Dispatcher to manually schedule function to the next main thread run.
/// Add a function to one of the queues to put a function/method on the
/// main thread queue for execution. There are three queues.
/// 
/// 1. Functions are not executed immediately. However, the function will
///    be executed in the next main thread update cycle. (Update frame)
/// 2. Single actions are the same as #1, but only one of them is
///    executed per main thread update cycle.
/// 3. Pending, or post frame, actions can be queued that will require to
///    wait for another frame to be executed.
/// </summary>
public class UiDispatcher : UnitySingleton<UiDispatcher>
{
    /// <summary>
    /// Holds -1 until Start records the thread Unity calls it on.
    /// </summary>
    protected int m_nMainThreadID = -1;

    protected Queue<Action> m_oActions =
        new Queue<Action>();

    protected Queue<Action> m_oSingleActions =
        new Queue<Action>();

    protected Queue<Action> m_oPendingActions =
        new Queue<Action>();

    protected UiDispatcher()
    {
    }

    public virtual void Start()
    {
        m_nMainThreadID = PlatformUtils.GetCurrentThreadId();
    }

    /// <summary>
    /// Queue action to execute on the main processor thread.
    /// </summary>
    /// <param name="oAction">Action.</param>
    public void Dispatch(System.Action oAction)
    {
        lock(m_oActions)
        {
            m_oActions.Enqueue(oAction);
        }
    }

    /// <summary>
    /// Queue single action to execute on the main processor thread.
    /// </summary>
    /// <param name="oAction">Action.</param>
    public void DispatchSingle(Action oAction)
    {
        lock(m_oSingleActions)
        {
            m_oSingleActions.Enqueue(oAction);
        }
    }

    /// <summary>
    /// Queue action to execute on the main processor thread once no finger input is active.
    /// </summary>
    /// <param name="oAction">Action.</param>
    public void DispatchAfterFingerReleased(Action oAction)
    {
        lock(m_oPendingActions)
        {
            m_oPendingActions.Enqueue(oAction);
        }
    }

    /// <summary>
    /// Synchronous call with wait.
    /// </summary>
    /// <param name="oAction">O action.</param>
    public void RunOnMainThreadSync(Action oAction)
    {
        // If already on the main thread, invoke action and return
        if(IsOnMainThread())
        {
            oAction();
            return;
        }

        // Create event wait handle that will trigger when action is complete
        EventWaitHandle wh =
            new EventWaitHandle(false, EventResetMode.ManualReset);

        // Queue action that will run on the main thread
        Dispatch(
            () =>
            {
                oAction();
                wh.Set();
            });

        // Wait till the main thread has completed the action, or
        // stop waiting if it takes too long.
        wh.WaitOne(
            500,
            false);
    }

    public void Update()
    {
        _ProcessActions();
    }

    public void LateUpdate()
    {
        _ProcessPendingActions();
    }

    public virtual void VerifyOnMainThread()
    {
        if(!IsOnMainThread())
        {
            throw new System.UnauthorizedAccessException("Not on main thread.");
        }
    }

    public bool IsOnMainThread()
    {
        return m_nMainThreadID == PlatformUtils.GetCurrentThreadId();
    }

    protected void _ProcessActions()
    {
        Action[] oActions = null;

        lock(m_oActions)
        {
            // The queue is copied and cleared under the lock, and the actions run outside it. An
            // action may therefore dispatch again without deadlock, and those new actions run next
            // frame.
            oActions = m_oActions.ToArray();
            m_oActions.Clear();
        }

        foreach(Action oAction in oActions)
        {
            _ProcessSingleAction(oAction);
        }

        Action oSingleAction = null;

        // Only one single action runs per Update. The rest wait for later frames.
        lock(m_oSingleActions)
        {
            if(m_oSingleActions.Count > 0)
            {
                oSingleAction = m_oSingleActions.Dequeue();
            }
        }

        if(oSingleAction != null)
        {
            _ProcessSingleAction(oSingleAction);
        }
    }

    private void _ProcessPendingActions()
    {
        Action[] oActions = null;

        // Pending actions move only on frames with no finger or select input.
        if(!InputManager.Instance().IsFingerDown()
            && !InputManager.Instance().IsFingerPressed()
            && !InputManager.Instance().IsFingerReleased()
            && !InputManager.Instance().IsSelectDetected())
        {
            lock(m_oPendingActions)
            {
                oActions = m_oPendingActions.ToArray();
                m_oPendingActions.Clear();
            }

            foreach(Action oAction in oActions)
            {
                // They are re-queued rather than run, so they execute in the next Update.
                Dispatch(oAction);
            }
        }
    }

    protected void _ProcessSingleAction(Action oAction)
    {
        try
        {
            // Each action is isolated, so one failure does not stop the rest of the batch.
            oAction();
        }
        catch(System.Exception oException)
        {
            // Log exceptions from queued actions so they are not hidden.
            Debug.LogError(oException);
        }
    }
}
