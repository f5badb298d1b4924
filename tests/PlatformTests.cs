/*
 * Exercises the platform layer in two ways. The input tests build a small scene (main camera,
 * InputManager, UnifiedCamera and an InputProbe), step frames with Driver, then check what the
 * probe recorded on each Update. Touches are injected by editing the Input class's private static
 * touch list in place, then running a frame so InputManager sees each phase. The remaining tests
 * call LayerCache, the PlatformUtils file helpers, StreamUtils.CopyStream and TaskPool directly,
 * with no scene.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Brimeto.Core;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
  public class PlatformTests
  {
    /// <summary>Records what InputManager reports in each frame's Update.</summary>
    class InputProbe : MonoBehaviour
    {
      /// <summary>
      /// One string per frame built from the flags in a fixed order: P pressed, D down, R released,
      /// S select, T multi-touch tap. An empty string means no flag was set that frame.
      /// </summary>
      public List<string> Frames = new List<string>();
      /// <summary>
      /// Collider hit by a ray along InputManager's current ray, or null on a miss. Entries line up
      /// by index with Frames.
      /// </summary>
      public List<Collider> Hits = new List<Collider>();
      /// <summary>
      /// Finger position per frame. The tests expect null once no finger is on the screen.
      /// </summary>
      public List<Vector3?> Fingers = new List<Vector3?>();

      void Update()
      {
        InputManager im = InputManager.Instance();
        Frames.Add((im.IsFingerPressed() ? "P" : "") + (im.IsFingerDown() ? "D" : "") + (im.IsFingerReleased() ? "R" : "")
          + (im.IsSelectDetected() ? "S" : "") + (im.IsMultiTouchTapDetected() ? "T" : ""));
        RaycastHit hit;
        // Casts with the default layer mask, so the cube's BoxCollider in the ray test is found
        // without setting any layer.
        Hits.Add(Physics.Raycast(im.GetCurrentRay(), out hit) ? hit.collider : null);
        Fingers.Add(im.GetFingerPosition());
      }
    }

    /// <summary>A main camera at the origin looking along +z, InputManager, UnifiedCamera, a probe.</summary>
    static InputProbe BuildScene()
    {
      Driver.Reset();
      var cam = new GameObject("Main Camera");
      cam.tag = "MainCamera";
      cam.AddComponent<Camera>();
      new GameObject("InputManager").AddComponent<InputManager>();
      new GameObject("UnifiedCamera").AddComponent<UnifiedCamera>();
      var probe = new GameObject("Probe").AddComponent<InputProbe>();
      // One frame is run before recording starts, and the lists are then cleared. Index 0 of each
      // list is therefore the first frame driven by the test itself.
      Driver.Frames(1);
      probe.Frames.Clear();
      probe.Hits.Clear();
      probe.Fingers.Clear();
      return probe;
    }

    static List<Touch> Touches()
    {
      // Returns the live list rather than a snapshot: adding, replacing or clearing entries
      // changes what the next frame reports as touches.
      return (List<Touch>)typeof(Input).GetField("s_touches", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    [Fact]
    public void TapIsPressedThenReleasedAndSelectedOnTheNextFrame()
    {
      InputProbe probe = BuildScene();
      Assert.True(InputManager.Instance().IsTouchScreen);

      Driver.Tap(640, 360);
      Driver.Frames(1);

      // Tap plus one extra frame records three frames, so Tap itself advances two. The first has
      // pressed and down, the second has released, select and tap, and the third is empty.
      Assert.Equal(new[] { "PD", "RST", "" }, probe.Frames);
      Assert.NotNull(probe.Fingers[0]);
      // The finger position clears on the frame after release.
      Assert.Null(probe.Fingers[2]);
    }

    [Fact]
    public void RayFollowsTheFingerAndHitsWhatIsUnderIt()
    {
      InputProbe probe = BuildScene();
      var cube = new GameObject("Cube");
      cube.transform.position = new Vector3(0, 0, 5);
      BoxCollider box = cube.AddComponent<BoxCollider>();

      // From the origin looking along +z, the screen-centre ray meets the cube centred at z 5.
      Driver.Tap(Screen.width / 2f, Screen.height / 2f);
      Driver.Tap(10, 10);

      // Each Tap records two frames, so index 2 is the first frame of the corner tap at (10, 10),
      // whose ray misses the cube.
      Assert.Equal(box, probe.Hits[0]);
      Assert.Null(probe.Hits[2]);
      // The finger is half a metre along the ray, straight ahead for the screen centre.
      Assert.True(Vector3.Distance(new Vector3(0, 0, 0.5f), probe.Fingers[0].Value) < 0.05f);
    }

    [Fact]
    public void PinchScalesDragBreaksTapAndGesturesCanBeTurnedOff()
    {
      InputProbe probe = BuildScene();
      InputManager im = InputManager.Instance();
      List<Touch> touches = Touches();

      // The two fingers start 100 px apart on x (500 and 600).
      touches.Add(new Touch { fingerId = 0, position = new Vector2(500, 300), phase = TouchPhase.Began });
      touches.Add(new Touch { fingerId = 1, position = new Vector2(600, 300), phase = TouchPhase.Began });
      Driver.Frames(1);
      touches[0] = new Touch { fingerId = 0, position = new Vector2(450, 310), phase = TouchPhase.Moved };
      touches[1] = new Touch { fingerId = 1, position = new Vector2(650, 310), phase = TouchPhase.Moved };
      // They are now 200 px apart (450 and 650), so the scale delta is 200 / 100 = 2. Both fingers
      // rose 10 px in y, but the two-finger delta reads -10: the delta has the opposite sign to
      // the movement.
      Driver.Frames(1);
      Assert.Equal(2f, im.GetMultiTouchScaleDelta(), 3);
      Assert.Equal(-10f, im.GetMultiTouchTwoFingerDelta().y, 3);
      // With two fingers down, nothing is reported as a one-finger drag.
      Assert.Equal(Vector2.zero, im.GetMultiTouchOneFingerDelta());
      touches.Clear();
      // Clearing the list and running a frame lifts both fingers before the single-finger part
      // starts.
      Driver.Frames(1);

      // A single finger dragged 40 px: a turn, not a tap.
      touches.Add(new Touch { fingerId = 0, position = new Vector2(500, 300), phase = TouchPhase.Began });
      Driver.Frames(1);
      touches[0] = new Touch { fingerId = 0, position = new Vector2(540, 300), phase = TouchPhase.Moved };
      Driver.Frames(1);
      // A move of +40 px on x reads as -40, the same inverted sign as the pinch.
      Assert.Equal(-40f, im.GetMultiTouchOneFingerDelta().x, 3);
      touches[0] = new Touch { fingerId = 0, position = new Vector2(540, 300), phase = TouchPhase.Ended };
      Driver.Frames(1);
      // Checked across every recorded frame of the pinch and the drag.
      Assert.DoesNotContain(probe.Frames, f => f.Contains("T"));

      Assert.True(im.EnableMultiTouchGestures);
      im.DisableMultiTouchGestures();
      Assert.False(im.EnableMultiTouchGestures);
      // Reset turns gestures back on after Disable cleared the flag.
      im.ResetMultiTouchGestures();
      Assert.True(im.EnableMultiTouchGestures);
    }

    [Fact]
    public void CenterTransformCanBeMovedWithoutMovingTheCamera()
    {
      BuildScene();
      Camera.main.transform.position = new Vector3(1, 2, 3);
      Transform center = UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform();
      // Writing to the centre transform is expected to leave the camera where it is. Reading the
      // centre back still gives (1, 2, 3), so the centre follows the camera rather than driving
      // it.
      center.position = Vector3.zero;

      Assert.True(Vector3.Distance(new Vector3(1, 2, 3), Camera.main.transform.position) < 1e-4f);
      Assert.True(Vector3.Distance(new Vector3(1, 2, 3), UnitySingleton<UnifiedCamera>.Instance().GetCenterTransform().position) < 1e-4f);
      // The view centre is half the screen size, for example (640, 360) on a 1280 by 720 screen.
      Assert.Equal(new Vector2(Screen.width / 2f, Screen.height / 2f), UnitySingleton<UnifiedCamera>.Instance().GetViewCenter());
    }

    [Fact]
    public void LayerCacheMasksComeFromLayerNames()
    {
      LayerCache layers = LayerCache.Instance();
      Assert.Equal(LayerMask.NameToLayer("Model"), layers.m_nModelLayer);
      // A mask is one bit shifted by the layer index: a layer index of 9 would give 1 << 9 = 512.
      Assert.Equal(1 << LayerMask.NameToLayer("SurfaceMesh"), layers.m_nRayCastMaskMesh);
      // The combined mask ORs the Model bit and the SurfaceMesh bit.
      Assert.Equal((1 << layers.m_nModelLayer) | (1 << layers.m_nSurfaceMeshLayer), layers.m_nRayCastMaskModelAndMesh);
      Assert.True(layers.m_nPanelCursorLayer >= 0);
    }

    [Fact]
    public void FileCallsReportFailuresAsResultsAndCopiesCanBeCancelled()
    {
      // A fresh GUID-named folder under the temp path keeps separate runs apart.
      string dir = Path.Combine(Path.GetTempPath(), "plattest-" + System.Guid.NewGuid().ToString("N"));
      string file = Path.Combine(dir, "a", "b.bin");
      // The target is two levels below a folder that doesn't exist yet, so CreateFolder must
      // create the missing parents.
      Assert.False(PlatformUtils.CreateFolder(Path.GetDirectoryName(file)).Failed());
      Assert.False(PlatformUtils.WriteAllBytes(file, new byte[] { 1, 2 }).Failed());
      // Appends after the two bytes already written, giving 1, 2, 3 and a size of 3.
      Assert.False(PlatformUtils.AppendBytes(file, new byte[] { 3 }).Failed());
      byte[] data;
      Assert.False(PlatformUtils.ReadAllBytes(file, out data).Failed());
      Assert.Equal(new byte[] { 1, 2, 3 }, data);
      Assert.Equal(3, PlatformUtils.GetFileSize(file));
      List<string> folders;
      Assert.False(PlatformUtils.GetFolders(dir, out folders).Failed());
      Assert.Equal("a", Path.GetFileName(folders[0]));

      string text;
      // Failures come back as a Result whose Failed() is true rather than as exceptions. On
      // failure the out value is null.
      Assert.True(PlatformUtils.ReadAllText(Path.Combine(dir, "missing.txt"), out text).Failed());
      Assert.Null(text);
      FileInfoEx info;
      Assert.True(PlatformUtils.GetFileInfo(null, out info).Failed());

      using (var src = new MemoryStream(new byte[200000]))
      using (var dst = new MemoryStream())
      {
        // The callback returns true to cancel. Once reported progress passes 0.3, the copy stops
        // with Cancelled, leaving dst shorter than the 200000-byte source.
        Assert.Equal(Result.Cancelled, StreamUtils.CopyStream(src, dst, p => p > 0.3f, src.Length));
        Assert.True(dst.Length < src.Length);
      }

      // Deletes the whole tree. The second call at the end shows that deleting an absent folder
      // also reports success.
      Assert.False(PlatformUtils.DeleteFolder(dir).Failed());
      Assert.False(PlatformUtils.DoesFolderExist(dir));
      Assert.False(PlatformUtils.DeleteFolder(dir).Failed());
    }

    [Fact]
    public void TaskPoolRunsWorkOffTheCallingThread()
    {
      int caller = PlatformUtils.GetCurrentThreadId();
      int worker = caller;
      using (var done = new ManualResetEventSlim())
      {
        TaskPool.AddTask(() => { worker = PlatformUtils.GetCurrentThreadId(); done.Set(); });
        // Waits up to 5 seconds, so a task that never runs fails here instead of hanging the test.
        Assert.True(done.Wait(5000));
      }
      // worker starts equal to caller, so this assertion passes only if the task actually recorded
      // a different thread id.
      Assert.NotEqual(caller, worker);
    }
  }
}
