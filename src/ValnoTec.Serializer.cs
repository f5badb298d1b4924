/*
 * Converts a model graph to and from a compact binary stream, with one hand-written Write overload
 * and one matching Read method per record type. Serialize hands the root to WriteObject, which
 * finds the right private static Write overload by reflection and caches it by type name. Nested
 * lists and arrays come back through WriteObject for each element. Deserialize goes through
 * ReadObject, which picks a reader by the type's short name; nested readers are mostly called
 * directly. Nearly every record starts with a 4-byte presence flag, and every collection starts
 * with an element count where -1 means null, so Write and Read for each type must stay in
 * lockstep.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;

public static class ValnoTecSerializer {
    /// <summary>
    /// Maps a type's full name to the Write overload found for it. A failed lookup is stored as
    /// null too, so an unsupported type throws on every call without repeating the reflection
    /// search.
    /// </summary>
    static private Dictionary< string, MethodInfo > _writeCache = new Dictionary< string, MethodInfo >();

    /// <summary>
    /// Disposing the BinaryWriter at the end of the using block also closes oStream, so the caller
    /// cannot use that stream afterwards.
    /// </summary>
    public static void Serialize<T>(Stream oStream, T model) where T : class {
        using (BinaryWriter bw = new BinaryWriter(oStream)) {
            bw.WriteObject<T>(model);
        }
    }

    /// <summary>
    /// Reads one root object of type T from the current position, and disposing the reader closes
    /// oStream. If T is not one of the names ReadObject recognises, an ArgumentException is thrown
    /// before anything is read.
    /// </summary>
    public static T Deserialize<T>(Stream oStream) where T : class {
        T res;
        using (BinaryReader br = new BinaryReader(oStream)) {
            res = br.ReadObject<T>();
        }

        return res;
    }

    #region ValnotecModelDataContainer
    /// <summary>
    /// Writes a 4-byte flag (0 for null, 1 for present) and then the fields in the order
    /// ReadValnotecModelDataContainer expects. Inserting, removing or reordering a field here
    /// without the same change in the reader shifts every later byte and corrupts the rest of the
    /// read.
    /// </summary>
    static private void Write(this BinaryWriter w, ValnotecModelDataContainer o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        Write(w, o.m_sActiveScene);
        WriteSimple(w, o.m_oSunDirection);
        Write(w, o.m_oScenes);
        Write(w, o.m_oMonuments);
        Write(w, o.m_oDefinitions);
        Write(w, o.m_oLayers);
        Write(w, o.m_oTextures);
        Write(w, o.m_oMaterials);
        w.Write(o.m_nScale);
        // m_nUnits goes through the Enum overload, so it is stored as its member name rather than
        // its number, and renaming a member makes older data fail to parse.
        Write(w, o.m_nUnits);
        Write(w, o.m_oBoundingBox);
    }

    /// <summary>
    /// Any nonzero flag counts as present, not only 1. The sun direction is read as a float array,
    /// so the writer must produce four bytes per element for the counts to line up.
    /// </summary>
    static private ValnotecModelDataContainer ReadValnotecModelDataContainer(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecModelDataContainer();
        o.m_sActiveScene = ReadString(r);
        o.m_oSunDirection = ReadSimpleArray<float>(r); 
        o.m_oScenes = ReadList<ValnotecScene>(r);
        o.m_oMonuments = ReadList<ValnotecMonument>(r);
        o.m_oDefinitions = ReadList<ValnotecComponentDefinition>(r);
        o.m_oLayers = ReadList<ValnotecLayer>(r);
        o.m_oTextures = ReadList<ValnotecTexture>(r);
        o.m_oMaterials = ReadList<ValnotecMaterial>(r);
        o.m_nScale = r.ReadSingle();
        o.m_nUnits = r.ReadEnum<VALNOTEC_UNITS>();
        // ReadObject dispatches back to ReadValnotecBoundingBox, which matches the direct Write
        // call in the writer byte for byte.
        o.m_oBoundingBox = r.ReadObject<ValnotecBoundingBox>();

        return o;
    }
    #endregion

    #region ValnotecBoundingBox
    /// <summary>
    /// With a three-element float center, the record takes 32 bytes: 4 for the flag, 4 for the
    /// count, 12 for the center, then 12 for width, height and depth.
    /// </summary>
    static private void Write(this BinaryWriter w, ValnotecBoundingBox o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        WriteSimple(w, o.m_oCenter);
        w.Write(o.m_nWidth);
        w.Write(o.m_nHeight);
        w.Write(o.m_nDepth);
    }

    static private ValnotecBoundingBox ReadValnotecBoundingBox(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecBoundingBox();
        o.m_oCenter = ReadSimpleArray<float>(r); 
        o.m_nWidth = r.ReadSingle();
        o.m_nHeight = r.ReadSingle();
        o.m_nDepth = r.ReadSingle();

        return o;
    }
    #endregion

    #region ValnotecLayer
    static private void Write(this BinaryWriter w, ValnotecLayer o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        w.Write(o.m_nEntityID);
        Write(w, o.m_sEntityName);
        w.Write(o.m_bVisible);
        Write(w, o.m_oDefinitions);
        Write(w, o.m_oComponents);
    }

    static private ValnotecLayer ReadValnotecLayer(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecLayer();
        o.m_nEntityID = r.ReadInt32();
        o.m_sEntityName = ReadString(r); 
        o.m_bVisible = r.ReadBoolean();
        o.m_oDefinitions = ReadList<ValnotecComponentDefinition>(r);
        o.m_oComponents = ReadList<ValnotecComponentReference>(r);

        return o;
    }
    #endregion

    #region ValnotecComponentDefinition
    static private void Write(this BinaryWriter w, ValnotecComponentDefinition o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        w.Write(o.m_nEntityID);
        Write(w, o.m_sEntityName);
        Write(w, o.m_oComponentReferences);
        Write(w, o.m_oFaces);
        // The front and back materials are stored as plain numbers with no presence flag, and the
        // reader takes them with ReadInt32, so they must go out as 4-byte integers.
        w.Write(o.m_oMaterialFront);
        w.Write(o.m_oMaterialBack);
    }

    static private ValnotecComponentDefinition ReadValnotecComponentDefinition(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecComponentDefinition();
        o.m_nEntityID = r.ReadInt32();
        o.m_sEntityName = ReadString(r); 
        o.m_oComponentReferences = ReadList<ValnotecComponentReference>(r);
        o.m_oFaces = ReadList<ValnotecFace>(r);
        o.m_oMaterialFront = r.ReadInt32();
        o.m_oMaterialBack = r.ReadInt32();

        return o;
    }
    #endregion

    #region ValnotecComponentReference
    static private void Write(this BinaryWriter w, ValnotecComponentReference o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        w.Write(o.EntityID);
        w.Write(o.m_nDefinitionID);
        w.Write(o.m_nLayerID);
        Write(w, o.m_sName);
        w.Write(o.m_bHidden);
        // The transform and flip arrays are written with WriteSimple but read back as byte arrays.
        // Because the prefix is an element count, this pairing only lines up when the arrays hold
        // bytes.
        WriteSimple(w, o.m_sTransform);
        WriteSimple(w, o.m_sFlipArray);
        w.Write(o.m_oValnotecMaterial);
    }

    static private ValnotecComponentReference ReadValnotecComponentReference(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecComponentReference();
        o.EntityID = r.ReadInt32();
        o.m_nDefinitionID = r.ReadInt32();
        o.m_nLayerID = r.ReadInt32();
        o.m_sName = ReadString(r); 
        o.m_bHidden = r.ReadBoolean();
        o.m_sTransform = ReadSimpleArray<byte>(r); 
        o.m_sFlipArray = ReadSimpleArray<byte>(r); 
        o.m_oValnotecMaterial = r.ReadInt32();

        return o;
    }
    #endregion

    #region ValnotecFace
    /// <summary>
    /// The face geometry arrays (points, normals, both UV sets and indices) go out as raw blocks
    /// after their counts and come back as byte arrays, and these methods do no decoding of them.
    /// </summary>
    static private void Write(this BinaryWriter w, ValnotecFace o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        w.Write(o.m_nEntityID);
        w.Write(o.m_oMaterialFront);
        w.Write(o.m_oMaterialBack);
        w.Write(o.m_bHidden);
        WriteSimple(w, o.m_sPoints);
        WriteSimple(w, o.m_sNormals);
        WriteSimple(w, o.m_sUvFront);
        WriteSimple(w, o.m_sUvBack);
        WriteSimple(w, o.m_sIndices);
    }

    static private ValnotecFace ReadValnotecFace(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecFace();
        o.m_nEntityID = r.ReadInt32();
        o.m_oMaterialFront = r.ReadInt32();
        o.m_oMaterialBack = r.ReadInt32();
        o.m_bHidden = r.ReadBoolean();
        o.m_sPoints = ReadSimpleArray<byte>(r); 
        o.m_sNormals = ReadSimpleArray<byte>(r); 
        o.m_sUvFront = ReadSimpleArray<byte>(r); 
        o.m_sUvBack = ReadSimpleArray<byte>(r); 
        o.m_sIndices = ReadSimpleArray<byte>(r); 

        return o;
    }
    #endregion

    #region ValnotecEdge
    static private void Write(this BinaryWriter w, ValnotecEdge o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        w.Write(o.m_nEntityID);
        WriteSimple(w, o.m_sPoints);
    }

    static private ValnotecEdge ReadValnotecEdge(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecEdge();
        o.m_nEntityID = r.ReadInt32();
        o.m_sPoints = ReadSimpleArray<byte>(r); 

        return o;
    }
    #endregion

    #region ValnotecEntity
    /// <summary>
    /// The entity's type is stored by name, and the face and the edge each carry their own presence
    /// flag, so either or both may be null.
    /// </summary>
    static private void Write(this BinaryWriter w, ValnotecEntity o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        w.Write(o.EntityID);
        Write(w, o.myType);
        Write(w, o.mFace);
        Write(w, o.mEdge);
    }

    static private ValnotecEntity ReadValnotecEntity(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecEntity();
        o.EntityID = r.ReadInt32();
        o.myType = r.ReadEnum<ValnotecEntity.eType>();
        o.mFace = ReadValnotecFace(r);
        o.mEdge = ReadValnotecEdge(r);

        return o;
    }
    #endregion

    #region ValnotecEntities
    static private void Write(this BinaryWriter w, ValnotecEntities o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        Write(w, o.mEntities);
    }

    static private ValnotecEntities ReadValnotecEntities(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecEntities();
        o.mEntities = ReadList<ValnotecEntity>(r);

        return o;
    }
    #endregion

    #region ValnotecMonument
    /// <summary>
    /// The monument type goes first as an enum name with no presence flag. The position and
    /// rotation follow as nested records, each with its own flag.
    /// </summary>
    static private void Write(this BinaryWriter w, ValnotecMonument o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        Write(w, o.m_MonumentType);
        Write(w, o.m_PositionVector);
        Write(w, o.m_PositionQuaternion);
    }

    static private ValnotecMonument ReadValnotecMonument(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecMonument();
        o.m_MonumentType = r.ReadEnum<ValnotecMonument.MonumentType>();
        o.m_PositionVector = ReadVector3Data(r);
        o.m_PositionQuaternion = ReadQuaternionData(r);

        return o;
    }
    #endregion

    #region Vector3Data
    /// <summary>
    /// A present vector takes 16 bytes: a flag of 1, then x, y and z as 4-byte floats. A null
    /// vector is only the 4-byte 0.
    /// </summary>
    static private void Write(this BinaryWriter w, Vector3Data o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        w.Write(o.x);
        w.Write(o.y);
        w.Write(o.z);
    }

    static private Vector3Data ReadVector3Data(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new Vector3Data();
        o.x = r.ReadSingle();
        o.y = r.ReadSingle();
        o.z = r.ReadSingle();

        return o;
    }
    #endregion

    #region QuaternionData
    static private void Write(this BinaryWriter w, QuaternionData o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        w.Write(o.x);
        w.Write(o.y);
        w.Write(o.z);
        w.Write(o.w);
    }

    static private QuaternionData ReadQuaternionData(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new QuaternionData();
        o.x = r.ReadSingle();
        o.y = r.ReadSingle();
        o.z = r.ReadSingle();
        o.w = r.ReadSingle();

        return o;
    }
    #endregion

    #region ValnotecScene
    /// <summary>
    /// Writes the label as a nullable string, the camera as a flagless CameraData, the inactive
    /// layer names as a list of nullable strings, then the hidden entity records and two one-byte
    /// booleans.
    /// </summary>
    static private void Write(this BinaryWriter w, ValnotecScene o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        w.Write(o.EntityID);
        Write(w, o.Label);
        Write(w, o.m_Camera);
        Write(w, o.InactiveLayers);
        Write(w, o.HiddenEntities);
        w.Write(o.UseHiddenLayers);
        w.Write(o.UseHiddenEntities);
    }

    static private ValnotecScene ReadValnotecScene(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecScene();
        o.EntityID = r.ReadInt32();
        o.Label = ReadString(r); 
        o.m_Camera = ReadCameraData(r);
        o.InactiveLayers = ReadList<string>(r);
        o.HiddenEntities = ReadList<ValnotecEntity>(r);
        o.UseHiddenLayers = r.ReadBoolean();
        o.UseHiddenEntities = r.ReadBoolean();

        return o;
    }
    #endregion

    #region CameraData
    /// <summary>
    /// Unlike the other records, this one has no presence flag, so o must not be null and the
    /// reader always builds a new CameraData. Each of the three vectors still has its own flag, so
    /// a camera takes between 12 and 48 bytes.
    /// </summary>
    static private void Write(this BinaryWriter w, CameraData o) {
        Write(w, o.m_Eye);
        Write(w, o.m_Target);
        Write(w, o.m_Up);
    }

    static private CameraData ReadCameraData(this BinaryReader r) {
        return new CameraData() {
            m_Eye = ReadVector3Data(r),
            m_Target = ReadVector3Data(r),
            m_Up = ReadVector3Data(r)
        };
    }
    #endregion

    #region ValnotecMaterial
    static private void Write(this BinaryWriter w, ValnotecMaterial o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        w.Write(o.m_nMaterialIdx);
        Write(w, o.m_sType);
        Write(w, o.m_sName);
        w.Write(o.m_bUseAlpha);
        w.Write(o.m_fWidth);
        w.Write(o.m_fHeight);
        w.Write(o.m_fAlpha);
        Write(w, o.m_sMaterial);
    }

    static private ValnotecMaterial ReadValnotecMaterial(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecMaterial();
        o.m_nMaterialIdx = r.ReadInt32();
        o.m_sType = ReadString(r); 
        o.m_sName = ReadString(r); 
        o.m_bUseAlpha = r.ReadBoolean();
        o.m_fWidth = r.ReadSingle();
        o.m_fHeight = r.ReadSingle();
        o.m_fAlpha = r.ReadSingle();
        o.m_sMaterial = ReadString(r); 

        return o;
    }
    #endregion

    #region ValnotecTexture
    static private void Write(this BinaryWriter w, ValnotecTexture o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        w.Write(o.m_nEntityID);
        Write(w, o.m_sName);
        Write(w, o.m_sFilename);
        w.Write(o.m_bNewTexture);
    }

    static private ValnotecTexture ReadValnotecTexture(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnotecTexture();
        o.m_nEntityID = r.ReadInt32();
        o.m_sName = ReadString(r); 
        o.m_sFilename = ReadString(r); 
        o.m_bNewTexture = r.ReadBoolean();

        return o;
    }
    #endregion

    #region ValnoTecScenes
    /// <summary>
    /// The name differs from ValnotecScene only by letter case. ReadObject compares names
    /// case-sensitively, so each type still reaches its own reader.
    /// </summary>
    static private void Write(this BinaryWriter w, ValnoTecScenes o) {
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        Write(w, o.m_oSceneNames);
        Write(w, o.m_sActiveScene);
    }

    static private ValnoTecScenes ReadValnoTecScenes(this BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        var o = new ValnoTecScenes();
        o.m_oSceneNames = ReadList<string>(r);
        o.m_sActiveScene = ReadString(r); 

        return o;
    }
    #endregion


    // Writing util
    // String
    static private void Write(BinaryWriter w, string o) {
        // Strings get their own flag before BinaryWriter's length-prefixed UTF-8 text, so a null
        // string comes back as null. This overload is not an extension method, but WriteObject
        // still finds it because reflection matches only the parameter types.
        w.Write((o == null) ? 0 : 1);
        if (o == null) return;

        w.Write(o);
    }

    static private string ReadString(BinaryReader r) {
        if (r.ReadInt32() == 0) return null;

        return r.ReadString();
    }

    // Enum
    static private void Write(this BinaryWriter w, Enum e) {
        // The name is written in BinaryWriter's plain string format without a presence flag. The
        // value must be a defined member, since GetName returns null for any other number.
        w.Write(Enum.GetName(e.GetType(), e));
    }

    /// <summary>
    /// Enum.Parse throws ArgumentException when the stored name is not a member of T, for example
    /// after a member was renamed.
    /// </summary>
    static private T ReadEnum<T>(this BinaryReader r) {
        string name = r.ReadString();
        return (T)Enum.Parse(typeof(T), name);
    }

    // Array
    static private void WriteSimple<T>(this BinaryWriter w, T[] a) {
        // The prefix is the element count, not the byte count. A float[3] writes 3 and then 12
        // bytes, while null writes -1 and nothing else.
        w.Write((a != null) ? a.Length : -1);
        if (a == null) return;

        if (a is int[] || a is float[]) {
            var data = new byte[a.Length*4];
            // BlockCopy copies the in-memory representation, so ints and floats are stored in the
            // machine's native byte order.
            Buffer.BlockCopy(a, 0, data, 0, data.Length);
            w.Write(data);
        } else if (a is byte[]) {
            w.Write(a as byte[]);
        } else {
            throw new ArgumentException(string.Format("{0} must be int, float, or byte", typeof(T).Name));
        }
    }

    /// <summary>
    /// Object arrays use the same -1 null marker, followed by each element's own record written
    /// through WriteObject.
    /// </summary>
    static private void Write<T>(this BinaryWriter w, T[] a) where T : class {
        w.Write((a != null) ? a.Length : -1);
        if (a == null) return;

        foreach(var i in a) {
            w.WriteObject<T>(i);
        }
    }

    // Count
    static private int ReadCount(BinaryReader r, int elementSize) {
        // -1 is the null marker and 0 an empty collection. Anything below -1 cannot come from the
        // writers and is rejected.
        int count = r.ReadInt32();
        if (count < -1) {
            throw new IOException(string.Format("Invalid element count {0}", count));
        }

        Stream s = r.BaseStream;
        // elementSize is the smallest number of bytes one element can occupy, and the product is
        // taken as long so a huge count cannot overflow. For example, a list count of 1,000,000
        // with elementSize 4 needs at least 4,000,000 bytes left. Streams that cannot seek skip
        // this check.
        if (count > 0 && s.CanSeek && (long)count * elementSize > s.Length - s.Position) {
            throw new EndOfStreamException(string.Format("Element count {0} exceeds remaining stream data", count));
        }
        return count;
    }

    // Array
    static private T[] ReadSimpleArray<T>(this BinaryReader r) {
        // Only int and float count as four bytes each. Every other T is checked at one byte per
        // element, including unsupported types, before the type test below throws.
        int elementSize = (typeof(T) == typeof(int) || typeof(T) == typeof(float)) ? 4 : 1;
        int count = ReadCount(r, elementSize);
        if (count == -1) return null;
        T[] a = new T[count];

        if (a is int[] || a is float[]) {
            var data = r.ReadBytes(a.Length*4);
            // The bytes are copied back in native order to match the BlockCopy in WriteSimple, so
            // the values come out right only on a machine with the same byte order as the writer.
            Buffer.BlockCopy(data, 0, a, 0, data.Length);
        } else if (a is byte[]) {
            var buf = a as byte[];
            // Stream.Read may return fewer bytes than asked for, so the loop keeps reading until
            // count bytes arrive and throws EndOfStreamException if the stream ends first.
            for (int n = 0, got; n < count; n += got) {
                got = r.Read(buf, n, count - n);
                if (got == 0) throw new EndOfStreamException();
            }
        } else {
            throw new ArgumentException(string.Format("{0} should be int, float or byte", typeof(T).Name));
        }
        return a;
    }

    static private T[] ReadObjectArray<T>(this BinaryReader r) where T : class {
        // Every object record starts with at least a 4-byte int, which is why 4 is used as the
        // minimum size per element.
        int count = ReadCount(r, 4);
        if (count == -1) return null;
        T[] a = new T[count];

        for (int i = 0; i < count; i++) {
            a[i] = r.ReadObject<T>();
        }
        return a;
    }

    // List
    static private void Write<T>(this BinaryWriter w, List<T> l) where T : class {
        // Lists use the same layout as object arrays, so a list and an array of the same elements
        // produce identical bytes.
        w.Write((l != null) ? l.Count : -1);
        if (l == null) return;

        foreach(var i in l) {
            w.WriteObject<T>(i);
        }
    }

    static private List<T> ReadList<T>(this BinaryReader r) where T : class {
        int count = ReadCount(r, 4);
        if (count == -1) return null;
        // The capacity comes from count, which on seekable streams ReadCount has already bounded
        // by the remaining data.
        var l = new List<T>(count);

        for (int i = 0; i < count; i++) {
            l.Add(r.ReadObject<T>());
        }
        return l;
    }
   
    // Object
    static private void WriteObject<T>(this BinaryWriter w, T o) where T : class {
        MethodInfo m = null;
        // typeof(T) is the static type at the call site, not the runtime type of o, so an object
        // is written by the overload for T.
        if (!_writeCache.TryGetValue(typeof(T).FullName, out m)) {
            m = typeof(ValnoTecSerializer).GetMethod("Write",BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(BinaryWriter), typeof(T) }, null);
            _writeCache[typeof(T).FullName] = m;
        }

        if (m == null) {
            throw new ArgumentException(string.Format("Type {0} is invalid", typeof(T).Name));
        }
        // Invoke wraps any exception thrown inside the Write overload in a
        // TargetInvocationException, so callers of Serialize see that wrapper rather than the
        // original exception.
        m.Invoke(null, new object[] { w, o });
    }

    static private T ReadObject<T>(this BinaryReader r) where T : class {
        // Dispatch uses the short name without the namespace, so the string comparisons below must
        // track the record type names exactly.
        string typename = typeof(T).Name;
        if (typename == "String" || typename == "string") {
            return ReadString(r) as T;
        }
        if (typename == "ValnotecBoundingBox") return r.ReadValnotecBoundingBox() as T;
        if (typename == "ValnotecComponentDefinition") return r.ReadValnotecComponentDefinition() as T;
        if (typename == "ValnotecComponentReference") return r.ReadValnotecComponentReference() as T;
        if (typename == "ValnotecEdge") return r.ReadValnotecEdge() as T;
        if (typename == "ValnotecEntities") return r.ReadValnotecEntities() as T;
        if (typename == "ValnotecEntity") return r.ReadValnotecEntity() as T;
        if (typename == "ValnotecFace") return r.ReadValnotecFace() as T;
        if (typename == "ValnotecLayer") return r.ReadValnotecLayer() as T;
        if (typename == "ValnotecMaterial") return r.ReadValnotecMaterial() as T;
        if (typename == "ValnotecModelDataContainer") return r.ReadValnotecModelDataContainer() as T;
        if (typename == "ValnotecMonument") return r.ReadValnotecMonument() as T;
        if (typename == "ValnotecScene") return r.ReadValnotecScene() as T;
        if (typename == "ValnoTecScenes") return r.ReadValnoTecScenes() as T;
        if (typename == "ValnotecTexture") return r.ReadValnotecTexture() as T;
        // CameraData has no presence flag, so this branch returns a new object rather than null.
        if (typename == "CameraData") return r.ReadCameraData() as T;
        if (typename == "Vector3Data") return r.ReadVector3Data() as T;
        if (typename == "QuaternionData") return r.ReadQuaternionData() as T;

        // No bytes have been consumed when this is reached, so the stream position is unchanged
        // when an unknown type is requested.
        throw new ArgumentException(string.Format("Type {0} is invalid", typeof(T).Name));
    }
}
