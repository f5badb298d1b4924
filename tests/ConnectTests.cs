/*
 * Starts the local replacement service over a temporary data folder holding one user and one
 * project. It points the app's Connect and identity URLs at that service, then drives either the
 * bruno scene or the samples scene through sign-in, browsing and model download. The constructor
 * seeds the folder, starts the service on a port the system picks and builds bruno. xUnit makes a
 * new instance for each test, so each test gets its own folder and service. Dispose stops the
 * service, clears the variables and deletes the folder. UI tests click through the Driver and run
 * frames; the other tests call the controller or a TConnectCommunicator directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Assets.PRIROVEX.Scripts.BrimetoConnect;
using Brimeto.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
  /// <summary>
  /// Connect against the local replacement service (stubs/Services), started here
  /// over a data folder the test makes, with the app pointed at it through its settings.
  /// </summary>
  public class ConnectTests : IDisposable
  {
    /// <summary>
    /// Credentials of the seeded user; the API key is also what the QR code in
    /// SampleAppSignsInFromAQrCode carries.
    /// </summary>
    const string Email = "demo.user@mail.example";
    const string Password = "demo-password";
    const string ApiKey = "YOUR_API_KEY";   // the key the sample's Test Login sends

    /// <summary>
    /// Root of the temporary data folder: the service reads users.json and projects from it, and
    /// each scene keeps its app data in an app-&lt;scene&gt; folder inside it.
    /// </summary>
    readonly string _data;
    readonly WebApplication _service;
    /// <summary>
    /// Bytes of the sample model, read per instance; the service serves them both as box.bsq and as
    /// the conversion of box.dae, and the download tests compare against them.
    /// </summary>
    readonly byte[] _model = File.ReadAllBytes(Path.Combine(Application.RootPath, "tests", "data", "connect", "box.bsq"));

    public ConnectTests()
    {
      // The "N" GUID format gives 32 hex digits without hyphens, so folders of tests running side
      // by side do not collide.
      _data = Path.Combine(Path.GetTempPath(), "connect-test-" + Guid.NewGuid().ToString("N"));
      // One user, u1, whom the service accepts by password or by API key; project p1 names u1 as
      // creator and only member.
      Write("users.json", "[{\"id\":\"u1\",\"email\":\"" + Email + "\",\"password\":\"" + Password + "\",\"apiKey\":\"" + ApiKey +
                          "\",\"firstName\":\"Demo\",\"lastName\":\"User\"}]");
      Write("projects/p1/project.json", "{\"name\":\"Harbour\",\"createdBy\":\"u1\",\"users\":[\"u1\"]}");
      Write("projects/p1/files/notes.txt", "notes");
      // Write creates the folders and an empty file, and the model bytes then replace its
      // contents.
      File.WriteAllBytes(Write("projects/p1/files/Models/box.bsq", ""), _model);
      // a model the main app lists, with the service's BSQ conversion beside it
      Write("projects/p1/files/Models/box.dae", "<COLLADA/>");
      // The browsing test expects three files and lists only box.bsq and box.dae in Models, so
      // this conversion is not shown as a file of its own.
      File.WriteAllBytes(Write("projects/p1/files/Models/box.dae.bsq", ""), _model);

      // Port 0 lets the system pick a free port; Addresses reports the one actually bound, which
      // the app then reaches as localhost.
      _service = Services.Program.Build(_data, "https://127.0.0.1:0");
      _service.Start();
      string port = new Uri(Services.Program.Addresses(_service)[0]).Port.ToString();
      // Both URLs are set before StartApp builds the first scene.
      Environment.SetEnvironmentVariable("BRIMETO_CONNECT_URL", "https://localhost:" + port);
      Environment.SetEnvironmentVariable("BRIMETO_IDENTITY_URL", "https://localhost:" + port);
      StartApp("bruno");
    }

    void StartApp(string scene)
    {
      Driver.Reset();
      // Each start gets its own persistent data folder inside _data, so the bruno and samples
      // starts keep their files apart and Dispose removes them with the folder.
      Application.persistentDataPath = Path.Combine(_data, "app-" + scene);
      // Clears stored credentials on the shared RoomSettings instance so a start does not sign in
      // with values left by an earlier one.
      RoomSettings.Instance().TIDUser = null;
      RoomSettings.Instance().TIDPass = null;
      Scenes.Build(scene);
      Driver.Frames(3);
    }

    public void Dispose()
    {
      // The service stops before its folder is deleted; clearing the variables and
      // persistentDataPath keeps the next test from inheriting this instance's port or folder.
      _service.StopAsync().GetAwaiter().GetResult();
      ((IDisposable)_service).Dispose();
      Environment.SetEnvironmentVariable("BRIMETO_CONNECT_URL", null);
      Environment.SetEnvironmentVariable("BRIMETO_IDENTITY_URL", null);
      Application.persistentDataPath = null;
      Directory.Delete(_data, true);
    }

    /// <summary>
    /// Creates any missing folders under _data and returns the full path, so callers can overwrite
    /// the file with bytes.
    /// </summary>
    string Write(string path, string text)
    {
      string full = Path.Combine(_data, path);
      Directory.CreateDirectory(Path.GetDirectoryName(full));
      File.WriteAllText(full, text);
      return full;
    }

    /// <summary>Runs frames while the service answers, until the text shows.</summary>
    static void WaitFor(string text)
    {
      // At most 500 rounds of a 10 ms sleep and one frame, about five seconds plus frame time; the
      // final assert names the missing text.
      for (int i = 0; i < 500 && Driver.Find(text) == null; i++)
      {
        System.Threading.Thread.Sleep(10);
        Driver.Frames(1);
      }
      Assert.True(Driver.Find(text) != null, text + " not shown");
    }

    static BrimetoConnectController Connect
    {
      get { return BrimetoConnectController.Instance(); }
    }

    static void SignIn()
    {
      // Trades email and password for a token from the identity helper, then opens a session with
      // it; Result.Success is compared by reference as the shared success value.
      Assert.Same(Result.Success, Connect.SessionLogin(BrimetoIdentityHelper.GetTIDToken(Email, Password), Email));
    }

    [Fact]
    public void SampleAppSignsInBrowsesAndOpensAModel()
    {
      // The constructor built bruno; this test rebuilds the app as the samples scene.
      StartApp("samples");
      SignInOnTheConnectDemoAndOpen("box.bsq");
      Assert.Equal(Email, Connect.GetCurrentUserEmail());
      // loaded, waiting to be placed
      GameObject model = Engine.AllGameObjects().FirstOrDefault(go => go.name == "BSQ Model");
      Assert.NotNull(model);
      Assert.NotEmpty(model.GetComponentsInChildren<MeshFilter>(true));
      Assert.Equal(SM_STATE2.ModelPPE, SampleStateManager.Instance().GetCurrentState());
    }

    [Fact]
    public void SampleAppSaysSoWhenAFileFailsToDownload()
    {
      Write("projects/p1/files/Models/shed.dae", "<COLLADA/>");   // with no BSQ conversion beside it
      StartApp("samples");
      SignInOnTheConnectDemoAndOpen("shed.dae");
      // The failed download leaves the sample on the folder listing with a message box shown.
      Assert.Equal(SM_STATE2.BrimetoConnectFolderListing, SampleStateManager.Instance().GetCurrentState());
      Assert.NotNull(Driver.Find("MessageBox(Clone)"));
    }

    [Fact]
    public void SampleAppAddsNoModelWhenAFileFailsToLoad()
    {
      // A .bsq file holding plain text downloads but cannot be read as a model, so no object with
      // a ModelHolder may appear.
      Write("projects/p1/files/Models/torn.bsq", "not a model");
      StartApp("samples");
      SignInOnTheConnectDemoAndOpen("torn.bsq");
      Assert.DoesNotContain(Engine.AllGameObjects(), go => go.GetComponent<ModelHolder>() != null);
    }

    [Fact]
    public void SampleAppSignsInFromAQrCode()
    {
      // the camera sees a QR code holding "user,apikey"
      ZXing.Common.BitMatrix code = new ZXing.QrCode.QRCodeWriter().encode(Email + "," + ApiKey, ZXing.BarcodeFormat.QR_CODE, 0, 0);
      // Each QR module becomes an 8×8 pixel block, with four light modules added on every side; a
      // 25-module matrix gives (25 + 8) × 8 = 264 pixels.
      int scale = 8, size = (code.Width + 8) * scale;
      var pixels = new Color32[size * size];
      for (int y = 0; y < size; y++)
      {
        for (int x = 0; x < size; x++)
        {
          // Pixel x = 35 gives col = 35 / 8 - 4 = 0, the first module; pixels in the added border
          // give negative or too large indices and stay light.
          int col = x / scale - 4, row = y / scale - 4;
          bool dark = col >= 0 && row >= 0 && col < code.Width && row < code.Height && code[col, row];
          byte grey = dark ? (byte)0 : (byte)255;
          pixels[(size - 1 - y) * size + x] = new Color32(grey, grey, grey, 255);   // rows run from the bottom up
        }
      }
      var frame = new Texture2D(size, size, TextureFormat.RGB24, false);
      frame.SetPixels32(pixels);
      File.WriteAllBytes(Path.Combine(_data, "qr.png"), frame.EncodeToPNG());

      StartApp("samples");
      CameraFeed.FrameFile = Path.Combine(_data, "qr.png");
      Driver.Click("Connect Demo");
      Assert.True(Driver.Click("QR Login"));
      // Thirty frames give the scan and the API key sign-in time to finish, ending on the region
      // listing.
      Driver.Frames(30);
      Assert.Equal(Email, Connect.GetCurrentUserEmail());
      Assert.Equal(SM_STATE2.BrimetoConnectRegionListing, SampleStateManager.Instance().GetCurrentState());
    }

    [Fact]
    public void MainAppRefusesAWrongPasswordAndSignsIn()
    {
      WaitFor("Connect");
      Assert.True(Driver.Click("Connect"));
      Assert.True(Driver.Type("UserNameInput", Email));
      Assert.True(Driver.Type("PasswordInput", "wrong"));
      Assert.True(Driver.Click("LoginButton"));
      // The wrong password leaves nobody signed in, and the same form is then reused with the
      // right one.
      WaitFor("Access denied");
      Assert.Null(Connect.GetCurrentUserEmail());

      Assert.True(Driver.Type("PasswordInput", Password));
      Assert.True(Driver.Click("LoginButton"));
      WaitFor("Select a region");
      Assert.Equal(Email, Connect.GetCurrentUserEmail());
      WaitFor("Local");
    }

    /// <summary>Signs in on the sample's Connect Demo and opens the file in the project's Models folder.</summary>
    static void SignInOnTheConnectDemoAndOpen(string file)
    {
      // Test Login signs in with the constant API key; the loop then clicks region, project,
      // folder and file, two frames apart so each list can appear.
      Assert.True(Driver.Click("Connect Demo"));
      Assert.True(Driver.Click("Test Login"));
      foreach (string item in new[] { "Local", "Harbour", "Models", file })
      {
        Driver.Frames(2);
        Assert.True(Driver.Click(item), item + " not shown");
      }
      // Thirty frames for the file to download and load before the caller checks the outcome.
      Driver.Frames(30);
    }

    /// <summary>Signs in on the main app's Connect tab and opens the given list items in turn.</summary>
    static void SignInOnTheConnectTabAndOpen(params string[] items)
    {
      // Clicks here are not asserted; WaitFor fails instead when an item does not show.
      WaitFor("Connect");
      Driver.Click("Connect");
      Driver.Type("UserNameInput", Email);
      Driver.Type("PasswordInput", Password);
      Driver.Click("LoginButton");
      foreach (string item in items)
      {
        WaitFor(item);
        Driver.Click(item);
      }
    }

    [Fact]
    public void MainAppBrowsesShowsDetailsAndOpensAModel()
    {
      SignInOnTheConnectTabAndOpen("Local", "Harbour", "Models");
      WaitFor("box.dae");
      Assert.Null(Driver.Find("notes.txt"));   // not a model the app opens

      Assert.True(Driver.Click("Info"));
      WaitFor("Open");
      Assert.NotNull(Driver.Find("Initial Scale"));
      Assert.True(Driver.Click("Open"));
      // Loading is asynchronous: up to 500 rounds of 10 ms and a frame until the room holds a
      // model.
      for (int i = 0; i < 500 && RoomManager.Instance().GetFirstModelHolder() == null; i++)
      {
        System.Threading.Thread.Sleep(10);
        Driver.Frames(1);
      }
      Assert.NotNull(RoomManager.Instance().GetFirstModelHolder());
      Assert.NotNull(Engine.AllGameObjects().FirstOrDefault(go => go.name == "BSQ Model"));
    }

    [Fact]
    public void MainAppKeepsItsPlaceAcrossATabSwitch()
    {
      SignInOnTheConnectTabAndOpen("Local", "Harbour");
      WaitFor("Models");
      // Switching to Local models and back must keep the project view, so the Connect tab shows
      // Select a file rather than the region list.
      Assert.True(Driver.Click("Local models"));
      Assert.True(Driver.Click("Connect"));
      WaitFor("Select a file");
      // one tap opens the folder once, so one Back leaves it
      Assert.True(Driver.Click("Models"));
      WaitFor("box.dae");
      Assert.True(Driver.Click("MenuButton"));
      WaitFor("Select a file");
      Assert.Null(Driver.Find("box.dae"));
      Assert.NotNull(Driver.Find("Models"));
    }

    [Fact]
    public void SignsInWithPasswordAndWithApiKey()
    {
      // The user id after password sign-in is u1, as seeded in users.json.
      Assert.True(string.IsNullOrEmpty(Connect.GetCurrentUserEmail()));
      SignIn();
      Assert.Equal(Email, Connect.GetCurrentUserEmail());
      Assert.Equal("u1", Connect.GetCurrentUserId());

      Connect.Logout();
      Assert.Null(Connect.GetCurrentUserEmail());
      // After Logout, the API key path signs the same user in again.
      Assert.Same(Result.Success, Connect.Login(Email, ApiKey));
      Assert.Equal(Email, Connect.GetCurrentUserEmail());
    }

    [Fact]
    public void WrongPasswordOrKeyIsRefused()
    {
      // The identity service answers a wrong password with an HTTP error status, which surfaces as
      // a WebException with ProtocolError.
      var refused = Assert.Throws<WebException>(() => BrimetoIdentityHelper.GetTIDToken(Email, "wrong"));
      Assert.Equal(WebExceptionStatus.ProtocolError, refused.Status);

      // A wrong API key does not throw: Login returns a failed Result carrying the WebException.
      Result result = Connect.Login(Email, "wrong-key");
      Assert.True(result.Failed());
      Assert.Equal(WebExceptionStatus.ProtocolError, ((WebException)result.m_oException).Status);
      Assert.Null(Connect.GetCurrentUserEmail());

      // a token the service did not sign is refused too
      Result session;
      // A communicator built from the configured Connect URL reports the refusal through its out
      // Result.
      new TConnectCommunicator(AppSettings.Instance().ConnectServiceUrl, 30000).Login("a.eyJ1c2VySWQiOiJ1MSJ9.c", out session);
      Assert.IsType<WebException>(session.m_oException);
    }

    [Fact]
    public void BrowsesRegionProjectAndFolders()
    {
      SignIn();
      List<RegionEntity> regions;
      Assert.Same(Result.Success, Connect.GetRegions(out regions));
      // One region, whose origin is the service host without a scheme.
      Assert.StartsWith("//localhost:", Assert.Single(regions).origin);

      List<ProjectEntity> projects;
      Assert.Same(Result.Success, Connect.GetProjectsForUser(regions[0], out projects));
      ProjectEntity project = Assert.Single(projects);
      Assert.Equal("Harbour", project.name);
      // Four files lie under p1, but box.dae.bsq is not counted.
      Assert.Equal(3, project.filesCount);

      List<FileEntity> root;
      Assert.Same(Result.Success, Connect.GetFolderContentsForProject(project, out root));
      // The root lists Models before notes.txt, and the same call fills the controller's usersList
      // with the project's one member.
      Assert.Equal(new[] { "Models:kTypeFolder", "notes.txt:kTypeFile" }, root.Select(f => f.name + ":" + f.type));
      Assert.Equal("u1", Assert.Single(Connect.usersList).id);

      List<FileEntity> models;
      Assert.Same(Result.Success, Connect.GetFolderContents(root[0], out models));
      Assert.Equal(new[] { "box.bsq:kTypeModelFile", "box.dae:kTypeModelFile" }, models.Select(f => f.name + ":" + f.type));
      // models[0] is box.bsq, and its reported size matches the model bytes.
      Assert.Equal(_model.Length, models[0].size);
    }

    [Fact]
    public void ReadsAProjectThatHasNoThumbnail()
    {
      var connect = new TConnectCommunicator(AppSettings.Instance().ConnectServiceUrl, 30000);
      ProjectEntity project = Assert.Single(connect.ParseProjects("[{\"id\":\"p2\",\"name\":\"Depot\",\"size\":12,\"rootId\":\"r2\",\"usersCount\":2}]", "//localhost"));
      Assert.Null(project.thumbURL);
      Assert.Equal("r2", project.rootID);
      Assert.Equal(12, project.size);
      Assert.Equal(2, project.usersCount);
    }

    [Fact]
    public void DownloadsAModelAsItsBsq()
    {
      SignIn();
      List<RegionEntity> regions;
      List<ProjectEntity> projects;
      List<FileEntity> root, models;
      // Each step feeds the next: region, project, root listing, then the Models folder at
      // root[0].
      Connect.GetRegions(out regions);
      Connect.GetProjectsForUser(regions[0], out projects);
      Connect.GetFolderContentsForProject(projects[0], out root);
      Connect.GetFolderContents(root[0], out models);

      string path;
      bool isModel;
      var progress = new List<float>();
      // The progress callback only records each value and returns false.
      Result result = Connect.DownloadFile(models[0], out path, out isModel, p => { progress.Add(p); return false; });
      Assert.Same(Result.Success, result);
      Assert.True(isModel);
      Assert.EndsWith("box.bsq", path);
      Assert.Equal(_model, File.ReadAllBytes(path));

      // the file as it is, and a file that has no BSQ form
      Assert.Same(Result.Success, Connect.DownloadFile(root[1], out path, out isModel, null));
      Assert.False(isModel);
      Assert.Equal("notes", File.ReadAllText(path));
    }

    [Fact]
    public void DownloadsOverALargerLocalCopy()
    {
      var connect = new TConnectCommunicator(AppSettings.Instance().ConnectServiceUrl, 30000);
      Result result;
      connect.Login(BrimetoIdentityHelper.GetTIDToken(Email, Password), out result);
      List<RegionEntity> regions;
      List<ProjectEntity> projects;
      List<FileEntity> root, models;
      connect.GetRegions(out regions);
      connect.GetProjects(regions[0], out projects);
      connect.GetRootFolderContents(projects[0], out root, false);
      connect.GetFolderContents(root[0], out models, false);

      // The target first holds 100 bytes more than the model, so the equality checks show each
      // download replaces the whole file and leaves no tail.
      string path = Write("local/box.bsq", new string('x', _model.Length + 100));
      Assert.Same(Result.Success, connect.GetBSQModelFile(models[0], path));
      Assert.Equal(_model, File.ReadAllBytes(path));
      Assert.Same(Result.Success, connect.GetFileByID(root[1], path));
      Assert.Equal("notes", File.ReadAllText(path));
      File.WriteAllText(path, new string('x', _model.Length + 100));
      // The by-ID call takes the model id and the project's baseURL instead of the entity.
      Assert.Same(Result.Success, connect.GetBSQModelFileByID(models[0].id, projects[0].baseURL, path));
      Assert.Equal(_model, File.ReadAllBytes(path));
    }

    [Fact]
    public void CreatesListsAndDeletesATask()
    {
      SignIn();
      var connect = new TConnectCommunicator(AppSettings.Instance().ConnectServiceUrl, 30000);
      Result result;
      connect.Login(BrimetoIdentityHelper.GetTIDToken(Email, Password), out result);
      List<RegionEntity> regions;
      List<ProjectEntity> projects;
      connect.GetRegions(out regions);
      connect.GetProjects(regions[0], out projects);
      ProjectEntity project = projects[0];

      // A new task reads back with its description and priority, and with status kNew.
      var todo = new ToDoEntity { description = "Check the handrail", priority = ToDoPriorityEnum.kHigh, assignees = new ArrayList() };
      Assert.True(connect.CreateToDo(project, todo));
      ToDoEntity created = Assert.Single(connect.GetToDos(project));
      Assert.Equal("Check the handrail", created.description);
      Assert.Equal(ToDoPriorityEnum.kHigh, created.priority);
      Assert.Equal(ToDoStatusEnum.kNew, created.todoStatus);

      Assert.True(connect.DeleteToDo(project, created.id));
      Assert.Empty(connect.GetToDos(project));
      // A second delete of the same id returns false.
      Assert.False(connect.DeleteToDo(project, created.id));
    }
  }
}
