/*
 * Parses a BSQ byte buffer into a list of typed blocks while the parser is being constructed. The
 * constructor checks that the first little-endian uint32 equals Bsq.BSQ1. ReadBlocks then loops
 * until the cursor reaches the end, reading a type word and a byte length for each block and
 * adding a matching Block object to Blocks. The nested Bytes class holds the buffer and one shared
 * cursor that every read advances, so fields must be read in exactly their stored order. Unknown
 * block types and unknown PRDF subtypes are skipped by length, and a block that does not consume
 * exactly its declared length makes parsing throw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace BsqReader
{
    public partial class Parser
    {
        /// <summary>
        /// Filled in stream order by ReadBlocks during construction; stays empty if the buffer
        /// holds only the header.
        /// </summary>
        public List<Block> Blocks { get; private set; }

        /// <summary>
        /// Both fields sit at offset 0, so writing uint32Val and reading float32Val reinterprets
        /// the same four bytes as an IEEE 754 float instead of converting the number; e.g.
        /// 0x3F800000 reads as 1.0f.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct Uint32ToFloat
        {
            [FieldOffset(0)]
            public uint uint32Val;

            [FieldOffset(0)]
            public float float32Val;
        }

        // Wrap the byte array in a stream for easier parsing without worrying about data alignment
        private partial class Bytes
        {
            private byte[] bytes;
            private int bp;     // byte pointer
            private int bl;     // byte length
            public Bytes(byte[] array)
            {
                bytes = array;
                bp = 0;
                bl = bytes.Length;
            }
            public int Position
            {
                get { return bp; }
            }
            public bool AllBytesRead()
            {
                return bp >= bl;
            }
            /// <summary>
            /// Moves the cursor without a bounds check; moving past bl makes AllBytesRead return
            /// true and any later read throw.
            /// </summary>
            public void Advance(uint count)
            {
                bp += (int)count;
            }
            public void Advance(int count)
            {
                bp += count;
            }
            public byte ReadByte()
            {
                if (bp >= bl)
                {
                    throw new InvalidOperationException("Unexpected end of buffer."); 
                }
                return bytes[bp++];
            }
            public ushort ReadUInt16()
            {
                // Two bytes are needed, at bp and bp + 1, so bp + 1 must still be below bl.
                if ( bp + 1 >= bl)
                {
                    throw new InvalidOperationException("Unexpected end of buffer.");
                }
                // Little-endian: the first byte is the low byte, so bytes 0x34, 0x12 give 0x1234.
                // C# evaluates operands left to right, so the two bp++ take the bytes in order.
                return (ushort)(bytes[bp++] | bytes[bp++] << 8);
            }
            public uint ReadUInt32()
            {
                if (bp + 3 >= bl)
                {
                    throw new InvalidOperationException("Unexpected end of buffer.");
                }
                // Little-endian as in ReadUInt16; e.g. bytes 0x01, 0x00, 0x00, 0x00 give 1.
                return (uint)(bytes[bp++] | bytes[bp++] << 8 | bytes[bp++] << 16 | bytes[bp++] << 24);
            }
            public float ReadFloat32()
            {
                Uint32ToFloat converter;
                // C# definite assignment requires both overlapping fields to be set before one is
                // read; this zero is then overwritten by the uint write.
                converter.float32Val = 0.0f;
                converter.uint32Val = ReadUInt32();
                return converter.float32Val;
            }
            public System.Collections.Generic.List<float> ReadFloat32Array()
            {
                // Arrays are stored as a uint32 element count followed by the elements; a count of
                // 0 gives an empty list.
                uint count = ReadUInt32();
                System.Collections.Generic.List<float> items = new System.Collections.Generic.List<float>();
                for (int i = 0; i < count; i++)
                {
                    items.Add(ReadFloat32());
                }
                return items;
            }
            public System.Collections.Generic.List<ushort> ReadUInt16Array()
            {
                uint count = ReadUInt32();
                System.Collections.Generic.List<ushort> items = new System.Collections.Generic.List<ushort>();
                for (int i = 0; i < count; i++)
                {
                    items.Add(ReadUInt16());
                }
                // An odd count leaves the cursor 2 bytes off a 4-byte boundary; e.g. count 3 takes
                // 4 + 6 bytes, and the padding brings the total to 12.
                if (count % 2 == 1)
                {
                    // align to uint32 
                    this.Advance(2);
                }
                return items;
            }
        }
                
        private Bytes bytes;
        public Parser(byte[] byteArray)
        {
            this.bytes = new Bytes(byteArray);

            // Checked before any block is read, so a buffer without this marker throws here and
            // Blocks is never created.
            UInt32 header = bytes.ReadUInt32();
            if (header != Bsq.BSQ1)
            {
                throw new InvalidOperationException("Does not appear to be BSQ stream (header missing).");
            }
            Blocks = new List<Block>();
            ReadBlocks();
        }

        private void ReadBlocks()
        {
            // read continually in blocks until we reach the end of the data
            while (!bytes.AllBytesRead())
            {
                // Each block starts with an 8-byte header; length counts only the bytes after it,
                // which is why start is taken after both words are read.
                Header type = (Header)bytes.ReadUInt32();
                uint length = bytes.ReadUInt32();
                int start = bytes.Position;

                if (type == Header.PRDF)
                {
                    // PRDF blocks begin with a 16-bit subtype and a 16-bit index, which the
                    // created block keeps.
                    PrdfTypeEnum prdfType = (PrdfTypeEnum)bytes.ReadUInt16();
                    ushort index = bytes.ReadUInt16();
                    if (prdfType == PrdfTypeEnum.PRDF_IFC_TYPE)
                    {
                        string name = bytes.ReadAsciiString();
                        Blocks.Add(new PrdfIfcTypeBlock(index, name));
                    }
                    else if (prdfType == PrdfTypeEnum.PRDF_MATERIAL)
                    {
                        UInt32 materialMask = bytes.ReadUInt32();
                        // Any other mask value stops parsing with an exception; the accepted mask
                        // is followed by exactly four floats.
                        if (materialMask != 0x00008000u)
                        {
                            throw new InvalidOperationException("Unexpected material mask, expected 0x00008000.");
                        }
                        float[] materialColour = new float[4];

                        materialColour[0] = bytes.ReadFloat32();
                        materialColour[1] = bytes.ReadFloat32();
                        materialColour[2] = bytes.ReadFloat32();
                        materialColour[3] = bytes.ReadFloat32();

                        Blocks.Add(new PrdfMaterialBlock(index,materialColour));
                    }
                    else
                    {
                        // Skips the rest of an unknown subtype: the declared length minus what was
                        // already consumed; e.g. length 20 with the 4 bytes of subtype and index
                        // read leaves 16.
                        uint skip = length - ((uint)bytes.Position - (uint)start);
                        bytes.Advance(skip);
                    }
                }
                else if (type == Header.GEOM)
                {
                    // GEOM fields in order: material index, position array, normal array, then the
                    // padded index array; the lists go straight into GeomBlock.
                    uint materialIndex = bytes.ReadUInt32();
                    List<float> positions = bytes.ReadFloat32Array();
                    List<float> normals = bytes.ReadFloat32Array();
                    List<ushort> indices = bytes.ReadUInt16Array();
                    Blocks.Add(new GeomBlock(materialIndex, positions, normals, indices)); 
                }
                else if (type == Header.TGEO)
                {
                    uint productIndex = bytes.ReadUInt32();
                    TGeoPrimitiveType primitiveType = (TGeoPrimitiveType)bytes.ReadUInt32();
                    TGeoBlock tGeoBlock = new TGeoBlock(productIndex, primitiveType);
                    // remaining starts at the full length, and each attribute subtracts its Size.
                    // The loop stops when only 8 bytes are left, those being the product index and
                    // primitive type already read.
                    uint remaining = length;
                    while (remaining - 8 != 0)
                    {
                        uint headerAndSize = bytes.ReadUInt32();
                        // The attribute word packs three 3-bit fields: bits 16–18 attribute type,
                        // bits 8–10 data type, bits 0–2 dimension or count; e.g. 0x00010203 gives
                        // attribute 1, data type 2 and value 3.
                        TGeoAttributeType attribute = (TGeoAttributeType)((headerAndSize & 0x00070000) >> 16);
                        TGeoDataType dataType = (TGeoDataType)((headerAndSize & 0x00000700) >> 8);
                        byte dimensionOrCount = (byte)(headerAndSize & 0x00000007);
                        TGeoAttribute tgeoAttribute;

                        // The attribute word is followed by a counted array whose element type
                        // comes from the data type; only float32 and uint16 are accepted.
                        if (dataType == TGeoDataType.TGEO_FLOAT32)
                        {
                           
                            List<float> val = bytes.ReadFloat32Array();
                            tgeoAttribute = new TGeoFloat32Attribute(attribute, dimensionOrCount, val);
                        } else if (dataType == TGeoDataType.TGEO_UINT16)
                        {
                            List<ushort> val = bytes.ReadUInt16Array();
                            tgeoAttribute = new TGeoUint16Attribute(attribute, dimensionOrCount, val);
                        }
                        else
                        {
                            throw new InvalidOperationException("Unexpected TGEO data type:" + dataType.ToString());
                        }

                        tGeoBlock.AddAttribute(tgeoAttribute);
                        remaining -= tgeoAttribute.Size;
                    }
                    Blocks.Add(tGeoBlock);
                } else if (type == Header.EPRP)
                {
                    PrdfTypeEnum prdfType = (PrdfTypeEnum)bytes.ReadUInt16();
                    ushort index = bytes.ReadUInt16();
                    Blocks.Add(new EprpBlock(prdfType, index)); 
                } else if (type == Header.TPRP)
                {
                    PrdfTypeEnum prdfType = (PrdfTypeEnum)bytes.ReadUInt16();
                    ushort index = bytes.ReadUInt16();
                    Blocks.Add(new TprpBlock(prdfType, index));
                } else if (type == Header.ENTY)
                {
                    string guid = bytes.ReadAsciiString();
                    Blocks.Add(new EntyBlock(guid));
                } else if (type == Header.TRAF)
                {
                    // A TRAF block holds a parent reference followed by sixteen floats.
                    uint parent = bytes.ReadUInt32();
                    float[] transform = new float[16];
                    for (int i = 0; i < 16; i++)
                    {
                        transform[i] = bytes.ReadFloat32();
                    }

                    // The floats go in file order to OpenTK's Matrix4 constructor, which takes
                    // them row by row, so floats 0–3 become Row0 and floats 12–15 become Row3.
                    OpenTK.Matrix4 matrix = new OpenTK.Matrix4(transform[0], transform[1], transform[2], transform[3],
                                                               transform[4], transform[5], transform[6], transform[7],
                                                               transform[8], transform[9], transform[10], transform[11],
                                                               transform[12], transform[13], transform[14], transform[15]);
                    Blocks.Add(new TrafBlock(parent, matrix));
                }
                else
                {
                    // Unknown block types are skipped whole by their declared length.
                    bytes.Advance(length);
                }

                // Verify each block is the declared length
                int end = bytes.Position;
                // Compares the bytes actually consumed with the declared length, catching both
                // short and long reads; array padding counts toward the consumed bytes.
                int skippedBytes = end - start;
                if (skippedBytes != (int)length)
                {
                    throw new InvalidOperationException("Incorrect block length");
                }
            }
        }


    }
}
