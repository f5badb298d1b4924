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
            string dir = Path.Combine(Path.GetTempPath(), "mdltest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static void Start()
        {
            Driver.Reset();
            new GameObject("UiDispatcher").AddComponent<UiDispatcher>();
            new GameObject("InputManager").AddComponent<InputManager>();
            Driver.Frames(1);
        }

        // Runs a loader coroutine to its callback.
        static Result Run(Func<Action<Result>, IEnumerator> load)
        {
            Result result = null;
            UiDispatcher.Instance().StartCoroutine(load(r => result = r));
            for (int i = 0; i < 500 && result == null; i++)
                Driver.Frames(1);
            Assert.NotNull(result);
            return result;
        }

        // --- BSQ: "BSQ1", then blocks of tag, length, payload (see BsqReaderTests)
        static byte[] Bsq(params (string tag, byte[] body)[] blocks)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("BSQ1"));
            foreach (var b in blocks)
            {
                w.Write(Encoding.ASCII.GetBytes(b.tag));
                w.Write((uint)b.body.Length);
                w.Write(b.body);
            }
            return ms.ToArray();
        }

        static byte[] Body(Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            write(new BinaryWriter(ms));
            return ms.ToArray();
        }

        static void Floats(BinaryWriter w, params float[] v)
        {
            w.Write((uint)v.Length);
            foreach (float f in v) w.Write(f);
        }

        // one triangle of 1 m sides (file units are mm), placed by an identity transform
        static byte[] TriangleBsq()
        {
            return Bsq(
                ("GEOM", Body(b =>
                {
                    b.Write(0u);
                    Floats(b, 0, 0, 0, 1000, 0, 0, 0, 1000, 0);
                    Floats(b, 0, 0, 1, 0, 0, 1, 0, 0, 1);
                    b.Write(3u); b.Write((ushort)0); b.Write((ushort)1); b.Write((ushort)2); b.Write((ushort)0);
                })),
                ("TRAF", Body(b =>
                {
                    b.Write(0u);
                    foreach (float f in new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }) b.Write(f);
                })));
        }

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
            using (var f = File.Create(gz))
            using (var z = new GZipStream(f, CompressionLevel.Optimal))
                z.Write(TriangleBsq());

            foreach (string file in new[] { raw, gz })
            {
                var model = RoomBsqModel();
                Result r = Run(done => model.LoadModel(file, done));
                Assert.False(r.Failed(), r.ToString());
                GameObject root = model.GetRootGameObject();
                Assert.Equal("BSQ Model", root.name);
                MeshFilter[] meshes = root.GetComponentsInChildren<MeshFilter>();
                Assert.Single(meshes);
                Assert.Equal(3, meshes[0].sharedMesh.vertexCount);
                Assert.Equal(6, meshes[0].sharedMesh.triangles.Length);   // front and back faces
                Assert.Equal(new Vector3(1, 0, 0), meshes[0].sharedMesh.vertices[1]);
                Assert.NotNull(meshes[0].GetComponent<MeshCollider>());
            }
        }

        [Fact]
        public void BsqDamagedFileReportsTheParseError()
        {
            Start();
            string dir = NewDir();
            string file = Path.Combine(dir, "bad.bsq");
            byte[] good = TriangleBsq();
            byte[] bad = new byte[good.Length - 6];          // the TRAF block cut short
            Array.Copy(good, bad, bad.Length);
            File.WriteAllBytes(file, bad);

            var model = RoomBsqModel();
            Result r = Run(done => model.LoadModel(file, done));
            Assert.True(r.Failed());
            Assert.Null(model.GetRootGameObject());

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

        [Fact]
        public void ColladaDaeAndKmzOpenIntoMeshes()
        {
            Start();
            string dir = NewDir();
            string dae = Path.Combine(dir, "quad.dae");
            File.WriteAllText(dae, Dae);
            string kmz = Path.Combine(dir, "quad.kmz");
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
                Assert.Equal(6, mesh.vertexCount);
                // two-sided (GOOGLEEARTH): the back faces repeat the front ones with two corners swapped
                int[] tris = mesh.GetTriangles(0);
                Assert.Equal(12, tris.Length);
                for (int i = 0; i < 6; i += 3)
                {
                    Assert.Equal(tris[i], tris[6 + i + 1]);
                    Assert.Equal(tris[i + 1], tris[6 + i]);
                    Assert.Equal(tris[i + 2], tris[6 + i + 2]);
                }
                // z-up file, y-up scene: the node's x offset of 5 and the quad's height of 1
                Assert.Equal(1f, mesh.bounds.size.y, 3);
                Assert.Equal(5f, Math.Abs(mf.transform.parent.localPosition.x), 3);
                Assert.Equal(Color.red, mf.GetComponent<MeshRenderer>().sharedMaterial.color);
            }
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
            Assert.Contains("No COLLADA", r.ToString());
        }
    }
}
