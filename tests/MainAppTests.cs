using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using UnityStandIn;
using Xunit;

namespace Tests
{
  /// <summary>
  /// The main app from its start (the bruno scene): the start tabs in the main window, the tabbed
  /// menu, settings, about/support/legal, the tour guide, the headset and tracking panels, pinning,
  /// tool palettes, the browsable list and the screen fade.
  /// </summary>
  public class MainAppTests : IDisposable
  {
    static readonly List<string> _dataFolders = new List<string>();

    /// <summary>Removes the data folders the tests made.</summary>
    public void Dispose()
    {
      Driver.Reset();
      foreach (string folder in _dataFolders)
      {
        if (Directory.Exists(folder))
        {
          Directory.Delete(folder, true);
        }
      }
      _dataFolders.Clear();
    }

    /// <summary>Builds the bruno scene (a VR build with no headset: vrBuild) over a fresh data folder and runs it until the start tabs are loaded.</summary>
    internal static void StartMainApp(string dataFolder = null, bool vrBuild = false)
    {
      // The warehouse tab searches when shown: a closed port on this machine unless a test serves one.
      foreach (string url in new[] { "BRIMETO_WAREHOUSE_URL", "BRIMETO_WAREHOUSE_LOGIN_URL" })
      {
        Environment.SetEnvironmentVariable(url, Environment.GetEnvironmentVariable(url) ?? "https://127.0.0.1:1/");
      }
      Driver.Reset();
      Driver.VRBuild = vrBuild;
      // The room registration lives in a static for the app's whole run, with the LAN room of an
      // earlier run: a new run gets a new one (running a type initializer again does nothing on .NET).
      typeof(Singleton<RemoteRegistrationManager>).GetField("m_oInstance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
        .SetValue(null, new RemoteRegistrationManager());
      Application.persistentDataPath = dataFolder ?? NewDataFolder();
      Scenes.Build("bruno");
      HTTPServer.Instance().BindAddress = "127.0.0.1";
      HTTPServer.Instance().BroadcastAddresses = "127.0.0.1";
      HTTPServer.Instance().ServicePort = FreePort();
      Driver.Frames(10);
    }

    /// <summary>
    /// A new data folder holding the default settings, which the start reads (the settings live
    /// on in memory from one test to the next).
    /// </summary>
    internal static string NewDataFolder()
    {
      string folder = Path.Combine(Path.GetTempPath(), "mainapp-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      _dataFolders.Add(folder);
      File.WriteAllText(Path.Combine(folder, "settings.json"), Newtonsoft.Json.JsonConvert.SerializeObject(new RoomSettings()));
      return folder;
    }

    internal static int FreePort()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>Closes the tour guide's tips, which the first start shows.</summary>
    internal static void DismissTips()
    {
      // Each tip opens the next one a few frames after it closes.
      for (int i = 0; i < 10; i++)
      {
        Driver.Frames(3);
        if (!Driver.Click("Got it"))
        {
          break;
        }
      }
    }

    internal static bool Shows(string text)
    {
      return Driver.Screen().Contains("\"" + text + "\"");
    }

    /// <summary>Runs frames (letting worker threads go on) until the condition holds, at most about 10 s.</summary>
    internal static void FramesUntil(Func<bool> condition)
    {
      for (int i = 0; i < 1000 && !condition(); i++)
      {
        Driver.Frames(1);
        System.Threading.Thread.Sleep(10);
      }
      Assert.True(condition());
    }

    /// <summary>Puts a small point cloud (a cube's corners) among My Models in the data folder.</summary>
    internal static void AddLocalModel(string data, string id, string name)
    {
      Application.persistentDataPath = data;
      string points = Path.Combine(data, id + ".pts");
      var lines = new List<string> { "8" };
      foreach (int x in new[] { 0, 1 }) foreach (int y in new[] { 0, 1 }) foreach (int z in new[] { 0, 1 }) lines.Add(x + " " + y + " " + z);
      File.WriteAllLines(points, lines);
      var model = new BrunoModelData(id, name, null, null, BrunoModelData.ModelFileType.PTS);
      model.InternalDataFile = points;
      model.Origin = BrunoModelData.ModelSource.External;
      PlatformUtils.CreateFolder(DownloadManager.GetModelDataFolder(model));
      DownloadManager.SaveModelData(model);
    }

    /// <summary>
    /// Starts the app with a small point cloud among My Models, opens it from the Local models tab
    /// and places it with a tap: the room then shows its tabs.
    /// </summary>
    internal static void StartWithAModelPlaced()
    {
      string data = NewDataFolder();
      AddLocalModel(data, "corners", "Corners");
      StartMainApp(data);
      DismissTips();
      Assert.True(Driver.Click("Corners"));
      PlaceTheModel();
    }

    /// <summary>Places the model that is being opened with a tap once the anchor tool shows: the room then shows its tabs.</summary>
    internal static void PlaceTheModel()
    {
      FramesUntil(() => UnityEngine.Object.FindObjectOfType<PlaceModelPalette>() != null);
      Driver.Frames(5);
      Driver.Tap(640, 360);
      FramesUntil(() => StateManager.Instance().GetCurrentState() == SM_STATE.Explore
        && MainWindowPanel.FindPanel<BrunoRoomTabs>() != null && MainWindowPanel.FindPanel<BrunoRoomTabs>().TabItems != null);
      DismissTips();
    }

    [Fact]
    public void SettingsTabChangesUnitsAndCalibratesTheModelScale()
    {
      StartWithAModelPlaced();
      Assert.True(Driver.Click("Settings"));
      Assert.True(Shows("Meters"));
      Assert.True(Driver.Click("DimensionUnits"));
      Assert.True(Driver.Click("Inches"));
      Assert.Equal(DimensionUtils.DisplayUnits.Inches, RoomSettings.Instance().DimensionUnits);

      // The calibration field takes numbers from its keypad; a second dot is refused.
      Assert.True(Shows("1.500"));
      Assert.True(Driver.Click("CalibrationValue"));
      foreach (string key in new[] { "Key_2", "Key_.", "Key_.", "Key_5" })
      {
        Assert.True(Driver.Click(key));
      }
      Assert.True(Shows("2.5"));
      Assert.True(Driver.Click("KeyDone"));
      Assert.False(Shows("Done"));
      Assert.Equal(2.5f, RoomSettings.Instance().RealWorldScaleAdjustment);
      Assert.True(Shows("2.500"));
      Assert.Equal(1.025f, RoomManager.Instance().GetFirstModelHolder().transform.localScale.x, 4);

      Assert.True(Driver.Click("CalibrationIncrease"));
      Assert.Equal(2.55f, RoomSettings.Instance().RealWorldScaleAdjustment, 4);

      // About opens over the tab and closes again.
      Assert.True(Driver.Click("AboutButton"));
      Assert.True(Shows(Application.productName + " v" + Application.version));
      Assert.True(Driver.Click("AboutWindow(Clone)/CloseButton"));
      Assert.False(Shows(Application.productName + " v" + Application.version));
    }

    [Fact]
    public void StartShowsTheStartTabsAndTheMenuAndQuitAsksFirst()
    {
      StartMainApp();
      DismissTips();

      Assert.Equal(SM_STATE.StartBruno, StateManager.Instance().GetCurrentState());
      foreach (string tab in new[] { "Local models", "Warehouse", "Connect", "Collaboration" })
      {
        Assert.True(Shows(tab), tab);
      }
      Assert.False(Shows("Accounts"));
      Assert.True(Driver.Click("Connect"));
      Assert.True(Driver.Click("MenuButton"));
      foreach (string item in new[] { "Accounts", "About", "Support", "App tour", "Legal" })
      {
        Assert.True(Shows(item), item);
      }
      // The menu opens and closes over the tab that is open.
      var menu = MainWindowPanel.FindPanel<TabbedMenuTool>();
      Driver.Frames(2);
      Assert.IsType<BrimetoConnectTab>(menu.CurrentTab);
      Assert.True(Driver.Click("MenuButton"));
      Driver.Frames(2);
      Assert.False(Shows("Accounts"));
      Assert.IsType<BrimetoConnectTab>(menu.CurrentTab);

      // Quit asks first; No keeps the app running, Yes ends it.
      Assert.True(Driver.Click("CloseButton"));
      Assert.True(Shows("This will close the application. Continue?"));
      Assert.True(Driver.Click("No"));
      Assert.False(Shows("This will close the application. Continue?"));
      Assert.False(Application.QuitRequested);
      Assert.True(Driver.Click("CloseButton"));
      Assert.True(Driver.Click("Yes"));
      Assert.True(Application.QuitRequested);
    }

    [Fact]
    public void QuitsBoxKeepsTheWindowBlockedWhenAnotherBoxCloses()
    {
      StartMainApp();
      DismissTips();
      Func<bool> windowLive = () => Driver.Find("Connect").GetComponentInParent<Button>().IsInteractable();
      Assert.True(Driver.Click("CloseButton"));
      Assert.False(windowLive());
      // A presenter's message comes in over the quit box and is closed first.
      MessageBoxPanel.ShowOK(null, "Message from Presenter: hello");
      Assert.True(Driver.Click("OK"));
      Assert.True(Shows("This will close the application. Continue?"));
      Assert.False(windowLive());
      Assert.True(Driver.Click("No"));
      Assert.True(windowLive());
    }

    [Fact]
    public void MenuShowsAboutSupportAndLegal()
    {
      StartMainApp();
      DismissTips();
      var logged = new List<string>();
      Application.LogCallback onLog = (message, stack, type) => logged.Add(message);
      Application.logMessageReceived += onLog;
      try
      {
        Driver.Click("MenuButton");
        Assert.True(Driver.Click("About"));
        Assert.True(Shows(Application.productName + " v" + Application.version));
        Assert.True(Shows("Host: " + Dns.GetHostName()));
        Assert.True(Shows("IP: 127.0.0.1"));

        Driver.Click("MenuButton");
        Assert.True(Driver.Click("Support"));
        Assert.False(Shows("Bruno v1.0"));
        Assert.True(Shows("User Forums"));
        Assert.True(Driver.Click("Help Center"));
        Assert.Contains(logged, m => m.StartsWith("Application.OpenURL https://help."));

        Driver.Click("MenuButton");
        Assert.True(Driver.Click("Legal"));
        Assert.Contains("Newtonsoft.Json", Driver.Screen());
      }
      finally
      {
        Application.logMessageReceived -= onLog;
      }
    }

    /// <summary>The settings tab in a window of its own, as a tab menu's single tab.</summary>
    internal static SettingsTab OpenSettings()
    {
      var settings = ToolBase.LoadTool<SettingsTab>(null);
      MainWindowPanel.LoadPopout<TabbedMenuTool>().AttachSingleProvider(settings);
      Driver.Frames(3);
      // On a touch screen a tab selected from no other tab starts folded; selecting it again
      // unfolds it.
      settings.TabMenu.SelectTab(settings);
      Driver.Frames(1);
      return settings;
    }

    [Fact]
    public void SettingsAreSavedAndReadBackAfterARestart()
    {
      string data = NewDataFolder();
      StartMainApp(data);
      DismissTips();
      OpenSettings();
      Assert.True(Shows("Meters"));

      // The units dropdown lists the units and saves the one picked.
      Assert.True(Driver.Click("DimensionUnits"));
      Assert.True(Shows("Inches"));
      Assert.True(Driver.Click("Feet"));
      Assert.False(Shows("Inches"));
      Assert.Equal(DimensionUtils.DisplayUnits.Feet, RoomSettings.Instance().DimensionUnits);
      Assert.Contains("\"DimensionUnits\":\"Feet\"", File.ReadAllText(Path.Combine(data, "settings.json")));

      // Auto select, the last change, is saved too.
      Assert.True(Driver.Click("AutoSelectImmersiveOrTabletop"));
      Assert.False(RoomSettings.Instance().AutoSelectImmersiveOrTabletop);

      // Changed in memory only: the restart reads the file back.
      RoomSettings.Instance().DimensionUnits = DimensionUtils.DisplayUnits.Meters;
      RoomSettings.Instance().AutoSelectImmersiveOrTabletop = true;
      StartMainApp(data);
      Assert.Equal(DimensionUtils.DisplayUnits.Feet, RoomSettings.Instance().DimensionUnits);
      Assert.False(RoomSettings.Instance().AutoSelectImmersiveOrTabletop);
      OpenSettings();
      Assert.Contains("LabelText \"Feet\"", Driver.Screen());
      Assert.Contains("AutoSelectImmersiveOrTabletop [ ]", Driver.Screen());
    }

    /// <summary>The names the list shows, in their order.</summary>
    internal static string[] ListedNames(AdvancedImageListEmbed list)
    {
      return list.ContentGrid.GetComponentsInChildren<AdvancedImageListItemPreview>().Select(p => p.PreviewText.text).ToArray();
    }

    [Fact]
    public void ModelListSortsSearchesAndSwitchesToRows()
    {
      string data = NewDataFolder();
      AddLocalModel(data, "b", "Bridge");
      AddLocalModel(data, "a", "Apple house");
      AddLocalModel(data, "t", "Tower");
      StartMainApp(data);
      DismissTips();
      var list = MainWindowPanel.FindPanel<LocalModelTab>().LocalModelSelection.Control;
      Assert.Equal(3, ListedNames(list).Length);

      Assert.True(Driver.Click("SortButton"));
      Assert.True(Driver.Click("Title A-Z"));
      Assert.Equal(new[] { "Apple house", "Bridge", "Tower" }, ListedNames(list));
      Assert.True(Driver.Click("Title Z-A"));
      Assert.Equal(new[] { "Tower", "Bridge", "Apple house" }, ListedNames(list));

      // The search filters the list as it is typed; an empty search shows every model again.
      Assert.True(Driver.Click("SearchButton"));
      Driver.Frames(1);
      Assert.True(Driver.Type("SearchField", "OUSE"));
      Assert.Equal(new[] { "Apple house" }, ListedNames(list));
      Assert.True(Driver.Type("SearchField", ""));
      Assert.Equal(3, ListedNames(list).Length);

      // The search field takes its text from the on-screen keyboard; Enter searches.
      Assert.True(Driver.Click("SearchField"));
      foreach (string key in new[] { "Key_Shift", "Key_t", "Key_o", "Key_x", "Key_Backspace", "Key_Enter" })
      {
        Assert.True(Driver.Click(key));
      }
      Assert.Equal("To", list.SearchField.text);
      Assert.Null(UnityEngine.Object.FindObjectOfType<PRIROVEXVirtualKeyBoardAlphaNum>());
      Assert.Equal(new[] { "Tower" }, ListedNames(list));
      Assert.True(Driver.Type("SearchField", ""));
      Assert.True(Driver.Click("Close search"));
      Assert.False(list.FullSearchBar.activeSelf);

      // Grid tiles become rows, with the info button only on tiles.
      var first = list.ContentGrid.GetComponentInChildren<AdvancedImageListItemPreview>();
      Assert.True(first.InfoIcon.activeSelf);
      Assert.True(Driver.Click("GridToggleButton"));
      Assert.False(first.InfoIcon.activeSelf);
    }

    [Fact]
    public void ModelStoredWithWholeNumbersInItsAnchorIsListedAndKeepsIt()
    {
      // Model data written elsewhere may give 1 rather than 1.0.
      string data = NewDataFolder();
      AddLocalModel(data, "corners", "Corners");
      string file = DownloadManager.GetModelDataDownloadStorage("corners");
      var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file));
      json["LastAnchorOffset"] = Newtonsoft.Json.Linq.JObject.Parse("{\"x\":1,\"y\":2.5,\"z\":3}");
      json["LastAnchorRotation"] = Newtonsoft.Json.Linq.JObject.Parse("{\"x\":0,\"y\":1,\"z\":0,\"w\":0}");
      File.WriteAllText(file, json.ToString());

      StartMainApp(data);
      DismissTips();
      Assert.Equal(new[] { "Corners" }, ListedNames(MainWindowPanel.FindPanel<LocalModelTab>().LocalModelSelection.Control));
      BrunoModelData model = DownloadManager.LoadModelData("corners");
      Assert.Equal(new Vector3(1f, 2.5f, 3f), model.LastAnchorOffset);
      Assert.Equal(new Quaternion(0f, 1f, 0f, 0f), model.LastAnchorRotation);
    }

    [Fact]
    public void CoverflowCentresTheActiveItemAndSelectsIt()
    {
      StartMainApp();
      var panel = new GameObject("Coverflow");
      panel.transform.SetParent(PinnablePanelRoot.Instance().transform, false);
      ((RectTransform)panel.transform).sizeDelta = new Vector2(600, 400);
      var coverflow = panel.AddComponent<CoverflowPanel>();
      Driver.Frames(1);
      var scenes = new[] { new ScenePreview("1", "Entrance", null), new ScenePreview("2", "Hall", null), new ScenePreview("3", "Roof", null) };
      coverflow.LoadData(scenes, 1);
      IPreviewProvider selected = null;
      coverflow.ItemSelected += item => selected = item;
      Driver.Frames(6);

      Assert.Equal(1, coverflow.GetActiveIndex());
      Transform hall = panel.GetComponentsInChildren<PreviewButton>().First(b => b.ModelData == scenes[1]).transform;
      Transform roof = panel.GetComponentsInChildren<PreviewButton>().First(b => b.ModelData == scenes[2]).transform;
      Assert.Equal(Vector3.zero, hall.localPosition);
      Assert.True(roof.localPosition.x > 0);

      // Only the centred card takes a tap.
      Assert.False(roof.GetComponent<Button>().interactable);
      Assert.True(Driver.Click("Hall"));
      Assert.Same(scenes[1], selected);

      coverflow.SetActiveIndex(2);
      Driver.Frames(2);
      Assert.Equal(Vector3.zero, roof.localPosition);
    }

    [Fact]
    public void TabsSwitchContentAndMenuContentReplacesTheTab()
    {
      StartMainApp();
      DismissTips();
      var menu = MainWindowPanel.FindPanel<TabbedMenuTool>();
      var local = MainWindowPanel.FindPanel<LocalModelTab>();
      var warehouse = MainWindowPanel.FindPanel<BrunoStartTabs>().TabItems.OfType<WarehouseTab>().Single();
      Assert.Same(local, menu.CurrentTab);

      // Menu content takes the tab's place; a tab brings its content back.
      Driver.Click("MenuButton");
      Assert.True(Driver.Click("About"));
      Assert.Null(menu.CurrentTab);
      Assert.False(local.gameObject.activeSelf);
      Assert.True(Driver.Click("Local models"));
      Assert.Same(local, menu.CurrentTab);
      Assert.False(Shows("Bruno v1.0"));

      Assert.True(Driver.Click("Warehouse"));
      Assert.Same(warehouse, menu.CurrentTab);
      Assert.True(warehouse.gameObject.activeSelf);
      Assert.False(local.gameObject.activeSelf);
      Assert.True(warehouse.TabButton.ShowBorder);
      Assert.False(local.TabButton.ShowBorder);
    }

    [Fact]
    public void MainWindowUsesTheTouchLayoutAndPopsOutASecondWindow()
    {
      StartMainApp();
      DismissTips();
      var window = MainWindowPanel.FindPanel<BrunoStartTabs>().GetComponentInParent<MainWindowPanel>();
      Assert.False(window.IsPopout);

      // Touch screens: no scale or pin buttons, content anchored left at the narrow width.
      Assert.False(window.TransformButton.activeSelf);
      Assert.False(window.PinButton.activeSelf);
      var content = (RectTransform)window.ContentArea.transform;
      float header = ((RectTransform)window.HeaderArea.transform).sizeDelta.y;
      Assert.Equal(new Vector2(510, -header), content.sizeDelta);
      Assert.Equal(new Vector2(255, -header / 2), content.anchoredPosition);
      Assert.Equal(Vector2.up, content.anchorMax);

      var settings = OpenSettings();
      var popout = settings.GetComponentInParent<MainWindowPanel>();
      Assert.True(popout.IsPopout);
      Assert.Equal(2, PinnablePanelRoot.Instance().GetComponentsInChildren<MainWindowPanel>().Length);

      // The single tab's window closes with its close button; the start window stays.
      popout.transform.Find("HeaderArea/CloseButton").GetComponent<Button>().onClick.Invoke();
      Driver.Frames(1);
      Assert.Single(PinnablePanelRoot.Instance().GetComponentsInChildren<MainWindowPanel>());
      Assert.NotNull(MainWindowPanel.FindPanel<BrunoStartTabs>());
    }

    [Fact]
    public void ScaleHandlesOfAPoppedOutWindowScaleItWhenDragged()
    {
      StartMainApp();
      Driver.TouchScreen = false;
      DismissTips();
      var window = OpenSettings().GetComponentInParent<MainWindowPanel>();
      Assert.True(Driver.Click(Driver.PathOf(window.gameObject) + "/HeaderArea/TransformButton"));
      Driver.Frames(2);
      ScaleHandle[] handles = window.GetComponentsInChildren<ScaleHandle>();
      Assert.Equal(4, handles.Length);

      // The gaze on the top right handle highlights it; dragging it outwards grows the window.
      ScaleHandle corner = handles.OrderBy(h => h.transform.position.x + h.transform.position.y).Last();
      Camera.main.transform.LookAt(corner.transform.position);
      Driver.Frames(1);
      Assert.Same(corner.HighlightMaterial, corner.GetComponent<MeshRenderer>().sharedMaterial);
      float scale = window.transform.localScale.x;
      Driver.Hold(640, 360);
      Touches()[0] = new Touch { fingerId = 0, position = new Vector2(660, 380), phase = TouchPhase.Moved };
      Driver.Frames(1);
      Driver.Release();
      Assert.InRange(window.transform.localScale.x, scale * 1.2f, scale * 2f);

      // A click with the gaze away from the handles ends the scaling.
      Camera.main.transform.rotation = Quaternion.identity;
      Driver.Tap(640, 360);
      Driver.Frames(3);
      Assert.Empty(window.GetComponentsInChildren<ScaleHandle>());
    }

    [Fact]
    public void PaletteIsPinnedWhereTheGazeMeetsASurface()
    {
      StartMainApp();
      DismissTips();
      var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
      wall.layer = LayerMask.NameToLayer("SurfaceMesh");
      wall.transform.position = new Vector3(0, 0, 3);
      wall.transform.localScale = new Vector3(4, 4, 0.1f);

      var palette = ToolPalette.Create<PlaceModelPalette>().GetComponent<ToolPalette>();
      Driver.Frames(2);
      Assert.False(palette.IsPinned);
      Assert.True(Driver.Click(Driver.PathOf(palette.gameObject) + "/DialogHeader/PinButton"));
      Driver.Frames(2);
      Assert.False(palette.IsUnpinned);

      // The palette follows the pointer onto the wall; the tap pins it there.
      Driver.Tap(640, 360);
      Driver.Frames(2);
      Assert.True(palette.IsPinned);
      Assert.Equal(3 - 0.05f, palette.transform.position.z, 1);
    }

    [Fact]
    public void ToolbeltFollowsTheViewerAndTurnsOnlyPastItsTolerance()
    {
      StartMainApp();
      var toolbelt = PanelBase.LoadPanel<ToolbeltPanel>("Panels/ToolbeltPanel");
      Transform camera = Camera.main.transform;
      camera.position = new Vector3(1, 1.6f, 2);
      camera.rotation = Quaternion.Euler(0, 90, 0);
      Driver.Frames(1);
      Assert.Equal(camera.position, toolbelt.transform.position);
      Assert.Equal(70f, toolbelt.transform.rotation.eulerAngles.y, 2);

      // Within 20 degrees of the view the toolbelt keeps its heading.
      camera.rotation = Quaternion.Euler(0, 80, 0);
      Driver.Frames(1);
      Assert.Equal(70f, toolbelt.transform.rotation.eulerAngles.y, 2);
    }

    [Fact]
    public void WithoutAHeadsetTheAppWaitsThenGoesOnWithoutVR()
    {
      StartMainApp(vrBuild: true);
      Assert.Equal(SM_STATE.WaitForVRDevice, StateManager.Instance().GetCurrentState());
      Assert.Null(MainWindowPanel.FindPanel<BrunoStartTabs>());
      Assert.True(Shows("Continue without VR"));

      // Continue closes the panel, whose Cancel goes back to the start: the start tabs.
      Assert.True(Driver.Click("Continue without VR"));
      Driver.Frames(5);
      Assert.True(WaitingForVRPanel.ContinueWithoutVR);
      Assert.True(Camera.main.GetComponent<HoloToolkit.Unity.ManualCameraControl>().enabled);
      Assert.Equal(InputManager.INPUTMODE.Gaze, InputManager.Instance().m_nInputMode);
      Assert.Equal(SM_STATE.StartBruno, StateManager.Instance().GetCurrentState());
      Assert.NotNull(MainWindowPanel.FindPanel<BrunoStartTabs>());
    }

    [Fact]
    public void TrackingLostThenRestoredAsksToReanchorThePlacedModel()
    {
      StartWithAModelPlaced();
      Driver.Command("tracking off", Console.Out);
      Driver.Frames(2);
      Assert.True(Shows("Tracking lost. Look around slowly to find your surroundings again."));

      // Back on track, the placed model may have drifted: Yes places it again.
      Driver.Command("tracking on", Console.Out);
      Driver.Frames(2);
      Assert.True(Driver.Click("Yes"));
      Driver.Frames(3);
      Assert.False(TrackingLostPanel.IsVisible);
      Assert.Equal(SM_STATE.PlaceModel, StateManager.Instance().GetCurrentState());
      Assert.NotNull(UnityEngine.Object.FindObjectOfType<PlaceModelPalette>());
    }

    [Fact]
    public void ScreenFadesOutRunsTheChangeAndFadesBackIn()
    {
      StartMainApp();
      bool changed = false, done = false;
      ScreenFadeMgr.FadeFull(0.5f, () => changed = true, () => done = true);
      Driver.Frames(8);
      var plane = GameObject.Find("FadePlane(Clone)");
      Assert.True(plane.activeSelf);
      float alpha = plane.GetComponent<MeshRenderer>().sharedMaterial.color.a;
      Assert.InRange(alpha, 0.2f, 0.8f);
      Assert.False(changed);

      FramesUntil(() => changed);
      Assert.False(done);
      FramesUntil(() => done);
      Assert.False(plane.activeSelf);
    }

    [Fact]
    public void AppTourShowsTheTipsAgain()
    {
      StartMainApp();
      DismissTips();
      Assert.False(Shows("Got it"));
      Driver.Click("MenuButton");
      Assert.True(Driver.Click("App tour"));
      Driver.Frames(5);
      Assert.True(Shows("Browse and download models from the 3D Warehouse or access models via your Brimeto Connect account."));
      Assert.True(Driver.Click("Got it"));
      Driver.Frames(4);
      Assert.True(Shows("More options are available in the Application Menu"));
      Assert.True(RoomSettings.Instance().GetTourGuideState(TourGuideTip.ApplicationMenu.ToString()));
    }

    [Fact]
    public void ADownloadIsShownThenTheModelIsLoadedForPlacing()
    {
      string data = NewDataFolder();
      StartMainApp(data);
      DismissTips();
      // What the Warehouse and Connect tabs send when they start downloading a model.
      var model = new BrunoModelData("fetched", "Fetched", null, null, BrunoModelData.ModelFileType.PTS);
      StateManager.Instance().Notify(SM_INPUT.ModelSelected, model);
      Driver.Frames(2);
      Assert.Equal(SM_STATE.WaitForDownload, StateManager.Instance().GetCurrentState());
      Assert.Null(MainWindowPanel.FindPanel<BrunoStartTabs>());
      model.DownloadProgress = 0.4f;
      Driver.Frames(1);
      Assert.True(Shows("Downloading model..."));
      Assert.True(Shows("40 %"));

      // The tab finishes the download: the model is loaded and the anchor tool places it.
      AddLocalModel(data, "fetched-file", "unused");
      model.InternalDataFile = Path.Combine(data, "fetched-file.pts");
      model.DownloadComplete = true;
      FramesUntil(() => UnityEngine.Object.FindObjectOfType<PlaceModelPalette>() != null);
      Assert.Equal(SM_STATE.LoadRemoteModel, StateManager.Instance().GetCurrentState());
      Assert.NotNull(RoomManager.Instance().GetFirstModelHolder());
      Driver.Frames(5);
      Driver.Tap(640, 360);
      FramesUntil(() => StateManager.Instance().GetCurrentState() == SM_STATE.Explore);
    }

    [Fact]
    public void ACancelledDownloadGoesBackToTheStartTabs()
    {
      StartMainApp();
      DismissTips();
      var model = new BrunoModelData("fetched", "Fetched", null, null, BrunoModelData.ModelFileType.PTS);
      StateManager.Instance().Notify(SM_INPUT.ModelSelected, model);
      Driver.Frames(2);
      Assert.True(Driver.Click("Cancel"));
      Driver.Frames(3);
      Assert.True(model.DownloadCancelled);
      Assert.Equal(SM_STATE.StartBruno, StateManager.Instance().GetCurrentState());
      Assert.False(Shows("Downloading model..."));
      Assert.NotNull(MainWindowPanel.FindPanel<BrunoStartTabs>());
    }

    [Fact]
    public void RoomTabsGoBackToTheModelTabsAndTheMenuReturns()
    {
      StartWithAModelPlaced();
      var menu = MainWindowPanel.FindPanel<TabbedMenuTool>();
      Assert.IsType<BrunoRoomTabs>(menu.Provider);
      Assert.True(Shows("Settings"));

      // In the room the corner button is Back: it swaps in the model's own tabs.
      Assert.True(Driver.Click("MenuButton"));
      Driver.Frames(5);
      Assert.IsType<ManipulateTabs>(menu.Provider);
      Assert.Same(menu, MainWindowPanel.FindPanel<TabbedMenuTool>());

      // There it is the menu, which brings the room's tabs back for the same model.
      Assert.True(Driver.Click("MenuButton"));
      Driver.Frames(5);
      Assert.IsType<BrunoRoomTabs>(menu.Provider);
      Assert.True(Shows("Settings"));
      Assert.Single(PinnablePanelRoot.Instance().GetComponentsInChildren<MainWindowPanel>());
    }

    [Fact]
    public void TextFieldsTakeTheVirtualKeyboardsKeysUntilEnter()
    {
      StartMainApp();
      var errors = new List<string>();
      Application.LogCallback onLog = (message, stack, type) => { if (type == LogType.Exception) errors.Add(message); };
      Application.logMessageReceived += onLog;
      DismissTips();
      Assert.True(Driver.Click("Connect"));
      Assert.False(Shows("Shift"));
      Assert.True(Driver.Click("UserNameInput"));
      Assert.True(Shows("Shift"));
      // Shift makes the next letter upper case only; the number pad is reached through "123".
      foreach (string key in new[] { "Key_a", "Key_b", "Key_Shift", "Key_c", "Key_d", "NumbersButton", "Key_1", "Key_Enter" })
      {
        Assert.True(Driver.Click(key), key);
      }
      Assert.Equal("abCd1", UnityEngine.Object.FindObjectOfType<AccountTabItem>().UserNameInput.text);
      Assert.False(Shows("Shift"));

      // The Collaboration tab's name field shows with no live keyboard of its own (which would throw on start).
      Assert.True(Driver.Click("Collaboration"));
      Driver.Frames(3);
      Application.logMessageReceived -= onLog;
      Assert.Empty(errors);
    }

    [Fact]
    public void ADestructiveButtonWarnsOnTheFirstClickAndActsOnTheSecond()
    {
      StartMainApp();
      DismissTips();
      var button = new GameObject("WipeButton");
      button.transform.SetParent(UnityEngine.Object.FindObjectOfType<MainWindowPanel>().transform, false);
      button.AddComponent<Image>();
      button.AddComponent<Button>();
      var destructive = button.AddComponent<DestructiveButton>();
      destructive.DestructiveMessage = "Wipe everything?";
      destructive.DestructiveClick = new Button.ButtonClickedEvent();
      int wiped = 0;
      destructive.DestructiveClick.AddListener(() => wiped++);
      Driver.Frames(2);

      Assert.True(Driver.Click("WipeButton"));
      Assert.Equal(0, wiped);
      Assert.True(Shows("Wipe everything?"));
      Assert.True(Driver.Click("WipeButton"));
      Assert.Equal(1, wiped);
      Assert.False(Shows("Wipe everything?"));
    }
      [Fact]
    public void RegisterFromTheCollaborationTabAnchorsTheRoomAtAPickedWall()
    {
      StartWithAModelPlaced();
      Assert.True(Driver.Click("Collaboration"));
      Driver.Frames(3);
      // A wall 2 m ahead of the viewer.
      GoogleARCore.Session.AddPlane(new Vector3(0f, 0f, 2f), 2f, 2f, 0f, 90f);
      Assert.True(Driver.Click("Register"));
      Driver.Frames(3);
      Assert.NotNull(UnityEngine.Object.FindObjectOfType<RegisterPanel>());
      Assert.True(Shows("Tap a wall to register the room"));

      Driver.Tap(640, 360);
      Driver.Frames(3);
      Assert.Null(UnityEngine.Object.FindObjectOfType<RegisterPanel>());
      RemoteRegistrationManager registration = Singleton<RemoteRegistrationManager>.Instance();
      Assert.True(Vector3.Distance(new Vector3(0f, 0f, 2f), registration.MyRoom.origin) < 1e-3f);
      Assert.True(Vector3.Distance(Vector3.forward, registration.MyRoom.normal) < 1e-3f);
      // The camera's snapshot of the room goes with it.
      Assert.NotEmpty(registration.JPEG);
    }

    /// <summary>A 2 m square floor (Collada, z up) among My Models.</summary>
    const string FloorDae = @"<?xml version=""1.0""?>
<COLLADA xmlns=""http://www.collada.org/2005/11/COLLADASchema"" version=""1.4.1"">
 <asset><unit meter=""1""/><up_axis>Z_UP</up_axis></asset>
 <library_effects><effect id=""fx""><profile_COMMON><technique sid=""c""><lambert>
  <diffuse><color>1 0 0 1</color></diffuse></lambert></technique>
  <extra><technique profile=""GOOGLEEARTH""><double_sided>1</double_sided></technique></extra></profile_COMMON></effect></library_effects>
 <library_materials><material id=""red""><instance_effect url=""#fx""/></material></library_materials>
 <library_geometries><geometry id=""g""><mesh>
  <source id=""p""><float_array id=""pa"" count=""12"">0 0 0 2 0 0 2 2 0 0 2 0</float_array>
   <technique_common><accessor source=""#pa"" count=""4"" stride=""3""/></technique_common></source>
  <vertices id=""v""><input semantic=""POSITION"" source=""#p""/></vertices>
  <triangles count=""2"" material=""m""><input semantic=""VERTEX"" source=""#v"" offset=""0""/><p>0 1 2 0 2 3</p></triangles>
 </mesh></geometry></library_geometries>
 <library_visual_scenes><visual_scene id=""s""><node id=""n"">
  <matrix>1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1</matrix>
  <instance_geometry url=""#g""><bind_material><technique_common><instance_material symbol=""m"" target=""#red""/></technique_common></bind_material></instance_geometry>
 </node></visual_scene></library_visual_scenes>
 <scene><instance_visual_scene url=""#s""/></scene>
</COLLADA>";

    /// <summary>Puts the floor among My Models in the data folder.</summary>
    static BrunoModelData SaveFloorModel(string data)
    {
      Application.persistentDataPath = data;
      var floor = new BrunoModelData("floor", "Floor", null, null, BrunoModelData.ModelFileType.DAE);
      floor.InternalDataFile = Path.Combine(data, "floor.dae");
      File.WriteAllText(floor.InternalDataFile, FloorDae);
      floor.Origin = BrunoModelData.ModelSource.External;
      PlatformUtils.CreateFolder(DownloadManager.GetModelDataFolder(floor));
      DownloadManager.SaveModelData(floor);
      return floor;
    }

    [Fact]
    public void MyModelsDeletesAModelFromItsDetailsPage()
    {
      string data = NewDataFolder();
      BrunoModelData floor = SaveFloorModel(data);
      StartMainApp(data);
      DismissTips();
      Assert.True(Driver.Click("Info"));
      Assert.True(Driver.Click("Delete Model"));
      Assert.True(Driver.Click("No"));
      Assert.True(Directory.Exists(DownloadManager.GetModelDataFolder(floor)));
      Assert.True(Driver.Click("Delete Model"));
      Assert.True(Driver.Click("Yes"));
      Driver.Frames(5);
      Assert.False(Directory.Exists(DownloadManager.GetModelDataFolder(floor)));
      Assert.Null(Driver.Find("Floor"));
    }

    [Fact]
    public void TheInitialScaleTypedOnTheDetailsPageIsSavedAndUsedWhenTheModelOpens()
    {
      string data = NewDataFolder();
      SaveFloorModel(data);
      StartMainApp(data);
      DismissTips();
      Assert.True(Driver.Click("Info"));
      Assert.True(Driver.Click("ScaleField"));
      foreach (string key in new[] { "Key_5", "Key_0", "KeyDone" })
      {
        Assert.True(Driver.Click(key));
      }
      Assert.Equal("1:50", DownloadManager.LoadModelData("floor").InitialScaleText);
      Assert.True(Driver.Click("Open"));
      FramesUntil(() => UnityEngine.Object.FindObjectOfType<PlaceModelPalette>() != null);
      Assert.Equal("1:50", RoomManager.Instance().GetFirstModelHolder().GetModelScaleText());
    }

    [Fact]
    public void OpeningAModelFromMyModelsDatesItsDetailsPage()
    {
      string data = NewDataFolder();
      SaveFloorModel(data);
      StartMainApp(data);
      DismissTips();
      Assert.True(Driver.Click("Floor"));
      FramesUntil(() => UnityEngine.Object.FindObjectOfType<PlaceModelPalette>() != null);

      // After a restart the details page gives today as the day it was opened.
      StartMainApp(data);
      DismissTips();
      Assert.True(Driver.Click("Info"));
      Assert.True(Shows(DateTime.Now.ToShortDateString()));
    }

    [Fact]
    public void ImmersiveModeJumpsToAPointAtEyeHeight()
    {
      string data = NewDataFolder();
      BrunoModelData floor = SaveFloorModel(data);
      StartMainApp(data);
      DismissTips();
      Assert.True(Driver.Click("Floor"));
      PlaceTheModel();
      BrunoModelHolder holder = RoomManager.Instance().GetFirstModelHolder();
      // The viewer stands up, looking down onto the floor model.
      Camera.main.transform.position = new Vector3(0f, 1.6f, 0f);
      Driver.Frames(2);

      Assert.True(Driver.Click("MenuButton"));
      Driver.Frames(5);
      var tabs = (ManipulateTabs)MainWindowPanel.FindPanel<TabbedMenuTool>().Provider;
      FramesUntil(() => tabs.TabItems != null);
      tabs.TabMenu.SelectTab(tabs.TabItems.OfType<PlaceMeHereTab>().Single());
      Driver.Frames(5);
      DismissTips();
      Vector3 point = holder.GetModelPosition() + new Vector3(1f, 0f, 1.5f);
      Vector3 onScreen = Camera.main.WorldToScreenPoint(point);
      Driver.Tap(onScreen.x, onScreen.y);
      Driver.Frames(2);

      Assert.Equal(RoomManager.RoomMode.ImmersiveMode, RoomManager.Instance().Mode);
      Assert.Equal("1:1", holder.GetModelScaleText());
      // The floor goes an eye height below the eyes, with the viewer standing on it.
      Vector3 corner = holder.GetFinalModelPosition();
      Assert.Equal(1.6f - Singleton<RoomSettings>.Instance().GetEyeHeight(), corner.y, 3);
      Assert.InRange(-corner.x, 0f, 2f);
      Assert.InRange(-corner.z, 0f, 2f);

    }

    static List<Touch> Touches()
    {
      return (List<Touch>)typeof(Input).GetField("s_touches", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
    }

    /// <summary>Puts the fingers down, moves them to the given places and lifts them.</summary>
    static void Gesture(Vector2[] from, Vector2[] to)
    {
      List<Touch> touches = Touches();
      for (int i = 0; i < from.Length; i++) touches.Add(new Touch { fingerId = i, position = from[i], phase = TouchPhase.Began });
      Driver.Frames(1);
      for (int i = 0; i < to.Length; i++) touches[i] = new Touch { fingerId = i, position = to[i], phase = TouchPhase.Moved };
      Driver.Frames(1);
      touches.Clear();
      Driver.Frames(2);
    }

    [Fact]
    public void TouchGesturesScaleMoveAndTurnTheModelAndTheAnchorIsRestored()
    {
      StartWithAModelPlaced();
      BrunoModelHolder holder = RoomManager.Instance().GetFirstModelHolder();
      Vector3 placed = holder.GetModelPosition();
      // The cube's centre stays put under the gestures that scale and turn.
      Vector3 centre = placed + new Vector3(0.5f, 0.5f, 0.5f);

      // Pinch out: the fingers twice as far apart double the model.
      Gesture(new[] { new Vector2(500, 300), new Vector2(600, 300) }, new[] { new Vector2(450, 300), new Vector2(650, 300) });
      Assert.Equal(2f, holder.GetModelScale(), 3);
      Assert.True(Vector3.Distance(centre, holder.GetModelPosition() + new Vector3(1f, 1f, 1f)) < 1e-3f);

      // Two fingers up a tenth of the screen width: the model rises 0.1 m.
      Vector3 before = holder.GetModelPosition();
      Gesture(new[] { new Vector2(500, 300), new Vector2(600, 300) }, new[] { new Vector2(500, 428), new Vector2(600, 428) });
      Assert.True(Vector3.Distance(before + new Vector3(0f, 0.1f, 0f), holder.GetModelPosition()) < 1e-3f);

      // One finger an eighth of the width to the right: a quarter turn.
      Gesture(new[] { new Vector2(500, 300) }, new[] { new Vector2(660, 300) });
      Assert.Equal(270f, holder.GetModelRotation().eulerAngles.y, 1);

      // The anchor saved when the model was placed puts it back.
      UnitySingleton<GameManager>.Instance().RestoreModelPosition(holder);
      Assert.True(Vector3.Distance(placed, holder.GetModelPosition()) < 1e-3f);
      Assert.Equal("1:1", holder.GetModelScaleText());
      Assert.Equal(Quaternion.identity, holder.GetModelRotation());
    }
  }
}
