/*
 * Drives the generic state machine through its transition table. AddState adds a row from a state
 * and an input to a next state, and ANY matches every state. Notify follows the matching row and
 * raises EnterStateEvent with the old state, the input, the new state and the data, while Start
 * raises it once for the first state. Tests that call Start or Notify first create the dispatcher
 * and input objects, and NotifyDispatched applies its input only on a later frame.
 */
using Brimeto.Core;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
  public class StateManagerTests
  {
    /// <summary>
    /// An empty subclass, so each test builds its own table with AddState instead of using the main
    /// table from StateManager.Instance().
    /// </summary>
    class TestStateManager : StateManagerT<SM_STATE, SM_INPUT>
    {
    }

    static void StartDispatcher()
    {
      Driver.Reset();
      new GameObject("UiDispatcher").AddComponent<UiDispatcher>();
      new GameObject("InputManager").AddComponent<InputManager>();
      Driver.Frames(1);
    }

    [Fact]
    public void ExactRowWinsOverAnyAndUnknownInputKeepsState()
    {
      StartDispatcher();
      var sm = new TestStateManager();
      // Explore's own Cancel row wins over this ANY row. From PlaceModel only the ANY row matches,
      // so the second Cancel lands in Start.
      sm.AddState(SM_STATE.ANY, SM_INPUT.Cancel, SM_STATE.Start);
      sm.AddState(SM_STATE.Explore, SM_INPUT.Cancel, SM_STATE.PlaceModel);
      string entered = null;
      sm.EnterStateEvent += (o, i, n, d) => entered = o + ">" + n + ":" + d;

      sm.Start(SM_STATE.Explore);
      Assert.Equal("Explore>Explore:", entered);
      Assert.False(sm.Notify(SM_INPUT.Cancel, "x").Failed());
      Assert.Equal(SM_STATE.PlaceModel, sm.GetCurrentState());
      Assert.Equal("Explore>PlaceModel:x", entered);

      Assert.False(sm.Notify(SM_INPUT.Cancel).Failed());
      Assert.Equal(SM_STATE.Start, sm.GetCurrentState());

      // No row from Start or ANY takes ModelPlaced, so Notify fails and the state stays.
      Assert.True(sm.Notify(SM_INPUT.ModelPlaced).Failed());
      Assert.Equal(SM_STATE.Start, sm.GetCurrentState());
    }

    [Fact]
    public void HandlerThatThrowsStaysSubscribed()
    {
      StartDispatcher();
      var sm = new TestStateManager();
      sm.AddState(SM_STATE.ANY, SM_INPUT.Cancel, SM_STATE.Start);
      int calls = 0;
      // Start and Notify each call this throwing handler, so a count of two shows that it stays
      // subscribed.
      sm.EnterStateEvent += (o, i, n, d) => { calls++; throw new System.InvalidOperationException("no data"); };
      sm.Start(SM_STATE.Explore);
      sm.Notify(SM_INPUT.Cancel);
      Assert.Equal(2, calls);
    }

    [Fact]
    public void DuplicateRowIsRejected()
    {
      var sm = new TestStateManager();
      Assert.False(sm.AddState(SM_STATE.Start, SM_INPUT.StartBruno, SM_STATE.StartBruno).Failed());
      Result dup = sm.AddState(SM_STATE.Start, SM_INPUT.StartBruno, SM_STATE.Explore);
      Assert.Equal((int)WINERROR.ERROR_ALREADY_EXITS, dup.m_nError);
    }

    [Fact]
    public void MainTableLeavesStartAndDispatchedInputArrivesNextFrame()
    {
      StartDispatcher();
      StateManager sm = StateManager.Instance();
      sm.Start(SM_STATE.Start);
      sm.NotifyDispatched(SM_INPUT.StartBruno);
      Assert.Equal(SM_STATE.Start, sm.GetCurrentState());
      Driver.Frames(1);
      Assert.Equal(SM_STATE.StartBruno, sm.GetCurrentState());
      Assert.False(sm.Notify(SM_INPUT.ModelSelected).Failed());
      Assert.Equal(SM_STATE.WaitForDownload, sm.GetCurrentState());
      Assert.False(sm.Notify(SM_INPUT.RoomCleared).Failed());
      Assert.Equal(SM_STATE.Start, sm.GetCurrentState());
    }
  }
}
