using System;
using System.Collections;
using System.Collections.Generic;
using Brimeto.Core;
using UnityEngine;
using BsqReader;
using Mesh = UnityEngine.Mesh;
using Material = UnityEngine.Material;
using Color = UnityEngine.Color;

/// <summary>
/// BSQModel Load and instantiate a BSQ model
/// </summary>
public partial class BSQModel : IModel
{
    /// <summary>
    /// The reader of the last load; null when that load's file did not parse.
    /// </summary>
    BsqReader.Reader m_bsqReader;

    public static bool doubleSidedTriangles = true;

    Brimeto.Core.Result modelLoadResult = Brimeto.Core.Result.Cancelled;
    Dictionary<uint, Material> materialMap = new Dictionary<uint, Material>();
    Dictionary<uint, Mesh> geomMap = new Dictionary<uint, Mesh>();
    Dictionary<uint, BSQBBox> geomBoundsMap = new Dictionary<uint, BSQBBox>();
    public string ModelID { get; set; }
    public string ModelName { get; set; }
    public Bounds modelBounds { get; set; }
    /// <summary>
    /// Converts file units to Unity units, 1000 file units per unit.
    /// </summary>
    float bsqScaleFactor = 0.001f;
    Material MatrixMaterialTemplate;
    Material MatrixMaterialTransparentTemplate;
    bool _useMatrixShader = true;
    bool _instantiateMeshes = false;
    bool _loadEnabled=false;
    GameObject ModelTemplate;
    GameObject m_rootGameObject;

    static T Instantiate<T>(T original) where T : UnityEngine.Object
    {
        return UnityEngine.Object.Instantiate(original);
    }

    static void Destroy(UnityEngine.Object obj)
    {
        UnityEngine.Object.Destroy(obj);
    }

    public BSQModel()
    {
    }

    public BSQModel(bool useMatrixShader, GameObject objTemplate, Material matTemplate, Material transMatTemplate, bool instanceMeshes = false, bool loadEnabled = false)
    {
        _useMatrixShader = useMatrixShader;
        _instantiateMeshes = instanceMeshes;
        _loadEnabled = loadEnabled;
        ModelTemplate = objTemplate;
        MatrixMaterialTemplate = matTemplate;
        MatrixMaterialTransparentTemplate = transMatTemplate;
    }
    #region IModel methods

    public string GetCurrentSceneName()
    {
        throw new System.NotImplementedException();
    }

    public List<string> GetLayerNames()
    {
        throw new System.NotImplementedException();
    }

    public GameObject GetRootGameObject()
    {
        return m_rootGameObject;
    }

    public List<string> GetSceneNames()
    {
        throw new System.NotImplementedException();
    }

    public bool GetLayerVisibility(string layerName)
    {
        throw new System.NotImplementedException();
    }

    public string GetScenePreviewFile(string sceneName)
    {
        throw new System.NotImplementedException();
    }

    public IEnumerator LoadModel(string filePath, System.Action<Result> completionAction)
    {
        return LoadModel(filePath, completionAction, null);
    }   
    public IEnumerator LoadModel(string filePath, System.Action<Result> completionAction, ProgressFuncDelegate progress)
    {
        byte[] parseData = null;
        //Checking if the file can be read from file path, else reports the failure and stops.
        modelLoadResult = PlatformUtils.ReadAllBytes(filePath, out parseData);
        if (modelLoadResult.Failed())
        {
            if (completionAction != null)
                completionAction(modelLoadResult);
            yield break;
        }
        // Reset so that a parse failure with no exception still reports Cancelled rather than the
        // success of the file read.
        modelLoadResult = Brimeto.Core.Result.Cancelled;
        BsqReader.Parser parser = null;
        try
        {
            //Reads the parseData as byte array into Parser
            parser = new BsqReader.Parser(parseData);
        }
        catch (Exception ex)
        {
            modelLoadResult = Brimeto.Core.Result.FromException(ex);
        }
        if (parser == null)
        {
            //If there has been some data in the parseData, it would have to be a compressed file.
            try
            {
                using (var stream = new System.IO.MemoryStream(parseData))
                {
                    // The unpacked entry is written over the file at filePath, so that file is
                    // then read again below and holds the unpacked data from here on.
                    var gzip = SharpCompress.Readers.GZip.GZipReader.Open(stream, new SharpCompress.Readers.ReaderOptions { LeaveStreamOpen = true });
                    while (gzip.MoveToNextEntry())
                    {
                        if (gzip.Entry.IsDirectory == false)
                        {
                            Debug.Log(gzip.Entry.Key);
                            using (var toFile = System.IO.File.OpenWrite(filePath))
                            {
                                gzip.WriteEntryTo(toFile);
                            }
                        }
                    }
                }
                // The parse is retried on the bytes now on disk; a failure here or in the
                // unpacking replaces the earlier parse exception as the reported result.
                modelLoadResult = PlatformUtils.ReadAllBytes(filePath, out parseData);
                if (!modelLoadResult.Failed())
                {
                    //If the read bytes are not null, parses the array into Parser.
                    parser = new BsqReader.Parser(parseData);
                }
            }
            catch (Exception ex)
            {
                modelLoadResult = Brimeto.Core.Result.FromException(ex);
            }
        }
        //If Parser is not null, Reads data as a stream into reader.
        try
        {
            m_bsqReader = parser != null ? new BsqReader.Reader(parser) : null;
        }
        catch (Exception ex)
        {
            m_bsqReader = null;
            modelLoadResult = Brimeto.Core.Result.FromException(ex);
        }
        if (m_bsqReader != null)
        {
            yield return LoadBsqModel(m_bsqReader, Vector3.zero, Quaternion.identity, completionAction, progress);
        }
        else
        {
            if (completionAction!=null)
                completionAction(modelLoadResult);
        }
    }

    public IEnumerator LoadModel(IDownloadData modelData, string resourcesPath, System.Action<Result> completedAction)
    {
        return LoadModel(modelData.m_sModelFilename, completedAction, null);
    }

    public void ResetModel()
    {
    }

    public bool SetLayerVisibility(string layerName, bool bShow)
    {
        throw new System.NotImplementedException();
    }

    public Result ShowScene(string scenename, bool moveCamera, float transitionTime = 1.0f)
    {
        throw new System.NotImplementedException();
    }
    #endregion
    /// <summary>
    /// Function to initialize ModelTemplate object and matrix material templates
    /// </summary>
    /// <returns>True, if instantiation of templates success, false if an exception happens while instantiation</returns>
    public bool InitializeTemplates()
    {
        try
        {
            // Each template is loaded only when none was passed in, so templates given to the
            // constructor are kept.
            if (ModelTemplate == null)//instantiates ModelTemplate GameObject if it is null
                ModelTemplate = Instantiate(Resources.Load("Prefabs/ModelLoaderTemplateObject")) as GameObject;
            if (MatrixMaterialTransparentTemplate == null)//instantiates MatrixMaterialTransparentTemplate Material if it is null
                MatrixMaterialTransparentTemplate = Instantiate(Resources.Load("Materials/MatrixMaterialTransparent")) as Material;
            if (MatrixMaterialTemplate == null)//instantiates MatrixMaterialTemplate Material if it is null
                MatrixMaterialTemplate = Instantiate(Resources.Load("Materials/MatrixMaterial")) as Material;
        }
        catch (Exception ex)
        {
            Debug.Log(ex.Message);
            return false;
        }
        return true;
    }
    /// <summary>
    /// Function to destroys ModelTemplate object and matrix material templates
    /// </summary>
    protected void _CleanupTemplates()
    {
        if (ModelTemplate != null)//if ModelTemplate object is not null, destroys it and sets it to null
        {
            Destroy(ModelTemplate);
            ModelTemplate = null;
        }
        if (MatrixMaterialTemplate != null)//if MatrixMaterialTemplate object is not null, destroys it and sets it to null
        {
            Destroy(MatrixMaterialTemplate);
            MatrixMaterialTemplate = null;
        }
        if (MatrixMaterialTransparentTemplate != null)//if MatrixMaterialTransparentTemplate object is not null, destroys it and sets it to null
        {
            Destroy(MatrixMaterialTransparentTemplate);
            MatrixMaterialTransparentTemplate = null;
        }
    }

    public IEnumerator LoadBsqModel(Reader Reader, Vector3 oAnchorPosition, Quaternion oRotation, System.Action<Result> completionHandler, ProgressFuncDelegate progress)
    {
        try
        {
            ResetModel();//Reset the model previously loaded in the scene
            Debug.Log("Loading BSQ Model");
            InitializeTemplates();//check if ModelTemplate and matrix material templates are initialized, else instantiates it.
            // Yields once before building so the caller sees the coroutine start before the heavy
            // work.
            yield return 1;
            modelBounds = new Bounds();
            if (m_rootGameObject != null)//if RootGameObject is not null, destroys it
            {
                Destroy(m_rootGameObject);
                m_rootGameObject = null;
            }
            //sets RootGameObject as new custom object and sets it as active only if loadEnabled is true initially
            m_rootGameObject = new GameObject("BSQ Model");
            // The root is created inactive unless loadEnabled was set, so the model is not shown
            // while it is still being built.
            m_rootGameObject.SetActive(_loadEnabled);
            //intializes root gameObject local rotation and local scale and constructs a matrix using them
            m_rootGameObject.transform.localRotation = Quaternion.Euler(-90, 180.0f, 0);
            m_rootGameObject.transform.localScale = new Vector3(-1.0f, 1, 1);
            var rootTRS = Matrix4x4.TRS(Vector3.zero, m_rootGameObject.transform.localRotation, m_rootGameObject.transform.localScale);

            // Copies are made so the culling setting does not change the template materials, which
            // are destroyed when loading ends.
            var opaqueMaterial = new Material(MatrixMaterialTemplate);
            var transparentMaterial = new Material(MatrixMaterialTransparentTemplate);
            //If doubleSidedTriangles is true, back faces are culled, else culling is off for both opaque and transparent materials
            if (doubleSidedTriangles)
            {
                opaqueMaterial.SetInt("_CullState", (int)UnityEngine.Rendering.CullMode.Back);
                transparentMaterial.SetInt("_CullState", (int)UnityEngine.Rendering.CullMode.Back);
            }
            else
            {
                opaqueMaterial.SetInt("_CullState", (int)UnityEngine.Rendering.CullMode.Off);
                transparentMaterial.SetInt("_CullState", (int)UnityEngine.Rendering.CullMode.Off);
            }

            long frameTime = DateTime.Now.Ticks;
            int i = 0;
            // Only triangle instances produce objects, yet progress counts every instance, so it
            // still reaches 1 at the end.
            int numInsts = Reader.Instances.Count;

            //Moving on every instance from reader
            foreach (BsqReader.RenderableInstance inst in Reader.Instances)
            {
                i++;
                uint geoid = inst.Geometry.GetGeomId();
                //checks if the geometry primitive type is a TGEO_TRIANGLES, else continues the loop if false.
                if (inst.Geometry.GetPrimitiveType() != BsqReader.TGeoPrimitiveType.TGEO_TRIANGLES)
                    continue;

                //Creates a game object from the ModelTemplate or directly reforming the resources existing at "Prefabs/ModelLoaderTemplateObject"
                var meshObject = GameObject.Instantiate(ModelTemplate);
                meshObject.transform.parent = m_rootGameObject.transform;
                meshObject.transform.localPosition = Vector3.zero;
                meshObject.transform.localRotation = Quaternion.identity;
                meshObject.transform.localScale = Vector3.one;
                meshObject.SetActive(true);
                var meshFilter = meshObject.GetComponent<MeshFilter>();
                var meshRenderer = meshObject.GetComponent<MeshRenderer>();
                MeshCollider collider = meshObject.GetComponent<MeshCollider>();
                // A collider is added when the template has none, so every kept instance ends with
                // one using its mesh.
                if (collider == null)
                {
                    collider = meshObject.AddComponent<MeshCollider>();
                }
                Material meshMaterial = opaqueMaterial;
                Color faceColor = Color.white;
                //calculates the color of the geometry from what's available in the instance's material
                float R = (float)inst.Material.Color.Red;
                float G = (float)inst.Material.Color.Green;
                float B = (float)inst.Material.Color.Blue;
                float A = (float)inst.Material.Color.Alpha;
                faceColor = new Color(R, G, B, A);
                // Any alpha below 1 selects the transparent material; the color itself goes in per
                // object below.
                if (A < 1.0)
                {
                    meshMaterial = transparentMaterial;
                }
                
                meshRenderer.material = meshMaterial;
                //gets the final instance matrix by using the RenderableInstance's transform matrix and the root's transform matrix
                var instanceMatrix = inst.getTransformMatrix();
                if (_useMatrixShader)
                {
                    // The root rotation and mirror are folded in only for the matrix shader;
                    // otherwise the child's transform sits under the root and picks them up from
                    // the hierarchy. The translation is in file units like the vertices, so it
                    // takes the same scale factor.
                    instanceMatrix.m03 *= bsqScaleFactor;
                    instanceMatrix.m13 *= bsqScaleFactor;
                    instanceMatrix.m23 *= bsqScaleFactor;
                    instanceMatrix = rootTRS * instanceMatrix;
                }
                // A geometry id is reused only when meshes are shared; with instanced meshes each
                // instance gets its own triangles already moved by its transform.
                if (!_instantiateMeshes && geomMap.TryGetValue(geoid, out Mesh sharedmesh))
                {
                    //renders the game object with sharedMesh, if the mesh already exists in the Dictionary geomMap.
                    meshFilter.sharedMesh = sharedmesh;
                    if (_useMatrixShader)
                    {
                        geomBoundsMap.TryGetValue(geoid, out BSQBBox val);
                        // Copy of the mesh-space box kept in geomBoundsMap, so that this transform
                        // leaves the stored corners untouched.
                        var box = new BSQBBox(val);
                        Bounds updated = box.GetTransformedBounds(instanceMatrix);
                        // A zero-size transformed box means the instance collapses to nothing, so
                        // its object is dropped and no collider or child is set up for it.
                        if (updated.size == Vector3.zero)
                        {
                            Destroy(meshObject);
                            continue;
                        }
                        // With the matrix shader the vertices are placed in the shader while the
                        // object itself stays at the root, so the shared mesh bounds are widened
                        // to the union of every instance's placed bounds to keep each one from
                        // being culled.
                        Bounds meshBounds = sharedmesh.bounds;
                        meshBounds.Encapsulate(updated);
                        meshFilter.sharedMesh.bounds = meshBounds;
                    }
                    meshObject.name = "sharedmesh" + geoid.ToString();
                }
                else
                {
                    //creates the new mesh for the game object and makes the instance transformations before rendering it
                    meshObject.name = "mesh" + geoid.ToString();

                    List<BsqReader.Mesh.Triangle> triangles;
                    if (_instantiateMeshes)
                    {
                        triangles = inst.GetTransformedTriangles(bsqScaleFactor);
                    }
                    else
                    {
                        triangles = inst.GetTriangles(bsqScaleFactor);
                    }
                    List<Vector3> vertices = new List<Vector3>(triangles.Count * 3);
                    List<Vector3> normals = new List<Vector3>(triangles.Count * 3);
                    // Each triangle takes 3 indices, or 6 when a reversed copy is added; vertices
                    // and normals are not duplicated, only indices.
                    int offset = triangles.Count * 3;
                    if (doubleSidedTriangles)
                        offset *= 2;
                    int[] indices = new int[offset];
                    // offset was doubled only to size the array; it is reset to the front-face
                    // count so back faces start right after all front faces.
                    offset = triangles.Count * 3;
                    int n = 0;
                    foreach (BsqReader.Mesh.Triangle t in triangles)
                    {
                        vertices.Add(new Vector3(t.V0.X, t.V0.Y, t.V0.Z));
                        vertices.Add(new Vector3(t.V1.X, t.V1.Y, t.V1.Z));
                        vertices.Add(new Vector3(t.V2.X, t.V2.Y, t.V2.Z));
                        normals.Add(new Vector3(t.N0.X, t.N0.Y, t.N0.Z));
                        normals.Add(new Vector3(t.N1.X, t.N1.Y, t.N1.Z));
                        normals.Add(new Vector3(t.N2.X, t.N2.Y, t.N2.Z));
                        if (doubleSidedTriangles)
                        {
                            //Double-Sided triangles basically makes both front and back faces triangles. So the face 
                            //indices are repeated with opposite polygonal winding order
                            indices[n] = indices[offset + n] = n++;
                            indices[n] = indices[offset + n + 1] = n++;
                            indices[n] = indices[offset + n - 1] = n++;
                            //It makes the back faces in such a way that the back ones are reversely wound
                        }
                        else
                        {
                            indices[n] = n++;
                            indices[n] = n++;
                            indices[n] = n++;
                        }
                    }
                    meshFilter.sharedMesh = new Mesh();
                    meshFilter.sharedMesh.vertices = vertices.ToArray();
                    meshFilter.sharedMesh.normals = normals.ToArray();
                    meshFilter.sharedMesh.triangles = indices;
                    meshFilter.sharedMesh.RecalculateBounds();
                    if (_instantiateMeshes == false)
                    {
                        // Only shared meshes are stored, so later instances with the same geometry
                        // id take the branch above.
                        geomMap.Add(geoid, meshFilter.sharedMesh);
                    }
                    if (_useMatrixShader)
                    {
                        var box = new BSQBBox(meshFilter.sharedMesh.bounds);
                        geomBoundsMap[geoid] = box;
                        // The stored box is copied because GetTransformedBounds overwrites its
                        // corners, and the map entry must stay in mesh space for later instances
                        // of this geometry.
                        box = new BSQBBox(box);
                        Bounds updated = box.GetTransformedBounds(instanceMatrix);
                        if (updated.size == Vector3.zero)
                        {
                            Destroy(meshObject);
                            continue;
                        }
                        // The new mesh's bounds are replaced by its placed bounds for the same
                        // reason; the mesh-space box is kept in geomBoundsMap.
                        meshFilter.sharedMesh.bounds = updated;
                    }
                }
                //calculates the time difference and yields to the next frame when too much time has passed
                var now = DateTime.Now;
                long tickDiff = now.Ticks - frameTime;
                // A tick is 100 ns, so 3000000 ticks is 0.3 s of work before yielding a frame and
                // reporting progress as instances seen over all instances.
                if (tickDiff > 3000000)
                {
                    frameTime = DateTime.Now.Ticks;
                    if (progress != null)
                        progress(null, ((float)i) / ((float)numInsts));
                    yield return 1;
                }
                if(collider != null)
                {
                    collider.sharedMesh = meshFilter.sharedMesh;
                }
                CreateTransformedChild(meshObject, instanceMatrix, faceColor);
            }
            modelLoadResult = Result.Success;
            yield return 1;
        }
        finally
        {
            // Runs on normal end and also when the coroutine is stopped or throws, so the
            // templates are always released.
            _CleanupTemplates();
        }
        modelLoadResult = Result.Success;
        if (completionHandler!=null)
            completionHandler(modelLoadResult);
        yield return 1;
    }

    /// <summary>
    /// Function to set the passed parameters transform and color into the parent game object,
    /// </summary>
    void CreateTransformedChild(GameObject parentGO, Matrix4x4 transformMatrix, Color meshColor)
    {
        if (_useMatrixShader)
        {
            //if the program is using the matrix shader the parent's transform game object's matrix is set by transformMatrix and color by meshColor
            MaterialPropertyBlock materialProperties = new MaterialPropertyBlock();
            materialProperties.SetMatrix("_InstanceMatrix", transformMatrix);
            materialProperties.SetColor("_Color", meshColor);
            parentGO.GetComponent<Renderer>().SetPropertyBlock(materialProperties);
        }
        else
        {
            if (_instantiateMeshes == false)
            {
                //If instantiate meshes is false sets the parent's game object transformations such that its local position, 
                //local rotation and local scale are set by transforMatrix.
                TransformUtils.SetupTransformFromMatrix(parentGO.transform, transformMatrix);
                // Only the translation is scaled to the model unit; the factor 0.001 turns 2500
                // file units into 2.5.
                parentGO.transform.localPosition *= bsqScaleFactor;
            }
            
            Material material = null;
            //Calculating the color of the parent's game object
            UInt32 colorHash = ((UInt32)(meshColor.a * 255.0f) << 24) + ((UInt32)(meshColor.r * 255.0f) << 16) + ((UInt32)(meshColor.g * 255.0f) << 8) + (((UInt32)(meshColor.b * 255.0f)) << 0);
            if (materialMap.TryGetValue(colorHash, out material) == false)
            {
                //if the material of the existing color does not exist in the dictionary, creates a new material to instantiate
                material = Instantiate(parentGO.GetComponent<MeshRenderer>().sharedMaterial);
                material.color = meshColor;
                materialMap[colorHash] = material;
            }
            //sets the parent's game object to render the material
            parentGO.GetComponent<Renderer>().sharedMaterial = material;
        }
    }/// <summary>
     /// Swaps the Y and Z axes of a transformation matrix and multiplies its translation by the BSQ scale factor. 
     /// </summary>
     private Matrix4x4 GetUnityTypeMatrix(Matrix4x4 transformMatrix)
    {
        Matrix4x4 newMatrix = transformMatrix;
        newMatrix[1] = transformMatrix[2];
        newMatrix[2] = transformMatrix[1];
        newMatrix[13] = transformMatrix[14];
        newMatrix[14] = transformMatrix[13];
        newMatrix[4] = transformMatrix[8];
        newMatrix[5] = transformMatrix[10];
        newMatrix[6] = transformMatrix[9];
        newMatrix[8] = transformMatrix[4];
        newMatrix[9] = transformMatrix[6];
        newMatrix[10] = transformMatrix[5];
        newMatrix[12] = newMatrix[12] * bsqScaleFactor;
        newMatrix[13] = newMatrix[13] * bsqScaleFactor;
        newMatrix[14] = newMatrix[14] * bsqScaleFactor;
        return newMatrix;
    }

    partial class BSQBBox
    {
        public Vector3 center;
        public Vector3 size;
        public Vector3[] mCorners;

        /// <summary>
        /// Holds the eight corners of the box so it can be placed by any matrix, not only by
        /// translation and scale.
        /// </summary>
        public BSQBBox(Bounds bounds)
        {
            center = bounds.center;
            size = bounds.size;
            mCorners = new Vector3[8];
            mCorners[0] = bounds.min;
            mCorners[1] = bounds.max;
            mCorners[2] = new Vector3(mCorners[0].x, mCorners[0].y, mCorners[1].z);
            mCorners[3] = new Vector3(mCorners[0].x, mCorners[1].y, mCorners[0].z);
            mCorners[4] = new Vector3(mCorners[1].x, mCorners[0].y, mCorners[0].z);
            mCorners[5] = new Vector3(mCorners[0].x, mCorners[1].y, mCorners[1].z);
            mCorners[6] = new Vector3(mCorners[1].x, mCorners[0].y, mCorners[1].z);
            mCorners[7] = new Vector3(mCorners[1].x, mCorners[1].y, mCorners[0].z);
        }
        /// <summary>
        /// Copies the corner array itself, so transforming the copy leaves the source box as it
        /// was.
        /// </summary>
        public BSQBBox(BSQBBox box)
        {
            center = box.center;
            size = box.size;
            mCorners = new Vector3[8];
            for (int i = 0; i < 8; i++) mCorners[i] = box.mCorners[i];
        }

        public Bounds GetTransformedBounds(Matrix4x4 mat)
        {
            Bounds res = new Bounds();
            for (int i = 0; i < 8; i++)
            {
                // The stored corners are overwritten with the transformed ones, so each box can be
                // transformed once only; callers copy it first.
                mCorners[i] = mat.MultiplyPoint(mCorners[i]);
                // The result starts as a zero-size box at the first corner and grows to take in
                // the rest; a box with no extent from a (0,0,0) center would wrongly include the
                // origin.
                if (i == 0)
                {
                    res.center = mCorners[i];
                }
                else
                {
                    res.Encapsulate(mCorners[i]);
                }
            }
            return res;
        }
        public void DebugDraw()
        {
            Debug.DrawLine(mCorners[5], mCorners[1], Color.green);
            Debug.DrawLine(mCorners[1], mCorners[7], Color.green);
            Debug.DrawLine(mCorners[7], mCorners[3], Color.green);
            Debug.DrawLine(mCorners[3], mCorners[5], Color.green);

            Debug.DrawLine(mCorners[2], mCorners[6], Color.green);
            Debug.DrawLine(mCorners[6], mCorners[4], Color.green);
            Debug.DrawLine(mCorners[4], mCorners[0], Color.green);
            Debug.DrawLine(mCorners[0], mCorners[2], Color.green);

            Debug.DrawLine(mCorners[5], mCorners[2], Color.green);
            Debug.DrawLine(mCorners[1], mCorners[6], Color.green);
            Debug.DrawLine(mCorners[7], mCorners[4], Color.green);
            Debug.DrawLine(mCorners[3], mCorners[0], Color.green);
        }
    }
}
