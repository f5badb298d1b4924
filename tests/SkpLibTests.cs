/*
 * Opens a sample house model through the SkpLib wrapper types and walks it. The checks cover
 * units, layers, root faces with their materials and textures, triangulated meshes, a group, two
 * instances sharing one definition, texture pixels, bounds and scene activation. DataFile finds
 * the data folder by climbing from the test binary's directory. A second test checks that a
 * missing file fails both at the raw ModelAPI call and in the Model wrapper.
 */
using System;
using System.IO;
using System.Linq;
using Brimeto.Vce.Data.Skp.SkpLib;
using Brimeto.Vce.Geometry;
using Xunit;

namespace Tests
{
    // The SkpLib wrappers over the ValnoTecNative stand-in, reading tests/data/skp/house.skp.
    public class SkpLibTests
    {
        static string DataFile(string name)
        {
            // Climbs one parent at a time from AppContext.BaseDirectory, so the tests work from
            // any build output depth. Throws once the file system root is passed without a match.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                var path = Path.Combine(dir.FullName, "tests", "data", "skp", name);
                if (File.Exists(path))
                    return path;
            }
            throw new FileNotFoundException(name);
        }

        [Fact]
        public void OpensAndWalksTheSampleModel()
        {
            using (var model = Model.CreateModelFromFile(DataFile("house.skp")))
            {
                Assert.NotNull(model);
                Assert.Equal(ModelUnits.Meters, model.Units);
                Assert.Equal(10, model.ModelAxis.Origin.X);
                Assert.Equal(new[] { "Layer0", "Walls", "Furniture" }, model.GetLayers().Select(l => l.Name));
                Assert.All(model.GetLayers(), l => Assert.True(l.Visible));

                // root: the floor (no material) and the wall with a window hole
                var root = model.GetRootComponent();
                var faces = root.GetFaces();
                Assert.Equal(2, faces.Length);
                Assert.Null(faces[0].FrontMaterial);
                Assert.Equal("Layer0", faces[0].Layer.Name);
                var wall = faces[1];
                Assert.Equal("Walls", wall.Layer.Name);
                Assert.False(wall.HidenFlag);
                Assert.Equal("Brick", wall.FrontMaterial.Name);
                // Front and back share one material, matched by id.
                Assert.Equal(wall.FrontMaterial.PersistentOrID, wall.BackMaterial.PersistentOrID);
                Assert.True(wall.FrontMaterial.PersistentOrID > 0);
                Assert.Equal(MaterialType.TEXTURED, wall.FrontMaterial.Type);
                var tex = wall.FrontMaterial.Texture;
                Assert.Equal("brick.png", tex.FileName);
                uint w, h;
                double ss, ts;
                tex.GetDimensions(out w, out h, out ss, out ts);
                Assert.Equal(4u, w);
                // The s scale is the reciprocal of the width: 0.25 for the 4-pixel-wide texture.
                Assert.Equal(1.0, ss * w);

                using (var mesh = new Mesh(wall))
                {
                    Assert.Equal(8u, mesh.NumTriangles); // 4 outer + 4 hole vertices
                    var idx = mesh.GetVertexIndices();
                    var pts = mesh.GetVertices();
                    // 8 triangles times 3 indices gives 24, drawn from 8 shared vertices.
                    Assert.Equal(24, idx.Length);
                    Assert.Equal(8, pts.Length);
                    // Every normal points along -Y, so the wall lies in an XZ plane.
                    Assert.All(mesh.GetNormals(), n => Assert.Equal(-1, n.Y));
                    Assert.Equal(2, mesh.GetFrontSTQCoords()[1].X);
                    // the triangles cover the wall less the window, each facing the front
                    double area = 0;
                    for (var t = 0; t < idx.Length; t += 3)
                    {
                        var a = pts[idx[t]];
                        var b = pts[idx[t + 1]];
                        var c = pts[idx[t + 2]];
                        // The Y component of the cross product (b - a) x (c - a). A negative value
                        // means the winding faces -Y like the normals, and half its magnitude is
                        // the triangle's area.
                        var crossY = (b.Z - a.Z) * (c.X - a.X) - (b.X - a.X) * (c.Z - a.Z);
                        Assert.True(crossY < 0);
                        area -= crossY / 2;
                    }
                    // A 200 by 100 wall less the 80 by 40 window gives 20000 - 3200 = 16800.
                    Assert.Equal(200 * 100 - 80 * 40, area, 6);
                }

                // a group whose face takes the group's transparent material
                var group = root.GetGroups().Single();
                Assert.Equal("Window", group.Name);
                Assert.Equal(60, group.GetTransform()[3, 0]);
                Assert.Equal("Glass", group.Material.Name);
                Assert.True(group.Material.UseOpacity);
                Assert.Equal(0.4, group.Material.Opacity);
                var pane = group.Definition.Entities.GetFaces().Single();
                // The pane has no material of its own. Its Glass comes from the group.
                Assert.Null(pane.FrontMaterial);
                using (var mesh = new Mesh(pane))
                    Assert.Equal(2u, mesh.NumTriangles);

                // two instances of one definition, the second mirrored
                var insts = root.GetInstances();
                Assert.Equal(new[] { "Table1", "Table2" }, insts.Select(i => i.Name));
                // Both instances refer to the same definition, so their component ids match.
                Assert.Equal(insts[0].Component.PersistentOrID, insts[1].Component.PersistentOrID);
                Assert.Equal("Table", insts[0].Component.Name);
                Assert.Single(insts[0].Component.Entities.GetFaces());
                Assert.Equal("Furniture", insts[1].Layer.Name);
                // The -1 in [0, 0] is the mirror on the second instance.
                Assert.Equal(-1, insts[1].GetTransform()[0, 0]);
                Assert.Equal(150, insts[1].GetTransform()[3, 0]);
                var wood = insts[0].Material;
                Assert.Equal(MaterialType.COLORIZED_TEXTURE, wood.Type);
                Assert.Equal(150, wood.Color.R);
                // The second instance carries no material of its own.
                Assert.Null(insts[1].Material);
                using (var image = wood.Texture.Image)
                {
                    byte[] rgba;
                    image.GetData(out rgba);
                    // Four bytes per pixel, so the first 8 bytes are two RGBA pixels.
                    Assert.Equal(new byte[] { 120, 80, 40, 255, 150, 100, 50, 255 }, rgba.Take(8)); // bottom row first
                }

                Point3D lo, hi;
                // Returns true when a box could be computed for the root component.
                Assert.True(root.GetBoundingBox(out lo, out hi));
                Assert.Equal(-200, lo.Y);
                Assert.Equal(100, hi.Z);

                // scenes: cameras, and the layer visibility they apply
                var scenes = model.GetScenes();
                Assert.Equal(new[] { "Overview", "No furniture" }, scenes.Select(s => s.Name));
                Assert.True(scenes[0].IncludeInAnimation);
                Assert.False(scenes[1].IncludeInAnimation);
                Assert.True(scenes[1].UseCamera);
                Point3D eye, target;
                Vector3D up;
                Assert.True(scenes[1].Camera.GetOrientation(out eye, out target, out up));
                Assert.Equal(-150, eye.Y);
                Assert.Equal(60, scenes[1].Camera.PerspectiveFrustumFOV);
                var furniture = model.GetLayers()[2];
                // Activating a scene applies its layer visibility and makes it the active scene.
                // Furniture is hidden under "No furniture" and shown again under "Overview".
                scenes[1].Activate();
                Assert.False(furniture.Visible);
                Assert.Equal("No furniture", model.ActiveScene.Name);
                scenes[0].Activate();
                Assert.True(furniture.Visible);
            }
        }

        [Fact]
        public void MissingFileGivesNoModel()
        {
            var path = Path.Combine(Path.GetDirectoryName(DataFile("house.skp")), "missing.skp");
            IntPtr handle;
            // The path is passed as UTF-8 bytes. The raw call returns an error result and leaves
            // the handle zero.
            Assert.NotEqual(SkpResult.ERROR_NONE, ModelAPI.CreateFromFile(out handle, UTF8Marshaler.ToBytes(path)));
            Assert.Equal(IntPtr.Zero, handle);
            // The wrapper turns that failure into null rather than throwing.
            Assert.Null(Model.CreateModelFromFile(path));
        }
    }
}
