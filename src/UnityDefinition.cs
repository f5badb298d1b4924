/*
 * Turns the faces of a component definition into Unity meshes and materials. Load passes each face
 * to _LoadFace, which parses its point, normal, UV and index strings, registers its materials
 * through _ParseMaterial, and appends the data to the last vertex bucket, opening a new bucket
 * when MaxPoints would be exceeded. The lists m_oPoints, m_oNormals and m_oUvS, and the
 * per-material index lists, share bucket positions, so bucket i of each becomes mesh i in
 * _BuildMesh, with one submesh per material Index. GetMesh and GetMaterials cache their output
 * until it is cleared, and ReloadFaces rebuilds all buffers from the stored faces, leaving out
 * hidden ones.
 */
using System.Collections.Generic;
using UnityEngine;

public partial class UnityDefinition
{
    /// <summary>
    /// Vertex buckets: each inner list holds the vertices of one output mesh, and normals and UVs
    /// are appended bucket for bucket alongside it.
    /// </summary>
    protected List<List<Vector3>> m_oPoints = new List<List<Vector3>>();
    protected List<List<Vector3>> m_oNormals = new List<List<Vector3>>();
    protected List<List<Vector2>> m_oUvS = new List<List<Vector2>>();
    /// <summary>
    /// Per material name, one triangle index list per bucket; the indices are local to the matching
    /// m_oPoints bucket.
    /// </summary>
    protected Dictionary<string, List<List<int>>> m_oIndices = new Dictionary<string, List<List<int>>>();
    /// <summary>
    /// Filled by DecimateImplementation; while it has entries, _BuildMesh returns no meshes.
    /// </summary>
    protected List<Vector3> decimatedPoints = new List<Vector3>();
    protected List<Vector2> decimatedUvs = new List<Vector2>();
    protected Dictionary<string, List<int>> decimatedIndices = new Dictionary<string, List<int>>();
    /// <summary>
    /// Keyed by material name; each entry's Index is the entry count at insertion, which is its
    /// submesh slot and its position in the GetMaterials array.
    /// </summary>
    protected Dictionary<string, UnityMaterial> m_oMaterials = new Dictionary<string, UnityMaterial>();
    public List<ValnotecComponentReference> m_oReferences = new List<ValnotecComponentReference>();
    protected List<ValnotecFace> m_oFaces = new List<ValnotecFace>();
    /// <summary>
    /// Stops the same face object from being stored twice in m_oFaces during initial loading.
    /// </summary>
    private HashSet<ValnotecFace> m_oFacesAdded = new HashSet<ValnotecFace>();

    // Cached
    protected List<Mesh> m_oCachedMesh = null;
    /// <summary>
    /// Together with m_oCachedMesh, filled lazily by GetMaterials and GetMesh; setting either to
    /// null forces a rebuild on the next call.
    /// </summary>
    protected Material[] m_oCachedMaterials = null;

    /// <summary>
    /// Stands in for material id -1; its name "Default" makes _ParseMaterial register the plain
    /// white Default entry.
    /// </summary>
    protected static readonly ValnotecMaterial m_oDefaultMaterial = new ValnotecMaterial()
    {
        m_sName = "Default",
        m_bUseAlpha = false,
        m_sType = null
    };

    public int m_nEntityID;
    public string m_sName;
    public bool HasTransparentMaterial = false;
    /// <summary>
    /// Set by DecimateImplementation as the tolerance used to merge vertices.
    /// </summary>
    protected float accuracy = 0.0f;
    private ValnoTecModel suModel;
    /// <summary>
    /// Used both as the capacity of new buckets and as the threshold at which _LoadFace opens a new
    /// bucket.
    /// </summary>
    public const int MaxPoints = 65000;    // must be lower than 65535

    /// <summary>
    /// Registers Default first so it takes Index 0, and opens an empty first bucket in each vertex
    /// list so _LoadFace always has a last bucket to append to.
    /// </summary>
    public UnityDefinition(int nEntityID, string sName, ValnoTecModel model)
    {
        m_nEntityID = nEntityID;
        m_sName = sName;
        suModel = model;

        _ParseMaterial(m_oDefaultMaterial);
        m_oPoints.Add(new List<Vector3>(MaxPoints));
        m_oNormals.Add(new List<Vector3>(MaxPoints));
        m_oUvS.Add(new List<Vector2>(MaxPoints));
    }

    public void OutputDebug()
    {
        UnityEngine.Debug.Log("Unity Definition name is : " + m_sName + " with ID: " + m_nEntityID);
        // Logs the number of buckets, not the number of vertices; GetVertexCount gives the vertex
        // total.
        UnityEngine.Debug.Log("Unity Definition vertex size is: " + m_oPoints.Count);
    }

    /// <summary>
    /// Sums the sizes of all buckets, e.g. buckets of 65000 and 120 vertices give 65120.
    /// </summary>
    public int GetVertexCount()
    {
        int count = 0;
        foreach (var pointsCollection in m_oPoints)
        {
            count += pointsCollection.Count;
        }
        return count;
    }

    /// <summary>
    /// Builds one string from the UVs of every bucket in order, each written as " x, y |".
    /// </summary>
    public string GetUVs()
    {
        string uvs = string.Empty;

        foreach (var list in m_oUvS)
        {
            foreach (var value in list)
            {
                uvs += " " + value.x + ", " + value.y + " |";
            }
        }

        return uvs;
    }

    /// <summary>
    /// Faces with null points are skipped and never stored, and the first face that fails ends
    /// loading and returns its result. Once every face is in, the buffers are trimmed and the
    /// component references are appended. Any exception becomes a failed Result.
    /// </summary>
    public virtual Brimeto.Core.Result Load(ValnotecComponentDefinition oValnotecDefinition)
    {

        try
        {
            // Reserves capacity only; the faces themselves are appended inside _LoadFace.
            m_oFaces.Capacity = oValnotecDefinition.m_oFaces.Count;

            foreach (var oValnotecFace in oValnotecDefinition.m_oFaces)
            {
                if (oValnotecFace.m_sPoints == null)
                {
                    continue;
                }

                var result = _LoadFace(oValnotecFace, true);
                if (result.Failed())
                {
                    return result;
                }

            }

            TrimFacePoints();

            m_oReferences.Capacity = oValnotecDefinition.m_oComponentReferences.Count;
            m_oReferences.AddRange(oValnotecDefinition.m_oComponentReferences);
            return Brimeto.Core.Result.Success;
        }
        catch (System.Exception e)
        {
            return Brimeto.Core.Result.FromException(e);
        }
    }

    /// <summary>
    /// Merges vertices whose MeshLOD.IndexedVertex keys compare equal at the given accuracy. Each
    /// new key gets the next merged index, and remapTable records which merged index every vertex
    /// maps to, counted across all buckets. decimatedPoints then receives one position per distinct
    /// key, in the dictionary's enumeration order.
    /// </summary>
    public void DecimateImplementation(float accuracy)
    {
        this.accuracy = accuracy;
        int totalPoints = 0;
        foreach (var pointsCollection in m_oPoints)
        {
            totalPoints += pointsCollection.Count;
        }
        // Positions run across all buckets, so the bucket boundaries play no part in the mapping.
        int[] remapTable = new int[totalPoints]; // For every vert we have, give it a mapping of where it eventually is.
        Dictionary<MeshLOD.IndexedVertex, int> vertexToIndex = new Dictionary<MeshLOD.IndexedVertex, int>();
        int processingIndex = 0;
        int indexedVertices = 0;

        // Build a mapping of vertices that are within tolarance to their eventual voxel index
        foreach (var pointsCollection in m_oPoints)
            foreach (var point in pointsCollection)
            {
                MeshLOD.IndexedVertex iv = new MeshLOD.IndexedVertex(point.x, point.y, point.z, accuracy);
                
                int mappedTo = -1; 
                // E.g. for points P0, P1 and P2 where P2 has the same key as P0, remapTable
                // becomes [0, 1, 0] and indexedVertices ends at 2.
                if (!vertexToIndex.TryGetValue (iv, out mappedTo))
                {
                    vertexToIndex.Add(iv, indexedVertices);
                    remapTable[processingIndex] = indexedVertices;
                    indexedVertices++;
                }
                else
                {
                    remapTable[processingIndex] = mappedTo;
                }

                processingIndex++;
            }

        // Build the indexed vertex array
        decimatedPoints.Clear();

        processingIndex = 0;

        foreach (var key in vertexToIndex.Keys)
        {
            Vector3 approx = key.GetOriginalApproximation();
            decimatedPoints.Add(approx);

            processingIndex++;
        }


        decimatedIndices.Clear();
    }

    /// <summary>
    /// Unhides every stored face and drops both caches; the vertex buffers stay as they are, so
    /// faces skipped while hidden reach built meshes only after ReloadFaces.
    /// </summary>
    public void SetAllFacesVisible()
    {
        foreach (var item in m_oFaces)
        {
            item.m_bHidden = false;
        }

        m_oCachedMesh = null;
        m_oCachedMaterials = null;
    }

    /// <summary>
    /// Marks every stored face with this entity ID as hidden. This only takes effect once
    /// ReloadFaces rebuilds the buffers and the mesh cache is rebuilt.
    /// </summary>
    public void SetFaceHidden(int entityID)
    {
        var foundFaces = m_oFaces.FindAll(p => p.m_nEntityID == entityID);
        foreach (var item in foundFaces)
        {
            item.m_bHidden = true;
        }
    }

    /// <summary>
    /// Passes initialLoad as false, so the faces are neither entered in the model's entity map
    /// again nor added to m_oFaces again. Caches are not cleared here.
    /// </summary>
    public void ReloadFaces()
    {
        m_oPoints = new List<List<Vector3>>();
        m_oPoints.Add(new List<Vector3>(MaxPoints));

        m_oNormals = new List<List<Vector3>>();
        m_oNormals.Add(new List<Vector3>(MaxPoints));

        m_oUvS = new List<List<Vector2>>();
        m_oUvS.Add(new List<Vector2>(MaxPoints));

        m_oIndices = new Dictionary<string, List<List<int>>>();

        m_oMaterials = new Dictionary<string, UnityMaterial>();
        // Registering Default first again keeps it at Index 0, as in the constructor.
        _ParseMaterial(m_oDefaultMaterial);

        foreach (var oValnotecFace in m_oFaces)
        {
            var result = _LoadFace(oValnotecFace, false);
        }

        TrimFacePoints();
    }

    /// <summary>
    /// TrimExcess releases the MaxPoints-sized capacity that was reserved when each bucket and
    /// index list was created.
    /// </summary>
    protected void TrimFacePoints()
    {
        foreach (var pointsCollection in m_oPoints)
        {
            pointsCollection.TrimExcess();
        }
        foreach (var normalsCollection in m_oNormals)
        {
            normalsCollection.TrimExcess();
        }
        foreach (var uvsCollection in m_oUvS)
        {
            uvsCollection.TrimExcess();
        }
        foreach (var materialIndices in m_oIndices.Values)
        {
            foreach (var indices in materialIndices)
            {
                indices.TrimExcess();
            }
        }
    }

    /// <summary>
    /// With initialLoad set, the face's entity ID is first entered in the model's entity map,
    /// logging an error if the ID is already mapped, and the face is stored once in m_oFaces. Each
    /// side that has a material gets its own copy of the vertices: the front copy first, then the
    /// back copy with negated normals and opposite winding. Vertex data appended before a later
    /// failure stays in the buffers.
    /// </summary>
    protected virtual Brimeto.Core.Result _LoadFace(ValnotecFace oValnotecFace, bool initialLoad = true)
    {
        try
        {
            if (initialLoad)
            {
                UnityDefinition foundDefinition = null;
                // TryGetValue leaves the out value null for an absent ID, so the null check below
                // covers the not-found case.
                suModel.m_oEntitiesInDefinitions.TryGetValue(oValnotecFace.m_nEntityID, out foundDefinition);
                if (foundDefinition == null)
                {
                    suModel.m_oEntitiesInDefinitions.Add(oValnotecFace.m_nEntityID, this);
                }
                else
                {
                    UnityEngine.Debug.LogError("Duplication of face entity ID found: " + oValnotecFace.m_nEntityID);
                }
                if (!m_oFacesAdded.Contains(oValnotecFace))
                {
                    m_oFaces.Add(oValnotecFace);
                    m_oFacesAdded.Add(oValnotecFace);
                }
            }

            // A hidden face is still stored above, so ReloadFaces can include it once it is
            // unhidden.
            if (oValnotecFace.m_bHidden)
            {
                UnityEngine.Debug.Log("Hidden Face detected");
                return Brimeto.Core.Result.Success;
            }
            // Offset that turns the face's local indices into bucket indices; it is reset to 0
            // when a new bucket is opened below.
            int nPointStart = m_oPoints[m_oPoints.Count - 1].Count;

            // 2. Parse Materials
            ValnotecMaterial oMatFront = null;
            ValnotecMaterial oMatBack = null;

            // An id of -1 gives m_oDefaultMaterial; any other id is fetched from the model and
            // registered. A side whose material comes back null gets no vertices or triangles.
            _ParseMaterial(oValnotecFace.m_oMaterialFront, out oMatFront);
            _ParseMaterial(oValnotecFace.m_oMaterialBack, out oMatBack);

            // 3. Parse Points
            int numVertsToAdd = 0;
            bool seperateMesh = false;
            List<Vector3> points = ParseUtils.ParseVector3(oValnotecFace.m_sPoints);
            // One copy of the points is counted per side, e.g. a 4-point face with both materials
            // needs 8 slots.
            if (oMatFront != null)
                numVertsToAdd += points.Count;
            if (oMatBack != null)
                numVertsToAdd += points.Count;
            // storing points - allocate a new mesh, if the max size is exceeded:
            if (m_oPoints[m_oPoints.Count - 1].Count + numVertsToAdd > MaxPoints)
            {
                seperateMesh = true;
                nPointStart = 0;
                m_oPoints.Add(new List<Vector3>(MaxPoints)); // create vertex collection
            }
            if (oMatFront != null)
                m_oPoints[m_oPoints.Count - 1].AddRange(points);
            if (oMatBack != null)
                m_oPoints[m_oPoints.Count - 1].AddRange(points);

            // 4. Parse Normals
            List<Vector3> normals = ParseUtils.ParseVector3(oValnotecFace.m_sNormals);

            // Normals open their new bucket together with points, so bucket i lines up across the
            // lists.
            if (seperateMesh)
            {
                m_oNormals.Add(new List<Vector3>(MaxPoints));
            }
            if (oMatFront != null)
                m_oNormals[m_oNormals.Count - 1].AddRange(normals);
            // The back copy's normals are negated so that they point to the other side.
            if (oMatBack != null)
            {
                for (int i = 0; i < normals.Count; ++i)
                {
                    m_oNormals[m_oNormals.Count - 1].Add(-normals[i]);
                }
            }

            // 5. Parse UVs
            if (oMatFront != null)
            {
                if (seperateMesh)
                {
                    m_oUvS.Add(new List<Vector2>(MaxPoints));
                }
                // Missing UV data is padded with one zero vector per point, keeping the UV count
                // equal to the vertex count.
                if (!ArrayHelper.IsNullOrEmpty(oValnotecFace.m_sUvFront))
                {
                    List<Vector2> uvs = ParseUtils.ParseVector2(oValnotecFace.m_sUvFront);
                    m_oUvS[m_oUvS.Count - 1].AddRange(uvs);
                }
                else
                {
                    for (int i = 0; i < points.Count; ++i)
                    {
                        m_oUvS[m_oUvS.Count - 1].Add(Vector2.zero);
                    }
                }
            }
            if (oMatBack != null)
            {
                if (!ArrayHelper.IsNullOrEmpty(oValnotecFace.m_sUvBack))
                {
                    List<Vector2> uvs = ParseUtils.ParseVector2(oValnotecFace.m_sUvBack);
                    m_oUvS[m_oUvS.Count - 1].AddRange(uvs);
                }
                else
                {
                    for (int i = 0; i < points.Count; ++i)
                    {
                        m_oUvS[m_oUvS.Count - 1].Add(Vector2.zero);
                    }
                }
            }

            // 6. Parse Indices
            int[] indices = ParseUtils.ParseIntegers(oValnotecFace.m_sIndices);

            // Triangles are read as consecutive triples of indices.
            if (indices.Length % 3 != 0)
            {
                return new Brimeto.Core.Result(-1, "Index count is not a multiple of 3");
            }

            // Back-side indices are shifted past the front copy, e.g. a 4-point face with both
            // sides has its back vertices at nPointStart+4 to nPointStart+7.
            int indexOffset = (oMatFront != null) ? points.Count : 0;
            for (int i = 0; i < indices.Length; i += 3)
            {
                int a = indices[i + 0] + nPointStart;
                int b = indices[i + 1] + nPointStart;
                int c = indices[i + 2] + nPointStart;

                if (oMatFront != null)
                {
                    List<List<int>> oIndexList = GetIndexList(oMatFront.m_sName);

                    // Pads the material's lists so that its last list belongs to the current
                    // bucket, e.g. a material first used in bucket 2 gets empty lists for buckets
                    // 0 and 1.
                    while (oIndexList.Count < m_oPoints.Count)
                    {
                        oIndexList.Add(new List<int>(MaxPoints));
                    }
                    // Front triangles are written as a, c, b, the reverse of the back side's a, b,
                    // c, so the two copies wind in opposite directions.
                    oIndexList[oIndexList.Count - 1].Add(a);
                    oIndexList[oIndexList.Count - 1].Add(c);
                    oIndexList[oIndexList.Count - 1].Add(b);
                }

                if (oMatBack != null)
                {

                    List<List<int>> oIndexList = GetIndexList(oMatBack.m_sName);

                    while (oIndexList.Count < m_oPoints.Count)
                    {
                        oIndexList.Add(new List<int>(MaxPoints));
                    }
                    oIndexList[oIndexList.Count - 1].Add(a + indexOffset);
                    oIndexList[oIndexList.Count - 1].Add(b + indexOffset);
                    oIndexList[oIndexList.Count - 1].Add(c + indexOffset);
                }
            }
            
            return Brimeto.Core.Result.Success;
        }
        catch (System.Exception e)
        {
            return Brimeto.Core.Result.FromException(e);
        }
    }

    /// <summary>
    /// An id of -1 returns m_oDefaultMaterial without registering anything; any other id is looked
    /// up in the model and then registered.
    /// </summary>
    public virtual void _ParseMaterial(int oValnotecMaterial, out ValnotecMaterial mat, bool setDefault = false)
    {
        if (oValnotecMaterial == -1)
        {
            mat = m_oDefaultMaterial;
            return;
        }

        mat = suModel.GetMaterial(oValnotecMaterial);
        _ParseMaterial(mat, setDefault);
    }
    /// <summary>
    /// Registers a material under its name with Index set to the current entry count. When
    /// setDefault is set, it replaces the "Default" entry in place and keeps that entry's Index.
    /// </summary>
    public virtual void _ParseMaterial(ValnotecMaterial oValnotecMaterial, bool setDefault = false)
    {
        // The name is checked before any rename, so a material already renamed from
        // "DefaultTextured" returns here on any later call.
        if (!setDefault && m_oMaterials.ContainsKey(oValnotecMaterial.m_sName))
        {
            // If this already exists, early out
            return;
        }

        UnityMaterial unityMaterial = new UnityMaterial();
        UnityMaterial checkForDefault = null; // Need to see if a different Default material was added.
        m_oMaterials.TryGetValue("Default", out checkForDefault);

        // The plain Default entry is only created while no Default is registered; its EntityID
        // "Default" is also the key GetMaterials uses to look up its texture.
        if (oValnotecMaterial.m_sName == "Default" && checkForDefault == null)
        {
            unityMaterial.TextureName = "Default";
            unityMaterial.DiffuseColor = Color.white;
            unityMaterial.Index = m_oMaterials.Count;
            m_oMaterials.Add("Default", unityMaterial);
            unityMaterial.EntityID = "Default";
            return;
        }

        // "DefaultTextured" is renamed to "Default" in place on the shared material object, so
        // later lookups see "Default". It replaces an already registered "Default" entry.
        if (oValnotecMaterial.m_sName == "DefaultTextured")
        {
            oValnotecMaterial.m_sName = "Default";
            setDefault = setDefault || m_oMaterials.ContainsKey("Default");
        }

        unityMaterial.IsTransparent = oValnotecMaterial.m_bUseAlpha;
        if(unityMaterial.IsTransparent && !HasTransparentMaterial)
        {
            HasTransparentMaterial = true;
        }

        if (unityMaterial.IsTransparent)
        {
            // Transparent alpha is kept at 0.35 or more, e.g. 0.2 becomes 0.35 while 0.8 stays.
            unityMaterial.Alpha = oValnotecMaterial.m_fAlpha >= .35f ? oValnotecMaterial.m_fAlpha : .35f;
        }

        // Type "0" is a colour: m_sMaterial holds four channel values split on
        // ParseUtils.ValueDelimeter, each divided by 255. For a transparent material the alpha is
        // scaled as well, e.g. 255 with Alpha 0.5 gives 0.5. Malformed numbers make float.Parse
        // throw, and fewer than four parts fail on indexing.
        if (oValnotecMaterial.m_sType == "0")
        {
            var rgba = oValnotecMaterial.m_sMaterial.Split(ParseUtils.ValueDelimeter);
            if (unityMaterial.IsTransparent)
            {
                unityMaterial.DiffuseColor = new Color(float.Parse(rgba[0]) / 255.0f, float.Parse(rgba[1]) / 255.0f, float.Parse(rgba[2]) / 255.0f, (float.Parse(rgba[3]) / 255.0f) * unityMaterial.Alpha);
            }
            else
            {
                unityMaterial.DiffuseColor = new Color(float.Parse(rgba[0]) / 255.0f, float.Parse(rgba[1]) / 255.0f, float.Parse(rgba[2]) / 255.0f, float.Parse(rgba[3]) / 255.0f);
            }
            unityMaterial.TextureName = oValnotecMaterial.m_sName;
        }
        else
        {
            // Any other type treats m_sMaterial as a texture name and uses a white tint.
            unityMaterial.TextureName = oValnotecMaterial.m_sMaterial;
            unityMaterial.DiffuseColor = Color.white;
        }

        // EntityID is the key GetMaterials uses to find this material's texture.
        unityMaterial.EntityID = oValnotecMaterial.m_sName;
        unityMaterial.Width = oValnotecMaterial.m_fWidth;
        unityMaterial.Height = oValnotecMaterial.m_fHeight;
        if (setDefault)
        {
            if (m_oMaterials["Default"] != null)
            {
                unityMaterial.Index = m_oMaterials["Default"].Index;
                m_oMaterials["Default"] = unityMaterial;
            }
            else
            {
                unityMaterial.Index = m_oMaterials.Count;
                m_oMaterials.Add("Default", unityMaterial);
            }
        }
        else
        {
            unityMaterial.Index = m_oMaterials.Count;
            m_oMaterials.Add(oValnotecMaterial.m_sName, unityMaterial);

        }
    }

    /// <summary>
    /// Returns the material's per-bucket index lists, creating them with one empty list on first
    /// use; _LoadFace pads them to the bucket count.
    /// </summary>
    protected virtual List<List<int>> GetIndexList(string matName)
    {
        List<List<int>> indexList = null;
        if (!m_oIndices.TryGetValue(matName, out indexList))
        {
            indexList = new List<List<int>>();
            indexList.Add(new List<int>(MaxPoints));
            m_oIndices.Add(matName, indexList);
        }
        return indexList;
    }

    /// <summary>
    /// Builds one Material per registered entry at its Index. Transparent entries with Alpha below
    /// 1 are cloned from transparentTemplate and all others from materialTemplate, then given a
    /// texture found under EntityID and their colour. Once cached, later calls ignore their
    /// arguments until ClearMaterials, Clear or SetAllFacesVisible resets the array.
    /// </summary>
    public virtual Material[] GetMaterials(Dictionary<string, Texture2D> oTextures, Material materialTemplate, Material transparentTemplate)
    {
        if (m_oCachedMaterials == null)
        {
            m_oCachedMaterials = new Material[m_oMaterials.Count];
            foreach (KeyValuePair<string, UnityMaterial> entry in m_oMaterials)
            {
                int index = entry.Value.Index;
                if (entry.Value.IsTransparent && entry.Value.Alpha < 1.0f)
                {
                    m_oCachedMaterials[index] = new Material(transparentTemplate);
                }
                else
                {
                    m_oCachedMaterials[index] = new Material(materialTemplate);

                }

                Texture2D tex = null;
                if (oTextures.TryGetValue(entry.Value.EntityID, out tex))
                {
                    m_oCachedMaterials[index].mainTexture = tex;
                }
                m_oCachedMaterials[index].name = entry.Key;
                

                if (entry.Value.IsTransparent && entry.Value.Alpha < 1.0f)
                {
                    Color col = entry.Value.DiffuseColor;
                    // Alpha replaces the colour's own alpha, e.g. a type-0 colour with stored
                    // alpha 128 and Alpha 0.6 has about 0.3 in DiffuseColor but ends as 0.6 here.
                    col.a = entry.Value.Alpha;
                    m_oCachedMaterials[index].color = col;
                }
                else
                {
                    m_oCachedMaterials[index].color = entry.Value.DiffuseColor;
                }
            }
        }

        return m_oCachedMaterials;
    }

    /// <summary>
    /// Rebuilds when there is no cache or when clearCache is set; otherwise returns the same list
    /// as before.
    /// </summary>
    public virtual List<Mesh> GetMesh(bool clearCache = false)
    {
        if (clearCache || m_oCachedMesh == null)
        {
            if (m_oCachedMesh != null)
            {
                // Clear the meshes to reduce memory usage
                m_oCachedMesh.Clear();
                m_oCachedMesh = null;
            }
            m_oCachedMesh = _BuildMesh();
        }

        return m_oCachedMesh;
    }

    /// <summary>
    /// Builds one Mesh per vertex bucket from that bucket's vertices, normals and UVs, with one
    /// submesh per registered material at its Index.
    /// </summary>
    protected virtual List<Mesh> _BuildMesh()
    {
        List<Mesh> meshes = new List<Mesh>();

        // Once DecimateImplementation has filled decimatedPoints, this returns an empty list.
        if (decimatedPoints.Count > 0)
        {
            return meshes;
        }

        for (int i = 0; i < m_oPoints.Count; ++i)
        {
            // A skipped bucket leaves no mesh, so the result can hold fewer meshes than there are
            // buckets.
            if (m_oPoints[i].Count > MaxPoints)
            {
                UnityEngine.Debug.LogError("Definition: " + m_sName + " has too many verts!");
                continue;
            }

            Mesh mesh = new Mesh();
            mesh.vertices = m_oPoints[i].ToArray();

            // Normals are only set when there are as many normal buckets as point buckets.
            if (m_oNormals.Count != m_oPoints.Count)
            {
                UnityEngine.Debug.Log("Mesh issue detected in " + m_sName + ", Verts: " + m_oPoints.Count + ", Norms: " + m_oNormals.Count);
            }
            else
            {
                mesh.normals = m_oNormals[i].ToArray();
            }

            Dictionary<int, Vector2> originalUvs = new Dictionary<int, Vector2>();

            // When the Default material has a nonzero Width, the UVs used by Default triangles in
            // this bucket are divided by its Width and Height, each vertex once, e.g. (200, 100)
            // with size 100 by 50 becomes (2, 2).
            if (m_oIndices.ContainsKey("Default") && m_oMaterials["Default"].Width != 0)
            {
                List<int> uniqueUvIndices = new List<int>();
                List<int> defaultMaterialIndices = m_oIndices["Default"][i];
                for (int j = 0; j < defaultMaterialIndices.Count; ++j)
                {
                    if (!uniqueUvIndices.Contains(defaultMaterialIndices[j]))
                    {
                        uniqueUvIndices.Add(defaultMaterialIndices[j]);
                        Vector2 axialTextureUv;
                        axialTextureUv.x = m_oUvS[i][defaultMaterialIndices[j]].x / m_oMaterials["Default"].Width;
                        axialTextureUv.y = m_oUvS[i][defaultMaterialIndices[j]].y / m_oMaterials["Default"].Height;
                        originalUvs.Add(defaultMaterialIndices[j], axialTextureUv);

                        if(m_oUvS.Count > m_oPoints.Count)
                        {
                            axialTextureUv.x = m_oUvS[i][defaultMaterialIndices[j] + m_oPoints.Count].x / m_oMaterials["Default"].Width;
                            axialTextureUv.y = m_oUvS[i][defaultMaterialIndices[j] + m_oPoints.Count].y / m_oMaterials["Default"].Height;
                            originalUvs.Add(defaultMaterialIndices[j] + m_oPoints.Count, axialTextureUv);
                        }
                    }
                }
            }

            if (m_oUvS.Count != 0)
            {
                if (originalUvs.Count > 0)
                {
                    List<Vector2> processedUvs = new List<Vector2>();
                    for (int uvIters = 0; uvIters < m_oUvS[i].Count; ++uvIters)
                    {
                        Vector2 processedVec2 = Vector2.zero;
                        // A vertex with no scaled entry, or whose scaled UV is exactly zero, keeps
                        // its original UV.
                        originalUvs.TryGetValue(uvIters, out processedVec2);
                        if (processedVec2 != Vector2.zero)
                        {
                            processedUvs.Add(processedVec2);
                        }
                        else
                        {
                            processedUvs.Add(m_oUvS[i][uvIters]);
                        }
                    }
                    mesh.uv = processedUvs.ToArray();
                }
                else
                {
                    mesh.uv = m_oUvS[i].ToArray();
                }
            }

            // Every material gets a submesh slot in every mesh, even when this bucket has no
            // triangles for it.
            mesh.subMeshCount = m_oMaterials.Count;

            //// Make sure we have index lists for all our materials, even if they're empty so we dont run into out-of-bounds issues
            foreach (var mat in m_oMaterials.Values)
            {
                // Every slot first gets an empty triangle list, so materials with no lists for
                // this bucket still have a defined submesh.
                mesh.SetTriangles(new int[0], mat.Index);
            }

            // Mesh has empty triangle lists, add them
            foreach (KeyValuePair<string, List<List<int>>> entry in m_oIndices)
            {
                // Index keys are the material names registered in _LoadFace, and their Index gives
                // the submesh slot.
                int index = m_oMaterials[entry.Key].Index;
                // A material whose triangles all went into earlier buckets has no list for this
                // bucket; this is logged and its submesh stays empty.
                if (i >= entry.Value.Count)
                {
                    UnityEngine.Debug.LogError(string.Format("Material {0} missing index values at {1}", entry.Key, i));
                    continue;
                }
                mesh.SetTriangles(entry.Value[i].ToArray(), index);
            }

            meshes.Add(mesh);
        }

        return meshes;
    }

    private void _BuildSubMesh(int subMeshIndex)
    {

    }

    /// <summary>
    /// Leaves no bucket open; stored faces, materials and decimated data are kept, and ReloadFaces
    /// recreates the first bucket before faces can be added again.
    /// </summary>
    protected virtual void _CleanupTemporaries()
    {
        m_oPoints.Clear();
        m_oNormals.Clear();
        m_oUvS.Clear();
        m_oIndices.Clear();
    }

    /// <summary>
    /// After this, GetMesh builds from empty buffers and returns no meshes until ReloadFaces
    /// restores the geometry.
    /// </summary>
    public void Clear()
    {
        // Clean up anything that we don't need anymore
        _CleanupTemporaries();
        m_oCachedMaterials = null;
        m_oCachedMesh = null;
    }

    /// <summary>
    /// The next GetMaterials call rebuilds the array, using whatever arguments it is given then.
    /// </summary>
    public void ClearMaterials()
    {
        // Clean up anything that we don't need anymore
        m_oCachedMaterials = null;
    }


}
