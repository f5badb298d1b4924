/*
 * Generic table-driven state machine: each transition is a (state, input) → new state row added
 * through AddState, and Notify looks up the row for the current state and input, falling back to
 * rows whose state is ANY_STATE. A transition fires LeaveStateEvent, switches the current state,
 * then fires EnterStateEvent. Start sets the initial state, Notify must run on the UI thread, and
 * NotifyDispatched queues it there from other threads. AddState and Notify both lock the row list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Core;

public class StateManagerT<STATE, INPUT> where STATE : struct,IComparable where INPUT : struct,IComparable
{
  /// <summary>
  /// One transition: while in m_nState, input m_nInputType moves the machine to m_nNewState.
  /// </summary>
  protected class TransitionTableRow
  {
    public STATE m_nState;
    public INPUT m_nInputType;
    public STATE m_nNewState;

    public TransitionTableRow(STATE nState,INPUT nInput,STATE nNewState)
    {
      m_nState=nState;
      m_nInputType=nInput;
      m_nNewState=nNewState;
    }
  }

  /// <summary>
  /// A row whose state, read as an int, equals this value matches any current state; Notify tries
  /// such rows only after no exact row matched.
  /// </summary>
  public const int ANY_STATE=Int32.MaxValue;


  /// <summary>
  /// AddState keeps this in descending state order, so rows with the same state sit next to each
  /// other.
  /// </summary>
  protected List<TransitionTableRow> m_oStates = new List<StateManagerT<STATE , INPUT>.TransitionTableRow>();
  protected STATE m_nCurrentState;


  public virtual Result AddState(STATE nState,INPUT nInput,STATE nNewState)
  {
    lock(m_oStates)
    {
      // Every row sharing nState comes before the first smaller state, so the scan has seen all
      // possible duplicates when it stops there. Example: rows 3, 2a, 1 plus a new 2b: 3 and 2a
      // don't stop it, 1 does at index 2, giving 3, 2a, 2b, 1.
      int ki=0;
      for(;ki<m_oStates.Count;ki++)
      {
        TransitionTableRow oState=m_oStates[ki];
        if (oState.m_nState.Equals(nState) && oState.m_nInputType.Equals(nInput))
        {
          // A repeated (state, input) pair is refused, not replaced.
          return new Result(WINERROR.ERROR_ALREADY_EXITS,"State already exists.");
        }
        else
        {
          if (oState.m_nState.CompareTo(nState)<0)
          {
            break;
          }
        }
      }
      m_oStates.Insert(ki,new TransitionTableRow(nState,nInput,nNewState));

      return Result.Success;
    }
  }
  
  /// <summary>
  /// Fires only the enter event, with the start state as both old and new state and the default
  /// input; no leave event runs.
  /// </summary>
  public virtual void Start(STATE nStartState,object oData = null)
  {
    m_nCurrentState=nStartState;

    _NotifyEnteringState(nStartState,default(INPUT),nStartState,oData);
  }

  public virtual void NotifyDispatched(INPUT nInput,object oData = null)
  {
    //...add action to dispatcher thread...
    UnitySingleton<UiDispatcher>.Instance().Dispatch(() => 
        {
          Notify(nInput , oData);
        }
    );

  }

  /// <summary>
  /// The first row matching both the current state and the input wins, and its handlers run while
  /// the row lock is held.
  /// </summary>
  public virtual Result Notify(INPUT nInput,object oData = null)
  {
    //...verify we are in UI thread...
	UnitySingleton<UiDispatcher>.Instance().VerifyOnMainThread();

    try
    {
      lock(m_oStates)
      {
        foreach(TransitionTableRow oState in m_oStates)
        {
          if (oState.m_nInputType.Equals((object)nInput) && oState.m_nState.Equals((object)m_nCurrentState))
          {
            Result.Log(string.Format("StateManager {0} => {1} on Input={2}",m_nCurrentState,oState.m_nNewState,oState.m_nInputType),LOGCATEGORY.Information);

            return _TransitionToNewState(m_nCurrentState,nInput,oState.m_nNewState,oData);
          }
        }

        //...check for any_state...
        foreach(TransitionTableRow oState in m_oStates)
        {
          // Reached only when no exact row matched; the row's state is unboxed to int to compare
          // with ANY_STATE.
          if (oState.m_nInputType.Equals((object)nInput) && (int)((object)oState.m_nState)==ANY_STATE)
          {
            Result.Log(string.Format("StateManager {0} => {1} on Input={2}",m_nCurrentState,oState.m_nNewState,oState.m_nInputType),LOGCATEGORY.Information);

            return _TransitionToNewState(m_nCurrentState,nInput,oState.m_nNewState,oData);
          }
        }
      }

      // With no matching row the current state is left unchanged.
      return Result.LogError(new Result(WINERROR.ERROR_FILE_NOT_FOUND, string.Format("No transition from state {0} with input {1} not found.",m_nCurrentState,nInput)));
    }
    catch(Exception e)
    {
      // Any exception from the lookup or a transition comes back as a Result instead of
      // propagating.
      return Result.FromException(e);
    }
  }

  protected virtual Result _TransitionToNewState (STATE nOldState, INPUT nInput, STATE nNewState, object oData)
  {
    // Leave handlers run before the switch, so GetCurrentState still returns the old state inside
    // them; enter handlers see the new one.
    _NotifyLeavingState (nOldState, nInput, nNewState, oData);
    m_nCurrentState = nNewState;
    _NotifyEnteringState (nOldState, nInput, nNewState, oData);

    return Result.Success;
  }

  #region delegates

  public delegate void EnterState(STATE nOldState,INPUT nInput,STATE nNewState,object oData);

  public delegate void LeaveState(STATE nOldState,INPUT nInput,STATE nNewState,object oData);

  public event EnterState EnterStateEvent;
  public event LeaveState LeaveStateEvent;
  #endregion

  protected virtual Result _NotifyEnteringState(STATE nOldState,INPUT nInput,STATE nNewState,object oData)
  {
    try
    {
      if (EnterStateEvent!=null)
      {
        // Each handler runs on its own, so a handler that throws is logged while the rest still
        // run, and it stays subscribed for the next state.
        foreach(Delegate d in EnterStateEvent.GetInvocationList())
        {
          EnterState oDel = (EnterState)d;
          try
          {
            oDel(nOldState,nInput,nNewState,oData);
          }
          catch(Exception e)
          {
            Result.LogException(e);
          }
        }
      }

      return Result.Success;
    }
    catch(Exception e)
    {
      return Result.FromException(e);
    }
  }

  protected virtual Result _NotifyLeavingState(STATE nOldState,INPUT nInput,STATE nNewState,object oData)
  {
    try
    {
      if (LeaveStateEvent != null)
      {
        foreach (Delegate d in LeaveStateEvent.GetInvocationList())
        {
          LeaveState oDel = (LeaveState)d;
          try
          {
            oDel(nOldState, nInput, nNewState, oData);
          }
          catch (Exception e)
          {
            Result.LogException(e);
          }
        }
      }

      return Result.Success;
    }
    catch (Exception e)
    {
      return Result.FromException(e);
    }
  }

  public STATE GetCurrentState()
  {
    return m_nCurrentState;
  }
}
