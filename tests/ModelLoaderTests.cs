/*
 * Runs the app's model loaders and the services around them from start to finish on a frame-driven
 * Unity runtime. The areas covered are BSQ, COLLADA (dae, kmz, zip), HoloZU, PTS point clouds, the
 * download cache, exact ray casts, opening a local file, and the room. Most tests call Start,
 * write a fixture into a fresh temp folder, run the loader's coroutine through Run until its
 * callback gives a Result, and then check the GameObject tree it built. The binary BSQ fixtures
 * are assembled byte by byte by Bsq, Body, Floats and TriangleBsq, and SaveHoloZU builds a HoloZU
 * model and writes it with ValnotecModelIO.Save. Tests that change Application.persistentDataPath
 * or the default thread culture put the old value back in a finally block.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text;
using Brimeto.Core;
using UnityEngine;
using UnityStandIn;
using Xunit;

namespace Tests
{
    public class ModelLoaderTests
    {
        static string NewDir()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets its own folder
            // name and fixtures from different tests or runs never collide.
            string dir = Path.Combine(Path.GetTempPath(), "mdltest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static void Start()
        {
            // Reset runs before the dispatcher and input objects are made, so they are created in
            // the state it leaves behind. The single frame afterwards lets them run their first
            // update before any loader coroutine starts.
            Driver.Reset();
            // Run starts every loader coroutine on UiDispatcher.Instance(), so this object must
            // exist before any test loads a file.
            new GameObject("UiDispatcher").AddComponent<UiDispatcher>();
            new GameObject("InputManager").AddComponent<InputManager>();
            Driver.Frames(1);
        }

        // Runs frames until the condition holds (loaders also work on worker threads), for 10 s at most.
        static void FramesUntil(Func<bool> condition)
        {
            // The condition is checked before each frame, so a condition that already holds costs
            // no frame. After 10000 ms the loop gives up without an error and leaves the caller's
            // own assert to report the failure.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000)
            {
                Driver.Frames(1);
                System.Threading.Thread.Sleep(1);
            }
        }

        // Runs a loader coroutine to its callback.
        static Result Run(Func<Action<Result>, IEnumerator> load)
        {
            // result stays null until the loader calls back. Asserting NotNull turns a load that
            // never finishes within FramesUntil's limit into a plain test failure instead of a
            // null dereference in the caller.
            Result result = null;
            UiDispatcher.Instance().StartCoroutine(load(r => result = r));
            FramesUntil(() => result != null);
            Assert.NotNull(result);
            return result;
        }

        // --- BSQ: "BSQ1", then blocks of tag, length, payload (see BsqReaderTests)
        internal static byte[] Bsq(params (string tag, byte[] body)[] blocks)
        {
            // Layout: the 4 ASCII bytes "BSQ1", then for each block its tag bytes, a uint32 body
            // length and the body. BinaryWriter writes little-endian. Tags are not padded, so each
            // one must be exactly 4 ASCII characters for the reader to stay aligned. Example: a
            // block with a 10-byte body takes 4 + 4 + 10 = 18 bytes.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("BSQ1"));
            foreach (var b in blocks)
            {
                w.Write(Encoding.ASCII.GetBytes(b.tag));
                // This length prefix lets the damaged-file test cut a block short: the declared
                // length then runs past the end of the data.
                w.Write((uint)b.body.Length);
                w.Write(b.body);
            }
            return ms.ToArray();
        }

        internal static byte[] Body(Action<BinaryWriter> write)
        {
            // Returns exactly the bytes the callback wrote. The writer is not disposed, and the
            // stream is read back through ToArray.
            var ms = new MemoryStream();
            write(new BinaryWriter(ms));
            return ms.ToArray();
        }

        internal static void Floats(BinaryWriter w, params float[] v)
        {
            // A count-prefixed float array: a uint32 count, then one 4-byte float per value. Nine
            // floats take 4 + 36 = 40 bytes.
            w.Write((uint)v.Length);
            foreach (float f in v) w.Write(f);
        }

        // one triangle of 1 m sides (file units are mm), placed once per x offset given (in mm)
        static byte[] TriangleBsq(params float[] xOffsets)
        {
            var blocks = new System.Collections.Generic.List<(string, byte[])>();
            blocks.Add(("GEOM", Body(b =>
            {
                // GEOM body: a leading uint 0, then nine position floats giving corners (0,0,0),
                // (1000,0,0) and (0,1000,0) in mm, then nine normal floats all pointing along +z.
                // After those come an index count of 3, the indices 0 1 2, and one more ushort 0.
                b.Write(0u);
                Floats(b, 0, 0, 0, 1000, 0, 0, 0, 1000, 0);
                Floats(b, 0, 0, 1, 0, 0, 1, 0, 0, 1);
                b.Write(3u); b.Write((ushort)0); b.Write((ushort)1); b.Write((ushort)2); b.Write((ushort)0);
            })));
            // With no offsets given, a single TRAF at 0 is written, so the triangle is always
            // placed at least once.
            foreach (float x in xOffsets.Length == 0 ? new float[] { 0 } : xOffsets)
                blocks.Add(("TRAF", Body(b =>
                {
                    b.Write(0u);
                    // Sixteen floats: an identity matrix with x in the thirteenth slot, where a
                    // column-major 4×4 matrix keeps its x translation. An offset of 2000 mm moves
                    // the instance 2 m along x.
                    foreach (float f in new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, 0, 0, 1 }) b.Write(f);
                })));
            return Bsq(blocks.ToArray());
        }

        /// <summary>
        /// Each call makes a new model from a new template instance, so a test looping over files
        /// gets a separate root for every load.
        /// </summary>
        static BSQModel RoomBsqModel()
        {
            // as RoomManager.LoadBSQ makes it: no matrix shader, meshes placed by their transforms
            return new BSQModel(false, (GameObject)UnityEngine.Object.Instantiate(Resources.Load("Prefabs/ModelLoaderTemplateObject")),
                new Material(Shader.Find("Standard")), new Material(Shader.Find("Standard")), true, true);
        }

        [Fact]
        public void BsqRawAndGzipOpenIntoMeshes()
        {
            Start();
            string dir = NewDir();
            string raw = Path.Combine(dir, "tri.bsq");
            File.WriteAllBytes(raw, TriangleBsq());
            string gz = Path.Combine(dir, "tri-gz.bsq");
            // The .gz copy holds the same bytes gzip-compressed under the same .bsq extension, so
            // LoadModel has to tell compressed input from raw on its own.
            using (var f = File.Create(gz))
            using (var z = new GZipStream(f, CompressionLevel.Optimal))
                z.Write(TriangleBsq());

            foreach (string file in new[] { raw, gz })
            {
                // A new model for each file, so the second pass's assertions cannot see meshes
                // left over from the first.
                var model = RoomBsqModel();
                Result r = Run(done => model.LoadModel(file, done));
                Assert.False(r.Failed(), r.ToString());
                GameObject root = model.GetRootGameObject();
                Assert.Equal("BSQ Model", root.name);
                MeshFilter[] meshes = root.GetComponentsInChildren<MeshFilter>();
                Assert.Single(meshes);
                // Three vertices with six indices means the front and back faces share vertices
                // here. The HoloZU tests below instead expect doubled vertices for two sides.
                Assert.Equal(3, meshes[0].sharedMesh.vertexCount);
                Assert.Equal(6, meshes[0].sharedMesh.triangles.Length);   // front and back faces
                // The second corner was written as 1000 mm, so finding it at 1 shows the
                // mm-to-metre scale is applied to the vertices themselves.
                Assert.Equal(new Vector3(1, 0, 0), meshes[0].sharedMesh.vertices[1]);
                // The room-style model is expected to give every mesh a MeshCollider so the mesh
                // can be hit by ray casts.
                Assert.NotNull(meshes[0].GetComponent<MeshCollider>());
            }
        }

        [Fact]
        public void BsqSampleLoaderPlacesInstancesInMetres()
        {
            Start();
            string file = Path.Combine(NewDir(), "two.bsq");
            File.WriteAllBytes(file, TriangleBsq(0, 2000));
            // as the sample app makes it: the matrix shader places each instance of a shared mesh
            var model = new BSQModel();
            Assert.False(Run(done => model.LoadModel(file, done)).Failed());
            // Passing true also counts inactive children, so the count does not depend on whether
            // the instances are active yet.
            MeshFilter[] meshes = model.GetRootGameObject().GetComponentsInChildren<MeshFilter>(true);
            Assert.Equal(2, meshes.Length);
            // Both filters must point to one Mesh object, because the two TRAF blocks place the
            // single GEOM block.
            Assert.Same(meshes[0].sharedMesh, meshes[1].sharedMesh);
            // the shared mesh's bounds take in both instances: 2 m apart, 1 m wide
            Assert.Equal(3f, meshes[0].sharedMesh.bounds.size.x, 3);
        }

        [Fact]
        public void BsqDamagedFileReportsTheParseError()
        {
            Start();
            string dir = NewDir();
            string file = Path.Combine(dir, "bad.bsq");
            byte[] good = TriangleBsq();
            // The TRAF body is 4 + 16×4 = 68 bytes. Dropping the last 6 bytes leaves its declared
            // length past the end of the file, so the parse must fail.
            byte[] bad = new byte[good.Length - 6];          // the TRAF block cut short
            Array.Copy(good, bad, bad.Length);
            File.WriteAllBytes(file, bad);

            var model = RoomBsqModel();
            Result r = Run(done => model.LoadModel(file, done));
            Assert.True(r.Failed());
            // A failed load must leave no root object behind.
            Assert.Null(model.GetRootGameObject());

            // The same model object is reused for a path that does not exist. The test expects a
            // failed Result through the callback rather than an exception.
            Result missing = Run(done => model.LoadModel(Path.Combine(dir, "none.bsq"), done));
            Assert.True(missing.Failed());
        }
        // --- Collada: one node holding a two-triangle quad with a red lambert material
        const string Dae = @"<?xml version=""1.0""?>
<COLLADA xmlns=""http://www.collada.org/2005/11/COLLADASchema"" version=""1.4.1"">
 <asset><unit meter=""1""/><up_axis>Z_UP</up_axis></asset>
 <library_effects><effect id=""fx""><profile_COMMON><technique sid=""c""><lambert>
  <diffuse><color>1 0 0 1</color></diffuse></lambert></technique>
  <extra><technique profile=""GOOGLEEARTH""><double_sided>1</double_sided></technique></extra></profile_COMMON></effect></library_effects>
 <library_materials><material id=""red""><instance_effect url=""#fx""/></material></library_materials>
 <library_geometries><geometry id=""g""><mesh>
  <source id=""p""><float_array id=""pa"" count=""12"">0 0 0 2 0 0 2 0 1 0 0 1</float_array>
   <technique_common><accessor source=""#pa"" count=""4"" stride=""3""/></technique_common></source>
  <vertices id=""v""><input semantic=""POSITION"" source=""#p""/></vertices>
  <triangles count=""2"" material=""m""><input semantic=""VERTEX"" source=""#v"" offset=""0""/><p>0 1 2 0 2 3</p></triangles>
 </mesh></geometry></library_geometries>
 <library_visual_scenes><visual_scene id=""s""><node id=""n"">
  <matrix>1 0 0 5 0 1 0 0 0 0 1 0 0 0 0 1</matrix>
  <instance_geometry url=""#g""><bind_material><technique_common><instance_material symbol=""m"" target=""#red""/></technique_common></bind_material></instance_geometry>
 </node></visual_scene></library_visual_scenes>
 <scene><instance_visual_scene url=""#s""/></scene>
</COLLADA>";

        /// <summary>
        /// The Dae fixture's four positions form a 2×1 quad in the x-z plane. With the file's z
        /// axis up, the quad's height of 1 becomes y in the scene, and the node matrix moves it 5
        /// along x.
        /// </summary>
        [Fact]
        public void ColladaDaeAndKmzOpenIntoMeshes()
        {
            Start();
            string dir = NewDir();
            string dae = Path.Combine(dir, "quad.dae");
            File.WriteAllText(dae, Dae);
            string kmz = Path.Combine(dir, "quad.kmz");
            // The kmz is a zip with the .dae inside a subfolder, so the loader has to search the
            // archive's entries rather than expect the model at its root.
            using (var zip = ZipFile.Open(kmz, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("models/quad.dae").Open()))
                w.Write(Dae);

            foreach (string file in new[] { dae, kmz })
            {
                var model = new ColladaLoader();
                Result r = Run(done => model.LoadBackground(file, done, null));
                Assert.False(r.Failed(), r.ToString());
                GameObject root = model.GetRootGameObject();
                Assert.Equal("ColladaModel", root.name);
                MeshFilter mf = Assert.Single(root.GetComponentsInChildren<MeshFilter>());
                Mesh mesh = mf.sharedMesh;
                // Six vertices: the same count as the corner entries in the <p> list, for a quad
                // that has four positions.
                Assert.Equal(6, mesh.vertexCount);
                // two-sided (GOOGLEEARTH): the back faces repeat the front ones with two corners swapped
                int[] tris = mesh.GetTriangles(0);
                Assert.Equal(12, tris.Length);
                // The loop runs for i = 0 and 3. For the first triangle it checks tris[0] ==
                // tris[7], tris[1] == tris[6] and tris[2] == tris[8].
                for (int i = 0; i < 6; i += 3)
                {
                    Assert.Equal(tris[i], tris[6 + i + 1]);
                    Assert.Equal(tris[i + 1], tris[6 + i]);
                    Assert.Equal(tris[i + 2], tris[6 + i + 2]);
                }
                // z-up file, y-up scene: the node's x offset of 5 and the quad's height of 1
                Assert.Equal(1f, mesh.bounds.size.y, 3);
                // The node's offset is expected on the mesh's parent. Math.Abs lets the check hold
                // whichever sign the axis change gives to x.
                Assert.Equal(5f, Math.Abs(mf.transform.parent.localPosition.x), 3);
                // The lambert diffuse "1 0 0 1" equals Color.red exactly, so no tolerance is
                // needed.
                Assert.Equal(Color.red, mf.GetComponent<MeshRenderer>().sharedMaterial.color);
            }
        }

        [Fact]
        public void ColladaNodesWithoutIdKeepTheirOwnPlaces()
        {
            Start();
            // the quad's node without its id, and a second node without an id at an x offset of 7
            string file = Path.Combine(NewDir(), "two.dae");
            // The first Replace removes the only node id. "</node>" occurs once in Dae, so the
            // second Replace appends exactly one extra node. That node has an x offset of 7 and
            // uses the same geometry without a bind_material.
            File.WriteAllText(file, Dae.Replace(@"<node id=""n"">", "<node>").Replace("</node>",
                @"</node><node><matrix>1 0 0 7 0 1 0 0 0 0 1 0 0 0 0 1</matrix><instance_geometry url=""#g""/></node>"));
            var model = new ColladaLoader();
            Assert.False(Run(done => model.LoadBackground(file, done, null)).Failed());
            MeshFilter[] meshes = model.GetRootGameObject().GetComponentsInChildren<MeshFilter>();
            // Offsets are rounded to 3 decimals and compared in child order, so the loader must
            // keep the file's node order: 5 first, then 7.
            Assert.Equal(new[] { 5f, 7f }, Array.ConvertAll(meshes, mf => (float)Math.Round(Math.Abs(mf.transform.parent.localPosition.x), 3)));
        }

        [Fact]
        public void ColladaArchiveWithoutDaeReportsIt()
        {
            Start();
            string dir = NewDir();
            string zipFile = Path.Combine(dir, "empty.zip");
            using (var zip = ZipFile.Open(zipFile, ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("readme.txt").Open()))
                w.Write("no model");
            var model = new ColladaLoader();
            Result r = Run(done => model.LoadBackground(zipFile, done, null));
            Assert.True(r.Failed());
            // The loader's message for an archive with no .dae is expected to contain "No
            // COLLADA".
            Assert.Contains("No COLLADA", r.ToString());

            // a file that is no archive at all (as the room extracts a HoloZ) ends with no file found
            string notZip = Path.Combine(dir, "bad.holoz");
            File.WriteAllText(notZip, "not an archive");
            bool called = false;
            string found = "";
            // ExtractAndFindFile is a static coroutine taking the archive, the extension to look
            // for and a callback that gets the found path.
            UiDispatcher.Instance().StartCoroutine(ColladaLoader.ExtractAndFindFile(notZip, ".z", f => { called = true; found = f; }));
            FramesUntil(() => called);
            Assert.True(called);
            // found starts as "", so this Null check can only pass if the callback really ran and
            // passed null.
            Assert.Null(found);
        }
        // --- ValnoTec HoloZU: m.z plus m/5_Layer0.l, written by ValnotecModelIO.Save
        static string SaveHoloZU(string dir, bool glass = false, Action<ValnotecModelDataContainer> change = null)
        {
            // The front material is -1 by default. In glass mode it is 0, which matches the id of
            // the one material added below. The points form a unit right triangle, and all three
            // normals point along +z.
            var face = new ValnotecFace(100)
            {
                m_oMaterialFront = glass ? 0 : -1,
                m_sPoints = ValnotecModelIO.ParseFloats(new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }),
                m_sNormals = ValnotecModelIO.ParseFloats(new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 }),
                m_sIndices = ValnotecModelIO.ParseInts(new uint[] { 0, 1, 2 }),
            };
            var definition = new ValnotecComponentDefinition(10, "Tri");
            definition.m_oFaces.Add(face);
            var layer = new ValnotecLayer(5, "Layer0", true);
            // The reference has id 20 and points to definition 10, with an identity 4×4 and an
            // identity 3×3. Its 5 matches the layer's id, which also appears in the saved file
            // name 5_Layer0.l.
            layer.m_oComponents.Add(new ValnotecComponentReference(20, 10, "TriRef",
                "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1", "1 0 0 0 1 0 0 0 1", 5, false));
            var model = new ValnotecModelDataContainer { m_nScale = 1 };
            if (glass)
                model.m_oMaterials.Add(new ValnotecMaterial(0, "0", "Glass", true) { m_fAlpha = 0.5f, m_sMaterial = "0 0 255 255" });
            model.m_oDefinitions.Add(definition);
            model.m_oLayers.Add(layer);
            foreach (string name in new[] { "All", "NoLayer0" })
            {
                // EntityID is the name's length: "All" gives 3 and "NoLayer0" gives 8. The preview
                // path 3_All.jpg asserted later comes from this id.
                var scene = new ValnotecScene(name) { EntityID = name.Length };
                // The camera is at (1,2,3), looks at the origin and has +z up. The model later
                // reports the scene position as (1,3,2): z-up data turned into y-up.
                scene.SetCameraPosition(new Vector3Data { x = 1, y = 2, z = 3 });
                scene.SetCameraTarget(new Vector3Data());
                scene.SetCameraUp(new Vector3Data { z = 1 });
                scene.UpdateCamera();
                // Only the second scene marks Layer0 inactive, which gives the tests one scene
                // that hides the layer and one that shows it.
                if (name == "NoLayer0")
                    scene.AddInactiveLayer("Layer0");
                model.m_oScenes.Add(scene);
            }
            // change runs after the defaults are built and before Save, so callers can add or
            // replace layers, faces and scenes that will be written.
            change?.Invoke(model);
            string zFile = Path.Combine(dir, "m.z");
            // The m folder is created first, because Save is expected to write the layer files
            // there; the next test finds m/5_Layer0.l.
            Directory.CreateDirectory(Path.Combine(dir, "m"));
            Assert.False(ValnotecModelIO.Save(model, zFile).Failed());
            return zFile;
        }

        [Fact]
        public void HoloZuOpensWithScenesAndLayers()
        {
            Start();
            string zFile = SaveHoloZU(NewDir());
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(zFile), "m", "5_Layer0.l")));

            var model = new ValnoTecModel(new ValnoTecSettings());
            Result r = Run(done => model.LoadModel(zFile, done));
            Assert.False(r.Failed(), r.ToString());
            GameObject root = model.GetRootGameObject();
            // Vertex and index counts match the BSQ test's, but here both sides get their own
            // vertices.
            Assert.Equal("root2gameobject", root.name);
            MeshFilter mf = Assert.Single(root.GetComponentsInChildren<MeshFilter>());
            Assert.Equal(6, mf.sharedMesh.vertexCount);          // the default material draws both sides
            Assert.Equal(6, mf.sharedMesh.triangles.Length);
            // Each mesh is expected under a child named after its layer, which is what the layer
            // visibility calls act on.
            Assert.Equal("Layer0", mf.transform.parent.name);

            Assert.Equal(new[] { "Layer0" }, model.GetLayerNames());
            // SetLayerVisibility returns true for a known layer name. The layer is shown again
            // afterwards so the scene checks start from a visible layer.
            Assert.True(model.SetLayerVisibility("Layer0", false));
            Assert.False(model.GetLayerVisibility("Layer0"));
            model.SetLayerVisibility("Layer0", true);

            Assert.Equal(new[] { "All", "NoLayer0" }, model.GetSceneNames());
            // Switching to NoLayer0 must both record the current scene and apply that scene's
            // inactive layers. Switching back to All makes the layer visible again.
            Assert.False(model.ShowScene("NoLayer0", false).Failed());
            Assert.Equal("NoLayer0", model.GetCurrentSceneName());
            Assert.False(model.GetLayerVisibility("Layer0"));
            model.ShowScene("All", false);
            Assert.True(model.GetLayerVisibility("Layer0"));
            Assert.Equal(new Vector3(1, 3, 2), model.GetScenePosition("All"));
            Assert.EndsWith(Path.Combine("m", "3_All.jpg"), model.GetScenePreviewFile("All"));
        }

        // A load that threw (two layers share a name) leaves the same model able to open a file again
        [Fact]
        public void HoloZuOpensAfterALoadThatThrew()
        {
            Start();
            // A second layer with a new id but the same name makes the load throw, and the test
            // expects that to surface as a failed Result.
            string twice = SaveHoloZU(NewDir(), change: m => m.m_oLayers.Add(new ValnotecLayer(6, "Layer0", true)));
            var model = new ValnoTecModel(new ValnoTecSettings());
            Assert.True(Run(done => model.LoadModel(twice, done)).Failed());
            // Two frames let the failed load's coroutines finish before the same model loads
            // again.
            Driver.Frames(2);       // the failed load's coroutines end
            Result r = Run(done => model.LoadModel(SaveHoloZU(NewDir()), done));
            Assert.False(r.Failed(), r.ToString());
            // Exactly one layer name shows that nothing from the failed load stayed in the model.
            Assert.Equal(new[] { "Layer0" }, model.GetLayerNames());
        }

        // A second load into the same model builds its instances afresh, not from the first load's destroyed ones
        [Fact]
        public void HoloZuOpensTwiceInOneModel()
        {
            Start();
            string zFile = SaveHoloZU(NewDir());
            var model = new ValnoTecModel(new ValnoTecSettings());
            Assert.False(Run(done => model.LoadModel(zFile, done)).Failed());
            Driver.Frames(2);       // the first load's coroutines end
            Result r = Run(done => model.LoadModel(zFile, done));
            Assert.False(r.Failed(), r.ToString());
            // One mesh filter after two loads means the second load replaced the first tree
            // instead of adding to it.
            Assert.Single(model.GetRootGameObject().GetComponentsInChildren<MeshFilter>());
        }

        // A second face (101), the instance moved 5 along x, and a scene that hides face 101
        static void AddFaceAndHidingScene(ValnotecModelDataContainer m)
        {
            // Face 101 lies in the plane z = 1, so its vertices differ from face 100's. The
            // component reference is replaced so the instance is moved 5 along x through the
            // thirteenth matrix slot.
            m.m_oDefinitions[0].m_oFaces.Add(new ValnotecFace(101)
            {
                m_oMaterialFront = -1,
                m_sPoints = ValnotecModelIO.ParseFloats(new float[] { 0, 0, 1, 1, 0, 1, 0, 1, 1 }),
                m_sNormals = ValnotecModelIO.ParseFloats(new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 }),
                m_sIndices = ValnotecModelIO.ParseInts(new uint[] { 0, 1, 2 }),
            });
            m.m_oLayers[0].m_oComponents[0] = new ValnotecComponentReference(20, 10, "TriRef",
                "1 0 0 0 0 1 0 0 0 0 1 0 5 0 0 1", "1 0 0 0 1 0 0 0 1", 5, false);
            // This scene, with id 9, hides only entity 101 and has no camera set, so switching to
            // it tests face hiding alone.
            var scene = new ValnotecScene("NoFace") { EntityID = 9 };
            scene.HiddenEntities.Add(new ValnotecEntity(101));
            m.m_oScenes.Add(scene);
        }

        // Hiding a face in a scene redraws the instance (moved 5 along x) as it was first drawn, less that face
        [Fact]
        public void HoloZuSceneThatHidesAFaceRedrawsInPlace()
        {
            Start();
            string zFile = SaveHoloZU(NewDir(), change: AddFaceAndHidingScene);
            var model = new ValnoTecModel(new ValnoTecSettings());
            Assert.False(Run(done => model.LoadModel(zFile, done)).Failed());
            // Both faces share one mesh filter, and each face is drawn on both sides.
            MeshFilter mf = Assert.Single(model.GetRootGameObject().GetComponentsInChildren<MeshFilter>());
            Vector3[] vertices = mf.sharedMesh.vertices;
            int[] triangles = mf.sharedMesh.triangles;
            Assert.False(model.ShowScene("NoFace", false).Failed());
            // The [..6] ranges take face 100's part of the first draw. Matching them exactly means
            // the redraw keeps the offset of 5 and the vertex and index order, and only leaves out
            // face 101.
            Assert.Equal(vertices[..6], mf.sharedMesh.vertices);
            Assert.Equal(triangles[..6], mf.sharedMesh.triangles);
        }

        // Leaving a scene that hid a face shows it again in the next scene
        [Fact]
        public void HoloZuSceneChangeShowsWhatTheLastSceneHid()
        {
            Start();
            var model = new ValnoTecModel(new ValnoTecSettings());
            Assert.False(Run(done => model.LoadModel(SaveHoloZU(NewDir(), change: AddFaceAndHidingScene), done)).Failed());
            MeshFilter mf = Assert.Single(model.GetRootGameObject().GetComponentsInChildren<MeshFilter>());
            model.ShowScene("NoFace", false);
            model.ShowScene("All", false);
            // Twelve vertices: two faces of six each, so face 101 is back after leaving NoFace.
            Assert.Equal(12, mf.sharedMesh.vertexCount);
        }

        [Fact]
        public void HoloZuWithMissingLayerFileReportsIt()
        {
            Start();
            string zFile = SaveHoloZU(NewDir());
            // With the layer file removed, the load must fail and leave no root object.
            File.Delete(Path.Combine(Path.GetDirectoryName(zFile), "m", "5_Layer0.l"));
            var model = new ValnoTecModel(new ValnoTecSettings());
            Result r = Run(done => model.LoadModel(zFile, done));
            Assert.True(r.Failed());
            Assert.Null(model.GetRootGameObject());
        }
        // --- Point cloud (.pts): a count line, then "x y z" or "x y z i r g b" per line
        static IModel NewPCModel()
        {
            // PCModel is internal to the app
            return (IModel)Activator.CreateInstance(typeof(IModel).Assembly.GetType("PCModel"), true);
        }

        [Fact]
        public void PtsOpensIntoPointMeshes()
        {
            Start();
            // The camera is tagged MainCamera and sits at z = -10 with default rotation, so it
            // faces the cloud at the origin. The test then waits for the point mesh to receive its
            // vertices.
            var cam = new GameObject("MainCamera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.transform.position = new Vector3(0, 0, -10);
            string file = Path.Combine(NewDir(), "cloud.pts");
            // Three points follow the count line. The first two carry "x y z i r g b" with r = 255
            // and g = b = 0. The third carries "x y z i" with intensity 51, and 51/255 = 0.2 gives
            // the grey checked below.
            File.WriteAllText(file, "3\n0 0 0 128 255 0 0\n1 0 0 128 255 0 0\n0 1 0 51\n");

            IModel model = NewPCModel();
            Result r = Run(done => model.LoadModel(file, done));
            Assert.False(r.Failed(), r.ToString());
            Assert.Equal("PC Root", model.GetRootGameObject().name);
            // The mean of the three points is (1/3, 1/3, 0) in file axes. Swapping y and z gives
            // (1/3, 0, 1/3).
            Assert.Equal(new Vector3(1f / 3, 0, 1f / 3), ((IInsertionPointProvider)model).InsertionPoint.Value);   // the file's z is up
            MeshFilter mf = Assert.Single(model.GetRootGameObject().GetComponentsInChildren<MeshFilter>());
            FramesUntil(() => mf.sharedMesh.vertexCount > 0);
            Mesh mesh = mf.sharedMesh;
            Assert.Equal(3, mesh.vertexCount);
            Assert.Equal(MeshTopology.Points, mesh.GetTopology(0));
            Assert.Contains(Color.red, mesh.colors);
            Assert.Contains(new Color(0.2f, 0.2f, 0.2f), mesh.colors);    // "x y z i": grey from the intensity
        }

        [Fact]
        public void SecondPointCloudLeavesTheFirstShown()
        {
            Start();
            var cam = new GameObject("MainCamera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.transform.position = new Vector3(0, 0, -10);
            // A 180° turn about y points the camera along -z, away from the clouds, while both
            // files load.
            cam.transform.rotation = Quaternion.Euler(0, 180, 0);      // looking away while both load
            string dir = NewDir();
            var meshes = new System.Collections.Generic.List<Mesh>();
            foreach (string name in new[] { "a.pts", "b.pts" })
            {
                File.WriteAllText(Path.Combine(dir, name), "2\n0 0 0\n1 0 0\n");
                IModel model = NewPCModel();
                Assert.False(Run(done => model.LoadModel(Path.Combine(dir, name), done)).Failed());
                meshes.Add(model.GetRootGameObject().GetComponentInChildren<MeshFilter>().sharedMesh);
            }
            // The camera faces the clouds again, and the test waits until both meshes hold their
            // two points. The first cloud must still fill even though a second one loaded after
            // it.
            cam.transform.rotation = Quaternion.identity;
            FramesUntil(() => meshes.TrueForAll(m => m.vertexCount == 2));
            Assert.True(meshes.TrueForAll(m => m.vertexCount == 2));
        }

        [Fact]
        public void PtsOverOneMeshOfPointsOpens()
        {
            Start();
            // 70000 points in one 5 m cell, in no order: more than one mesh holds (PCEngine.MaxPoints)
            var sb = new StringBuilder("70000\n");
            // j = i·7919 mod 70000. 7919 shares no factor with 70000 (2⁴·5⁴·7), so j visits every
            // value from 0 to 69999 exactly once, in scrambled order. The largest product,
            // 69999·7919, still fits in an int. x = j%50·0.1 stays within 0 to 4.9, y =
            // j/50%40·0.1 within 0 to 3.9, and z = j/2000·0.1 within 0 to 3.4. Invariant
            // formatting keeps '.' as the decimal mark.
            for (int i = 0, j = 0; i < 70000; i++, j = i * 7919 % 70000)
                sb.Append(FormattableString.Invariant($"{j % 50 * 0.1} {j / 50 % 40 * 0.1} {j / 2000 * 0.1}\n"));
            string file = Path.Combine(NewDir(), "big.pts");
            File.WriteAllText(file, sb.ToString());
            IModel model = NewPCModel();
            Assert.False(Run(done => model.LoadModel(file, done)).Failed());
            // The 70000 points are expected to be split across exactly two meshes.
            Assert.Equal(2, model.GetRootGameObject().GetComponentsInChildren<MeshFilter>().Length);
        }

        [Fact]
        public void PtsOpensAlikeUnderACommaDecimalLocale()
        {
            Start();
            var saved = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
            // de-DE uses a comma as the decimal mark. DefaultThreadCurrentCulture also reaches
            // threads that do not set their own culture, such as loader workers, so "0.5" must
            // still parse as one half.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                string file = Path.Combine(NewDir(), "cloud.pts");
                File.WriteAllText(file, "2\n0.5 0 0\n1.5 0 0\n");
                IModel model = NewPCModel();
                Assert.False(Run(done => model.LoadModel(file, done)).Failed());
                // The mean of 0.5 and 1.5 along x is 1.
                Assert.Equal(new Vector3(1, 0, 0), ((IInsertionPointProvider)model).InsertionPoint.Value);
            }
            finally
            {
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = saved;
            }
        }

        [Fact]
        public void PtsWithABadLineReportsTheError()
        {
            Start();
            string file = Path.Combine(NewDir(), "bad.pts");
            // "zero" cannot be parsed as a number, so the whole load must fail.
            File.WriteAllText(file, "2\n0 0 0\n1 zero 0\n");
            IModel model = NewPCModel();
            Result r = Run(done => model.LoadModel(file, done));
            Assert.True(r.Failed());
        }

        [Fact]
        public void PtsWithFiveOrSixValuesALineOpens()
        {
            Start();
            string file = Path.Combine(NewDir(), "six.pts");
            // One line has five values and the other has six. The mean of their x values is (0 +
            // 1) / 2 = 0.5.
            File.WriteAllText(file, "2\n0 0 0 51 1\n1 0 0 51 1 2\n");
            IModel model = NewPCModel();
            Result r = Run(done => model.LoadModel(file, done));
            Assert.False(r.Failed(), r.ToString());
            Assert.Equal(new Vector3(0.5f, 0, 0), ((IInsertionPointProvider)model).InsertionPoint.Value);
        }
        // --- Download cache: dlmgr/<id>/{download<ext>, preview, modeldata.json}
        [Fact]
        public void DownloadCacheKeepsSortsMovesAndDeletesModels()
        {
            Start();
            string saved = Application.persistentDataPath;
            Application.persistentDataPath = NewDir();
            try
            {
                // Arguments are id, display name, two nulls and file type. The download file name
                // takes its extension from the type, as the next assertion on a shows.
                var a = new BrunoModelData("a", "Beta", null, null, BrunoModelData.ModelFileType.BSQ);
                var b = new BrunoModelData("b", "Alpha", null, null, BrunoModelData.ModelFileType.PTS);
                var c = new BrunoModelData("c", "Gamma", null, null, BrunoModelData.ModelFileType.DAE);
                foreach (var m in new[] { a, b, c })
                {
                    // The model's folder is created before SaveModelData writes into it.
                    Directory.CreateDirectory(DownloadManager.GetModelDataFolder(m));
                    DownloadManager.SaveModelData(m);
                }
                Assert.EndsWith(Path.Combine("dlmgr", "a", "download.bsq"), a.InternalDataFile);
                File.WriteAllText(a.InternalDataFile, "old");
                File.WriteAllText(b.InternalDataFile, "new");
                // a is dated a day back, b is written just now, and c has no file. This sets up
                // the date order checked below.
                File.SetLastWriteTime(a.InternalDataFile, DateTime.Now.AddDays(-1));

                Assert.Equal(new[] { "Alpha", "Beta", "Gamma" },
                    DownloadManager.GetModels(DownloadManager.ModelOrder.ByNameAsc).ConvertAll(m => m.DisplayName));
                // newest first; "Gamma" has no file, so it comes last
                Assert.Equal(new[] { "Alpha", "Beta", "Gamma" },
                    DownloadManager.GetModels(DownloadManager.ModelOrder.ByDateDesc).ConvertAll(m => m.DisplayName));

                var t = new BrunoModelData("t", "Temp", null, null, BrunoModelData.ModelFileType.PTS) { Temporary = true };
                Directory.CreateDirectory(DownloadManager.GetModelDataFolder(t));
                File.WriteAllText(t.InternalDataFile, "3\n0 0 0\n");
                File.WriteAllText(DownloadManager.GetModelDataDownloadPreview(t), "png");
                // Three models, not four: the temporary t is left out of the list.
                Assert.Equal(3, DownloadManager.GetModels(DownloadManager.ModelOrder.None).Count);   // temp models are not listed
                // After saving t as "kept", its content must be found under the new id, and its
                // temporary folder must be gone.
                DownloadManager.SaveToPermanent(t, "kept");
                Assert.Equal("3\n0 0 0\n", File.ReadAllText(DownloadManager.LoadModelData("kept").InternalDataFile));
                Assert.False(Directory.Exists(DownloadManager.GetModelDataFolderTemp("t")));

                Assert.False(DownloadManager.DeleteModel(a).Failed());
                // Still three after deleting a, because "kept" is now listed next to b and c.
                Assert.Equal(3, DownloadManager.GetModels(DownloadManager.ModelOrder.None).Count);
                Assert.Null(DownloadManager.LoadModelData("a"));
            }
            finally
            {
                Application.persistentDataPath = saved;
            }
        }
        [Fact]
        public void HoloZuLiveEditsAndTransparencyReachTheModel()
        {
            Start();
            string zFile = SaveHoloZU(NewDir(), glass: true);
            // as RoomManager.LoadHoloZU makes it: the material templates come from the resources
            var settings = new ValnoTecSettings();
            var model = new ValnoTecModel(settings);
            Assert.False(Run(done => model.LoadModel(zFile, done)).Failed());
            MeshRenderer renderer = model.GetRootGameObject().GetComponentInChildren<MeshRenderer>();
            Func<Material> glass = () => Array.Find(renderer.sharedMaterials, m => m.name == "Glass");
            // The glass material was saved with alpha 0.5. Turning TransparencyEnabled off must
            // switch its shader at once, with no reload.
            Assert.Equal("Legacy Shaders/Transparent/Diffuse", glass().shader.name);
            settings.TransparencyEnabled = false;
            Assert.Equal("Legacy Shaders/Diffuse", glass().shader.name);

            // a ValnoTec change notification (an edge added, moved, removed) reaches the model
            Driver.Frames(1);
            // Serializes edge entity 77 as a single JSON object running from the origin to
            // (x,0,0).
            byte[] Edge(float x) => Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(
                new ValnotecEntity(77, ValnotecEntity.eType.Edge)
                {
                    mEdge = new ValnotecEdge(77) { m_sPoints = ValnotecModelIO.ParseFloats(new float[] { 0, 0, 0, x, 0, 0 }) }
                }));
            // "Add" takes a single entity. The edge is expected as a child named "77" whose
            // LineRenderer ends at x = 1.
            NotificationManager.Instance().Notify(new NotificationDataValnoTecChange("desktop", "Add", Edge(1)));
            Driver.Frames(2);
            LineRenderer line = model.GetRootGameObject().transform.Find("77").GetComponent<LineRenderer>();
            Assert.Equal(new Vector3(1, 0, 0), line.GetPosition(1));

            // "Modified" takes an entities wrapper rather than a single entity. The edge passes
            // through a JSON round trip before it is wrapped.
            var moved = new ValnotecEntities();
            moved.mEntities.Add(Newtonsoft.Json.JsonConvert.DeserializeObject<ValnotecEntity>(Encoding.UTF8.GetString(Edge(3))));
            NotificationManager.Instance().Notify(new NotificationDataValnoTecChange("desktop", "Modified",
                Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(moved))));
            Driver.Frames(2);
            Assert.Equal(new Vector3(3, 0, 0), line.GetPosition(1));

            // A removal notification with the same id must destroy the child, so Find returns
            // null.
            NotificationManager.Instance().Notify(new NotificationDataValnoTecChange("desktop", "onElementRemoved", Edge(3)));
            Driver.Frames(2);
            Assert.Null(model.GetRootGameObject().transform.Find("77"));
        }
        // --- Exact ray casts: a box collider finds the object, SimpleMeshCollider the triangle
        [Fact]
        public void SimpleMeshColliderRefinesRayCastsToTheTriangle()
        {
            Start();
            // The object is on layer 8, so the ray casts below use the mask 1 << 8.
            var go = new GameObject("tri") { layer = 8 };
            var mesh = new Mesh { vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) }, triangles = new[] { 0, 1, 2 } };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var box = go.AddComponent<BoxCollider>();
            // The box covers the unit square from (0,0) to (1,1) with a thickness of 0.1. It is a
            // coarse hit that SimpleMeshCollider then narrows down to the triangle.
            box.center = new Vector3(0.5f, 0.5f, 0);
            box.size = new Vector3(1, 1, 0.1f);
            var smc = go.AddComponent<SimpleMeshCollider>();
            smc.sharedMesh = mesh;
            // The ray starts at z = 5 and runs along -z, meeting the triangle's plane z = 0 after
            // a distance of 5.
            var inside = new Ray(new Vector3(0.25f, 0.25f, 5), Vector3.back);    // onto the triangle's front
            // Waits until the collider answers a ray cast, which shows its search tree has been
            // built.
            FramesUntil(() => smc.Raycast(inside, out _, 100f));     // the tree builds on a worker

            PRIROVEXRaycastHit? hit = RaycastUtils.RayCastModel(inside, 1 << 8, 8);
            Assert.True(hit.HasValue);
            Assert.Equal(0, hit.Value.triangleIndex);
            Assert.Equal(5f, hit.Value.distance, 3);
            Assert.Same(smc, hit.Value.simpleMeshCollider);
            Assert.True(smc.Raycast(inside, out _, float.PositiveInfinity));     // no limit
            // through the box but beside the triangle: no hit
            Assert.False(RaycastUtils.RayCastModel(new Ray(new Vector3(0.9f, 0.9f, 5), Vector3.back), 1 << 8, 8).HasValue);

            // a slanted face under a non-uniform scale: the normal stays square to the face
            mesh.vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 1), new Vector3(0, 1, 0) };
            mesh.triangles = new[] { 1, 2, 0 };     // new indices, or the tree is not built again
            // In world space the corners are (0,0,0), (1,0,2) and (0,1,0). The cross product of
            // the edges (1,0,2) and (0,1,0) is (-2,0,1), which is the normal checked below.
            go.transform.localScale = new Vector3(1, 1, 2);
            smc.sharedMesh = mesh;
            PRIROVEXRaycastHit slanted = default;
            // On the scaled slanted face, -2x + z = 0 gives z = 0.5 at x = 0.25. The old flat tree
            // gives z = 0, and the new face without the scale would give 0.25. So z > 0.4 only
            // holds once the rebuilt tree and the scale are both in use.
            FramesUntil(() => smc.Raycast(inside, out slanted, 100f) && slanted.point.z > 0.4f);
            // A cross product of zero magnitude means the normal is parallel to (-2,0,1), in
            // either direction.
            Assert.Equal(0f, Vector3.Cross(slanted.normal, new Vector3(-2, 0, 1).normalized).magnitude, 3);
        }
        // --- Open a local file (My Models' folder button): copied into the cache and picked
        [Fact]
        public void LocalHoloZuFileIsCachedWithItsLayers()
        {
            Start();
            string saved = Application.persistentDataPath;
            Application.persistentDataPath = NewDir();
            try
            {
                string zFile = SaveHoloZU(NewDir());
                // Opening the file copies it into the cache, so exactly one model is then listed.
                LaunchURLManager.OnFile("Local", zFile);
                BrunoModelData md = Assert.Single(DownloadManager.GetModels(DownloadManager.ModelOrder.ByNameAsc));
                // The display name is expected to be the file name without its extension.
                Assert.Equal("m", md.DisplayName);
                Assert.Equal(BrunoModelData.ModelFileType.HoloZU, md.OpenFileType);
                var model = new ValnoTecModel(new ValnoTecSettings());
                Assert.False(Run(done => model.LoadModel(md.InternalDataFile, done)).Failed());
                Assert.Equal(new[] { "Layer0" }, model.GetLayerNames());
            }
            finally
            {
                Application.persistentDataPath = saved;
            }
        }
        // --- The room (host -- bruno): a file opened from My Models loads into a model holder,
        // is placed with a tap, and its scenes switch from the room's Scenes tab
        [Fact]
        public void OpenedFileLoadsIntoTheRoomAndItsScenesSwitch()
        {
            // Only Driver.Reset is called here: the room comes from Scenes.Build, not from Start's
            // two objects.
            Driver.Reset();
            string saved = Application.persistentDataPath;
            Application.persistentDataPath = NewDir();
            try
            {
                string dir = NewDir();
                string zFile = SaveHoloZU(dir);
                Scenes.Build("bruno");
                Driver.Frames(10);
                LaunchURLManager.OnFile("Local", zFile);
                GameObject modelRoot = GameObject.Find("ModelRoot");
                // The file loads asynchronously into the room, so the test waits until a mesh
                // appears under ModelRoot.
                FramesUntil(() => modelRoot.GetComponentInChildren<MeshFilter>() != null);
                BrunoModelHolder holder = modelRoot.GetComponentInChildren<BrunoModelHolder>();
                Assert.StartsWith("Model_", holder.name);
                Assert.Equal(6, holder.GetComponentInChildren<MeshFilter>().sharedMesh.vertexCount);
                // The loaded meshes are expected on the "Model" layer.
                Assert.Equal(LayerMask.NameToLayer("Model"), holder.GetComponentInChildren<MeshFilter>().gameObject.layer);
                Assert.NotNull(holder.GetBoundBox());

                // place it on a floor with a tap; the room's tabs open on the model
                Driver.Command("plane 0 -1.5 0 20 20", TextWriter.Null);
                Driver.Frames(10);
                Driver.Tap(640, 500);
                Driver.Frames(30);
                // Click returns true only when it finds and presses the named control. Both the
                // Scenes tab and the NoLayer0 entry must be found.
                Assert.True(Driver.Click("Scenes"));
                Driver.Frames(5);
                Assert.True(Driver.Click("NoLayer0"));
                Driver.Frames(30);
                // Picking the scene in the room must reach the holder's model, both as its current
                // scene and through that scene's hidden layer.
                Assert.Equal("NoLayer0", holder.GetModel().GetCurrentSceneName());
                Assert.False(holder.GetModel().GetLayerVisibility("Layer0"));
            }
            finally
            {
                Application.persistentDataPath = saved;
            }
        }
    }
}
