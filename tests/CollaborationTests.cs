using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brimeto.Core;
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
      Assert.True(Driver.Click("Panel Demo"));
      Assert.True(Driver.Click("Collaboration Rooms"));
      Driver.Frames(2);
    }

    static string Toast()
    {
      return Driver.Find("ToastPanel(Clone)/MessageText").GetComponent<UnityEngine.UI.Text>().text;
    }

    [Fact]
    public void SampleRoomBrowserJoinsAListedRoomAndGetsItsModel()
    {
      OpenRoomBrowser();
      Assert.Equal("Collaboration Setup Done", Toast());
      var host = new PhotonPeer("anna");
      host.CreateRoom("Harbour", new RoomOptions { maxPlayers = 4 });
      host.RaiseEvent(CollaborationConstants.MODEL_SELECT_EVENT, "FBX/house.bsq;1001", EventCaching.AddToRoomCache);
      Driver.Frames(1);

      Assert.True(Driver.Click("Harbour"));
      Driver.Frames(2);
      SessionManager rooms = CollaborationManager.Instance().RoomManager;
      Assert.Equal("Harbour", rooms.CurrentSession.Name);
      Assert.Equal(new[] { "anna", "test" }, rooms.CurrentSession.GetUsersList().Select(u => u.Name));
      Assert.False(CollaborationManager.Instance().isHost());
      Assert.NotNull(Driver.Find("RoboHeadAvatar(Clone)"));
      Assert.Equal(SM_STATE2.ModelRC, SampleStateManager.Instance().GetCurrentState());
    }

    [Fact]
    public void SampleCreatesARoomAndRefusesATakenName()
    {
      OpenRoomBrowser();
      new PhotonPeer("anna").CreateRoom("Taken", null);
      Driver.Frames(1);
      Driver.Click("Create Room");
      Driver.Type("Name", "Taken");
      Driver.Click("Create");
      Assert.Equal("Error - Session already created.", Toast());

      Driver.Type("Name", "Team");
      Driver.Click("Create");
      Driver.Frames(1);
      Assert.Null(Driver.Find("CreateRoomPanel(Clone)"));
      Assert.True(CollaborationManager.Instance().isHost());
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
      Assert.Equal("2 Users", Driver.Find("m_DurationText").GetComponent<UnityEngine.UI.Text>().text);
      Assert.Equal("anna", Driver.Find("m_HostText").GetComponent<UnityEngine.UI.Text>().text);
      var names = UnityEngine.Object.FindObjectsOfType<UserListItem>().Select(i => i.m_NameText).ToArray();
      Assert.Equal(Color.red, names.Single(t => t.text == "anna").color);
      Assert.Equal(Color.black, names.Single(t => t.text == "test").color);

      Driver.Click("Stop Session");
      Driver.Frames(2);
      Assert.Null(CollaborationManager.Instance().RoomManager);
      Assert.False(PhotonNetwork.connected);
      Assert.Equal(new[] { "anna" }, PhotonServer.Players("Harbour").Select(p => p.name));
    }

    [Fact]
    public void ReconnectingHandlesEachEventOnce()
    {
      CollaborationManager mgr = ConnectSample();
      var host = new PhotonPeer("anna");
      host.CreateRoom("Harbour", null);
      host.RaiseEvent(CollaborationConstants.MODEL_SELECT_EVENT, "FBX/house.bsq;1001", EventCaching.AddToRoomCache);
      mgr.ShutDown();
      Driver.Frames(2);
      mgr.StartCollaborationSetup("me");
      Driver.Frames(2);
      int models = 0;
      SampleStateManager.Instance().EnterStateEvent += (o, i, n, d) => { if (i == SM_INPUT2.ModelSelected) models++; };

      mgr.RoomManager.GetSessionsList().Single().ConnectSession();
      Driver.Frames(2);
      Assert.Equal(1, models);
      Assert.Single(UnityEngine.Object.FindObjectsOfType<PhotonAvatarController>());
    }

    [Fact]
    public void PresenterRequestReachesTheHostAndHandsOver()
    {
      CollaborationManager mgr = ConnectSample();
      Result res;
      mgr.RoomManager.CreateSession("Mine", "Mine", 12, out res);
      Driver.Frames(2);
      var peer = new PhotonPeer("guest");
      Assert.True(peer.JoinRoom("Mine"));
      var requests = new List<object[]>();
      mgr.RoomManager.HandleEventRecieved += (e, v) => { if (e == CollaborationConstants.CollaborationEvents.kChangeHost) requests.Add(v); };

      peer.RaiseEvent(CollaborationConstants.REQ_HOST_EVENT, peer.ID.ToString());
      Driver.Frames(1);
      Assert.Equal(new object[] { "guest", peer.ID }, requests.Single());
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
      guest.JoinRoom("Cube");

      Driver.Click("Collaborate Cube");
      Driver.Frames(1);
      Assert.Contains(guest.Events, e => e.code == CollaborationConstants.CUBE_SELECT_EVENT);
      int cube = Driver.Find("CubeNetworkObserver(Clone)").GetComponent<PhotonView>().viewID;
      Assert.Equal(Vector3.zero, (Vector3)guest.Received(cube)[0]);

      Driver.Frames(301);
      Assert.Equal(new Vector3(1f, 0f, 0f), (Vector3)guest.Received(cube)[0]);
    }

    /// <summary>Runs a frame at a time until the condition holds (worker threads answer meanwhile).</summary>
    static void FramesUntil(Func<bool> done)
    {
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
      string data = Path.Combine(Path.GetTempPath(), "modelstore-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(data);
      WebApplication service = Services.Program.Build(data, "https://127.0.0.1:0");
      service.Start();
      Environment.SetEnvironmentVariable("BRIMETO_MODELSTORE_URL", "https://localhost:" + new Uri(Services.Program.Addresses(service)[0]).Port + "/models/");
      try
      {
        var model = new BrunoModelData("house-1", "House", null, null, BrunoModelData.ModelFileType.BSQ);
        byte[] bytes = { 0x42, 0x53, 0x51, 1, 2, 3 };
        Directory.CreateDirectory(DownloadManager.GetModelDataFolder(model));
        File.WriteAllBytes(DownloadManager.GetModelDataDownloadFile(model), bytes);
        File.WriteAllBytes(DownloadManager.GetModelDataDownloadPreview(model), new byte[] { 9 });

        Result uploaded = null;
        string fileId = null;
        Singleton<BrunoCollaborationModelMgr>.Instance().AddModel(model, (r, id) => { fileId = id; uploaded = r; });
        FramesUntil(() => uploaded != null);
        Assert.False(uploaded.Failed());
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(data, "models", fileId + ".data")));

        BrunoModelData received = null;
        Result got = null;
        Singleton<BrunoCollaborationModelMgr>.Instance().DownloadModel(new DummyProgressPanel(), fileId, (r, md) => { received = md; got = r; });
        FramesUntil(() => got != null);
        Assert.Equal(Result.Success, got);
        Assert.Equal("House", received.DisplayName);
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
      Environment.SetEnvironmentVariable("BRIMETO_MODELSTORE_URL", "https://localhost:1/models/");
      try
      {
        var model = new BrunoModelData("house-2", "House", null, null, BrunoModelData.ModelFileType.BSQ);
        Directory.CreateDirectory(DownloadManager.GetModelDataFolder(model));
        File.WriteAllBytes(DownloadManager.GetModelDataDownloadFile(model), new byte[] { 1 });
        Result uploaded = null;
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
  }
}
