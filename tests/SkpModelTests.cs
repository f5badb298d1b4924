using System;
using System.IO;
using System.Linq;
using Brimeto.Core;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
    // .skp models through SKPModel over the ValnoTecNative stand-in (tests/data/skp/house.skp: a
    // floor, a brick wall with a window hole, a glass pane in a group on layer Walls, two table
    // tops on layer Furniture, one in wood and one mirrored; scenes "Overview" and "No furniture").
    public class SkpModelTests
    {
        static string DataFile(string name)
        {
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var path = Path.Combine(dir.FullName, "tests", "data", "skp", name);
                if (File.Exists(path))
                    return path;
            }
            throw new FileNotFoundException(name);
        }

        // SKPModel recreates <file>.resources next to the model, so the model goes to a new folder.
        static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "skptest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static string CopyHouse()
        {
            string file = Path.Combine(NewDir(), "house.skp");
            File.Copy(DataFile("house.skp"), file);
            return file;
        }

        static void Start()
        {
            Driver.Reset();
            Scenes.Build("bruno");
            new GameObject("StatusPanelManager").AddComponent<StatusPanelManager>();
            Driver.Frames(1);
        }

        // As RoomManager.LoadSKP: the coroutine with a preview file and a progress callback, run
        // until done is called.
        static Result Load(SKPModel model, string file)
        {
            Result result = null;
            UiDispatcher.Instance().StartCoroutine(model.LoadModel(file, file + ".png", r => result = r, (msg, perc) => false));
            for (int i = 0; i < 1000 && result == null; i++)
                Driver.Frames(1);
            Assert.NotNull(result);
            Driver.Frames(3); // textures arriving from the task pool, colliders
            return result;
        }

        // Triangles drawn with the materials that match (the placeholder of an empty submesh, three
        // equal indices, is not drawn).
        static int Triangles(SKPModel model, Func<Material, bool> which)
        {
            int count = 0;
            foreach (var renderer in model.GetRootGameObject().GetComponentsInChildren<MeshRenderer>())
            {
                var mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    if (!which(renderer.sharedMaterials[s]))
                        continue;
                    var tris = mesh.GetTriangles(s);
                    for (int i = 0; i < tris.Length; i += 3)
                        if (tris[i] != tris[i + 1] || tris[i] != tris[i + 2])
                            count++;
                }
            }
            return count;
        }

        static bool Glass(Material m) { return m.shader.renderQueue == 3000; }
        static bool Brick(Material m) { return m.mainTexture != null && m.mainTexture.width == 4; }
        static bool Wood(Material m) { return Mathf.Abs(m.color.r - 150 / 255f) < 0.01f; }
        static bool Plain(Material m) { return !Glass(m) && m.mainTexture == null && m.color == Color.white; }

        [Fact]
        public void HouseOpensWithItsTrianglesAndMaterials()
        {
            Start();
            string file = CopyHouse();
            var model = new SKPModel();
            Assert.Same(Result.Success, Load(model, file));
            model.ShowScene("Overview", false);

            GameObject root = model.GetRootGameObject();
            Assert.Equal("SKP Root", root.name);
            Assert.Equal(SKPModel.LengthUnit.Meters, model.ModelLengthUnit);
            Assert.Equal(new[] { "Layer0", "Walls", "Furniture" }, model.GetLayerNames());
            Assert.Equal(new[] { "Overview", "No furniture" }, model.GetSceneNames());
            Assert.NotNull(model.InsertionPoint);
            Assert.All(model.GetSceneNames(), s => Assert.True(File.Exists(model.GetScenePreviewFile(s))));

            // both sides of every face: floor and mirrored table plain, wall brick (less the
            // window hole), pane glass (the group's material), the other table wood
            Assert.Equal(4 + 4, Triangles(model, Plain));
            Assert.Equal(16, Triangles(model, Brick));
            Assert.Equal(4, Triangles(model, Glass));
            Assert.Equal(4, Triangles(model, Wood));

            var renderers = root.GetComponentsInChildren<MeshRenderer>();
            foreach (var renderer in renderers)
            {
                var mats = renderer.sharedMaterials;
                Assert.Equal(mats.Length, renderer.GetComponent<MeshFilter>().sharedMesh.subMeshCount);
                Assert.Equal(mats.Length, mats.Distinct().Count()); // one submesh per material
                Assert.Equal(mats.Any(Glass), renderer.GetComponent<SKPTransMesh>() != null);
            }
            var all = renderers.SelectMany(r => r.sharedMaterials).ToArray();
            Assert.Equal(0.4f, all.Single(Glass).color.a, 3);
            Assert.Equal(2, all.Single(Wood).mainTexture.width); // from the PPM's image rep
            Assert.All(all.Where(m => !Glass(m)), m => Assert.Equal(2000, m.shader.renderQueue));

            // model inches, Z up -> Unity metres, Y up; each table top's front side faces up,
            // the mirrored one too
            var mf = root.GetComponentInChildren<MeshFilter>();
            var mesh = mf.sharedMesh;
            var world = mesh.vertices.Select(v => mf.transform.TransformPoint(v)).ToArray();
            Assert.Equal(2.54f, world.Max(v => v.y), 3);
            Assert.Equal(0f, world.Min(v => v.y), 3);
            Assert.Equal(5.08f, world.Max(v => v.x) - world.Min(v => v.x), 3);
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                var tris = mesh.GetTriangles(s);
                var tops = Enumerable.Range(0, tris.Length / 3)
                    .Where(t => Mathf.Abs(world[tris[t * 3]].y - 0.762f) < 0.001f).ToArray();
                for (int i = 0; i < tops.Length; i++)
                {
                    float up = Vector3.Dot(mesh.normals[tris[tops[i] * 3]], Vector3.forward); // model Z
                    Assert.True(i % 4 < 2 ? up > 0.99f : up < -0.99f); // per top: 2 front, then 2 back
                }
            }
        }

        [Fact]
        public void LayersAndScenesHideTheFurniture()
        {
            Start();
            var model = new SKPModel();
            Assert.Same(Result.Success, Load(model, CopyHouse()));

            model.ShowScene("Overview", false);
            Assert.True(model.GetLayerVisibility("Furniture"));
            Assert.Equal(4, Triangles(model, Wood));

            Assert.True(model.SetLayerVisibility("Furniture", false));
            Assert.Equal(0, Triangles(model, Wood));
            Assert.Equal(4, Triangles(model, Plain)); // the floor; the mirrored table is gone
            Assert.Equal(16, Triangles(model, Brick));
            Assert.False(model.SetLayerVisibility("Furniture", true));
            Assert.Equal(4, Triangles(model, Wood));

            // the scene hides the Furniture layer
            model.ShowScene("No furniture", false);
            Assert.Equal("No furniture", model.GetCurrentSceneName());
            Assert.False(model.GetLayerVisibility("Furniture"));
            Assert.Equal(0, Triangles(model, Wood));
            Vector3 eye = model.GetScenePosition("No furniture").Value;
            Assert.Equal(60 * 0.0254f, eye.y, 3);

            model.SetLayerVisibility("Walls", false);
            Assert.Equal(0, Triangles(model, Brick));
            Assert.Equal(0, Triangles(model, Glass)); // the pane's group is on Walls

            model.ShowScene("Overview", false);
            Assert.Equal(4, Triangles(model, Wood));
            Assert.Equal(16, Triangles(model, Brick));
        }

        [Fact]
        public void TransparentTrianglesAreDrawnBackToFront()
        {
            Start();
            // two triangular glass panes, 100 inches apart along model Y
            string file = Path.Combine(NewDir(), "panes.skp");
            File.WriteAllText(file, string.Join("\n",
                "material Glass color 120 180 255 opacity 0.4",
                "face material Glass back Glass", "v 0 0 0", "v 40 0 0", "v 20 0 40", "end",
                "face material Glass back Glass", "v 0 100 0", "v 40 100 0", "v 20 100 40", "end", ""));
            var model = new SKPModel();
            Assert.Same(Result.Success, Load(model, file));
            var sorter = model.GetRootGameObject().GetComponentInChildren<SKPTransMesh>();
            Assert.NotNull(sorter);
            Transform t = sorter.transform;
            var camera = Camera.main.transform;

            // mesh space is model space in metres; the far pane's two sides are drawn first
            foreach (var (cameraAt, farY) in new[] { (new Vector3(-5, -5, -5), 2.54f), (new Vector3(5, 10, 5), 0f) })
            {
                camera.position = t.TransformPoint(cameraAt);
                Driver.Frames(5);
                var mesh = t.GetComponent<MeshFilter>().sharedMesh;
                var tris = mesh.GetTriangles(0);
                var ys = Enumerable.Range(0, tris.Length / 3).Select(i => mesh.vertices[tris[i * 3]].y).ToArray();
                Assert.Equal(4, ys.Length);
                Assert.All(ys.Take(2), y => Assert.Equal(farY, y, 3));
                Assert.All(ys.Skip(2), y => Assert.NotEqual(farY, y, 3));
            }
        }

        // Loads with cancel pressed once `cancel` holds, and kept pressed as on the panel; gives
        // every result done got.
        static System.Collections.Generic.List<Result> LoadCancelledWhen(SKPModel model, string file, Func<bool> cancel)
        {
            var results = new System.Collections.Generic.List<Result>();
            UiDispatcher.Instance().StartCoroutine(model.LoadModel(file, file + ".png", r => results.Add(r), (msg, perc) => cancel()));
            for (int i = 0; i < 1000 && results.Count == 0; i++)
                Driver.Frames(1);
            Driver.Frames(30);
            return results;
        }

        // A cancel pressed while a group's faces load ends the load once, as cancelled.
        [Fact]
        public void CancelInsideAGroupEndsTheLoadOnce()
        {
            Start();
            string file = Path.Combine(NewDir(), "box.skp");
            File.WriteAllText(file, string.Join("\n",
                "group name Box", "face", "v 0 0 0", "v 40 0 0", "v 20 0 40", "end", "end", ""));
            var model = new SKPModel();
            // cancel is pressed once the group's object is made
            Assert.Equal(new[] { Result.Cancelled },
                LoadCancelledWhen(model, file, () => model.GetRootGameObject().GetComponentInChildren<SKPEntityBehavior>() != null));
        }

        // A cancel pressed while the thumbnails are made ends the load as cancelled.
        [Fact]
        public void CancelWhileMakingThumbnailsEndsCancelled()
        {
            Start();
            string file = CopyHouse();
            // cancel is pressed once the preview is written, the first thumbnail
            Assert.Equal(new[] { Result.Cancelled }, LoadCancelledWhen(new SKPModel(), file, () => File.Exists(file + ".png")));
        }

        // A texture whose file name has no extension is read from its image rep.
        [Fact]
        public void TextureWithoutAnExtensionLoads()
        {
            Start();
            string file = Path.Combine(NewDir(), "board.skp");
            File.WriteAllText(file, string.Join("\n",
                "texture wood", "  UDYKMiAyCjI1NQqWZDJ4UCh4UCiWZDI=", "end", "material Wood texture wood",
                "face material Wood back Wood", "v 0 0 0", "v 40 0 0", "v 20 0 40", "end", ""));
            var model = new SKPModel();
            Assert.Same(Result.Success, Load(model, file));
            Assert.Equal(2, Triangles(model, m => m.mainTexture != null && m.mainTexture.width == 2));
        }

        // Two materials on the same texture both get it.
        [Fact]
        public void MaterialsSharingATextureBothGetIt()
        {
            Start();
            string file = Path.Combine(NewDir(), "walls.skp");
            File.WriteAllText(file, string.Join("\n",
                "texture brick.png", "  " + Convert.ToBase64String(File.ReadAllBytes(DataFile("brick.png"))), "end",
                "material Brick texture brick.png", "material Red color 255 0 0 texture brick.png colorize",
                "face material Brick back Brick", "v 0 0 0", "v 40 0 0", "v 20 0 40", "end",
                "face material Red back Red", "v 0 9 0", "v 40 9 0", "v 20 9 40", "end", ""));
            var model = new SKPModel();
            Assert.Same(Result.Success, Load(model, file));
            Assert.Equal(4, Triangles(model, Brick));
        }

        // The house (alone in a new folder) opened with My Models' Open file in the main app: copied
        // into the download cache and loaded, ready to be placed.
        static void OpenTheHouseFromAFile()
        {
            MainAppTests.StartMainApp();
            MainAppTests.DismissTips();
            LaunchURLManager.OnFile("Local", CopyHouse());
            MainAppTests.FramesUntil(() => UnityEngine.Object.FindObjectOfType<PlaceModelPalette>() != null);
        }

        [Fact]
        public void TexturedHouseOpensFromAFile()
        {
            OpenTheHouseFromAFile();
            Driver.Frames(3); // textures arriving from the task pool
            var materials = GameObject.Find("ModelRoot").GetComponentsInChildren<MeshRenderer>().SelectMany(r => r.sharedMaterials);
            Assert.Contains(materials, Brick);
            Assert.Contains(materials, m => Wood(m) && m.mainTexture.width == 2);
        }

        [Fact]
        public void EveryPieceOfTheMergedHouseAnswersATap()
        {
            OpenTheHouseFromAFile();
            Driver.Command("plane 0 -1 2 4 4", TextWriter.Null);
            Driver.Frames(10);
            Driver.Tap(640, 600);
            MainAppTests.FramesUntil(() => StateManager.Instance().GetCurrentState() == SM_STATE.Explore
                && MainWindowPanel.FindPanel<BrunoRoomTabs>() != null);
            MainAppTests.DismissTips();

            // seen from 8 m in front, a tap on the wall (the floor is the first piece merged)
            Bounds house = GameObject.Find("ModelRoot").GetComponentInChildren<MeshRenderer>().bounds;
            Camera.main.transform.position = house.center + new Vector3(0f, 0f, -8f);
            Driver.Frames(2);
            Vector3 wall = Camera.main.WorldToScreenPoint(new Vector3(house.min.x + 1f, house.min.y + 0.5f, house.max.z));
            Driver.Tap(wall.x, wall.y);
            Driver.Frames(10);
            Assert.NotNull(MainWindowPanel.FindPanel<ManipulateTabs>());
        }

        [Fact]
        public void FailedLoadsEndInTheErrorMessage()
        {
            Start();
            const string message = "Unable to load model. Try saving to an earlier ValnoTec version.";

            // a file that isn't there
            var model = new SKPModel();
            Assert.Same(Result.Cancelled, Load(model, Path.Combine(NewDir(), "missing.skp")));
            Assert.Null(model.GetRootGameObject());
            Assert.Contains(message, UnityEngine.Object.FindObjectsOfType<MessageItem>().Select(m => m.Text));

            // the reader throws (no file name): the load still ends, with the same message
            model = new SKPModel();
            Assert.Same(Result.Cancelled, Load(model, null));
            Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<MessageItem>().Count(m => m.Text == message));
        }
    }
}
