using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Brimeto.Core;
using Core.Networking;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
  /// <summary>
  /// The LAN server (HTTPServer answering through BrunoServer in the bruno scene, on a free port of
  /// 127.0.0.1), the LAN room's pose maths, the remote rooms against the local replacement service,
  /// and raw TCP messages between two ends on 127.0.0.1.
  /// </summary>
  public class LanServerTests
  {
    /// <summary>
    /// Every bruno scene the tests build keeps its LAN server on 127.0.0.1 (a free port, broadcasts
    /// to 127.0.0.1 only), never on the machine's network.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void KeepLanServersOnLoopback()
    {
      // A module initializer runs once when the assembly loads, before any test, so scenes built
      // by other test classes read these variables too.
      Environment.SetEnvironmentVariable("BRUNO_LAN_ADDRESS", "127.0.0.1");
      Environment.SetEnvironmentVariable("BRUNO_LAN_BROADCAST", "127.0.0.1");
      Environment.SetEnvironmentVariable("BRUNO_LAN_PORT", FreePort().ToString());
    }

    static int FreePort()
    {
      // Port 0 makes the system assign a free port, which is read back and released for the server
      // to take.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    /// <summary>The bruno scene, its LAN server listening and broadcasting on 127.0.0.1 only.</summary>
    static HTTPServer StartBruno()
    {
      Driver.Reset();
      Scenes.Build("bruno");
      // Address, broadcast target and port are set after the scene is built and before its first
      // frame runs.
      HTTPServer http = HTTPServer.Instance();
      http.BindAddress = "127.0.0.1";
      http.BroadcastAddresses = "127.0.0.1";
      http.ServicePort = FreePort();
      Driver.Frames(1);
      return http;
    }

    /// <summary>Runs frames until the callback has given its value (at most 10 s).</summary>
    static T Await<T>(Action<Action<T>> call)
    {
      // The callback may fire on another thread or inside a frame; done carries the signal, and
      // the loop runs frames and waits in 10 ms steps, up to ten seconds by wall clock.
      T result = default(T);
      var done = new ManualResetEventSlim();
      call(value => { result = value; done.Set(); });
      var stop = DateTime.Now.AddSeconds(10);
      while (!done.IsSet && DateTime.Now < stop)
      {
        Driver.Frames(1);
        done.Wait(10);
      }
      Assert.True(done.IsSet, "no answer in time");
      return result;
    }

    /// <summary>Runs frames until the condition holds (at most 10 s).</summary>
    static void FramesUntil(Func<bool> condition)
    {
      var stop = DateTime.Now.AddSeconds(10);
      bool reached;
      // reached holds the last check, so a condition that becomes true on the final round still
      // passes.
      while (!(reached = condition()) && DateTime.Now < stop)
      {
        Driver.Frames(1);
        Thread.Sleep(5);
      }
      Assert.True(reached, "not reached in time");
    }

    static JObject GetJSON(string url)
    {
      var rc = new RestClient();
      rc.SetTimeout(5000);
      JObject json;
      // Five-second timeout; a failed download fails the test at once.
      Assert.False(rc.DownloadJSON(url, out json).Failed());
      return json;
    }

    // ---- the LAN server ----

    [Fact]
    public void ServerAnswersIsRunningAndServerInfoOverHttp()
    {
      StartBruno();
      // The probe value with a space comes back unchanged, so the query parameter survives
      // encoding and decoding.
      JObject running = GetJSON(BrunoServer.GetBrunoURL("127.0.0.1", "/isrunning", BrunoServer.kvp("probe", "a b")));
      Assert.Equal("Running", (string)running["Status"]);
      Assert.Equal("a b", (string)running["probe"]);

      JObject info = Await<JObject>(done => BrunoServer.Instance().GetServerInfo("127.0.0.1", done));
      Assert.StartsWith("SVR-", (string)info["serverid"]);
      Assert.Equal(BrunoServer.Instance().ServerId, (string)info["serverid"]);
      Assert.Equal(Dns.GetHostName(), (string)info["host"]);

      // An unknown path still answers JSON, with the error Invalid Request.
      Assert.Equal("Invalid Request", (string)GetJSON(BrunoServer.GetBrunoURL("127.0.0.1", "/nothing"))["Error"]);
    }

    /// <summary>PUT /model/data as the desktop pushes a model; the server's reply.</summary>
    static JObject PushModel(string id, string name, string fileType, byte[] model)
    {
      var rc = new RestClient();
      rc.SetTimeout(5000);
      Stream reply;
      long length;
      // The query carries id, display name, file type and an initial scale of 0.5; the model bytes
      // go as the PUT body.
      Assert.False(rc.DownloadFromURL(BrunoServer.GetBrunoURL("127.0.0.1", "/model/data", BrunoServer.kvp("modelid", id),
          BrunoServer.kvp("modelname", name), BrunoServer.kvp("filetype", fileType), BrunoServer.kvp("initialscale", "0.5")),
        RestClient.Verb.PUT, out reply, out length, model, "application/octet-stream").Failed());
      string text;
      // The reply is read as UTF-8 and parsed as JSON, whose Status the callers check.
      StreamUtils.ReadAsUTF8String(reply, out text);
      return JObject.Parse(text);
    }

    [Fact]
    public void PushedModelIsStoredAndServedBack()
    {
      StartBruno();
      // A fresh id per run keeps this model apart from models stored by other tests.
      string id = "push-" + Guid.NewGuid().ToString("N");
      byte[] model = Encoding.ASCII.GetBytes("a model pushed from the desktop");
      Assert.Equal("Success", (string)PushModel(id, "Harbour", "bsq", model)["Status"]);

      BrunoModelData md = DownloadManager.LoadModelData(id);
      Assert.Equal("Harbour", md.DisplayName);
      // The initial scale 0.5 is stored as the text 1:2.
      Assert.Equal("1:2", md.InitialScaleText);
      Assert.Equal(BrunoModelData.ModelSource.ValnoTec, md.Origin);
      Assert.Equal(model, File.ReadAllBytes(DownloadManager.GetModelDataDownloadFile(md)));

      // The same bytes come back from the server's model data endpoint.
      byte[] served = Await<byte[]>(done => BrunoServer.Instance().GetModelData("127.0.0.1", id, done));
      Assert.Equal(model, served);
      Assert.Equal("Harbour", (string)GetJSON(BrunoServer.GetBrunoURL("127.0.0.1", "/model/info", BrunoServer.kvp("modelid", id)))["DisplayName"]);
      // An id of .. is answered with the error Invalid Model ID rather than data.
      Assert.Equal("Invalid Model ID", (string)GetJSON(BrunoServer.GetBrunoURL("127.0.0.1", "/model/data", BrunoServer.kvp("modelid", "..")))["Error"]);
    }

    [Fact]
    public void PoseAndInitialScaleReadAlikeUnderACommaDecimalLocale()
    {
      StartBruno();
      var pos = new Vector3(0.5f, 1.25f, -2.75f);
      var rot = new Quaternion(0.5f, -0.5f, 0.5f, 0.5f);
      string posText, rotText;
      var saved = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
      // de-DE writes decimals with a comma; finally restores the saved default culture so later
      // tests run under it again.
      System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");
      try
      {
        // This device writes its pose, reads one from a device with a point-decimal locale, and
        // takes a model the desktop pushes at the initial scale 0.5.
        posText = BrunoServer.Vector3ToString(pos);
        rotText = BrunoServer.QuaternionToString(rot);
        // Text with decimal points must still read as 0.5, 1.25 and -2.75 under de-DE.
        Assert.Equal(pos, BrunoServer.Vector3FromString("0.5;1.25;-2.75"));
        string id = "push-" + Guid.NewGuid().ToString("N");
        Assert.Equal("Success", (string)PushModel(id, "Harbour", "bsq", new byte[] { 1 })["Status"]);
        Assert.Equal("1:2", DownloadManager.LoadModelData(id).InitialScaleText);
      }
      finally
      {
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = saved;
      }
      // The device with the point-decimal locale reads the pose this one wrote.
      Assert.Equal(pos, BrunoServer.Vector3FromString(posText));
      Assert.Equal(rot, BrunoServer.QuaternionFromString(rotText));
    }

    [Fact]
    public void DiscoverOverUdpIsAnsweredWithTheServerId()
    {
      HTTPServer http = StartBruno();
      using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
      {
        udp.Client.ReceiveTimeout = 5000;
        // Discovery goes to the same port as HTTP; the reply must come from that port and carry
        // this server's id.
        byte[] discover = Encoding.UTF8.GetBytes("{\"msg\":\"discover\"}");
        udp.Send(discover, discover.Length, new IPEndPoint(IPAddress.Loopback, http.ServicePort));
        IPEndPoint from = null;
        // Receive blocks for up to the five-second ReceiveTimeout.
        JObject reply = JObject.Parse(Encoding.UTF8.GetString(udp.Receive(ref from)));
        Assert.Equal("host", (string)reply["msg"]);
        Assert.Equal(BrunoServer.Instance().ServerId, (string)reply["serverid"]);
        Assert.Equal(http.ServicePort, from.Port);
      }
    }

    static void SendUdp(int port, JObject message)
    {
      // Sends from a system-chosen loopback port and closes at once; no reply is read.
      using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
      {
        byte[] data = Encoding.UTF8.GetBytes(message.ToString());
        udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
      }
    }

    /// <summary>
    /// Builds a gaze report: serverid is the sender, owner the room it belongs to, and the ray uses
    /// the semicolon form that Vector3FromString reads.
    /// </summary>
    static JObject Gaze(string serverId, string owner, string modelId)
    {
      return new JObject
      {
        ["msg"] = "gaze", ["serverid"] = serverId, ["owner"] = owner, ["modelref"] = modelId,
        ["ray"] = new JObject { ["origin"] = "0;1;0", ["dir"] = "0;0;1" },
        ["hideavatar"] = true, ["remote"] = false, ["avatar"] = "Avatar01", ["username"] = "Peer", ["scale"] = "1:1", ["time"] = 5,
      };
    }

    [Fact]
    public void PushedModelOpensInTheLanRoomThatOtherDevicesJoinAndSee()
    {
      MainAppTests.StartMainApp();
      MainAppTests.DismissTips();
      int port = HTTPServer.Instance().ServicePort;
      var rrm = Singleton<RemoteRegistrationManager>.Instance();
      // Leaves any earlier room, then registers this one with origin (0,0,2), a wall normal facing
      // -z and image bytes that later come back in the remote room.
      rrm.LeaveRoom();
      byte[] wall = { 0xFF, 0xD8, 1, 2, 3 };
      rrm.Register(new Vector3(0, 0, 2), new Vector3(0, 0, -1), wall);

      // The desktop pushes a model: My Models lists it, and placing it opens the room's session.
      string corners = "8\n0 0 0\n0 0 1\n0 1 0\n0 1 1\n1 0 0\n1 0 1\n1 1 0\n1 1 1\n";
      Assert.Equal("Success", (string)PushModel("lan-corners", "LanCorners", "pts", Encoding.ASCII.GetBytes(corners))["Status"]);
      // Click returns false until My Models lists the pushed model, so it is retried each frame.
      FramesUntil(() => Driver.Click("LanCorners"));
      FramesUntil(() => UnityEngine.Object.FindObjectOfType<PlaceModelPalette>() != null);
      Driver.Frames(5);
      // A tap at this screen point places the model, and the room session becomes active.
      Driver.Tap(640, 360);
      FramesUntil(() => rrm.State == RemoteRegistrationManager.RegistrationState.SessionActive);

      // A device of this room reports its gaze over UDP and becomes a participant.
      string me = BrunoServer.Instance().ServerId;
      // The peer names this server as owner, so it joins this room.
      SendUdp(port, Gaze("SVR-PEER", me, "lan-corners"));
      FramesUntil(() => rrm.GetNumRoomParticipants() == 1);
      JObject info = Await<JObject>(done => BrunoServer.Instance().GetRoomInfo("127.0.0.1", done));
      // Room info reports two participants while the manager's own count is one.
      Assert.Equal(2, (int)info["participants"]);
      Assert.True((bool)info["roomactive"]);
      Assert.Equal("LanCorners", (string)info["modelname"]);
      Assert.Equal("127.0.0.1", rrm.GetLocalHosts().Single());

      // The owner of another room shows up the same way: its room, image and model are fetched.
      SendUdp(port, Gaze("SVR-OTHER", "SVR-OTHER", "lan-corners"));
      RemoteRegistrationManager.RemoteRoom room = null;
      // In one process the other room's server is this one, so the fetched room carries this
      // device's own registration, image and model; LastUpdated past MinValue marks a finished
      // fetch.
      FramesUntil(() => (room = rrm.GetRemoteRooms().FirstOrDefault(r => r.ServerId == "SVR-OTHER" && r.LastUpdated > DateTime.MinValue)) != null);
      Assert.Equal("lan-corners", room.ModelId);
      Assert.Equal(BrunoModelData.ModelFileType.PTS, room.ModelType);
      Assert.Equal(wall, room.jpegData);
      Assert.Equal(new Vector3(0, 0, -1), room.Reference.normal);
      // A server that owns its own room does not join this one, so the count stays one.
      Assert.Equal(1, rrm.GetNumRoomParticipants());
      rrm.LeaveRoom();
    }

    [Fact]
    public void ARecallByThePresenterKeepsTheRoomsModelScale()
    {
      MainAppTests.StartMainApp();
      MainAppTests.DismissTips();
      // Pushed at the initial scale 1:2, then opened and placed.
      PushModel("lan-half", "LanHalf", "pts", Encoding.ASCII.GetBytes("8\n0 0 0\n0 0 1\n0 1 0\n0 1 1\n1 0 0\n1 0 1\n1 1 0\n1 1 1\n"));
      FramesUntil(() => Driver.Click("LanHalf"));
      MainAppTests.PlaceTheModel();

      // In one process the presenter is this device's own server (127.0.0.1): once it is a
      // participant, it lets the room roam, then recalls it to its own model pose.
      SendUdp(HTTPServer.Instance().ServicePort, Gaze("SVR-PRESENTER", BrunoServer.Instance().ServerId, "lan-half"));
      FramesUntil(() => Singleton<RemoteRegistrationManager>.Instance().GetNumRoomParticipants() == 1);
      // Roaming on, then off; the recall must leave the model at the scale it was pushed with.
      Await<JObject>(done => BrunoServer.Instance().PutRoomRoam("127.0.0.1", true, done));
      Await<JObject>(done => BrunoServer.Instance().PutRoomRoam("127.0.0.1", false, done));
      FramesUntil(() => MainAppTests.Shows("You have been recalled to the presenter"));
      Assert.Equal("1:2", RoomManager.Instance().GetFirstModelHolder().GetModelScaleText());
    }

    // ---- the LAN room's pose maths ----

    [Fact]
    public void ForeignRoomPointsMapOntoThisRoomsRegistration()
    {
      Driver.Reset();
      var rrm = Singleton<RemoteRegistrationManager>.Instance();
      // The foreign room's origin is (1,0,0) and its wall faces +z.
      var foreign = new RemoteRegistrationManager.RoomRegistration(new Vector3(1, 0, 0), new Vector3(0, 0, 1));
      // Unregistered, points and rotations come back unchanged.
      rrm.LeaveRoom();
      Assert.Equal(new Vector3(2, 0, 0), rrm.GetLocalPoint(new Vector3(2, 0, 0), foreign));

      rrm.Register(new Vector3(0, 0, 0), new Vector3(1, 0, 0), null);
      // The foreign wall faces +z, ours +x: a quarter turn about y, then the origins meet.
      Vector3 p = rrm.GetLocalPoint(new Vector3(1, 0, 2), foreign);
      // (1,0,2) lies at (0,0,2) from the foreign origin; a quarter turn about y takes +z to +x,
      // giving (2,0,0), and our origin at zero leaves it there.
      Assert.True(Vector3.Distance(new Vector3(2, 0, 0), p) < 1e-4f, p.ToString());
      // The identity rotation takes on the same quarter turn, 90 degrees about y, within 0.01
      // degrees.
      Quaternion q = rrm.GetLocalRotation(Quaternion.identity, foreign);
      Assert.True(Quaternion.Angle(Quaternion.Euler(0, 90, 0), q) < 0.01f, q.ToString());

      // The registration travels as JSON (the "reg" of /room/info and the "ref" of modelupdate).
      var back = new RemoteRegistrationManager.RoomRegistration(rrm.MyRegistrationToJSON());
      // Origin and normal survive the JSON round trip exactly.
      Assert.Equal(rrm.MyRoom.origin, back.origin);
      Assert.Equal(rrm.MyRoom.normal, back.normal);
      rrm.LeaveRoom();
    }

    [Fact]
    public void RegistrationPoseRoundTripsThroughWorldSpace()
    {
      Driver.Reset();
      var reg = RegistrationManager.Instance();
      reg.Transform = new Pose { m_oPosition = new Vector3(1, 2, 3), m_oRotation = Quaternion.Euler(0, 90, 0) };
      Pose world = reg.TransformLocalToWorld(new Vector3(2, 2, 2), Quaternion.identity);
      // (2,2,2) less (1,2,3) is (1,0,-1); turned back a quarter turn about y it is (1,0,1).
      Assert.True(Vector3.Distance(new Vector3(1, 0, 1), world.m_oPosition) < 1e-4f, world.m_oPosition.ToString());
      // The inverse gives back the point and the identity rotation; Transform is set back to null
      // at the end.
      Pose local = reg.TransformWorldToLocal(world);
      Assert.True(Vector3.Distance(new Vector3(2, 2, 2), local.m_oPosition) < 1e-4f, local.m_oPosition.ToString());
      Assert.True(Quaternion.Angle(Quaternion.identity, local.m_oRotation) < 0.01f);
      reg.Transform = null;
    }

    // ---- remote rooms ----

    [Fact]
    public void RemoteRoomIsCreatedFoundByPinAndPassesStateCommands()
    {
      // A private data folder and the replacement service on a system-chosen HTTP port serve the
      // rooms API for this test only.
      string data = Path.Combine(Path.GetTempPath(), "rooms-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(data);
      WebApplication service = Services.Program.Build(data, "http://127.0.0.1:0");
      service.Start();
      var rooms = Singleton<RemoteRoomManager>.Instance();
      try
      {
        // The rooms URL is set before the scene is built.
        Environment.SetEnvironmentVariable("BRUNO_ROOMS_URL", Services.Program.Addresses(service)[0]);
        StartBruno();
        string me = BrunoServer.Instance().ServerId;

        RemoteRoomManager.RemoteRoomData created = Await<RemoteRoomManager.RemoteRoomData>(done => rooms.CreateRoom("Harbour", me, r => done(r)));
        // A room pin is six digits.
        Assert.Matches("^[0-9]{6}$", created.RoomPin);
        RemoteRoomManager.RemoteRoomData found = Await<RemoteRoomManager.RemoteRoomData>(done => rooms.GetRoomFromPin(created.RoomPin, done));
        Assert.Equal(created.RoomId, found.RoomId);
        Assert.Equal("Harbour", found.RoomName);
        Assert.Equal(me, found.OwnerId);
        // An unknown room id gives null, not an error.
        Assert.Null(Await<RemoteRoomManager.RemoteRoomData>(done => rooms.GetRoomFromId(Guid.NewGuid().ToString(), done)));

        // A command another device sends reaches this one through the room, once.
        rooms.ActiveRemoteRoom = found;
        var command = new JObject { ["allowroaming"] = true };
        // Polling as another server posts the command; the owner's next poll returns it and
        // applies it to CurrentState, and the poll after that finds none left.
        Await<RemoteRoomManager.RemoteRoomData>(done => rooms.UpdateActiveRoomState("SVR-OTHER", null, new List<JObject> { command }, done));
        RemoteRoomManager.RemoteRoomData mine = Await<RemoteRoomManager.RemoteRoomData>(done => rooms.UpdateActiveRoomState(me, null, null, done));
        Assert.True(JToken.DeepEquals(command, mine.RemoteCommands.Single()));
        Assert.True((bool)mine.CurrentState["allowroaming"]);
        mine = Await<RemoteRoomManager.RemoteRoomData>(done => rooms.UpdateActiveRoomState(me, null, null, done));
        Assert.Empty(mine.RemoteCommands);

        // The room's model goes up (data, preview, description) and comes down where the room is joined.
        byte[] model = Encoding.ASCII.GetBytes("1\n0 0 0\n");
        File.WriteAllBytes(Path.Combine(data, "house.pts"), model);
        File.WriteAllBytes(Path.Combine(data, "house.png"), new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        var description = new BrunoModelData("room-" + Guid.NewGuid().ToString("N"), "House", null, null, BrunoModelData.ModelFileType.PTS);
        // Data, preview and description go up separately; only then is the room, fetched again by
        // pin, joinable with a downloadable model.
        Assert.False(Await<Result>(done => rooms.UploadFile(found.RoomId, Path.Combine(data, "house.pts"), RemoteRoomManager.ModelFileType.Data, done)).Failed());
        Assert.False(Await<Result>(done => rooms.UploadFile(found.RoomId, Path.Combine(data, "house.png"), RemoteRoomManager.ModelFileType.Preview, done)).Failed());
        Assert.False(Await<Result>(done => rooms.UploadFileMetadata(found.RoomId, description.ToString(), done)).Failed());
        RemoteRoomManager.RemoteRoomData joined = Await<RemoteRoomManager.RemoteRoomData>(done => rooms.GetRoomFromPin(created.RoomPin, done));
        Assert.True(joined.CanBeJoined());
        BrunoModelData downloaded = Await<BrunoModelData>(done => joined.DownloadModel(done));
        Assert.Equal("House", downloaded.DisplayName);
        Assert.Equal(model, File.ReadAllBytes(DownloadManager.GetModelDataDownloadFile(downloaded)));
      }
      finally
      {
        // finally clears the room, the URL variable, the service and the folder even when an
        // assertion fails.
        rooms.LeaveRoom();
        Environment.SetEnvironmentVariable("BRUNO_ROOMS_URL", null);
        service.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)service).Dispose();
        Directory.Delete(data, true);
      }
    }

    [Fact]
    public void RemoteRoomCallsAnswerNullWhenTheServerSendsAPage()
    {
      // A server that answers every request with an HTML error page.
      var page = new HttpListener();
      string url = "http://127.0.0.1:" + FreePort() + "/";
      page.Prefixes.Add(url);
      page.Start();
      // Answers every request with the same HTML body; Stop makes the pending GetContext throw
      // HttpListenerException, which the loop catches before IsListening turns false.
      System.Threading.Tasks.Task.Run(() =>
      {
        while (page.IsListening)
        {
          try
          {
            HttpListenerContext context = page.GetContext();
            byte[] body = Encoding.UTF8.GetBytes("<html><body>Service unavailable</body></html>");
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
          }
          catch (HttpListenerException) { }
        }
      });
      var rooms = Singleton<RemoteRoomManager>.Instance();
      try
      {
        Environment.SetEnvironmentVariable("BRUNO_ROOMS_URL", url.TrimEnd('/'));
        StartBruno();
        // Both calls must hand null to their callbacks when the body is not JSON.
        Assert.Null(Await<RemoteRoomManager.RemoteRoomData>(done => rooms.CreateRoom("Harbour", "me", r => done(r))));
        Assert.Null(Await<RemoteRoomManager.RemoteRoomData>(done => rooms.GetRoomFromPin("123456", done)));
      }
      finally
      {
        Environment.SetEnvironmentVariable("BRUNO_ROOMS_URL", null);
        page.Stop();
      }
    }

    // ---- raw TCP messages (Core.Networking) ----
    // ---- raw TCP messages (Core.Networking) ----

    /// <summary>A listener on a free loopback port.</summary>
    static TcpListener Listen()
    {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      return listener;
    }

    static int PortOf(TcpListener listener)
    {
      return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    static byte[] Pattern(int length)
    {
      // Byte i is i * 7 + 3 cut to eight bits; i = 37 gives 262, stored as 6.
      return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + 3)).ToArray();
    }

    [Fact]
    public void DuplexRequestInFragmentsGetsItsReplyWithTheReplyCommand()
    {
      Driver.Reset();
      var listener = Listen();
      var client = new CTcpDuplexClient();
      var peer = new CTcpDuplexClient();
      try
      {
        Assert.False(client.Connect("127.0.0.1", PortOf(listener)).Failed());
        // The peer wraps the accepted server-side socket with 5000 ms timeouts and answers from
        // its reader thread.
        Assert.False(peer.Attach(listener.AcceptSocket(), 5000, 5000).Failed());
        long seenCommand = 0;
        byte[] seen = null;
        // The peer answers each request after a pause, so the client is already waiting.
        peer.EventFinalFragmentRead += (fragment, duplex) =>
        {
          seenCommand = fragment.m_nCommand;
          seen = fragment.m_oStream.ToArray();
          Thread.Sleep(200);
          // The reply carries command plus one and the bytes reversed, under the request id so
          // RecvMessage can match it.
          duplex.SendResponse(fragment.m_nCommand + 1, new MemoryStream(seen.Reverse().ToArray()), fragment.m_nRequestID);
        };
        Assert.False(peer.StartReaderThread().Failed());

        // 5000 = 2048 + 2048 + 904.
        byte[] request = Pattern(5000); // three fragments of at most 2048 bytes
        Guid id;
        Assert.False(client.SendRequest(41, new MemoryStream(request), out id).Failed());
        long command;
        Stream reply;
        // Waits up to 5000 ms for the reply to this request id.
        Assert.False(client.RecvMessage(id, 5000, out command, out reply).Failed());

        Assert.Equal(41, seenCommand);
        Assert.Equal(request, seen);
        Assert.Equal(42, command);
        Assert.Equal(request.Reverse().ToArray(), ((MemoryStream)reply).ToArray());
      }
      finally
      {
        client.Close();
        peer.Close();
        listener.Stop();
      }
    }

    [Fact]
    public void DuplexFailedResultCodeReachesTheWaitingRequest()
    {
      Driver.Reset();
      var listener = Listen();
      var client = new CTcpDuplexClient();
      var peer = new CTcpDuplexClient();
      try
      {
        Assert.False(client.Connect("127.0.0.1", PortOf(listener)).Failed());
        Assert.False(peer.Attach(listener.AcceptSocket(), 5000, 5000).Failed());
        peer.EventFinalFragmentRead += (fragment, duplex) =>
          duplex.SendResponse(new Result(WINERROR.ERROR_BAD_ARGUMENTS, "no such command"), fragment.m_nRequestID);
        Assert.False(peer.StartReaderThread().Failed());

        Guid id;
        Assert.False(client.SendRequest(7, new MemoryStream(new byte[] { 1 }), out id).Failed());
        long command;
        Stream reply;
        Result result = client.RecvMessage(id, 5000, out command, out reply);

        Assert.True(result.Failed());
        Assert.Equal((int)WINERROR.ERROR_BAD_ARGUMENTS, result.m_nError);
        Assert.Equal("no such command", result.m_sError);
        // Code and message reach RecvMessage, and no stream comes with them.
        Assert.Null(reply);
      }
      finally
      {
        client.Close();
        peer.Close();
        listener.Stop();
      }
    }

    /// <summary>One fragment as it goes over the wire: the layout, then every byte XOR 0xBD.</summary>
    static byte[] Fragment(int type, long command, Guid id, bool final, byte[] data)
    {
      // BinaryWriter writes little-endian: int type, long command, 16-byte GUID, bool final, int
      // length, then the data; with no data that is 4 + 8 + 16 + 1 + 4 = 33 bytes.
      var ms = new MemoryStream();
      var w = new BinaryWriter(ms);
      w.Write(type);
      w.Write(command);
      w.Write(id.ToByteArray());
      w.Write(final);
      w.Write(data.Length);
      w.Write(data);
      return ms.ToArray().Select(b => (byte)(b ^ 0xBD)).ToArray();
    }

    /// <summary>
    /// Loops because Read may return fewer bytes than asked, and zero means the peer closed; the
    /// XOR turns the bytes back into the plain layout.
    /// </summary>
    static byte[] ReadExactly(NetworkStream stream, int count)
    {
      var buffer = new byte[count];
      int offset = 0;
      while (offset < count)
      {
        int n = stream.Read(buffer, offset, count - offset);
        Assert.True(n > 0, "connection closed");
        offset += n;
      }
      return buffer.Select(b => (byte)(b ^ 0xBD)).ToArray();
    }

    [Fact]
    public void DuplexClientAnswersAKeepAliveWithTheSameRequestId()
    {
      Driver.Reset();
      var listener = Listen();
      var client = new CTcpDuplexClient();
      try
      {
        Assert.False(client.Connect("127.0.0.1", PortOf(listener)).Failed());
        using (var raw = listener.AcceptTcpClient())
        {
          var stream = raw.GetStream();
          stream.ReadTimeout = 5000;
          var id = Guid.NewGuid();
          // A final fragment of type 3 and command 1000001, with no data.
          byte[] keepAlive = Fragment(3, 1000001, id, true, new byte[0]);
          stream.Write(keepAlive, 0, keepAlive.Length);

          // Offsets follow Fragment: type at 0, command at 4, id at 12, final flag at 28, length
          // at 29; the reply must have command 1000002, the same id and length 0.
          byte[] header = ReadExactly(stream, 4 + 8 + 16 + 1 + 4);
          Assert.Equal(3, BitConverter.ToInt32(header, 0));
          Assert.Equal(1000002, BitConverter.ToInt64(header, 4));
          Assert.Equal(id, new Guid(header.Skip(12).Take(16).ToArray()));
          Assert.Equal(0, BitConverter.ToInt32(header, 29));
        }
      }
      finally
      {
        client.Close();
        listener.Stop();
      }
    }

    [Fact]
    public void PlainClientMessageAndResultCodeRoundTrip()
    {
      Driver.Reset();
      var listener = Listen();
      var client = new CTcpClient();
      var peer = new CTcpClient();
      try
      {
        Assert.False(client.Connect("127.0.0.1", PortOf(listener)).Failed());
        Assert.False(peer.Attach(listener.AcceptSocket(), 5000, 5000).Failed());

        byte[] payload = Pattern(300000); // beyond the in-memory limit: read into a temporary file
        Assert.False(client.WriteMessage(12, new MemoryStream(payload)).Failed());
        long command;
        Stream received;
        Assert.False(peer.ReadMessage(out command, out received).Failed());
        Assert.Equal(12, command);
        // The received stream is not a MemoryStream; it is copied out and disposed.
        Assert.IsNotType<MemoryStream>(received);
        var copy = new MemoryStream();
        received.CopyTo(copy);
        received.Dispose();
        Assert.Equal(payload, copy.ToArray());

        // A result code travels back the other way, and client.ReadMessage returns it as a Result
        // with its code and message.
        Assert.False(peer.WriteResultCode(new Result(WINERROR.ERROR_TIMEOUT, "too slow")).Failed());
        Result answer = client.ReadMessage();
        Assert.Equal((int)WINERROR.ERROR_TIMEOUT, answer.m_nError);
        Assert.Equal("too slow", answer.m_sError);
      }
      finally
      {
        client.Close();
        peer.Close();
        listener.Stop();
      }
    }
  }
}
