/*
 * Runs the sample app and the main app end to end through collaboration: rooms are created,
 * listed, joined by name or PIN, handed over and left, while simulated Photon peers in the same
 * process host rooms, raise cached events and read serialized view data. Helpers such as
 * ConnectSample, OpenRoomBrowser, StartBrunoWithAModel and HostAPublicSession reset the driver,
 * build a scene and advance frames before a test starts asserting. Model sharing runs a local
 * model store service in a temporary folder and points the app at it through the
 * BRIMETO_MODELSTORE_URL environment variable, which is process-wide state that each such test
 * clears again in finally or Dispose. FramesUntil polls frame by frame because uploads, downloads
 * and model loads finish on worker threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimeto.Core;
using ExitGames.Client.Photon;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using PRIROVEX.Collaboration;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
  /// <summary>
  /// Collaboration over the Photon stand-in. One process holds one PhotonNetwork client, so the
  /// other participants are the stand-in's simulated peers (PhotonPeer).
  /// </summary>
  public class CollaborationTests
  {
    /// <summary>
    /// Brings the sample scene up and starts collaboration setup as "me" without opening a room;
    /// the frame before Instance() lets scene objects start, and the two frames after let the
    /// connection complete.
    /// </summary>
    static CollaborationManager ConnectSample()
    {
      Driver.Reset();
      Scenes.Build("samples");
      Driver.Frames(1);
      CollaborationManager mgr = CollaborationManager.Instance();
      mgr.StartCollaborationSetup("me");
      Driver.Frames(2);
      return mgr;
    }

    /// <summary>The sample app's room browser, opened from its start screen.</summary>
    static void OpenRoomBrowser()
    {
      Driver.Reset();
      Scenes.Build("samples");
      Driver.Frames(1);
      // Asserting each click makes a missing button fail the test at once rather than at a later,
      // less telling assertion.
      Assert.True(Driver.Click("Panel Demo"));
      Assert.True(Driver.Click("Collaboration Rooms"));
      Driver.Frames(2);
    }

    /// <summary>
    /// Returns the message text of the spawned toast panel, so a test can check the app's latest
    /// user-facing message right after an action.
    /// </summary>
    static string Toast()
    {
      return Driver.Find("ToastPanel(Clone)/MessageText").GetComponent<UnityEngine.UI.Text>().text;
    }

    [Fact]
    public void SampleRoomBrowserJoinsAListedRoomAndGetsItsModel()
    {
      OpenRoomBrowser();
      // The toast confirms setup finished while the browser opened, before any peer has created a
      // room.
      Assert.Equal("Collaboration Setup Done", Toast());
      var host = new PhotonPeer("anna");
      // The peer hosts a four-seat room, instantiates the network model and raises the
      // model-select event into the room cache, so this client still receives it when it joins
      // later; the content is a model path and the view ID joined by ';'.
      host.CreateRoom("Harbour", new RoomOptions { maxPlayers = 4 });
      int view = host.Instantiate(Constants.Collaboration.kNetworkModelName, Vector3.zero, Quaternion.identity, true)[0];
      host.RaiseEvent(CollaborationConstants.MODEL_SELECT_EVENT, "/FBX/BrimetoNewZealand_03a.skp;" + view, EventCaching.AddToRoomCache);
      // One frame lets the room list refresh so the room appears as a clickable entry.
      Driver.Frames(1);

      Assert.True(Driver.Click("Harbour"));
      Driver.Frames(2);
      SessionManager rooms = CollaborationManager.Instance().RoomManager;
      Assert.Equal("Harbour", rooms.CurrentSession.Name);
      // The list holds the hosting peer first and then this client, which appears here under the
      // name "test".
      Assert.Equal(new[] { "anna", "test" }, rooms.CurrentSession.GetUsersList().Select(u => u.Name));
      Assert.False(CollaborationManager.Instance().isHost());
      Assert.NotNull(Driver.Find("RoboHeadAvatar(Clone)"));
      Assert.Equal(SM_STATE2.ModelRC, SampleStateManager.Instance().GetCurrentState());
      // The model loads asynchronously, so the test polls until the shared view sits under a
      // ModelHolder.
      FramesUntil(() => PhotonView.Find(view).GetComponentInParent<ModelHolder>() != null);
    }

    [Fact]
    public void SampleCreatesARoomAndRefusesATakenName()
    {
      OpenRoomBrowser();
      // Null options create the room with defaults; only its name matters for the clash below.
      new PhotonPeer("anna").CreateRoom("Taken", null);
      Driver.Frames(1);
      Driver.Click("Create Room");
      Driver.Type("Name", "Taken");
      Driver.Click("Create");
      // A duplicate name is refused with a toast and the panel stays open, which is why the next
      // lines can retype the name and create again.
      Assert.Equal("Error - Session already created.", Toast());

      Driver.Type("Name", "Team");
      Driver.Click("Create");
      Driver.Frames(1);
      // On success the create panel is destroyed and this client becomes host of the new room.
      Assert.Null(Driver.Find("CreateRoomPanel(Clone)"));
      Assert.True(CollaborationManager.Instance().isHost());
      // The server now holds both the untouched taken room and the new one.
      Assert.Equal(new[] { "Taken", "Team" }, PhotonServer.RoomNames());
    }

    [Fact]
    public void SettingsPanelListsParticipantsAndStopsTheSession()
    {
      OpenRoomBrowser();
      new PhotonPeer("anna").CreateRoom("Harbour", new RoomOptions { maxPlayers = 4 });
      Driver.Frames(1);
      Driver.Click("Harbour");
      Driver.Frames(2);

      CollaborationManager.Instance().ShowOptionsPanel();
      Driver.Click("Options");
      // m_DurationText carries the participant count: the host plus this client give 2.
      Assert.Equal("2 Users", Driver.Find("m_DurationText").GetComponent<UnityEngine.UI.Text>().text);
      Assert.Equal("anna", Driver.Find("m_HostText").GetComponent<UnityEngine.UI.Text>().text);
      var names = UnityEngine.Object.FindObjectsOfType<UserListItem>().Select(i => i.m_NameText).ToArray();
      // The host's name is drawn red and every other participant's black.
      Assert.Equal(Color.red, names.Single(t => t.text == "anna").color);
      Assert.Equal(Color.black, names.Single(t => t.text == "test").color);

      // The mic toggle mutes this user's microphone; the others' voices keep playing.
      var recorder = Driver.Find("RoboHeadAvatar(Clone)").GetComponent<PhotonVoiceRecorder>();
      // The mic button toggles only this user's recorder; its label switches to the action the
      // next click would take.
      Assert.True(Driver.Click("m_Panel/Mic"));
      Assert.Equal("Unmute", Driver.Find("m_Panel/Mic/Label").GetComponent<UnityEngine.UI.Text>().text);
      Assert.False(recorder.Transmit);
      // The listener volume stays at 1, so voices from other participants are still heard while
      // muted.
      Assert.Equal(1f, AudioListener.volume);
      Driver.Click("m_Panel/Mic");
      Assert.Equal("Mute", Driver.Find("m_Panel/Mic/Label").GetComponent<UnityEngine.UI.Text>().text);
      Assert.True(recorder.Transmit);

      // Stopping the session leaves the room and disconnects: RoomManager is cleared, and the room
      // survives on the server with only its host left in it.
      Driver.Click("Stop Session");
      Driver.Frames(2);
      Assert.Null(CollaborationManager.Instance().RoomManager);
      Assert.False(PhotonNetwork.connected);
      Assert.Equal(new[] { "anna" }, PhotonServer.Players("Harbour").Select(p => p.name));
    }

    [Fact]
    public void ModelOptionsPanelOpensTheEditPanelsAndTheSessionSettings()
    {
      OpenRoomBrowser();
      var host = new PhotonPeer("anna");
      host.CreateRoom("Harbour", new RoomOptions { maxPlayers = 4 });
      int view = host.Instantiate(Constants.Collaboration.kNetworkModelName, Vector3.zero, Quaternion.identity, true)[0];
      host.RaiseEvent(CollaborationConstants.MODEL_SELECT_EVENT, "/FBX/BrimetoNewZealand_03a.skp;" + view, EventCaching.AddToRoomCache);
      Driver.Frames(1);
      Driver.Click("Harbour");
      Driver.Frames(2);
      FramesUntil(() => PhotonView.Find(view).GetComponentInParent<ModelHolder>() != null);

      // The model panel's menu (its M key): each edit button opens its panel on the model.
      Driver.Key(KeyCode.M);
      // Names are built by concatenation, e.g. "Move" gives the button ButtonMove and the panel
      // MoveModelPanel(Clone).
      foreach (string edit in new[] { "Move", "Rotate", "Scale" })
      {
        Assert.True(Driver.Click("ModelOptionsPanel(Clone)/Button" + edit));
        Assert.NotNull(Driver.Find(edit + "ModelPanel(Clone)"));
      }
      // The collaboration button opens the session settings, which show the same participant count
      // as the settings panel.
      Assert.True(Driver.Click("ModelOptionsPanel(Clone)/ButtonCollaboration"));
      Assert.Equal("2 Users", Driver.Find("CollaborationSettings/m_Panel/m_DurationText").GetComponent<UnityEngine.UI.Text>().text);
    }

    [Fact]
    public void CollaborateModelIsPlacedByATapOnAFloorAndATapOnItOpensItsOptions()
    {
      OpenRoomBrowser();
      // Adds a 6 by 6 plane centred one metre below and two metres ahead, so a tap near screen
      // centre lands on it.
      GoogleARCore.Session.AddPlane(new Vector3(0f, -1f, 2f), 6f, 6f);
      Assert.True(Driver.Click("Collaborate Model"));
      FramesUntil(() => UnityEngine.Object.FindObjectOfType<ModelHolder>() != null);
      ModelHolder holder = UnityEngine.Object.FindObjectOfType<ModelHolder>();
      // The model is loaded but its root stays inactive until a tap places it.
      Assert.False(holder.GetModel().GetRootGameObject().activeSelf);

      Ray ray = Camera.main.ScreenPointToRay(new Vector3(640, 200, 0));
      // The expected hit point solves origin.y + t * direction.y = -1 for t; e.g. origin y 0 and
      // direction y -0.5 give t = 2, two units along the ray.
      Vector3 floor = ray.GetPoint((-1f - ray.origin.y) / ray.direction.y);
      Driver.Tap(640, 200);
      // Forty frames pass before the placed model's activation and position are checked.
      Driver.Frames(40);
      Assert.True(holder.GetModel().GetRootGameObject().activeSelf);
      Assert.True(Vector3.Distance(floor, holder.GetModelPosition()) < 0.01f);
      // The first tap only places the model; it does not open the options panel.
      Assert.Null(Driver.Find("ModelOptionsPanel(Clone)"));

      // A second tap on the same screen point now hits the placed model and opens its options.
      Driver.Tap(640, 200);
      Driver.Frames(2);
      var options = Driver.Find("ModelOptionsPanel(Clone)").GetComponent<ModelOptionsPanel>();
      // Immersive mode disables the move button; clicking the same button again returns to explore
      // mode and re-enables it.
      Assert.True(Driver.Click("ModelOptionsPanel(Clone)/ButtonImmersive"));
      Assert.Equal(ModelHolder.RoomMode.ImmersiveMode, holder.Mode);
      Assert.False(options.m_MoveBtn.interactable);
      Assert.True(Driver.Click("ModelOptionsPanel(Clone)/ButtonImmersive"));
      Assert.Equal(ModelHolder.RoomMode.ExploreMode, holder.Mode);
      Assert.True(options.m_MoveBtn.interactable);
    }

    [Fact]
    public void ReconnectingHandlesEachEventOnce()
    {
      CollaborationManager mgr = ConnectSample();
      var host = new PhotonPeer("anna");
      host.CreateRoom("Harbour", null);
      // The model-select event is cached in the room, so the server replays it on every join by
      // this client.
      host.RaiseEvent(CollaborationConstants.MODEL_SELECT_EVENT, "FBX/house.bsq;1001", EventCaching.AddToRoomCache);
      // A full shutdown and a new setup come first, so the join below tests that the old session
      // left no handlers behind.
      mgr.ShutDown();
      Driver.Frames(2);
      mgr.StartCollaborationSetup("me");
      Driver.Frames(2);
      int models = 0;
      // The counter is subscribed only now, so it counts model selections from the joins below and
      // nothing earlier.
      SampleStateManager.Instance().EnterStateEvent += (o, i, n, d) => { if (i == SM_INPUT2.ModelSelected) models++; };

      // Single() also asserts the peer's room is the only one listed.
      mgr.RoomManager.GetSessionsList().Single().ConnectSession();
      Driver.Frames(2);
      // One join yields exactly one model selection and one avatar controller.
      Assert.Equal(1, models);
      Assert.Single(UnityEngine.Object.FindObjectsOfType<PhotonAvatarController>());

      // The connection drops (no ShutDown); opening the room browser again sets up again.
      PhotonNetwork.Disconnect();
      Driver.Frames(2);
      mgr.StartCollaborationSetup("me");
      Driver.Frames(2);
      mgr.RoomManager.GetSessionsList().Single().ConnectSession();
      Driver.Frames(2);
      // After a dropped connection and a new setup, a second join adds exactly one more selection
      // (total 2), and the manager carries one PhotonObserver, so repeated setup does not stack
      // observers.
      Assert.Equal(2, models);
      Assert.Single(mgr.GetComponents<PhotonObserver>());
    }

    [Fact]
    public void PresenterRequestReachesTheHostAndHandsOver()
    {
      CollaborationManager mgr = ConnectSample();
      Result res;
      // Creating the session makes this client its host, which the handoff below takes away.
      mgr.RoomManager.CreateSession("Mine", "Mine", 12, out res);
      Driver.Frames(2);
      var peer = new PhotonPeer("guest");
      Assert.True(peer.JoinRoom("Mine"));
      var requests = new List<object[]>();
      // The listener keeps only change-host notifications, so other room traffic cannot affect the
      // Single() below.
      mgr.RoomManager.HandleEventRecieved += (e, v) => { if (e == CollaborationConstants.CollaborationEvents.kChangeHost) requests.Add(v); };

      // The peer raises the request event with its ID as a string; the manager reports it as a
      // change-host event carrying the peer's name and its ID as an integer.
      peer.RaiseEvent(CollaborationConstants.REQ_HOST_EVENT, peer.ID.ToString());
      Driver.Frames(1);
      Assert.Equal(new object[] { "guest", peer.ID }, requests.Single());
      // SetHost returns true on handoff; a frame later this client is no longer host and the
      // session's host user is the peer.
      Assert.True(mgr.RoomManager.SetHost(peer.ID));
      Driver.Frames(1);
      Assert.False(mgr.isHost());
      Assert.Equal("guest", mgr.RoomManager.CurrentSession.GetHostUser().Name);
    }
    [Fact]
    public void CubeDemoHostMovesTheSharedCube()
    {
      OpenRoomBrowser();
      Driver.Click("Create Room");
      Driver.Type("Name", "Cube");
      Driver.Click("Create");
      Driver.Frames(1);
      var guest = new PhotonPeer("guest");
      // The peer joins before the cube is chosen, so it receives the cube-select event and the
      // cube's serialized data.
      guest.JoinRoom("Cube");

      Driver.Click("Collaborate Cube");
      Driver.Frames(1);
      Assert.Contains(guest.Events, e => e.code == CollaborationConstants.CUBE_SELECT_EVENT);
      int cube = Driver.Find("CubeNetworkObserver(Clone)").GetComponent<PhotonView>().viewID;
      // The first data serialized for the cube's view holds its position, starting at zero.
      Assert.Equal(Vector3.zero, (Vector3)guest.Received(cube)[0]);

      Driver.Frames(301);
      // After 301 more frames the guest has received the cube at (1, 0, 0), moved by this client
      // as host.
      Assert.Equal(new Vector3(1f, 0f, 0f), (Vector3)guest.Received(cube)[0]);
    }

    /// <summary>Runs a frame at a time until the condition holds (worker threads answer meanwhile).</summary>
    static void FramesUntil(Func<bool> done)
    {
      // Up to 500 frames with a 10 ms sleep each, about five seconds of sleeping; the final assert
      // checks once more, so a condition met on the last pass still succeeds and a timeout fails
      // the test.
      for (int i = 0; i < 500 && !done(); i++)
      {
        Driver.Frames(1);
        System.Threading.Thread.Sleep(10);
      }
      Assert.True(done());
    }

    [Fact]
    public void SharedModelGoesThroughTheModelStore()
    {
      Driver.Reset();
      Scenes.Build("bruno");
      Driver.Frames(1);
      // A GUID in "N" format makes the folder name unique per run, so parallel or leftover runs do
      // not share store data.
      string data = Path.Combine(Path.GetTempPath(), "modelstore-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(data);
      // Binding to port 0 lets the OS choose a free port; Addresses reports the bound address, and
      // only its port is reused with localhost as host.
      WebApplication service = Services.Program.Build(data, "https://127.0.0.1:0");
      service.Start();
      Environment.SetEnvironmentVariable("BRIMETO_MODELSTORE_URL", "https://localhost:" + new Uri(Services.Program.Addresses(service)[0]).Port + "/models/");
      try
      {
        var model = new BrunoModelData("house-1", "House", null, null, BrunoModelData.ModelFileType.BSQ);
        // Six arbitrary bytes serve as the model's download file; the store must keep them
        // unchanged.
        byte[] bytes = { 0x42, 0x53, 0x51, 1, 2, 3 };
        Directory.CreateDirectory(DownloadManager.GetModelDataFolder(model));
        File.WriteAllBytes(DownloadManager.GetModelDataDownloadFile(model), bytes);
        File.WriteAllBytes(DownloadManager.GetModelDataDownloadPreview(model), new byte[] { 9 });

        Result uploaded = null;
        string fileId = null;
        // The callback delivers the result and the store's file id; it fires after a worker
        // finishes, hence the polling.
        Singleton<BrunoCollaborationModelMgr>.Instance().AddModel(model, (r, id) => { fileId = id; uploaded = r; });
        FramesUntil(() => uploaded != null);
        Assert.False(uploaded.Failed());
        // The store writes an upload to models/<id>.data under its data folder.
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(data, "models", fileId + ".data")));

        BrunoModelData received = null;
        Result got = null;
        Singleton<BrunoCollaborationModelMgr>.Instance().DownloadModel(new DummyProgressPanel(), fileId, (r, md) => { received = md; got = r; });
        FramesUntil(() => got != null);
        Assert.Equal(Result.Success, got);
        Assert.Equal("House", received.DisplayName);
        // A model fetched from the store comes back marked temporary, with the same data bytes as
        // the upload.
        Assert.True(received.Temporary);
        Assert.Equal(bytes, File.ReadAllBytes(DownloadManager.GetModelDataDownloadFile(received)));

        // An id the store does not hold ends the download with Cancelled.
        got = null;
        Singleton<BrunoCollaborationModelMgr>.Instance().DownloadModel(new DummyProgressPanel(), "missing", (r, md) => got = r);
        FramesUntil(() => got != null);
        Assert.Equal(Result.Cancelled, got);
      }
      finally
      {
        // Clearing the variable first keeps later tests from reaching a stopped service; the
        // service is stopped, disposed, and its folder deleted recursively.
        Environment.SetEnvironmentVariable("BRIMETO_MODELSTORE_URL", null);
        service.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)service).Dispose();
        Directory.Delete(data, true);
      }
    }
    [Fact]
    public void FailedUploadStillAnswersTheHost()
    {
      Driver.Reset();
      Scenes.Build("bruno");
      Driver.Frames(1);
      // Pointing the store at port 1 on localhost makes the upload fail to connect.
      Environment.SetEnvironmentVariable("BRIMETO_MODELSTORE_URL", "https://localhost:1/models/");
      try
      {
        var model = new BrunoModelData("house-2", "House", null, null, BrunoModelData.ModelFileType.BSQ);
        Directory.CreateDirectory(DownloadManager.GetModelDataFolder(model));
        File.WriteAllBytes(DownloadManager.GetModelDataDownloadFile(model), new byte[] { 1 });
        Result uploaded = null;
        // fileId starts non-null so the Null assert proves the callback itself passed null on
        // failure.
        string fileId = "unset";
        Singleton<BrunoCollaborationModelMgr>.Instance().AddModel(model, (r, id) => { fileId = id; uploaded = r; });
        FramesUntil(() => uploaded != null);
        Assert.True(uploaded.Failed());
        Assert.Null(fileId);
      }
      finally
      {
        Environment.SetEnvironmentVariable("BRIMETO_MODELSTORE_URL", null);
      }
    }
    /// <summary>The model store of the local services, which the app is pointed at while it lives.</summary>
    sealed class ModelStore : IDisposable
    {
      /// <summary>
      /// Unique temporary data root of the store; tests place or read model files under its models
      /// subfolder.
      /// </summary>
      public readonly string Data = Path.Combine(Path.GetTempPath(), "modelstore-" + Guid.NewGuid().ToString("N"));
      readonly WebApplication _service;

      public ModelStore()
      {
        // The models folder exists before the service starts, so tests can seed files into it
        // without an upload.
        Directory.CreateDirectory(Path.Combine(Data, "models"));
        _service = Services.Program.Build(Data, "https://127.0.0.1:0");
        _service.Start();
        Environment.SetEnvironmentVariable("BRIMETO_MODELSTORE_URL", "https://localhost:" + new Uri(Services.Program.Addresses(_service)[0]).Port + "/models/");
      }

      /// <summary>
      /// Undoes the constructor in reverse: unsets the URL, stops and disposes the service, then
      /// deletes the data folder.
      /// </summary>
      public void Dispose()
      {
        Environment.SetEnvironmentVariable("BRIMETO_MODELSTORE_URL", null);
        _service.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_service).Dispose();
        Directory.Delete(Data, true);
      }
    }

    /// <summary>
    /// Nine lines written as a .pts point file; tests later compare stored data line by line
    /// against this same array.
    /// </summary>
    static readonly string[] Corners = { "8", "0 0 0", "0 0 1", "0 1 0", "0 1 1", "1 0 0", "1 0 1", "1 1 0", "1 1 1" };

    /// <summary>Waits for the model the app loads to be placed with a tap in front of the viewer.</summary>
    /// <summary>The main app with a point cloud (with its preview) opened from My Models and placed.</summary>
    static void StartBrunoWithAModel()
    {
      // Gives the app a fresh data folder with default room settings, then registers an external
      // point-cloud model with a preview so it is listed under My Models before the app starts.
      string data = Path.Combine(Path.GetTempPath(), "collab-app-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(data);
      File.WriteAllText(Path.Combine(data, "settings.json"), Newtonsoft.Json.JsonConvert.SerializeObject(new RoomSettings()));
      Application.persistentDataPath = data;
      var model = new BrunoModelData("corners", "Corners", null, null, BrunoModelData.ModelFileType.PTS);
      model.InternalDataFile = Path.Combine(data, "corners.pts");
      model.Origin = BrunoModelData.ModelSource.External;
      File.WriteAllLines(model.InternalDataFile, Corners);
      Directory.CreateDirectory(DownloadManager.GetModelDataFolder(model));
      File.WriteAllBytes(DownloadManager.GetModelDataDownloadPreview(model), new byte[] { 1 });
      // The model must be saved before StartMainApp so the app finds it when it loads its model
      // list.
      DownloadManager.SaveModelData(model);
      MainAppTests.StartMainApp(data);
      MainAppTests.DismissTips();
      Driver.Click("Corners");
      MainAppTests.PlaceTheModel();
    }

    static Vector3 RelativeToRoot(Vector3 world)
    {
      // Converts a world point into the collaboration root's space, the space in which model
      // positions are sent to peers.
      return BrunoCollaborationManager.Instance().m_RootTransform.InverseTransformPoint(world);
    }

    /// <summary>Hosts a public session from the Collaboration tab, with the room's model in it, and gives the room's name once the model's load event is cached.</summary>
    static string HostAPublicSession()
    {
      Driver.Click("Collaboration");
      Driver.Frames(3);
      Driver.Click("Public");
      Driver.Click("Start Session");
      Driver.Frames(2);
      // Declines the prompt that follows starting the session.
      Driver.Click("No");
      // Single() also asserts exactly one room exists on the server.
      string room = PhotonServer.RoomNames().Single();
      // The room is ready once its single cached event, the model load raised after the upload, is
      // on the server.
      MainAppTests.FramesUntil(() => PhotonServer.CachedEvents(room).Length == 1);
      return room;
    }

    [Fact]
    public void BrunoHostsARoomSharesTheModelAndHandsOver()
    {
      using (var store = new ModelStore())
      {
        StartBrunoWithAModel();
        string room = HostAPublicSession();
        Hashtable props = PhotonServer.RoomProperties(room);
        // Room properties carry the host's default user name under RN and 0 under RS for a public
        // room.
        Assert.Equal(Singleton<RoomSettings>.Instance().DefaultUserName, props["RN"]);
        Assert.Equal(0, props["RS"]);
        // The cached load event's content splits into the store's file id and the model's view ID.
        string[] load = ((string)PhotonServer.CachedEvents(room)[0].content).Split(';');
        Assert.True(File.Exists(Path.Combine(store.Data, "models", load[0] + ".data")));

        var anna = new PhotonPeer("anna");
        anna.JoinRoom(room);
        Driver.Frames(2);
        // A joining peer receives the cached model-load event, whose code is 0.
        Assert.Contains(anna.Events, e => e.code == 0);
        BrunoModelHolder holder = RoomManager.Instance().GetFirstModelHolder();
        // Moving the model 0.25 along x makes the host serialize its view; index 1 holds the
        // position in root space and index 3 the scale text.
        holder.SetModelPosition(holder.GetModelPosition() + new Vector3(0.25f, 0f, 0f), false);
        Driver.Frames(1);
        object[] sent = anna.Received(int.Parse(load[1]));
        Assert.Equal(RelativeToRoot(holder.GetModelPosition()), (Vector3)sent[1]);
        Assert.Equal(holder.GetModelScaleText(), sent[3]);

        // Presenter handoff, the microphone, then leaving the room.
        anna.RaiseEvent((byte)CollaborationConstants.CollaborationEvents.kChangeHost, anna.ID.ToString());
        Driver.Frames(2);
        Assert.True(Driver.Click("Yes"));
        Driver.Frames(2);
        Assert.False(BrunoCollaborationManager.Instance().isHost());
        Assert.True(anna.Player.isMasterClient);
        Driver.Click("Microphone");
        Assert.False(UnityEngine.Object.FindObjectOfType<PhotonVoiceRecorder>().Transmit);
        // Leaving needs a confirmation; afterwards the peer is alone in the room and the app is
        // back at its start state.
        Driver.Click("Leave Room");
        Driver.Click("Yes");
        Driver.Frames(5);
        Assert.Equal(new[] { "anna" }, PhotonServer.Players(room).Select(p => p.name));
        Assert.Equal(SM_STATE.StartBruno, StateManager.Instance().GetCurrentState());
      }
    }

    [Fact]
    public void BrunoHostsAModelOpenedFromAFileAndAJoiningPeerGetsIt()
    {
      using (var store = new ModelStore())
      {
        MainAppTests.StartMainApp();
        MainAppTests.DismissTips();
        string file = Path.Combine(Application.persistentDataPath, "corners.pts");
        File.WriteAllLines(file, Corners);
        // Opens the point file as a local file rather than from My Models; hosting must still
        // upload it.
        LaunchURLManager.OnFile("Local", file);
        MainAppTests.PlaceTheModel();
        string room = HostAPublicSession();
        var bob = new PhotonPeer("bob");
        bob.JoinRoom(room);
        Driver.Frames(2);
        // The file id is the part before ';' in the model-load event the joining peer received.
        string fileId = ((string)bob.Events.Single(e => e.code == 0).content).Split(';')[0];
        Assert.Equal(Corners, File.ReadAllLines(Path.Combine(store.Data, "models", fileId + ".data")));
      }
    }

    /// <summary>The peer makes the private room ROOM-A (PIN 1234) sharing the corners as f1 from the store; gives the model's view.</summary>
    static int AnnaSharesTheCornersInAPrivateRoom(ModelStore store, PhotonPeer anna)
    {
      var shared = new BrunoModelData("corners", "Corners", null, null, BrunoModelData.ModelFileType.PTS);
      // Seeds the store directly with metadata, data and preview under id f1, so no upload is
      // needed before the room shares it.
      File.WriteAllText(Path.Combine(store.Data, "models", "f1.json"), shared.ToJSON().ToString());
      File.WriteAllLines(Path.Combine(store.Data, "models", "f1.data"), Corners);
      File.WriteAllBytes(Path.Combine(store.Data, "models", "f1.preview"), new byte[] { 1 });
      // RN, RP and RS are exposed to the lobby so the room browser can list the room and check its
      // PIN; RP holds PIN 1234.
      anna.CreateRoom("ROOM-A", new RoomOptions { customRoomProperties = new Hashtable { { "RN", "Anna" }, { "RP", "1234" }, { "RS", 2 } }, customRoomPropertiesForLobby = new[] { "RN", "RP", "RS" } });
      int view = anna.Instantiate("Collaboration/BrunoNetworkModelHolder", Vector3.zero, Quaternion.identity, true)[0];
      // Event code 0 with "f1;" and the view ID is cached, so a client joining later loads model
      // f1 onto that view.
      anna.RaiseEvent(0, "f1;" + view, EventCaching.AddToRoomCache);
      return view;
    }

    [Fact]
    public void BrunoJoinsAPrivateRoomByPinAndGetsItsModel()
    {
      using (var store = new ModelStore())
      {
        MainAppTests.StartMainApp();
        MainAppTests.DismissTips();
        var anna = new PhotonPeer("anna");
        int view = AnnaSharesTheCornersInAPrivateRoom(store, anna);
        new PhotonPeer("bob").CreateRoom("ROOM-B", new RoomOptions { customRoomProperties = new Hashtable { { "RN", "Bob" }, { "RS", 0 } }, customRoomPropertiesForLobby = new[] { "RN", "RS" } });

        // Leaving the tab while not in a room shuts collaboration down; coming back starts it again.
        Driver.Click("Collaboration");
        Driver.Click("Local models");
        Driver.Click("Collaboration");
        Driver.Frames(3);
        // The public room is listed by its RN name while the PIN room is not.
        Assert.True(MainAppTests.Shows("Bob"));
        Assert.False(MainAppTests.Shows("Anna"));
        Driver.Click("Join with PIN");
        NumPadInputField pin = UnityEngine.Object.FindObjectOfType<CollaborationTab>().RoomPinInput;
        // A wrong PIN is refused with a message and leaves the PIN field in place for a second
        // try.
        pin.text = "9999";
        Driver.Click("Join Room");
        Assert.True(MainAppTests.Shows("Room PIN Invalid"));
        pin.text = "1234";
        Driver.Click("Join Room");
        MainAppTests.PlaceTheModel();
        Assert.Equal("ROOM-A", PhotonNetwork.room.name);
        Assert.Equal(1, RoomManager.Instance().GetModelCount());
        Assert.Single(UnityEngine.Object.FindObjectsOfType<BrunoPhotonAvatarController>());

        // The peer serializes the model's view with a new position and scale text; two frames
        // later the holder shows both, the position relative to the collaboration root.
        anna.Serialize(view, (byte)0, new Vector3(0.5f, 0f, 0f), Quaternion.identity, "1:2", 0, null, null);
        Driver.Frames(2);
        BrunoModelHolder holder = RoomManager.Instance().GetFirstModelHolder();
        Assert.Equal("1:2", holder.GetModelScaleText());
        Assert.Equal(new Vector3(0.5f, 0f, 0f), RelativeToRoot(holder.GetModelPosition()));
      }
    }
    [Fact]
    public void LeavingARoomClearsItsModelAndJoiningAgainByPinLoadsItOnce()
    {
      using (var store = new ModelStore())
      {
        MainAppTests.StartMainApp();
        MainAppTests.DismissTips();
        AnnaSharesTheCornersInAPrivateRoom(store, new PhotonPeer("anna"));
        // Two rounds check that leaving clears the model and that joining again loads it once
        // rather than adding a second copy.
        for (int join = 0; join < 2; join++)
        {
          Driver.Click("Collaboration");
          Driver.Frames(3);
          Driver.Click("Join with PIN");
          UnityEngine.Object.FindObjectOfType<CollaborationTab>().RoomPinInput.text = "1234";
          Driver.Click("Join Room");
          MainAppTests.PlaceTheModel();
          Assert.Equal(1, RoomManager.Instance().GetModelCount());
          Driver.Click("Collaboration");
          Driver.Click("Leave Room");
          Driver.Click("Yes");
          // The start tabs reappear once leaving completes; only then is the model count checked.
          MainAppTests.FramesUntil(() => MainWindowPanel.FindPanel<BrunoStartTabs>()?.TabItems != null);
          Assert.Equal(0, RoomManager.Instance().GetModelCount());
        }
      }
    }
    [Fact]
    public void CancellingTheWaitForTheUploadDropsTheHostsModel()
    {
      // A model store that takes the upload and never answers keeps the room waiting.
      var store = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
      store.Start();
      // The URL points at a listener that accepts connections but never answers, so the upload
      // never completes.
      Environment.SetEnvironmentVariable("BRIMETO_MODELSTORE_URL", "https://localhost:" + ((System.Net.IPEndPoint)store.LocalEndpoint).Port + "/models/");
      try
      {
        string data = MainAppTests.NewDataFolder();
        MainAppTests.AddLocalModel(data, "corners", "Corners");
        MainAppTests.StartMainApp(data);
        MainAppTests.DismissTips();
        Driver.Click("Collaboration");
        Driver.Frames(3);
        Driver.Click("Public");
        Driver.Click("Start Session");
        Driver.Frames(3);
        // The app is now hosting, so choosing a local model starts an upload and the room waits
        // for it.
        Driver.Click("No");
        Driver.Click("Local models");
        Driver.Click("Corners");
        MainAppTests.FramesUntil(() => MainAppTests.Shows("Waiting for room to be ready..."));
        // Cancelling the wait removes the model and leaves nothing in the room's event cache.
        Assert.True(Driver.Click("Cancel"));
        Driver.Frames(2);
        Assert.Equal(0, RoomManager.Instance().GetModelCount());
        Assert.Empty(PhotonServer.CachedEvents(PhotonServer.RoomNames().Single()));
      }
      finally
      {
        Environment.SetEnvironmentVariable("BRIMETO_MODELSTORE_URL", null);
        store.Stop();
      }
    }

    [Fact]
    public void ModelPlacedByARegisteredPeerTurnsLikeItsPoints()
    {
      MainAppTests.StartWithAModelPlaced();
      var mgr = BrunoCollaborationManager.Instance();
      // Our registration wall faces +x, the peer's +z: a quarter turn about y between the rooms.
      mgr.Me().RegistrationPos = Vector3.zero;
      mgr.Me().RegistrationNormal = Vector3.right;
      var anna = new BrunoPhotonUser(new PhotonPeer("anna").Player);
      anna.RegistrationPos = Vector3.zero;
      anna.RegistrationNormal = Vector3.forward;
      anna.PlacementPos = new Vector3(0f, 0f, 2f);
      // The peer placed its model two units along its z and turned 90 degrees about x.
      anna.PlacementRot = Quaternion.Euler(90f, 0f, 0f);
      BrunoModelHolder holder = RoomManager.Instance().GetFirstModelHolder();
      // Maps the peer's placement into this client's space through both registration walls.
      CollaborationTab.ApplyModelPosition(holder, anna);
      // The model's corner (1,0,0) lands where the peer's corner maps to.
      Vector3 corner = mgr.GetLocalPoint(anna.PlacementPos.Value + anna.PlacementRot.Value * Vector3.right, anna);
      Assert.True(Vector3.Distance(corner, holder.GetModelPosition() + holder.GetModelRotation() * Vector3.right) < 1e-4f);
    }

    /// <summary>The main app with a model placed, in Anna's room R, joined from its Collaboration tab.</summary>
    static void StartAndJoinAnnasRoom()
    {
      MainAppTests.StartWithAModelPlaced();
      // A public room whose RN the Collaboration tab shows as the entry name clicked below.
      new PhotonPeer("anna").CreateRoom("R", new RoomOptions { customRoomProperties = new Hashtable { { "RN", "Anna" }, { "RS", 0 } }, customRoomPropertiesForLobby = new[] { "RN", "RS" } });
      JoinAnnasRoom();
    }

    /// <summary>Joins Anna's room R from the main app's Collaboration tab.</summary>
    static void JoinAnnasRoom()
    {
      Driver.Click("Collaboration");
      Driver.Frames(3);
      // The room entry is labelled with its RN value, not the room name.
      Assert.True(Driver.Click("Anna"));
      Driver.Frames(3);
      Assert.Equal("R", PhotonNetwork.room.name);
    }

    [Fact]
    public void BrunoSetsUpAgainAfterALostConnectionWithOneObserver()
    {
      StartAndJoinAnnasRoom();
      // Another tab while in the room; the connection drops; the Collaboration tab again.
      Assert.True(Driver.Click("Settings"));
      PhotonNetwork.Disconnect();
      // Losing the connection while on another tab brings the start tabs back before the tab is
      // opened again.
      MainAppTests.FramesUntil(() => MainWindowPanel.FindPanel<BrunoStartTabs>()?.TabItems != null);
      JoinAnnasRoom();
      // After rejoining there is one avatar controller and one observer on the manager, so the new
      // setup did not duplicate them.
      Assert.Single(UnityEngine.Object.FindObjectsOfType<BrunoPhotonAvatarController>());
      Assert.Single(BrunoCollaborationManager.Instance().GetComponents<BrunoPhotonObserver>());
    }

    [Fact]
    public void EntityInfoCalloutFollowsThePresenter()
    {
      StartAndJoinAnnasRoom();

      PhotonPeer presenter = new PhotonPeer("presenter");
      presenter.JoinRoom("R");
      // EI, EP and EO carry the entity id and two positions as nullable values; the same keys set
      // to null hide the callout again.
      var show = new Hashtable { { "EI", (long?)42L }, { "EP", (Vector3?)new Vector3(0.5f, 0.5f, 1f) }, { "EO", (Vector3?)new Vector3(0.5f, 0.5f, 0f) } };
      presenter.RaiseEvent((byte)BrunoPhotonSessionManager.BrunoCollaborationConstants.kEntityInfoDisplay, show);
      // Five frames let the event arrive and the info tab appear.
      Driver.Frames(5);
      Assert.NotNull(UnityEngine.Object.FindObjectOfType<EntityInfoTab>());
      presenter.RaiseEvent((byte)BrunoPhotonSessionManager.BrunoCollaborationConstants.kEntityInfoDisplay, new Hashtable { { "EI", null }, { "EP", null }, { "EO", null } });
      Driver.Frames(5);
      Assert.Null(UnityEngine.Object.FindObjectOfType<EntityInfoTab>());
    }
  }
}
