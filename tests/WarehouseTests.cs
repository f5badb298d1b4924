/*
 * Runs the app's warehouse tabs against a local service. The constructor writes a data folder of
 * users, 22 chair entries, one collection, a shared image and a kmz holding a one-triangle model.
 * It then starts the service on a port the system picks, points the app at it through environment
 * variables, redirects persistent data, clears any sign-in and the tab's static page stack, and
 * builds the scene. Dispose undoes these steps. Tests click through the UI with Driver, poll with
 * Until because answers come from worker threads, and read visible labels with Shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using Brimeto.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
  /// <summary>
  /// The 3D Warehouse from the main app's start tabs, against the local replacement
  /// service (stubs/Services) started here over a data folder the test makes, with the app pointed
  /// at it through its settings.
  /// </summary>
  public class WarehouseTests : IDisposable
  {
    /// <summary>
    /// A COLLADA document with a single triangle, served inside chair.kmz, so a downloaded chair
    /// has exactly one MeshFilter.
    /// </summary>
    const string Triangle = @"<?xml version=""1.0""?>
<COLLADA xmlns=""http://www.collada.org/2005/11/COLLADASchema"" version=""1.4.1""><library_geometries><geometry id=""g""><mesh>
 <source id=""p""><float_array id=""pa"" count=""9"">0 0 0 1 0 0 0 0 1</float_array><technique_common><accessor source=""#pa"" count=""3"" stride=""3""/></technique_common></source>
 <vertices id=""v""><input semantic=""POSITION"" source=""#p""/></vertices><triangles count=""1"" material=""m""><input semantic=""VERTEX"" source=""#v"" offset=""0""/><p>0 1 2</p></triangles>
</mesh></geometry></library_geometries><library_visual_scenes><visual_scene id=""s""><node id=""n""><instance_geometry url=""#g""/></node></visual_scene></library_visual_scenes>
<scene><instance_visual_scene url=""#s""/></scene></COLLADA>";

    readonly string _data;
    /// <summary>
    /// Captured at field initialization, before the constructor replaces the path, so Dispose can
    /// restore it.
    /// </summary>
    readonly string _oldPersistent = Application.persistentDataPath;
    readonly WebApplication _service;
    readonly string _url;
    /// <summary>
    /// 18000 plus the process id modulo 2000 falls in 18000 to 19999, so test processes whose ids
    /// differ modulo 2000 give the app's LAN server different ports.
    /// </summary>
    readonly int _appPort = 18000 + Environment.ProcessId % 2000;

    public WarehouseTests()
    {
      _data = Path.Combine(Path.GetTempPath(), "warehouse-test-" + Guid.NewGuid().ToString("N"));
      // User u1 is the creator of the odd-numbered chairs below, so that user's uploads are Chair
      // 01, 03 … 21, eleven in all.
      Write("users.json", "[{\"id\":\"u1\",\"email\":\"demo.user@mail.example\",\"password\":\"demo-password\",\"firstName\":\"Demo\",\"lastName\":\"User\"}]");
      // Chair 01..22 (u1 made the odd ones; fewer downloads the higher the number) and the
      // collection Chairs holding Chair 01-03.
      var entries = new JArray(Enumerable.Range(1, 22).Select(i => new JObject
      {
        ["id"] = "chair-" + i.ToString("00"), ["title"] = "Chair " + i.ToString("00"), ["class"] = "entity",
        ["creator"] = new JObject { ["id"] = i % 2 == 1 ? "u1" : "u2", ["displayName"] = i % 2 == 1 ? "Demo User" : "Other" },
        ["downloads"] = 100 - i, ["binaries"] = new JObject { ["k2"] = "files/chair.kmz", ["st"] = "files/chair.png" }
      }));
      // The collection Chairs lists chair-01 to chair-03 as its items, which is what opening it
      // shows.
      entries.Add(new JObject
      {
        ["id"] = "chairs", ["title"] = "Chairs", ["class"] = "collection", ["creator"] = new JObject { ["id"] = "u2" },
        ["binaries"] = new JObject { ["bot_lt"] = "files/chair.png" }, ["items"] = new JArray("chair-01", "chair-02", "chair-03")
      });
      Write("warehouse/entries.json", entries.ToString());
      // Write only makes the folder and an empty file at the path, so the copy needs overwrite set
      // to put the image over it.
      File.Copy(Path.Combine(Application.RootPath, "tests", "data", "skp", "brick.png"), Write("warehouse/files/chair.png", ""), true);
      // The StreamWriter is closed before the archive, so the entry is complete when the zip is
      // written.
      using (var kmz = ZipFile.Open(Path.Combine(_data, "warehouse", "files", "chair.kmz"), ZipArchiveMode.Create))
      using (var dae = new StreamWriter(kmz.CreateEntry("models/chair.dae").Open()))
      {
        dae.Write(Triangle);
      }

      // Port 0 lets the system choose a port, and the next lines read the real one from the bound
      // addresses.
      _service = Services.Program.Build(_data, "https://127.0.0.1:0");
      _service.Start();
      _url = "https://localhost:" + new Uri(Services.Program.Addresses(_service)[0]).Port + "/";
      // The app reads its service and login addresses from these variables, and Dispose clears
      // them.
      Environment.SetEnvironmentVariable("BRIMETO_WAREHOUSE_URL", _url);
      Environment.SetEnvironmentVariable("BRIMETO_WAREHOUSE_LOGIN_URL", _url);

      Driver.Reset();
      Application.persistentDataPath = Path.Combine(_data, "app");
      // Clearing the stored session and user ids makes each test start signed out.
      RoomSettings.Instance().WarehouseSID = null;
      RoomSettings.Instance().WarehouseUID = null;
      // The tab keeps its place in a static for the app's whole run, and a type initializer can't
      // be run again: a new run starts with none, so opening the tab reloads no earlier page.
      object places = typeof(WarehouseTab).GetField("_bkContext", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
      // Empties the WarehouseTab static through reflection, because a type initializer cannot be
      // run a second time.
      places.GetType().GetMethod("Clear").Invoke(places, null);
      Scenes.Build("bruno");
      // the app's LAN server, which takes the sign-in callback, on a port of this test's own
      UnityEngine.Object.FindObjectOfType<HTTPServer>().ServicePort = _appPort;
      // Lets the scene start before any test clicks.
      Driver.Frames(10);
    }

    public void Dispose()
    {
      // Resets the app first, so nothing talks to the service while it stops and its data folder
      // is deleted.
      Driver.Reset();
      _service.StopAsync().GetAwaiter().GetResult();
      ((IDisposable)_service).Dispose();
      Environment.SetEnvironmentVariable("BRIMETO_WAREHOUSE_URL", null);
      Environment.SetEnvironmentVariable("BRIMETO_WAREHOUSE_LOGIN_URL", null);
      RoomSettings.Instance().WarehouseSID = null;
      RoomSettings.Instance().WarehouseUID = null;
      Application.persistentDataPath = _oldPersistent;
      Directory.Delete(_data, true);
    }

    /// <summary>
    /// Creates any missing parent folders and returns the full path for callers that need it.
    /// </summary>
    string Write(string path, string text)
    {
      string full = Path.Combine(_data, path);
      Directory.CreateDirectory(Path.GetDirectoryName(full));
      File.WriteAllText(full, text);
      return full;
    }

    /// <summary>
    /// Clicks the named button, waits two frames for the tab to build, and returns its first
    /// component of type T; First throws if the tab never appears.
    /// </summary>
    static T Tab<T>(string button) where T : Component, ITabItem
    {
      Assert.True(Driver.Click(button));
      Driver.Frames(2);
      return Engine.AllGameObjects().Select(go => go.GetComponent<T>()).First(t => t != null);
    }

    /// <summary>Runs frames until the condition holds (answers come from worker threads).</summary>
    static void Until(Func<bool> condition, string what)
    {
      // Tries up to 1000 times with a 10 ms sleep each, about ten seconds plus frame time. The
      // last check is repeated so a failure carries a dump of the screen.
      for (int i = 0; i < 1000 && !condition(); i++)
      {
        Driver.Frames(1);
        System.Threading.Thread.Sleep(10);
      }
      Assert.True(condition(), what + "\n" + Driver.Screen());
    }

    static List<string> Shown()
    {
      // Active PreviewText labels in the order AllGameObjects gives them, which the tests compare
      // as the list's order.
      return Engine.AllGameObjects().Where(go => go.activeInHierarchy && go.name == "PreviewText")
                   .Select(go => go.GetComponent<UnityEngine.UI.Text>().text).ToList();
    }

    static void Search(string text)
    {
      Assert.True(Driver.Click("Search"));
      Assert.True(Driver.Type("SearchField", text));
    }

    [Fact]
    public void SearchesSortsPagesOpensACollectionAndOpensAModel()
    {
      WarehouseTab tab = Tab<WarehouseTab>("Warehouse");
      Search("chair");
      // 22 chairs and the collection make 23 matches, and the first page holds 21 of them.
      Until(() => Shown().Count == 21, "first page");

      Assert.True(Driver.Click("Sort"));
      Assert.True(Driver.Click("Title Z-A"));
      // With Title Z-A, Chairs comes before Chair 22 because 's' sorts after a space.
      Until(() => Shown().Count == 21 && Shown()[0] == "Chairs", "sorted on the server");
      Assert.Equal(new[] { "Chairs", "Chair 22", "Chair 21" }, Shown().Take(3));
      // scrolled down to its end, the list asks for the next page
      Until(() => Driver.Click("ScrollDownButton") && Shown().Count == 23, "second page appended");
      Assert.Equal(new[] { "Chair 02", "Chair 01" }, Shown().Skip(21));

      Assert.True(Driver.Click("Chairs"));
      Until(() => Shown().Count == 3, "the collection's models");
      // The collection keeps the Z-A order chosen before it was opened.
      Assert.Equal(new[] { "Chair 03", "Chair 02", "Chair 01" }, Shown());
      Assert.NotNull(Driver.Find("Chairs"));   // its breadcrumb

      Assert.True(Driver.Click("Chair 02"));
      Until(() => UnityEngine.Object.FindObjectsOfType<BrunoModelHolder>()
                  .Any(h => h.Data != null && h.Data.DisplayName == "Chair 02" && h.GetComponentsInChildren<MeshFilter>(true).Length == 1),
            "the model in the room");
      // The downloaded kmz is stored byte for byte under dlmgrtemp in a folder named by the entry
      // id, next to its preview.
      Assert.Equal(File.ReadAllBytes(Path.Combine(_data, "warehouse", "files", "chair.kmz")),
                   File.ReadAllBytes(Path.Combine(Application.persistentDataPath, "dlmgrtemp", "chair-02", "download.kmz")));
      Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "dlmgrtemp", "chair-02", "preview")));
    }

    [Fact]
    public void ACollectionOpenedFromASearchSortsItselfAndStartLeavesIt()
    {
      Tab<WarehouseTab>("Warehouse");
      Search("chair");
      Until(() => Shown().Count == 21, "first page");
      Assert.True(Driver.Click("Sort"));
      Assert.True(Driver.Click("Title Z-A"));
      Until(() => Shown().Count == 21 && Shown()[0] == "Chairs", "sorted on the server");
      Assert.True(Driver.Click("Chairs"));
      Until(() => Shown().Count == 3, "the collection's models");

      // a new sort order sorts the open collection, not the search
      Assert.True(Driver.Click("Sort"));
      Assert.True(Driver.Click("Title A-Z"));
      Until(() => Shown().SequenceEqual(new[] { "Chair 01", "Chair 02", "Chair 03" }), "the collection sorted");
      // The condition can hold before the list is done, so after the 30 frames the same order is
      // checked again.
      Driver.Frames(30);   // the list fills one item a frame
      Assert.Equal(new[] { "Chair 01", "Chair 02", "Chair 03" }, Shown());

      // back at Start, a new sort order no longer loads the collection
      Assert.True(Driver.Click("Start"));
      Assert.True(Driver.Click("Sort"));
      Assert.True(Driver.Click("Title Z-A"));
      // The 21 items are the first page of all models, not the 3 from the collection.
      Until(() => Shown().Count == 21, "all models");
    }

    [Fact]
    public void ASearchWithNoResultOrAFailedOneSaysSo()
    {
      Tab<WarehouseTab>("Warehouse");
      // No entry title contains table.
      Search("table");
      // the toast, and the list stays as it was
      Until(() => Driver.Find("Search returned no results") != null, "the toast for none");

      // The next search goes to port 1, where the test expects nothing to answer.
      Environment.SetEnvironmentVariable("BRIMETO_WAREHOUSE_URL", "https://localhost:1/");
      Assert.True(Driver.Type("SearchField", "chair"));
      Until(() => Driver.Find("Search failed, try again") != null, "the toast for a failure");
    }

    [Fact]
    public void SignsInThroughTheBrowserAndMyModelsListsTheirUploads()
    {
      string opened = null;
      // The test captures the URL that Sign In passes to Application.OpenURL from the log, and the
      // hook is removed in finally.
      Application.LogCallback onLog = (text, stack, type) =>
      {
        if (text.StartsWith("Application.OpenURL ")) opened = text.Substring("Application.OpenURL ".Length);
      };
      Application.logMessageReceived += onLog;
      try
      {
        Assert.True(Driver.Click("MenuButton"));
        Assert.True(Driver.Click("Accounts"));
        Assert.True(Driver.Click("Sign In"));
      }
      finally
      {
        Application.logMessageReceived -= onLog;
      }
      Assert.Equal(_url + "login/brimetoid/skpaction", opened);

      // the browser: the login page, then on to the app's callback (its LAN server's /login)
      using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
      {
        Assert.Contains("<form", browser.GetStringAsync(opened).GetAwaiter().GetResult());
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
          ["email"] = "demo.user@mail.example", ["password"] = "demo-password", ["callback"] = "http://127.0.0.1:" + _appPort + "/login"
        });
        HttpResponseMessage reply = browser.PostAsync(opened, form).GetAwaiter().GetResult();
        Assert.Equal(System.Net.HttpStatusCode.Redirect, reply.StatusCode);
        // Fetching the Location calls the app's /login, which completes the sign-in and returns
        // the closing page.
        Assert.Contains("You may close this tab", browser.GetStringAsync(reply.Headers.Location).GetAwaiter().GetResult());
      }
      Until(() => Driver.Find("Sign Out") != null, "signed in");
      Assert.Equal("u1", RoomSettings.Instance().WarehouseUID);   // from userinfo

      Tab<LocalModelTab>("Local models");
      // Eleven uploads are the odd chairs 01 to 21 (2i+1 for i from 0 to 10), compared sorted
      // because the order is not part of the check.
      Until(() => Shown().Count == 11, "the user's own uploads");
      Assert.Equal(Enumerable.Range(0, 11).Select(i => "Chair " + (2 * i + 1).ToString("00")).OrderBy(s => s), Shown().OrderBy(s => s));
    }

    [Fact]
    public void AWrongPasswordStaysOnTheLoginPage()
    {
      using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
      {
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "demo.user@mail.example", ["password"] = "wrong" });
        HttpResponseMessage reply = browser.PostAsync(_url + "login/brimetoid/skpaction", form).GetAwaiter().GetResult();
        // A wrong password returns 401 with no redirect to any callback.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, reply.StatusCode);
        Assert.Null(reply.Headers.Location);
      }
      // and with no signed-in SID the app gets no user info
      Result result = null;
      using (var done = new System.Threading.ManualResetEventSlim())
      {
        // The callback may run on another thread, so the test waits on the event for up to 15
        // seconds. With the session id cleared by the constructor, the result fails.
        new WarehouseModelSource().GetUserInfo((r, json) => { result = r; done.Set(); });
        Assert.True(done.Wait(15000));
      }
      Assert.True(result.Failed());
    }
  }
}
