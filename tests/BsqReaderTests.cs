/*
 * Builds BSQ byte streams in memory and checks what the Parser and Reader make of them. The
 * helpers write each block as a four-letter tag, a payload length and the payload, with each array
 * led by its count and uint16 and ASCII data padded to a multiple of four bytes. Read puts the
 * BSQ1 header in front and passes the bytes to a Parser wrapped in a Reader. One test checks the
 * entity, type, material colour, geometry and triangles of two transformed instances. The other
 * checks that a block whose stated length disagrees with its content fails in the Parser
 * constructor.
 */
using System;
using System.IO;
using System.Text;
using BsqReader;
using Xunit;

namespace Tests
{
    public class BsqReaderTests
    {
        // a block: the 4-letter tag, the payload length, the payload
        static void Block(BinaryWriter w, string tag, Action<BinaryWriter> body)
        {
            // The payload goes to its own stream first, so its length is known before the tag and
            // length are written.
            var payload = new MemoryStream();
            body(new BinaryWriter(payload));
            w.Write(Encoding.ASCII.GetBytes(tag));
            w.Write((uint)payload.Length);
            w.Write(payload.ToArray());
        }

        static void Floats(BinaryWriter w, params float[] v)
        {
            w.Write((uint)v.Length);
            foreach (float f in v) w.Write(f);
        }

        static void UShorts(BinaryWriter w, params ushort[] v)
        {
            w.Write((uint)v.Length);
            foreach (ushort u in v) w.Write(u);
            // An odd count gets one zero value so the payload stays a multiple of four bytes:
            // three indices take 6 bytes plus 2 of padding.
            if (v.Length % 2 == 1) w.Write((ushort)0);
        }

        static void Ascii(BinaryWriter w, string s)
        {
            w.Write((uint)s.Length);
            w.Write(Encoding.ASCII.GetBytes(s));
            // Pads the text to a multiple of four bytes: "IfcWall" (7) gets 1 zero byte, "wall-1"
            // (6) gets 2, and a length of 8 gets none because of the outer modulo.
            w.Write(new byte[(4 - s.Length % 4) % 4]);
        }

        /// <summary>
        /// Quad holds the corners of a 1000 by 1000 square in the z = 0 plane, and Up4 holds one +z
        /// normal for each corner.
        /// </summary>
        static readonly float[] Quad = { 0, 0, 0, 1000, 0, 0, 1000, 1000, 0, 0, 1000, 0 };
        static readonly float[] Up4 = { 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 };

        static Reader Read(Action<BinaryWriter> blocks)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("BSQ1"));
            blocks(w);
            return new Reader(new Parser(ms.ToArray()));
        }

        static void Traf(BinaryWriter w, uint geomId, float tx, float ty, float tz)
        {
            w.Write(geomId);
            // An identity matrix with the translation in the thirteenth to fifteenth floats; with
            // the id, this payload is 68 bytes.
            foreach (float f in new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, tx, ty, tz, 1 }) w.Write(f);
        }

        [Fact]
        public void ReadsMaterialGeometryAndInstances()
        {
            Reader reader = Read(w =>
            {
                Block(w, "PRDF", b => { b.Write((ushort)0); b.Write((ushort)2); Ascii(b, "IfcWall"); });
                Block(w, "PRDF", b => { b.Write((ushort)1); b.Write((ushort)5); b.Write(0x8000u); b.Write(0.5f); b.Write(0f); b.Write(1f); b.Write(0.5f); });
                Block(w, "GEOM", b => { b.Write(7u); Floats(b, Quad); Floats(b, Up4); UShorts(b, 0, 1, 2, 0, 2, 3); });
                Block(w, "TGEO", b =>
                {
                    b.Write(8u); b.Write(0u);                       // geometry 8, triangles
                    b.Write(0x00000103u); Floats(b, 0, 0, 0, 0, 2000, 0, 0, 0, 2000);  // position, float32, 3
                    b.Write(0x00010103u); Floats(b, 1, 0, 0, 1, 0, 0, 1, 0, 0);        // normal, float32, 3
                    b.Write(0x00030003u); UShorts(b, 0, 1, 2);                          // index, uint16, 3
                });
                Block(w, "ENTY", b => Ascii(b, "wall-1"));
                Block(w, "EPRP", b => { b.Write((ushort)0); b.Write((ushort)2); });
                Block(w, "EPRP", b => { b.Write((ushort)1); b.Write((ushort)5); });
                Block(w, "TRAF", b => Traf(b, 7, 10, 20, 30));
                Block(w, "TRAF", b => Traf(b, 8, 0, 0, 0));
            });

            // Each TRAF block yields one instance, in block order: geometry 7 first, then geometry
            // 8.
            Assert.Equal(2, reader.Instances.Count);
            RenderableInstance quad = reader.Instances[0], tri = reader.Instances[1];
            Assert.Equal("wall-1", quad.EntityId);
            Assert.Equal("IfcWall", quad.Type);
            Assert.Equal(5u, quad.Material.matId);
            Assert.Equal(0.55f, quad.Material.Color.Red, 5);   // v * 0.9 + 0.1
            Assert.Equal(0.1f, quad.Material.Color.Green, 5);
            Assert.Equal(1f, quad.Material.Color.Blue, 5);
            Assert.Equal(0.55f, quad.Material.Color.Alpha, 5);
            Assert.Equal(TGeoPrimitiveType.TGEO_TRIANGLES, quad.Geometry.GetPrimitiveType());

            var quadTris = quad.GetTransformedTriangles(0.001f);
            Assert.Equal(2, quadTris.Count);
            Assert.Equal(1.01f, quadTris[1].V1.X, 4);         // (1000, 1000, 0) + (10, 20, 30), in metres
            Assert.Equal(1.02f, quadTris[1].V1.Y, 4);
            Assert.Equal(0.03f, quadTris[1].V1.Z, 4);
            Assert.Equal(1f, quadTris[0].N2.Z);
            // The tz written as the fifteenth matrix float reads back as m23.
            Assert.Equal(30f, quad.getTransformMatrix().m23);

            Assert.Equal(8u, tri.Geometry.GetGeomId());
            Assert.Same(quad.Material, tri.Material);
            // These triangles are untransformed but still scaled by 0.001, so the TGEO's 2000
            // becomes 2.
            var triTris = tri.GetTriangles(0.001f);
            Assert.Single(triTris);
            Assert.Equal(2f, triTris[0].V1.Y);
            Assert.Equal(2f, triTris[0].V2.Z);
            Assert.Equal(1f, triTris[0].N0.X);
        }

        [Fact]
        public void WrongBlockLengthThrows()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("BSQ1"));
            w.Write(Encoding.ASCII.GetBytes("TRAF"));
            w.Write(64u);                                   // a TRAF holds 68 bytes
            Traf(w, 0, 0, 0, 0);

            // The length check fails while parsing, before any Reader exists.
            var ex = Assert.Throws<InvalidOperationException>(() => new Parser(ms.ToArray()));
            Assert.Equal("Incorrect block length", ex.Message);
        }
    }
}
