using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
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
  /// The 3D Warehouse (job C6) against the local replacement service (stubs/Services), started here
  /// over a data folder the test makes, with the app pointed at it through its settings.
  /// </summary>
  public class WarehouseTests : IDisposable
  {
    readonly string _data;
    readonly string _oldPersistent = Application.persistentDataPath;
    readonly WebApplication _service;
    readonly string _url;

    public WarehouseTests()
    {
      _data = Path.Combine(Path.GetTempPath(), "warehouse-test-" + Guid.NewGuid().ToString("N"));
      Write("users.json", "[{\"id\":\"u1\",\"email\":\"demo.user@mail.example\",\"password\":\"demo-password\",\"firstName\":\"Demo\",\"lastName\":\"User\"}]");
      // Chair 01..22 (entities; u1 made the odd ones) and the collection Chairs (Chair 01-03).
      var entries = new JArray();
      for (int i = 1; i <= 22; i++)
      {
        entries.Add(new JObject
        {
          ["id"] = "chair-" + i.ToString("00"), ["title"] = "Chair " + i.ToString("00"), ["class"] = "entity",
          ["creator"] = new JObject { ["id"] = i % 2 == 1 ? "u1" : "u2", ["displayName"] = i % 2 == 1 ? "Demo User" : "Other" },
          ["createTime"] = "2024-01-" + i.ToString("00") + "T10:00:00.000Z", ["modifyTime"] = "2024-02-01T10:00:00.000Z",
          ["downloads"] = 100 - i,
          ["binaries"] = new JObject { ["k2"] = "files/chair.kmz", ["st"] = "files/chair.png" }
        });
      }
      entries.Add(new JObject
      {
        ["id"] = "chairs", ["title"] = "Chairs", ["class"] = "collection", ["creator"] = new JObject { ["id"] = "u2" },
        ["binaries"] = new JObject { ["bot_lt"] = "files/chair.png" }, ["items"] = new JArray("chair-01", "chair-02", "chair-03")
      });
      Write("warehouse/entries.json", entries.ToString());
      File.Copy(Path.Combine(Application.RootPath, "tests", "data", "skp", "brick.png"), Write("warehouse/files/chair.png", ""), true);
      Write("warehouse/files/chair.kmz", "PK: the chair's KMZ");

      _service = Services.Program.Build(_data, "https://127.0.0.1:0");
      _service.Start();
      _url = "https://localhost:" + new Uri(Services.Program.Addresses(_service)[0]).Port + "/";
      Environment.SetEnvironmentVariable("BRIMETO_WAREHOUSE_URL", _url);
      Environment.SetEnvironmentVariable("BRIMETO_WAREHOUSE_LOGIN_URL", _url);

      Driver.Reset();
      Application.persistentDataPath = Path.Combine(_data, "app");
      RoomSettings.Instance().WarehouseSID = null;
      RoomSettings.Instance().WarehouseUID = null;
      Scenes.Build("bruno");
      Driver.Frames(3);
    }

    public void Dispose()
    {
      _service.StopAsync().GetAwaiter().GetResult();
      ((IDisposable)_service).Dispose();
      Environment.SetEnvironmentVariable("BRIMETO_WAREHOUSE_URL", null);
      Environment.SetEnvironmentVariable("BRIMETO_WAREHOUSE_LOGIN_URL", null);
      RoomSettings.Instance().WarehouseSID = null;
      RoomSettings.Instance().WarehouseUID = null;
      Application.persistentDataPath = _oldPersistent;
      Directory.Delete(_data, true);
    }

    string Write(string path, string text)
    {
      string full = Path.Combine(_data, path);
      Directory.CreateDirectory(Path.GetDirectoryName(full));
      File.WriteAllText(full, text);
      return full;
    }

    /// <summary>Runs a search call and waits for its answer (it comes on a worker thread).</summary>
    static List<BrunoModelData> Await(Action<ModelSourceSearchResult> call, out string error)
    {
      string err = null;
      List<BrunoModelData> found = null;
      using (var done = new ManualResetEventSlim())
      {
        call((source, e, results) => { err = e; found = results; done.Set(); });
        Assert.True(done.Wait(15000), "no answer");
      }
      error = err;
      return found;
    }

    static List<string> Titles(List<BrunoModelData> found)
    {
      return found.Select(m => m.DisplayName).ToList();
    }

    [Fact]
    public void SearchesSortedPageByPage()
    {
      var warehouse = new WarehouseModelSource { UseLoggedInCredentials = false };
      string error;
      var page1 = Await(r => warehouse.Search("chair", 0, 21, "title DESC", r, null), out error);
      Assert.Null(error);
      Assert.Equal(21, page1.Count);
      Assert.Equal(new[] { "Chairs", "Chair 22", "Chair 21" }, Titles(page1).Take(3));
      var collection = Assert.IsType<WarehouseCollectionData>(page1[0]);
      Assert.Equal(3, collection.EntityCount);
      var model = Assert.IsType<WarehouseData>(page1[1]);
      Assert.Equal(BrunoModelData.ModelFileType.KMZ, model.DownloadFileType);
      Assert.Equal("Other", model.Author);
      Assert.Equal(78, model.Popular);
      Assert.StartsWith(_url + "warehouse/getbinary?subjectId=chair-22", model.DownloadURL);

      var page2 = Await(r => warehouse.Search("chair", 1, 21, "title DESC", r, null), out error);
      Assert.Equal(new[] { "Chair 02", "Chair 01" }, Titles(page2));
      var popular = Await(r => warehouse.Search("chair", 0, 2, "popularity DESC", r, null), out error);
      Assert.Equal(new[] { "Chair 01", "Chair 02" }, Titles(popular));
    }

    [Fact]
    public void OpensACollectionAndFindsWhatHoldsAModel()
    {
      var warehouse = new WarehouseModelSource { UseLoggedInCredentials = false };
      string error;
      var items = Await(r => warehouse.GetCollection("chairs", 0, 21, "title ASC", r), out error);
      Assert.Equal(new[] { "Chair 01", "Chair 02", "Chair 03" }, Titles(items));

      var chair = (WarehouseData)items[1];
      List<BrunoModelData> parents = null;
      using (var done = new ManualResetEventSlim())
      {
        chair.LoadParentCollections(found => { parents = found; done.Set(); });
        Assert.True(done.Wait(15000));
      }
      Assert.Equal(new[] { "Chairs" }, Titles(parents));
    }

    [Fact]
    public void ASearchWithNoResultIsAnEmptyListNotAnError()
    {
      var warehouse = new WarehouseModelSource { UseLoggedInCredentials = false };
      string error;
      Assert.Empty(Await(r => warehouse.Search("table", 0, 21, "title ASC", r, null), out error));
      Assert.Null(error);
      // an unknown sort is refused by the service: the search failed
      Assert.Null(Await(r => warehouse.Search("chair", 0, 21, "colour ASC", r, null), out error));
      Assert.Equal("Failed to load", error);
    }

    [Fact]
    public void DownloadsAModelAndItsPreviewIntoTheCache()
    {
      var warehouse = new WarehouseModelSource { UseLoggedInCredentials = false };
      string error;
      var model = Await(r => warehouse.Search("chair 05", 0, 21, null, r, null), out error).Single();
      bool? preview = null, done = null;
      DownloadManager.DownloadPreview(model, ok => preview = ok);
      DownloadManager.DownloadModel(model, ok => done = ok, progress => false);
      for (int i = 0; i < 300 && (preview == null || done == null); i++)
      {
        Thread.Sleep(20);
      }
      Assert.True(preview);
      Assert.True(done);
      Assert.Equal(File.ReadAllBytes(Path.Combine(_data, "warehouse", "files", "chair.kmz")),
                   File.ReadAllBytes(DownloadManager.GetModelDataDownloadFile(model)));
      Assert.EndsWith(Path.Combine("dlmgrtemp", "chair-05", "download.kmz"), DownloadManager.GetModelDataDownloadFile(model));
      Assert.Equal(new FileInfo(Path.Combine(_data, "warehouse", "files", "chair.png")).Length,
                   new FileInfo(DownloadManager.GetModelDataDownloadPreview(model)).Length);
    }

    [Fact]
    public void SignedInTheUserInfoGivesTheIdAndSearchesShowTheirUploads()
    {
      // the browser's part: the login page sends it on to the app's callback with the SID
      string launch;
      using (var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
      {
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "demo.user@mail.example", ["password"] = "demo-password" });
        HttpResponseMessage reply = browser.PostAsync(_url + "login/brimetoid/skpaction", form).GetAwaiter().GetResult();
        Assert.StartsWith("http://localhost:8086/login?src=", reply.Headers.Location.ToString());
        launch = Uri.UnescapeDataString(reply.Headers.Location.Query.Substring("?src=".Length));
      }
      var warehouse = new WarehouseModelSource();
      RoomSettings.Instance().WarehouseSID = JObject.Parse(Uri.UnescapeDataString(launch.Substring(launch.IndexOf('@') + 1)))["token"].Value<string>();
      RoomSettings.Instance().WarehouseSIDExp = DateTime.Now.AddHours(1);
      Result result = null;
      JObject info = null;
      using (var done = new ManualResetEventSlim())
      {
        warehouse.GetUserInfo((r, json) => { result = r; info = json; done.Set(); });
        Assert.True(done.Wait(15000));
      }
      Assert.Same(Result.Success, result);
      RoomSettings.Instance().WarehouseUID = info["3dw_id"].Value<string>();
      Assert.Equal("u1", RoomSettings.Instance().WarehouseUID);

      string error;
      var mine = Await(r => warehouse.Search(string.Empty, 0, 21, "title ASC", r, null), out error);
      Assert.Equal(11, mine.Count);
      Assert.All(mine, m => Assert.Equal("Demo User", ((WarehouseData)m).Author));
    }
  }
}
