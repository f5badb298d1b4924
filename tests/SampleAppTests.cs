/*
 * Drives the sample app end to end through Driver. StartSamples resets the Driver, builds the
 * samples scene and runs two frames. The tests then click buttons by label, or by a path such as
 * "MessageBox(Clone)/ButtonClose" when several panels share a button name. They check the screen
 * text dump from Driver.Screen and the state from SampleStateManager. Each demo is opened from
 * Start, and closing its panel is expected to bring the state back to Start.
 */
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
  public class SampleAppTests
  {
    static void StartSamples()
    {
      Driver.Reset();
      Scenes.Build("samples");
      // The tests take the start screen to be ready after these two frames.
      Driver.Frames(2);
    }

    [Fact]
    public void StartScreenListsTheDemos()
    {
      StartSamples();
      string screen = Driver.Screen();
      foreach (string demo in new[] { "Control Demo", "Panel Demo", "Toolbelt Demo", "Connect Demo" })
      {
        // Labels appear in quotes in the screen text, so matching the quoted name avoids hits on
        // object names that contain the same words.
        Assert.Contains("\"" + demo + "\"", screen);
      }
      Assert.Equal(SM_STATE2.Start, SampleStateManager.Instance().GetCurrentState());
    }

    [Fact]
    public void ControlDemoShowsAMessageAndReturnsToStart()
    {
      StartSamples();
      Assert.True(Driver.Click("Control Demo"));
      Assert.Equal(SM_STATE2.ControlDemo, SampleStateManager.Instance().GetCurrentState());
      Assert.True(Driver.Click("Test"));
      Assert.Contains("\"This is a test.\"", Driver.Screen());
      // Both the message box and the demo panel have a ButtonClose, so the clone's object name
      // picks which one is clicked.
      Assert.True(Driver.Click("MessageBox(Clone)/ButtonClose"));
      Assert.DoesNotContain("This is a test.", Driver.Screen());
      Assert.True(Driver.Click("SampleControlDemo(Clone)/ButtonClose"));
      Assert.Equal(SM_STATE2.Start, SampleStateManager.Instance().GetCurrentState());
      Assert.Contains("\"Panel Demo\"", Driver.Screen());
      // After closing, the demo panel's object is gone from the screen, not just hidden.
      Assert.DoesNotContain("SampleControlDemo", Driver.Screen());
    }

    [Fact]
    public void ToolbeltDemoOpensAndCloses()
    {
      StartSamples();
      Driver.Click("Toolbelt Demo");
      Assert.Contains("SampleToolbeltPanel", Driver.Screen());
      Driver.Click("Close");
      Assert.Equal(SM_STATE2.Start, SampleStateManager.Instance().GetCurrentState());
      Assert.DoesNotContain("SampleToolbeltPanel", Driver.Screen());
    }

    [Fact]
    public void PanelDemoOpensANoteAndTheInputDemoPlacesAMarkerOnTap()
    {
      StartSamples();
      Driver.Click("Panel Demo");
      Driver.Click("Sticky Note");
      // The screen dump shows the field name followed by its quoted text.
      Assert.Contains("m_oLabelText \"Sticky note\"", Driver.Screen());

      Driver.Click("Input Demo");
      var inputDemo = Object.FindObjectOfType<SampleInputDemo>();
      Assert.NotNull(inputDemo);
      int before = inputDemo.transform.childCount;
      Driver.Tap(640, 360);
      // A tap while the input demo is active adds exactly one child under the demo object.
      Assert.Equal(before + 1, inputDemo.transform.childCount);

      Driver.Click("SamplePanelDemo(Clone)/ButtonClose");
      Assert.Equal(SM_STATE2.Start, SampleStateManager.Instance().GetCurrentState());
    }

    [Fact]
    public void DebugLogShowsErrorsAndEachMessageOnceAfterReopening()
    {
      StartSamples();
      Driver.Click("Panel Demo");
      Assert.True(Driver.Click("Debug Log"));
      Debug.LogError("Model file missing");
      Assert.Contains("Error : Model file missing", Driver.Screen());
      Assert.True(Driver.Click("DebugLogPanel(Clone)/ButtonClose"));
      Assert.True(Driver.Click("Debug Log"));
      Debug.Log("Model loaded");
      // After reopening, only the message logged since then is shown, prefixed with a newline and
      // wrapped in a white color tag. The earlier error is not repeated.
      Assert.Equal("\n<color=white>Log : Model loaded</color>", Object.FindObjectOfType<DebugLogPanel>().m_logText.text);
    }

    [Fact]
    public void MoveRotateScaleMovesItsCube()
    {
      StartSamples();
      Driver.Click("Panel Demo");
      Driver.Click("Move Rotate Scale");
      ModelHolder holder = ModelSceneManager.Instance().GetModelHolder("MoveRotateScale-Cube");
      Vector3 start = holder.GetModelPosition();
      Driver.Click("SampleMoveRotateScale(Clone)/ButtonMove");
      Driver.Click("Right");
      // Each Right click moves the model 0.1 along x.
      Assert.Equal(start.x + 0.1f, holder.GetModelPosition().x, 3);
      Driver.Click("MoveModelPanel(Clone)/ButtonScale");
      float scale = holder.GetModelScale();
      Driver.Click("Bigger");
      // Bigger multiplies the scale by 1.25, for example 1.0 becomes 1.25.
      Assert.Equal(scale * 1.25f, holder.GetModelScale(), 3);
      Driver.Click("Done");
      Driver.Click("SampleMoveRotateScale(Clone)/ButtonClose");
      Driver.Frames(1);
      // One frame after the panel closes, the holder is no longer found by name, so the cube is
      // removed by then.
      Assert.Null(ModelSceneManager.Instance().GetModelHolder("MoveRotateScale-Cube"));
    }
  }
}
