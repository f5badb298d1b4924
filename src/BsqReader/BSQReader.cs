using System;
using System.Collections.Generic;
using OpenTK;

namespace BsqReader {

    // the main structure of the bsq file

    // magic marker identifier for the bsq file type
    internal class Bsq {
        #pragma warning disable 169, 414
        public static uint BSQ1 = 827413314;
    }

    public class Block {

        public Block (BlockTypeEnum typeIn) {
            BlockType = typeIn;
        }

        public BlockTypeEnum BlockType { get; private set; }
    }

    // bsq PRDF blocks
    public class PrdfBlock : Block {
        public PrdfBlock (PrdfTypeEnum prdfType, UInt16 prdfvalue) : base(BlockTypeEnum.PRDF) {
            PrdfType = prdfType;
            PrdfValue = prdfvalue;
        }

        // type of the PRDF (index map type)
        public PrdfTypeEnum PrdfType { get; private set; }

        // prdf value (element index in its type)
        public UInt16 PrdfValue { get; private set; }
    }

    // prdf IFC Type block
    public class PrdfIfcTypeBlock : PrdfBlock {
        public PrdfIfcTypeBlock (UInt16 prdfIndex, string ifcType) : base(PrdfTypeEnum.PRDF_IFC_TYPE, prdfIndex) {
            IfcType = ifcType;
        }

        public string IfcType { get; private set; }
    }

    // prdf material block
    public class PrdfMaterialBlock : PrdfBlock {
        public PrdfMaterialBlock (UInt16 prdfIndex, float[] rgba) : base(PrdfTypeEnum.PRDF_MATERIAL, prdfIndex) {
            // The block keeps its own copy, so later changes to the caller's array do not reach
            // it; a null array throws here.
            RGBA = (float[]) rgba.Clone();
        }

        // hasRGBA + hasShiness + hasFilterColor + hasAmbientColor 
        public uint Mask { get; private set; }
        public float[] RGBA { get; private set; }
    }

    // unhandled prdf message
    public class PrdfUnknownBlock : PrdfBlock {
        public PrdfUnknownBlock (PrdfTypeEnum type, UInt16 prdfIndex, byte[] data) : base(type, prdfIndex) {
            // Copied for the same reason as the material colours; a null array throws.
            Data = (byte[]) data.Clone();
        }

        public byte[] Data { get; private set; }
    }

    // string property block
    public class TprpBlock : Block {
        public TprpBlock (PrdfTypeEnum prdfType, UInt16 val) : base(BlockTypeEnum.TPRP) {
            PrdfType = prdfType;
            Val = val;
        }

        // type of the TPRP (index map type)
        public PrdfTypeEnum PrdfType { get; private set; }


        // string length or string index
        public UInt16 Val { get; private set; }
    }

    // numeric property block
    public class EprpBlock : Block {
        public EprpBlock (PrdfTypeEnum prdfType, UInt16 val) : base(BlockTypeEnum.EPRP) {
            PrdfType = prdfType;
            // prdf value (only TPRP_TRAF atm)
            Val = val;
        }

        // type of the TPRP (index map type)
        public PrdfTypeEnum PrdfType { get; private set; }

        // prdf value (only TPRP_TRAF atm)
        public UInt16 Val { get; private set; }
    }

    // number of transforms block
    public class NumTrafsBlock : Block {
        public NumTrafsBlock (uint geomId, uint numberOfTransforms) : base(BlockTypeEnum.nTRF) {
            GeomId = geomId;
            NumberOfTransforms = numberOfTransforms;
        }

        public uint GeomId { get; private set; }
        public uint NumberOfTransforms { get; private set; }
    }

    // the abstract geometry block
    public abstract class AbstractGeomBlock : Block {

        protected AbstractGeomBlock (BlockTypeEnum typeIn) : base(typeIn) {}
        public abstract uint GetGeomId ();
        public abstract Mesh GetMesh ();
        public abstract uint GetSizeInBytes ();

        public abstract TGeoPrimitiveType GetPrimitiveType ();

    }

    // bsq geometry block
    public class GeomBlock : AbstractGeomBlock {

        private uint geometryId;

        /// <summary>
        /// Unlike the PRDF blocks, these lists are stored as given, not copied, so caller edits
        /// show through in later GetMesh and size calls.
        /// </summary>
        public GeomBlock (uint geomId, List<float> positions, List<float> normals, List<UInt16> indices) : base(BlockTypeEnum.GEOM) {
            geometryId = geomId;
            Positions = positions;
            Normals = normals;
            Indices = indices;
        }

        // the vertex positions in the geometry
        public List<float> Positions { get; private set; }

        // the vertex normals in the geometry
        public List<float> Normals { get; private set; }

        // the indices in the geometry
        public List<UInt16> Indices { get; private set; }

        public override uint GetGeomId () {
            return geometryId;
        }

        // Get the mesh in order to serve requests for geometry
        public override Mesh GetMesh () {
            return new Mesh (Positions, Normals, Indices);
        }

        // Acquire size of block in bytes (used for gathering total size during serialization)
        public override uint GetSizeInBytes () {
            // FaceCount (4 byte) + VertexCount (4 byte) + Positions + Normals + Indices.
            // In case index count is odd an extra padding is added (2 bytes)

            int total = 8 + Positions.Count * 4 + Normals.Count * 4 + Indices.Count * 2 + (Indices.Count % 2 == 0 ? 0 : 2);
            return (uint) total;
        }

        public override TGeoPrimitiveType GetPrimitiveType () {
            // For a non-negative count this holds only when Positions has 1 or 2 floats; an empty
            // list and every other count report triangles.
            if (Positions.Count / 3 <= 0 && Positions.Count % 3 != 0) {
                return TGeoPrimitiveType.TGEO_LINES;
            } else {
                return TGeoPrimitiveType.TGEO_TRIANGLES;
            }
        }
    }

    // bsq TGeoAttribute
    public class TGeoAttribute {

        /// <summary>
        /// Protected, so attributes are only made through the subclasses, which fix DataType to
        /// match their Data list.
        /// </summary>
        protected TGeoAttribute (TGeoAttributeType attrType, TGeoDataType dataType, byte stride, uint size) {
            AttrType = attrType;
            DataType = dataType;
            Stride = stride;
            Size = size;
        }

        // TGeo Attribute Type (position, normal, color, index)
        public TGeoAttributeType AttrType { get; private set; }

        // data type of this attribute (UINT16, FLOAT32, UINT8, UINT32) 
        public TGeoDataType DataType { get; private set; }

        // number of element in a vertex attribute (or number of vertices for an index)
        public byte Stride { get; private set; }

        // amount of bytes in the data
        public uint Size { get; private set; }
    }

    // bsq UIn16 attribute
    public class TGeoUint16Attribute : TGeoAttribute {
        public TGeoUint16Attribute (TGeoAttributeType attrType, byte stride, List<UInt16> data) : base(attrType, TGeoDataType.TGEO_UINT16, stride, CountSize(data)) {
            Data = data;
        }

        // UInt16 data of the attribute
        public List<UInt16> Data { get; private set; }

        // acquire the size of the serialized data in bytes
        public static uint CountSize (List<UInt16> data) {
            // data, 2 byte alignment if odd data size
            return (uint) (data.Count * 2 + 8 + (data.Count % 2 == 0 ? 0 : 2));
        }
    }

    // bsq float32 attribute
    public class TGeoFloat32Attribute : TGeoAttribute {
        public TGeoFloat32Attribute (TGeoAttributeType attrType, byte stride, List<float> data) : base(attrType, TGeoDataType.TGEO_FLOAT32, stride, CountSize(data)) {
            Data = data;
        }

        // float data of the attribute
        public List<float> Data { get; private set; }

        // acquire the size of the serialized data in bytes
        public static uint CountSize (List<float> data) {
            // Floats are already 4-byte aligned, so no padding: 3 floats give 12 + 8 = 20 bytes.
            return (uint) (data.Count * 4 + 8);
        }
    }

    // bsq geometry block
    public class TGeoBlock : AbstractGeomBlock {
        private uint geometryId;

        /// <summary>
        /// PrimitiveType is not set here and keeps the enum's default value.
        /// </summary>
        public TGeoBlock (uint geomId) : base(BlockTypeEnum.TGEO) {
            Attributes = new List<TGeoAttribute>();
            geometryId = geomId;
        }

        public TGeoBlock (uint geomId, TGeoPrimitiveType primitiveType) : base(BlockTypeEnum.TGEO) {
            Attributes = new List<TGeoAttribute>();
            geometryId = geomId;
            PrimitiveType = primitiveType;
        }

        // the type of TGEO primitives
        public TGeoPrimitiveType PrimitiveType { get; private set; }

        // the tgeo attributes found
        public List<TGeoAttribute> Attributes { get; private set; }

        public void AddAttribute (TGeoAttribute attr) {
            Attributes.Add(attr);
        }

        public override TGeoPrimitiveType GetPrimitiveType () {
            return PrimitiveType;
        }

        public override uint GetGeomId () {
            return geometryId;
        }

        // Get index of attribute
        private int GetAttributeIndex (TGeoAttributeType attrType) {
            // FindIndex returns -1 when absent; with duplicate attribute types the first one added
            // wins.
            return Attributes.FindIndex(x => x.AttrType == attrType);
        }

        // Get the mesh in order to serve requests for geometry
        public override Mesh GetMesh () {
            // check indices of position, normal and index attribute
            int positionIdx = GetAttributeIndex(TGeoAttributeType.TGEO_POSITION);
            int normalIdx = GetAttributeIndex(TGeoAttributeType.TGEO_NORMAL);
            int indexIdx = GetAttributeIndex(TGeoAttributeType.TGEO_INDEX);

            // Each of position, normal and index is required; without one, no mesh is produced.
            if (positionIdx < 0 || normalIdx < 0 || indexIdx < 0) { // stop conversion in post conversion manager
                return null;
            }
            TGeoAttribute posAtr = Attributes[positionIdx];
            TGeoAttribute normalAtr = Attributes[normalIdx];
            TGeoAttribute indexAtr = Attributes[indexIdx];

            // This check guards the casts below: only the matching subclasses carry FLOAT32 or
            // UINT16 as DataType.
            if (posAtr.DataType != TGeoDataType.TGEO_FLOAT32 ||
                normalAtr.DataType != TGeoDataType.TGEO_FLOAT32 || indexAtr.DataType != TGeoDataType.TGEO_UINT16) {
                return null;
            }

            // cast as types
            TGeoFloat32Attribute posAtrFloat = (TGeoFloat32Attribute) posAtr;
            TGeoFloat32Attribute normalAtrFloat = (TGeoFloat32Attribute) normalAtr;
            TGeoUint16Attribute indexAtrUint = (TGeoUint16Attribute) indexAtr;

            // The mesh is built straight from the attribute lists, and a new Mesh is made on every
            // call.
            return new Mesh (posAtrFloat.Data, normalAtrFloat.Data, indexAtrUint.Data);
        }

        public override uint GetSizeInBytes () {
            // Sum of the attribute sizes only; an empty attribute list gives 0. A 3-float
            // attribute (20) plus a 5-index attribute (20) gives 40.
            uint size = 0;
            foreach (TGeoAttribute attr in Attributes) {
                size += attr.Size;
            }

            return size;
        }
    }

    // bsq enty block
    public class EntyBlock : Block {
        public EntyBlock (string guid) : base(BlockTypeEnum.ENTY) {
            Guid = guid;
        }

        // the id of the element
        public string Guid { get; private set; }
    }

    // bsq traf block
    public class TrafBlock : Block {
        public TrafBlock (uint geomId, Matrix4 matrix) : base(BlockTypeEnum.TRAF) {
            GeomId = geomId;
            Matrix = matrix;
        }

        // geometry id referenced
        public uint GeomId { get; private set; }

        // the transformation matrix
        public Matrix4 Matrix { get; private set; }
    }

    // a renderer instance holds the created data from bsq file
    // IMPORTANT: It should be noted that rendering instances can hold references 
    // to the same object geometry of the same object type.
    public class RenderableInstance {

        public RenderableInstance () { }

        // the referenced entity id in the bsq file
        public string EntityId { get; set; }

        // the transformation to be applied while rendering, can be null
        public TrafBlock Transform { get; set; }

        // The geometry to render, can be the same in multiple instances
        public AbstractGeomBlock Geometry { get; set; }

        // the material information
        public Material Material { get; set; }

        // the type of the element (e.g. wall, window, sofa)
        public string Type { get; set; }

        // Transform the triangles into a transformed collection of triangles given a 3D transformation
        public List<Mesh.Triangle> GetTransformedTriangles (float scale) {
            // acquire the mesh
            Mesh geometryMesh = Geometry.GetMesh();
            Matrix4 mat = Transform != null ? Transform.Matrix : Matrix4.Identity;

            // A geometry that cannot be converted yields an empty list rather than null.
            if (geometryMesh == null) {
                return new List<Mesh.Triangle>();
            }

            // get the transformed triangles
            return geometryMesh.GetTriangles(mat, scale);
        }

        //Get triangles in its local space (without transformation matrix)
        public List<Mesh.Triangle> GetTriangles (float scale) {
            // acquire the mesh
            Mesh geometryMesh = Geometry.GetMesh();

            // return the triangles
            if (geometryMesh != null) {
                // No transform is applied; the triangles stay in the geometry's local space.
                return geometryMesh.GetTriangles(scale);
            }

            return new List<Mesh.Triangle>();
        }

        /// <summary>
        /// OpenTK keeps translation in Row3 for row-vector math, while Unity multiplies column
        /// vectors and expects it in m03, m13 and m23. So each OpenTK column becomes a Unity row. A
        /// translation of (5, 0, 2) stored in Row3 ends up with m03 = 5 and m23 = 2.
        /// </summary>
        public UnityEngine.Matrix4x4 getTransformMatrix () {
            UnityEngine.Matrix4x4 unityMatrix = UnityEngine.Matrix4x4.identity;
            if (Transform == null) {
                return unityMatrix;
            }
            Matrix4 otkMatrix = Transform.Matrix;
            unityMatrix.m00 = otkMatrix.Column0.X;
            unityMatrix.m01 = otkMatrix.Column0.Y;
            unityMatrix.m02 = otkMatrix.Column0.Z;
            unityMatrix.m03 = otkMatrix.Column0.W;
            unityMatrix.m10 = otkMatrix.Column1.X;
            unityMatrix.m11 = otkMatrix.Column1.Y;
            unityMatrix.m12 = otkMatrix.Column1.Z;
            unityMatrix.m13 = otkMatrix.Column1.W;
            unityMatrix.m20 = otkMatrix.Column2.X;
            unityMatrix.m21 = otkMatrix.Column2.Y;
            unityMatrix.m22 = otkMatrix.Column2.Z;
            unityMatrix.m23 = otkMatrix.Column2.W;
            unityMatrix.m30 = otkMatrix.Column3.X;
            unityMatrix.m31 = otkMatrix.Column3.Y;
            unityMatrix.m32 = otkMatrix.Column3.Z;
            unityMatrix.m33 = otkMatrix.Column3.W;
            return unityMatrix;
        }

        // Get the normals of the geometry in its local space
        public List<float> GetNormals () {
            Mesh mesh = Geometry.GetMesh();
            // Without a mesh the result is an empty list, never null.
            if (mesh == null) {
                return new List<float>();
            }
            List<float> normals = mesh.Normals;
            return normals;
        }
    }

}
