using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
  /// <summary>
  /// The AR tools: surfaces from ARCore planes, QR localisation, the
  /// cursor, measuring and the manipulation tools.
  /// </summary>
  public class ARToolsTests
  {
    /// <summary>The sample scene with its camera at the origin looking along +z, run one frame.</summary>
    static void BuildScene()
    {
      Driver.Reset();
      Scenes.Build("samples");
      Driver.Frames(2);
    }

    static Ray DownOnto(Vector3 point)
    {
      return new Ray(point + Vector3.up, Vector3.down);
    }

    [Fact]
    public void ArCorePlaneBecomesSurfaceMeshShownInSpotlightMode()
    {
      BuildScene();
      SurfaceObserverManager observer = UnitySingleton<SurfaceObserverManager>.Instance();
      GoogleARCore.TrackedPlane plane = GoogleARCore.Session.AddPlane(new Vector3(0f, -1f, 2f), 2f, 1f);
      observer.SetSpotlightModeOn();
      Driver.Frames(1);

      MeshCollider surface = observer.GetComponentsInChildren<MeshCollider>(true).Single();
      Assert.Equal(LayerMask.NameToLayer("SurfaceMesh"), surface.gameObject.layer);
      // The boundary plus the faded inner ring.
      Assert.Equal(8, surface.sharedMesh.vertices.Length);
      PRIROVEXRaycastHit? hit = RaycastUtils.RayCastMesh(DownOnto(new Vector3(0.9f, -1f, 2.4f)), LayerCache.Instance().m_nRayCastMaskMesh);
      Assert.True(hit.HasValue);
      Assert.Equal(-1f, hit.Value.point.y, 3);
      Assert.Null(RaycastUtils.RayCastMesh(DownOnto(new Vector3(1.2f, -1f, 2f)), LayerCache.Instance().m_nRayCastMaskMesh));

      // Hidden surfaces take no rays.
      observer.SetRenderModeOff();
      Assert.Null(RaycastUtils.RayCastMesh(DownOnto(new Vector3(0f, -1f, 2f)), LayerCache.Instance().m_nRayCastMaskMesh));

      // The plane grows, then stops being tracked.
      observer.SetRenderModeOn();
      plane.Update(new UnityEngine.Pose(new Vector3(0f, -1f, 2f), Quaternion.identity), new[] { new Vector3(-2f, -1f, 1f), new Vector3(-2f, -1f, 3f), new Vector3(2f, -1f, 3f), new Vector3(2f, -1f, 1f) });
      Driver.Frames(1);
      Assert.NotNull(RaycastUtils.RayCastMesh(DownOnto(new Vector3(1.5f, -1f, 2f)), LayerCache.Instance().m_nRayCastMaskMesh));
      plane.Stop();
      Driver.Frames(1);
      Assert.Empty(observer.GetComponentsInChildren<MeshCollider>(true));
    }

    [Fact]
    public void CursorSitsOnTheModelUnderTheFingerAndPanelsTakeTheHitFirst()
    {
      BuildScene();
      var model = new GameObject("Model");
      model.layer = LayerMask.NameToLayer("Model");
      model.transform.position = new Vector3(0f, 0f, 3f);
      model.AddComponent<BoxCollider>();

      Driver.Tap(640, 360);
      CursorManager cursor = UnitySingleton<CursorManager>.Instance();
      Assert.False(cursor.IsUIHit);
      Assert.Equal(2.5f, cursor.CursorPosition.Value.z, 3);
      float distance = Vector3.Distance(Camera.main.ScreenPointToRay(new Vector3(640f, 360f, 0f)).origin, cursor.CursorPosition.Value);
      // Beside the model nothing is hit: the cursor keeps that distance along the finger's ray.
      Driver.Tap(100, 360);
      Ray ray = Camera.main.ScreenPointToRay(new Vector3(100f, 360f, 0f));
      Assert.True(Vector3.Distance(ray.GetPoint(distance), cursor.CursorPosition.Value) < 0.001f, cursor.CursorPosition.Value.ToString());

      // A world-space panel in front of the model.
      var canvas = new GameObject("Canvas");
      canvas.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
      canvas.AddComponent<UnityEngine.UI.GraphicRaycaster>();
      canvas.transform.position = new Vector3(0f, 0f, 1.5f);
      canvas.transform.localScale = Vector3.one * 0.01f;
      var panel = new GameObject("Panel");
      panel.transform.SetParent(canvas.transform, false);
      panel.AddComponent<UnityEngine.UI.Image>();
      panel.AddComponent<PanelBase>();

      Driver.Tap(640, 360);
      Assert.True(cursor.IsUIHit);
      Assert.InRange(cursor.CursorPosition.Value.z, 1f, 1.5f);
    }

    [Fact]
    public void MessageBoxKeepsInFrontOfTheViewerWhoTurnsAndSteps()
    {
      BuildScene();
      MessageBoxPanel box = MessageBoxPanel.ShowOK(null, "Hello");
      Driver.Frames(2);
      // The viewer turns right and steps back: the box follows, at its distance.
      Camera.main.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
      Camera.main.transform.position = new Vector3(0f, 0f, -2f);
      Driver.Frames(100);
      Vector3 toBox = box.transform.position - Camera.main.transform.position;
      Assert.InRange(Vector3.Angle(Camera.main.transform.forward, toBox), 0f, 10f);
      Assert.Equal(0.9f, toBox.magnitude, 1);
    }

    /// <summary>A unit cube on the model layer at (0, 0, 3), with the exact mesh collider models get.</summary>
    static GameObject ModelCube()
    {
      GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
      cube.layer = LayerMask.NameToLayer("Model");
      cube.transform.position = new Vector3(0f, 0f, 3f);
      SimpleMeshCollider exact = cube.AddComponent<SimpleMeshCollider>();
      // The tree over the triangles is built on a pool thread.
      PRIROVEXRaycastHit probe;
      for (int i = 0; i < 200 && !exact.Raycast(new Ray(Vector3.zero, Vector3.forward), out probe, 10f); i++)
      {
        System.Threading.Thread.Sleep(10);
        Driver.Frames(1);
      }
      return cube;
    }

    [Fact]
    public void SnapCursorSnapsToTheCornerAndEdgeNearTheFinger()
    {
      BuildScene();
      GameObject cube = ModelCube();
      SnapCursorBehavior snap = SnapCursorBehavior.AttachTo(cube);

      // A few pixels inside the front face's top right corner.
      Vector3 corner = new Vector3(0.5f, 0.5f, 2.5f);
      Vector3 screen = Camera.main.WorldToScreenPoint(corner);
      Driver.Tap(screen.x - 4f, screen.y - 4f);
      Assert.Equal(SnapUtils.SnapMode.Point, snap.LastSnap);
      Assert.Equal(corner, UnitySingleton<CursorManager>.Instance().CursorPosition.Value);

      // Near the middle of the top edge: onto the edge; the face's diagonal is no edge.
      screen = Camera.main.WorldToScreenPoint(new Vector3(0.1f, 0.5f, 2.5f));
      Driver.Tap(screen.x, screen.y - 4f);
      Assert.Equal(SnapUtils.SnapMode.Edge, snap.LastSnap);
      Assert.Equal(0.5f, UnitySingleton<CursorManager>.Instance().CursorPosition.Value.y, 4);
      screen = Camera.main.WorldToScreenPoint(new Vector3(0.2f, 0.2f, 2.5f));
      Driver.Tap(screen.x, screen.y);
      Assert.Equal(SnapUtils.SnapMode.None, snap.LastSnap);
    }

    /// <summary>
    /// The camera's view of a QR code lying on the floor (y = 0), its top left corner at topLeft
    /// and its rows running toward -z, written as a PNG frame; modules is the code's width.
    /// </summary>
    static string QrCodeFrame(string text, Vector3 topLeft, float size, out int modules)
    {
      var hints = new Dictionary<ZXing.EncodeHintType, object>
      {
        { ZXing.EncodeHintType.QR_VERSION, 6 },
        { ZXing.EncodeHintType.MARGIN, 0 },
        { ZXing.EncodeHintType.ERROR_CORRECTION, ZXing.QrCode.Internal.ErrorCorrectionLevel.L }
      };
      ZXing.Common.BitMatrix code = new ZXing.QrCode.QRCodeWriter().encode(text, ZXing.BarcodeFormat.QR_CODE, 0, 0, hints);
      modules = code.Width;
      float module = size / modules;
      var pixels = new Color[Screen.width * Screen.height];
      for (int y = 0; y < Screen.height; y++)
      {
        for (int x = 0; x < Screen.width; x++)
        {
          // Four samples a pixel.
          float grey = 0f;
          for (int s = 0; s < 4; s++)
          {
            Ray ray = Camera.main.ScreenPointToRay(new Vector3(x + 0.25f + 0.5f * (s % 2), y + 0.25f + 0.5f * (s / 2), 0f));
            Vector3 p = ray.GetPoint(-ray.origin.y / ray.direction.y);
            int col = (int)System.Math.Floor((p.x - topLeft.x) / module);
            int row = (int)System.Math.Floor((topLeft.z - p.z) / module);
            bool dark = ray.direction.y < 0f && col >= 0 && row >= 0 && col < modules && row < modules && code[col, row];
            grey += dark ? 0.025f : 0.225f;
          }
          pixels[y * Screen.width + x] = new Color(grey, grey, grey);
        }
      }
      var frame = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
      frame.SetPixels(pixels);
      frame.Apply();
      string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "qr-frame-" + System.Guid.NewGuid() + ".png");
      System.IO.File.WriteAllBytes(file, frame.EncodeToPNG());
      return file;
    }

    [Fact]
    public void QrCodeInTheCameraFrameGivesThePoseOfItsFrame()
    {
      BuildScene();
      Camera.main.transform.position = new Vector3(0.6f, 0.9f, 0.4f);
      Camera.main.transform.rotation = Quaternion.Euler(75f, 10f, 0f);

      // A 50 cm code on the floor. Its text gives, in a room frame of its own (x east, y north, z
      // up, the floor 1.2 m up), the centres of the bottom-left, top-left and top-right finder
      // patterns and of the alignment pattern (module centres 3.5 and N - 3.5, and N - 6.5 for the
      // alignment pattern of version 6: N = 41).
      Vector3 topLeft = new Vector3(0.4f, 0f, 0.85f);
      const float size = 0.5f;
      const int n = 41;
      float module = size / n;
      Vector2[] centres = { new Vector2(3.5f, n - 3.5f), new Vector2(3.5f, 3.5f), new Vector2(n - 3.5f, 3.5f), new Vector2(n - 6.5f, n - 6.5f) };
      Vector3[] world = centres.Select(c => topLeft + new Vector3(c.x * module, 0f, -c.y * module)).ToArray();
      Vector3[] room = world.Select(w => new Vector3(w.x + 9.65f, w.z + 19.2f, 1.2f)).ToArray();
      string text = string.Join(":", room.Select(r => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F4},{1:F4},{2:F4}", r.x, r.y, r.z)));
      int modules;
      CameraFeed.FrameFile = QrCodeFrame(text, topLeft, size, out modules);
      Assert.Equal(n, modules);

      PanelBase.LoadPanel<QRSamplePanelDemo>("Panels/QRSamplePanelDemo").ShowPanel();
      Assert.True(Driver.Click("Locate from QR code"));
      // A poll every 1.5 s.
      Driver.Frames(60);

      HotSpotPanelDemo hotSpot = Object.FindObjectOfType<HotSpotPanelDemo>();
      Assert.NotNull(hotSpot);
      Transform axes = hotSpot.m_oAxes.transform;
      // The room frame placed in the world (a mirror: its handedness is not the world's) puts each
      // room point where the camera saw it.
      for (int i = 0; i < 4; i++)
      {
        Vector3 placed = axes.localToWorldMatrix.MultiplyPoint(room[i]);
        Assert.True(Vector3.Distance(placed, world[i]) < 0.01f, "point " + i + ": " + placed + " for " + world[i]);
      }
      Assert.Null(Object.FindObjectOfType<QRPositionReader>());
    }

    [Fact]
    public void QrCodeGivesTheSamePoseOnADeviceThatWritesDecimalCommas()
    {
      // The code's text keeps its dot decimals whatever the device's language.
      var culture = System.Globalization.CultureInfo.CurrentCulture;
      System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
      try
      {
        QrCodeInTheCameraFrameGivesThePoseOfItsFrame();
      }
      finally
      {
        System.Globalization.CultureInfo.CurrentCulture = culture;
      }
    }

    [Fact]
    public void DimensionLineShowsItsLengthInTheRoomsUnits()
    {
      BuildScene();
      RoomSettings settings = Singleton<RoomSettings>.Instance();
      DimensionUtils.DisplayUnits units = settings.DimensionUnits;
      try
      {
        settings.DimensionUnits = DimensionUtils.DisplayUnits.Feet;
        var line = new GameObject("Line").AddComponent<DimensionLine>();
        line.PointTransform = line.transform;
        line.StartPoint = new Vector3(0f, 0f, 2f);
        line.EndPoint = new Vector3(0f, 1.2192f, 2f);
        Driver.Frames(2);
        // 48 inches: the inches roll over into a fourth foot.
        Assert.Equal("4 ' 0.00 \"", line.DimensionTextGO.GetComponent<TextMesh>().text);
        // The line runs between its ends, as wide as the view needs.
        Mesh strip = line.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(4, strip.vertices.Length);
        Assert.Equal(1.2192f, strip.bounds.size.y, 3);

        settings.DimensionUnits = DimensionUtils.DisplayUnits.Centimeters;
        line.EndPoint = new Vector3(0.3f, 0f, 2f);
        Assert.Equal("30.000 cm", line.DimensionTextGO.GetComponent<TextMesh>().text);
        Assert.Equal("0 ' 11.81 \"", DimensionUtils.GetDimensionText(0.3f, DimensionUtils.DisplayUnits.Feet));
        Assert.Equal("-1 ' 0 \"", DimensionUtils.GetDimensionText(-0.3048f, DimensionUtils.DisplayUnits.Feet, true));
      }
      finally
      {
        settings.DimensionUnits = units;
      }
    }

    /// <summary>The main app with a model placed, its manipulation tabs open on the given tab.</summary>
    static BrunoModelHolder ManipulateTheModel<T>() where T : ITabItem
    {
      MainAppTests.StartWithAModelPlaced();
      BrunoModelHolder holder = RoomManager.Instance().GetFirstModelHolder();
      RoomManager.Instance().StartManipulation(holder);
      Driver.Frames(10);
      ManipulateTabs tabs = MainWindowPanel.FindPanel<ManipulateTabs>();
      tabs.TabMenu.SelectTab(tabs.TabItems.OfType<T>().Single());
      Driver.Frames(10);
      return holder;
    }

    [Fact]
    public void TransformTabMovesTheModelByATypedOffsetAndUndoes()
    {
      BrunoModelHolder holder = ManipulateTheModel<TransformTab>();
      Assert.True(MainAppTests.Shows("Move"));
      Vector3 before = holder.GetModelPosition();

      Assert.True(Driver.Click("XAxis/ManualInput"));
      foreach (string key in new[] { "Key_0", "Key_.", "Key_5" })
      {
        Assert.True(Driver.Click(key));
      }
      Assert.True(Driver.Click("KeyDone"));
      Driver.Frames(2);
      Assert.True(Vector3.Distance(before + Vector3.right * 0.5f, holder.GetModelPosition()) < 1e-4f, holder.GetModelPosition().ToString());

      Assert.True(Driver.Click("UndoButton"));
      Assert.True(Vector3.Distance(before, holder.GetModelPosition()) < 1e-4f);

      // The strip's other tools open in its place.
      Assert.True(Driver.Click("Rotate"));
      Driver.Frames(2);
      Assert.NotNull(Object.FindObjectOfType<RotateModelTab>());
      Assert.Null(Object.FindObjectOfType<MoveModelTab>());

      // Leaving the anchor tool without placing the model puts the model back on its layer.
      int layer = holder.gameObject.layer;
      Assert.True(Driver.Click("Anchor"));
      Driver.Frames(2);
      Assert.Equal(LayerMask.NameToLayer("Ignore Raycast"), holder.gameObject.layer);
      Assert.True(Driver.Click("Rotate"));
      Driver.Frames(2);
      Assert.Equal(layer, holder.gameObject.layer);
    }

    [Fact]
    public void RotateTabTurnsTheModelByATypedAngleOnATouchScreen()
    {
      BrunoModelHolder holder = ManipulateTheModel<TransformTab>();
      Assert.True(Driver.Click("Rotate"));
      foreach (string key in new[] { "ZRotation/ManualInput", "Key_9", "Key_0", "KeyDone" })
      {
        Assert.True(Driver.Click(key), key);
      }
      Assert.Equal(90f, Quaternion.Angle(Quaternion.identity, holder.GetModelRotation()), 1);
    }

    /// <summary>A 1 m COLLADA cube (z up), made of twelve triangles.</summary>
    const string CubeDae = @"<?xml version=""1.0""?>
<COLLADA xmlns=""http://www.collada.org/2005/11/COLLADASchema"" version=""1.4.1"">
 <asset><unit meter=""1""/><up_axis>Z_UP</up_axis></asset>
 <library_effects><effect id=""fx""><profile_COMMON><technique sid=""c""><lambert>
  <diffuse><color>1 1 1 1</color></diffuse></lambert></technique></profile_COMMON></effect></library_effects>
 <library_materials><material id=""white""><instance_effect url=""#fx""/></material></library_materials>
 <library_geometries><geometry id=""g""><mesh>
  <source id=""p""><float_array id=""pa"" count=""24"">0 0 0 1 0 0 1 1 0 0 1 0 0 0 1 1 0 1 1 1 1 0 1 1</float_array>
   <technique_common><accessor source=""#pa"" count=""8"" stride=""3""/></technique_common></source>
  <vertices id=""v""><input semantic=""POSITION"" source=""#p""/></vertices>
  <triangles count=""12"" material=""m""><input semantic=""VERTEX"" source=""#v"" offset=""0""/><p>0 2 1 0 3 2 4 5 6 4 6 7 0 1 5 0 5 4 1 2 6 1 6 5 2 3 7 2 7 6 3 0 4 3 4 7</p></triangles>
 </mesh></geometry></library_geometries>
 <library_visual_scenes><visual_scene id=""s""><node id=""n""><instance_geometry url=""#g""><bind_material><technique_common><instance_material symbol=""m"" target=""#white""/></technique_common></bind_material></instance_geometry></node></visual_scene></library_visual_scenes>
 <scene><instance_visual_scene url=""#s""/></scene>
</COLLADA>";

    /// <summary>
    /// Two 6 m square floors 0.2 m thick, 3 m apart, as one BSQ mesh (millimetres, z up).
    /// </summary>
    static byte[] StoreysBsq()
    {
      return BoxesBsq(new float[] { 0, 0, 0, 6000, 6000, 200 }, new float[] { 0, 0, 3000, 6000, 6000, 3200 });
    }

    /// <summary>Boxes given by their min and max corners (millimetres, z up) as one BSQ mesh.</summary>
    static byte[] BoxesBsq(params float[][] boxes)
    {
      var points = new List<float>();
      var corners = new List<ushort>();
      foreach (float[] box in boxes)
      {
        int first = points.Count / 3;
        foreach (float z in new[] { box[2], box[5] }) foreach (float y in new[] { box[1], box[4] }) foreach (float x in new[] { box[0], box[3] }) points.AddRange(new[] { x, y, z });
        foreach (int i in new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }) corners.Add((ushort)(first + i));
      }
      return ModelLoaderTests.Bsq(
        ("GEOM", ModelLoaderTests.Body(b => { b.Write(0u); ModelLoaderTests.Floats(b, points.ToArray()); ModelLoaderTests.Floats(b, new float[points.Count]); b.Write((uint)corners.Count); corners.ForEach(b.Write); })),
        ("TRAF", ModelLoaderTests.Body(b => { b.Write(0u); foreach (float f in new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }) b.Write(f); })));
    }

    /// <summary>
    /// The main app with a model (a cube of triangles unless given) opened as a local file (My
    /// Models' folder button) and placed with a tap: the room shows its tabs.
    /// </summary>
    static BrunoModelHolder StartWithACubePlaced(bool touchScreen = true, string name = "cube.dae", byte[] model = null)
    {
      MainAppTests.StartMainApp();
      Driver.TouchScreen = touchScreen;
      MainAppTests.DismissTips();
      string file = System.IO.Path.Combine(Application.persistentDataPath, name);
      System.IO.File.WriteAllBytes(file, model ?? System.Text.Encoding.UTF8.GetBytes(CubeDae));
      LaunchURLManager.OnFile("Local", file);
      MainAppTests.PlaceTheModel();
      return RoomManager.Instance().GetFirstModelHolder();
    }

    /// <summary>Places the model, jumps onto its front edge with the place-me-here tab and starts
    /// walking.</summary>
    static BrunoModelHolder WalkFromTheFrontEdge(string name, byte[] model)
    {
      BrunoModelHolder holder = StartWithACubePlaced(name: name, model: model);
      OpenModelTab<PlaceMeHereTab>(holder);
      Vector3 edge = Camera.main.WorldToScreenPoint(holder.GetComponentInChildren<MeshFilter>().GetComponent<Renderer>().bounds.min + new Vector3(0.5f, 0.1f, 0f));
      Driver.Tap(edge.x, edge.y);
      Driver.Frames(60);
      OpenModelTab<WalkTab>(holder);
      Assert.True(Driver.Click("Walk"));
      return holder;
    }

    /// <summary>The placed model's manipulation tabs, open on the given tab.</summary>
    static T OpenModelTab<T>(BrunoModelHolder holder) where T : ITabItem
    {
      RoomManager.Instance().StartManipulation(holder);
      Driver.Frames(10);
      ManipulateTabs tabs = MainWindowPanel.FindPanel<ManipulateTabs>();
      T tab = tabs.TabItems.OfType<T>().Single();
      tabs.TabMenu.SelectTab(tab);
      Driver.Frames(10);
      return tab;
    }

    [Fact]
    public void DimensionTabMeasuresBetweenTwoTapsOnTheModel()
    {
      BrunoModelHolder holder = StartWithACubePlaced();
      OpenModelTab<DimensionTab>(holder);

      // Two taps on the cube's front face, 2 cm from its bottom left corner and on its bottom right
      // one, where the line's end and its length label then lie under the finger: the ends snap
      // onto the corners.
      Vector3 front = holder.GetComponentInChildren<MeshFilter>().GetComponent<Renderer>().bounds.min;
      Vector3 left = Camera.main.WorldToScreenPoint(front + new Vector3(0.02f, 0.02f, 0f));
      Vector3 right = Camera.main.WorldToScreenPoint(front + new Vector3(0.999f, 0.001f, 0f));
      Driver.Tap(left.x, left.y);
      Driver.Frames(2);
      Assert.True(MainAppTests.Shows("Tap to select second point"));
      Driver.Tap(right.x, right.y);
      Driver.Frames(2);
      Assert.True(MainAppTests.Shows("1.000 m"));
      Assert.True(MainAppTests.Shows("Tap to select first point"));

      // A third tap starts a new line.
      Driver.Tap(left.x, left.y);
      Driver.Frames(2);
      Assert.True(MainAppTests.Shows("Tap to select second point"));
      Assert.Equal(2, Object.FindObjectsOfType<DimensionItem>().Length);
    }

    [Fact]
    public void DimensionGuideRunsAlongTheSnappedEdgeOfAScaledModel()
    {
      BrunoModelHolder holder = StartWithACubePlaced();
      holder.SetModelScale(0.5f, false);
      OpenModelTab<DimensionTab>(holder);

      // A tap just under the front face's top edge starts a line snapped onto the edge: the guide
      // runs along the edge (x), through the line's start.
      Bounds cube = holder.GetComponentInChildren<MeshFilter>().GetComponent<Renderer>().bounds;
      Vector3 start = new Vector3(cube.min.x + 0.3f * cube.size.x, cube.max.y, cube.min.z);
      Vector3 screen = Camera.main.WorldToScreenPoint(start - new Vector3(0f, 0.01f, 0f));
      Driver.Tap(screen.x, screen.y);
      Driver.Frames(2);
      Transform guide = GameObject.Find("Dimension Guide").transform;
      Vector3 middle = guide.TransformPoint(guide.GetComponent<MeshFilter>().sharedMesh.bounds.center);
      Assert.True(Vector2.Distance(new Vector2(start.y, start.z), new Vector2(middle.y, middle.z)) < 0.005f, middle.ToString("F3"));
    }

    /// <summary>
    /// Jumps onto the placed cube's top with a tap on it (as the room's jump tab does), the viewer
    /// standing up above it.
    /// </summary>
    static void JumpOntoTheCube(BrunoModelHolder holder)
    {
      OpenModelTab<PlaceMeHereTab>(holder);
      Camera.main.transform.position = new Vector3(0f, 1.6f, 0f);
      Driver.Frames(2);
      Bounds cube = holder.GetComponentInChildren<MeshFilter>().GetComponent<Renderer>().bounds;
      Vector3 screen = Camera.main.WorldToScreenPoint(new Vector3(cube.center.x, cube.max.y, cube.center.z));
      Driver.Tap(screen.x, screen.y);
      Driver.Frames(60);
      Assert.Equal(RoomManager.RoomMode.ImmersiveMode, RoomManager.Instance().Mode);
    }

    [Fact]
    public void WalkTabMovesTheModelUnderAHeldFingerInImmersiveMode()
    {
      BrunoModelHolder holder = StartWithACubePlaced();
      JumpOntoTheCube(holder);

      // A finger held for a second walks the viewer forward (+z) at 3 mph: the model moves back.
      OpenModelTab<WalkTab>(holder);
      Vector3 before = holder.GetModelPosition();
      Driver.Hold(640, 300);
      Driver.Frames(29);
      Driver.Release();
      Vector3 after = holder.GetModelPosition();
      Assert.InRange(before.z - after.z, 1.2f, 1.45f);
      Assert.Equal(before.x, after.x, 3);
    }

    [Fact]
    public void WalkTabsSettingsTakeEffectAndItsElevatorLiftsTheViewerAStorey()
    {
      // Jump onto the ground floor with a tap on its front edge.
      BrunoModelHolder holder = WalkFromTheFrontEdge("storeys.bsq", StoreysBsq());

      // Without gravity and at 6 mph, a finger held for a second walks the viewer 2.7 m onto the floor.
      Assert.True(Driver.Click("Walk settings"));
      Assert.True(Driver.Click("Gravity"));
      Assert.True(Driver.Click("Collision"));
      Assert.False(RoomSettings.Instance().ImmersiveWalkGravity || RoomSettings.Instance().ImmersiveWalkCollision);
      foreach (string key in new[] { "SpeedInputField", "Key_Bk", "Key_6", "KeyDone" })
      {
        Assert.True(Driver.Click(key), key);
      }
      Vector3 before = holder.GetModelPosition();
      Driver.Hold(640, 300);
      Driver.Frames(29);
      Driver.Release();
      Assert.InRange(before.z - holder.GetModelPosition().z, 2.5f, 2.9f);

      // Up a floor: the model goes down under the viewer, whose eyes are then an eye height over
      // the upper floor (3.2 m over the model's base); there is no floor above that.
      Assert.True(Driver.Click("Up a floor"));
      Driver.Frames(70);
      Assert.Equal(-RoomSettings.Instance().GetEyeHeight() - 3.2f, holder.GetModelPosition().y, 2);
      Assert.True(Driver.Click("Up a floor"));
      Assert.True(MainAppTests.Shows("No floor found"));
    }

    [Fact]
    public void WalkTabStopsTheViewerTwoFeetShortOfAWall()
    {
      // A 6 m floor with a wall across its far side; the viewer jumps onto its front edge and holds
      // a finger long enough to walk into the wall.
      BrunoModelHolder holder = WalkFromTheFrontEdge("wall.bsq", BoxesBsq(new float[] { 0, 0, 0, 6000, 6000, 200 }, new float[] { 0, 5800, 200, 6000, 6000, 3000 }));
      Driver.Hold(640, 300);
      Driver.Frames(200);
      Driver.Release();
      PRIROVEXRaycastHit? wall = RaycastUtils.RayCastModel(new Ray(Camera.main.transform.position, Vector3.forward), LayerMask.GetMask("Model"), LayerMask.NameToLayer("Model"));
      Assert.InRange(wall.Value.distance, 0.6f, 0.7f);
    }

    [Fact]
    public void ImmersiveWalkKeepsTheViewerAnEyeHeightAboveTheDaeFloor()
    {
      BrunoModelHolder holder = StartWithACubePlaced();
      JumpOntoTheCube(holder);
      // With no input the walk tab keeps the cube's top (a plain mesh collider) an eye height down.
      OpenModelTab<WalkTab>(holder);
      Driver.Frames(30);
      Bounds cube = holder.GetComponentInChildren<MeshFilter>().GetComponent<Renderer>().bounds;
      Assert.Equal(Camera.main.transform.position.y - Singleton<RoomSettings>.Instance().GetEyeHeight(), cube.max.y, 3);
    }

    [Fact]
    public void MiniMapTabShowsWithoutATouchScreenAndItsMarkerFollowsTheViewer()
    {
      BrunoModelHolder holder = StartWithACubePlaced(touchScreen: false);
      BrunoRoomTabs room = MainWindowPanel.FindPanel<BrunoRoomTabs>();
      MiniMapTab map = room.TabItems.OfType<MiniMapTab>().Single();
      room.TabMenu.SelectTab(map);
      Driver.Frames(10);
      Assert.True(MainAppTests.Shows("1 m"));

      // The viewer over the cube shows on the map; stepping right moves the marker across it.
      Vector3 centre = holder.GetComponentInChildren<MeshFilter>().GetComponent<Renderer>().bounds.center;
      Camera.main.transform.position = centre;
      Driver.Frames(2);
      Assert.True(map.UserPosition.gameObject.activeInHierarchy);
      Vector2 before = map.UserPosition.anchoredPosition;
      Camera.main.transform.position += Vector3.right * 0.25f;
      Driver.Frames(2);
      Assert.True(map.UserPosition.gameObject.activeInHierarchy);
      Assert.NotEqual(before.x, map.UserPosition.anchoredPosition.x, 0);

      // A touch screen gets no mini-map.
      holder = StartWithACubePlaced();
      Assert.Empty(MainWindowPanel.FindPanel<BrunoRoomTabs>().TabItems.OfType<MiniMapTab>());
    }

    [Fact]
    public void MiniMapRulerShowsABsqModelsHeight()
    {
      // The BSQ model's root is turned from z up: its floors are 3.2 m high, 6 m across.
      StartWithACubePlaced(false, "storeys.bsq", StoreysBsq());
      Assert.True(Driver.Click("Mini-map"));
      Driver.Frames(10);
      Assert.Equal("3 m", Object.FindObjectOfType<MiniMapTab>().HiElevText.text);
    }
  }
}
