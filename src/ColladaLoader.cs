/*
 * Loads a COLLADA model into a Unity GameObject hierarchy, taking either a .dae path or an archive
 * that is first unpacked into a "modeldata" folder beside it. LoadDAEFile parses the document,
 * indexes every element that has an id into _loadCache by reflection, and then walks each visual
 * scene's nodes through _LoadNode. _LoadNode builds GameObjects, meshes and materials on demand
 * and shares them through the per-load caches. Every long step is a coroutine run through
 * UiDispatcher that yields between items, and a true result from SetProgress stops the load.
 * ResetModel destroys what the caches own, and the caches must exist before any node is loaded.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

using Collada141;

using SharpCompress.Readers;

public partial class ColladaLoader : IModel
{
    /// <summary>
    /// Returned and set through ModelID; nothing else in this class reads it.
    /// </summary>
    string _modelId;
    string _modelName;

    /// <summary>
    /// Progress and cancel callback; LoadBackground sets it, and while it is null SetProgress never
    /// asks to stop.
    /// </summary>
    ProgressFuncDelegate _progress;
    /// <summary>
    /// Set false at the start of LoadDAEFile and true only after the whole hierarchy is built, so
    /// the callers read false as a cancelled load.
    /// </summary>
    bool _loadComplete;

    List<string> _layers = new List<string>();

    // scene data
    List<string> _scenes = new List<string>();
    /// <summary>
    /// Shared by LoadDAEFile and every nested _LoadNode call; each level calls Activate with its
    /// child count before it walks the children and Tick after each one.
    /// </summary>
    ProgressContext _progressContext;

    // file stuff
    string _daeDir;

    /// <summary>
    /// Root of the loaded hierarchy, scaled by the asset unit and destroyed by ResetModel.
    /// </summary>
    GameObject _rootGO;

    // assorted data
    Dictionary<string, object> _loadCache; // geom and groups!
    /// <summary>
    /// Meshes keyed by _GetGeomId, so a flipped and an unflipped use of one geometry get separate
    /// meshes.
    /// </summary>
    Dictionary<string, Mesh> _meshCache;
    /// <summary>
    /// Material symbols in submesh order for each cached mesh, under the same key as _meshCache.
    /// </summary>
    Dictionary<string, string[]> _matSymCache; // material slots for each mesh (no sharing)
    /// <summary>
    /// Keyed by the instance_material target URL, plus an empty-string key for the shared white
    /// fallback, so ResetModel destroys that one too.
    /// </summary>
    Dictionary<string, Material> _matCache; // cache of materials
    /// <summary>
    /// Rebuilt by _createMesh for every mesh, so converted sources are reused only between the
    /// submeshes of one mesh.
    /// </summary>
    Dictionary<string, Vector2[]> _vec2Cache;
    Dictionary<string, Vector3[]> _vec3Cache;
    /// <summary>
    /// GameObjects keyed by node id (with "-f" when mirrored), or by node id plus geometry URL for
    /// mesh objects; a node id found here is cloned instead of rebuilt.
    /// </summary>
    Dictionary<string, GameObject> _nodeCache;

    const bool _duplicateGeometry = false;

    public ColladaLoader() {}

    public string ModelID { get { return _modelId; } set { _modelId = value; } }
    public string ModelName { get { return _modelName; } set { _modelName = value; } }
    public Bounds modelBounds { get; set; }

    // LoadModel with Zip or DAE file (where we need onDone anyway)
    public IEnumerator LoadModel(string destPath, System.Action<Brimeto.Core.Result> onDoneCallback)
    {
        // Find DAE first!
        string daeFile = null;
        // Any path that does not end in ".dae", in any letter case, is treated as an archive.
        if (!destPath.ToLower().EndsWith(".dae"))
        {
            yield return UiDispatcher.Instance().StartCoroutine(ExtractAndFindDAEFile(destPath, (res) => { daeFile = res; }));
        }
        else
        {
            daeFile = destPath;
        }
        if (daeFile == null)
        {
            // The archive held no .dae entry, could not be opened, or its extraction was
            // cancelled.
            onDoneCallback(Brimeto.Core.Result.LogError("No COLLADA file found"));
            yield break;
        }

        yield return UiDispatcher.Instance().StartCoroutine(LoadDAEFile(daeFile));
        // False here means LoadDAEFile stopped early because SetProgress asked it to, so the
        // partly built model is torn down.
        if (_loadComplete)
        {
            onDoneCallback(Brimeto.Core.Result.Success);
        }
        else
        {
            ResetModel();
            onDoneCallback(Brimeto.Core.Result.Cancelled);
        }
    }

    /// <summary>
    /// Unpacks every file entry of an archive into a fresh "modeldata" folder beside it and reports
    /// the path of the last entry whose lowercased name ends in fileExt, or null. Because the
    /// comparison uses the lowercased path, fileExt must be passed in lower case. The callback runs
    /// once, with null on open failure or cancel.
    /// </summary>
    public static IEnumerator ExtractAndFindFile(string zipFile, string fileExt, System.Action<string> resultFile, ProgressFuncDelegate SetProgress = null)
    {
        string daeFile = null;

        // A missing file or one that is no archive ends with no file found.
        Stream zipStream = null;
        // Assigned inside the try so that an archive that cannot be opened or recognised lands in
        // the catch.
        IReader reader;
        try
        {
            zipStream = PlatformUtils.OpenFile(zipFile);
            // LeaveStreamOpen keeps the reader from closing zipStream; the using block below
            // closes it.
            reader = ReaderFactory.Open(zipStream, new ReaderOptions { LeaveStreamOpen = true });
        }
        catch (System.Exception e)
        {
            Debug.LogException(e);
            if (zipStream != null)
                zipStream.Dispose();
            // The stream is closed here by hand because the using block is never reached on this
            // path.
            resultFile(null);
            yield break;
        }

        using (zipStream)
        {

            // Any earlier extraction next to the same archive is deleted first, so no files from
            // an earlier archive remain.
            string zipPath = Path.Combine(Path.GetDirectoryName(zipFile), "modeldata");
            if (PlatformUtils.DoesFolderExist(zipPath))
            {
                PlatformUtils.DeleteFolder(zipPath);
            }
            PlatformUtils.CreateFolder(zipPath);

            // SetProgress receives pro.Progress() before each entry, and pro is ticked once after
            // each one.
            var pro = ProgressContext.StartProgress(6);
            while (reader.MoveToNextEntry())
            {
                // A true result from the callback cancels: nothing more is written and the caller
                // gets null.
                if (SetProgress != null && SetProgress(null, pro.Progress()))
                {
                    resultFile(null);
                    yield break;
                }
                // Directory entries give no path and write nothing; their folders are made when
                // the files inside them are written.
                string outPath = reader.Entry.IsDirectory ? null : Path.Combine(zipPath, reader.Entry.Key);
                // Entries whose resolved path leaves the extraction folder are skipped, not
                // written.
                if (outPath != null && _IsInsideFolder(zipPath, outPath))
                {
                    // No break here: with several matching entries the last one in archive order
                    // wins.
                    if (outPath.ToLower().EndsWith(fileExt))
                    {
                        daeFile = outPath;
                    }
                    // Parent folders are created first because entries can name nested paths whose
                    // directories have no entry of their own.
                    PlatformUtils.CreateFolder(Path.GetDirectoryName(outPath));
                    using (Stream outFile = PlatformUtils.CreateFile(outPath))
                    {
                        reader.WriteEntryTo(outFile);
                    }
                }
                pro.Tick();
                // Yields one frame per entry so a large archive does not block the UI.
                yield return null;
            }
        }

        resultFile(daeFile);
    }

    /// <summary>
    /// Tells whether path resolves to a location inside baseDir. Both are made absolute, and a
    /// single separator is put on the end of the base, so "/d/modeldata2/x" does not match the base
    /// "/d/modeldata". For example, with the base "/d/modeldata" an entry "../x" resolves to "/d/x"
    /// and gives false.
    /// </summary>
    static bool _IsInsideFolder(string baseDir, string path)
    {
        string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        // Ordinal comparison, so letter case must match exactly.
        return fullPath.StartsWith(fullBase, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs the generic extraction for .dae files with this instance's SetProgress as the cancel
    /// check.
    /// </summary>
    IEnumerator ExtractAndFindDAEFile(string destPath, System.Action<string> daeResult)
    {
        yield return UiDispatcher.Instance().StartCoroutine(ExtractAndFindFile(destPath, ".dae", daeResult, SetProgress));
    }

    /// <summary>
    /// Must run before _LoadNode, which reads and writes every one of these dictionaries without
    /// null checks.
    /// </summary>
    void _InitCaches()
    {
        _loadCache = new Dictionary<string, object>();
        _meshCache = new Dictionary<string, Mesh>();
        _nodeCache = new Dictionary<string, GameObject>();
        _matSymCache = new Dictionary<string, string[]>();
        _matCache = new Dictionary<string, Material>();
    }

    /// <summary>
    /// Dropping the references lets ResetModel's null checks skip work on a second call.
    /// </summary>
    void _ClearCaches()
    {
        _loadCache = null;
        _meshCache = null;
        _nodeCache = null;
        _matSymCache = null;
        _matCache = null;
    }

    // load a Collada (*.dae) file
    IEnumerator LoadDAEFile(string daeFile)
    {
        // Cleared first so a cancel at any yield below leaves the load marked incomplete.
        _loadComplete = false;

        // COLLADA.Load below runs without yielding, so the message is shown and a frame is yielded
        // before it starts.
        if (SetProgress("Reading model (this may take a moment)", 0.5f)) yield break;
        yield return null;

        COLLADA collada = COLLADA.Load(daeFile);
        yield return null;

        // Texture paths in the effects are read relative to this folder.
        _daeDir = Path.GetDirectoryName(daeFile);
        _InitCaches();
        // The whole parsed document is indexed before any node is built, because nodes, geometry,
        // materials and effects refer to each other by "#id" URLs.
        _loadIntoCache(collada);

        // Create hierarchy
        _rootGO = new GameObject("ColladaModel");
        // Fallback scale used when the document has no asset unit.
        float modelScale = 0.0254f;
        if (collada.asset != null && collada.asset.unit != null)
            modelScale = (float)collada.asset.unit.meter;
        // Scaling only the root keeps the vertex data in document units; every child inherits this
        // scale.
        _rootGO.transform.localScale = new Vector3(modelScale, modelScale, modelScale); // Specified in meters per unit

        // Stays the identity for the whole load; node transforms go onto GameObjects instead of
        // being baked into vertices.
        Matrix4x4 currMat = Matrix4x4.identity;

        if (SetProgress("Loading model", 0)) yield break;
        // One tick per top-level library item; only library_visual_scenes items produce nodes.
        _progressContext = ProgressContext.StartProgress(collada.Items.Length);
        foreach (object item in collada.Items)
        {
            if (item is library_visual_scenes)
            {
                library_visual_scenes lv = item as library_visual_scenes;
                // Activate is called once for the visual scenes and again for each scene's nodes,
                // so progress is reported at each nesting level.
                _progressContext.Activate(lv.visual_scene.Length);
                foreach (visual_scene vs in lv.visual_scene)
                {
                    visual_scene newVS = vs;
                    _progressContext.Activate(newVS.node.Length);
                    foreach (node n in newVS.node)
                    {
                        if (SetProgress(null, _progressContext.Progress())) yield break;
                        // Each top-level node is loaded as a nested coroutine and fully finished
                        // before the next one starts.
                        yield return UiDispatcher.Instance().StartCoroutine(_LoadNode(n, _rootGO, currMat, false));
                        _progressContext.Tick();
                    }
                    _progressContext.Tick();
                }
            }

            _progressContext.Tick();
        }

        // Cancelling even at this last step leaves _loadComplete false.
        if (SetProgress("Load Complete", 1.0f)) yield break;

        // Deactivating and reactivating the root runs Unity's disable and enable callbacks on the
        // whole new hierarchy.
        _rootGO.SetActive(false);
        _rootGO.SetActive(true);
        _loadComplete = true;
    }

    /// <summary>
    /// Forwards only the file name held in the download data to the path overload.
    /// </summary>
    public IEnumerator LoadModel(IDownloadData modelData, string resourcesPath, System.Action<Brimeto.Core.Result> onDoneCallback)
    {
        yield return UiDispatcher.Instance().StartCoroutine(LoadModel(modelData.m_sModelFilename, onDoneCallback));
    }

    // LoadBackground for Collada files
    public IEnumerator LoadBackground(string destPath, System.Action<Brimeto.Core.Result> onDone, ProgressFuncDelegate progress)
    {
        // Stored before any step so that extraction and loading can both report progress and be
        // cancelled.
        _progress = progress;

        // Find DAE first!
        string daeFile = null;
        if (!destPath.ToLower().EndsWith(".dae"))
        {
            // A cancel here happens before the archive is touched.
            if (SetProgress("Extracting file", 0))
            {
                onDone(Brimeto.Core.Result.Cancelled);
                yield break;
            }
            yield return null;

            // The lambda writes the result into the local daeFile, which is read once the
            // extraction coroutine has finished.
            yield return UiDispatcher.Instance().StartCoroutine(ExtractAndFindDAEFile(destPath, (res) => { daeFile = res; }));
        }
        else
        {
            daeFile = destPath;
        }
        // Null covers a missing .dae entry, an unreadable archive and a cancelled extraction
        // alike.
        if (daeFile == null)
        {
            onDone(Brimeto.Core.Result.LogError("No COLLADA file found"));
            yield break;
        }

        yield return UiDispatcher.Instance().StartCoroutine(LoadDAEFile(daeFile));
        if (_loadComplete)
        {
            onDone(Brimeto.Core.Result.Success);
        }
        else
        {
            // A partial load after a cancel is destroyed before the callback runs, so callers
            // never see half a model.
            ResetModel();
            onDone(Brimeto.Core.Result.Cancelled);
        }
    }

    /// <summary>
    /// Forwards to the progress callback when one is set; callers treat true as a request to stop.
    /// A null msg updates only the fraction.
    /// </summary>
    bool SetProgress(string msg, float perc)
    {
        if (_progress != null)
            return _progress(msg, perc);
        return false;
    }

    /// <summary>
    /// Null before a load and after ResetModel.
    /// </summary>
    public GameObject GetRootGameObject()
    {
        return _rootGO;
    }

    /// <summary>
    /// Fixed name, since one COLLADA load yields a single scene.
    /// </summary>
    public string GetCurrentSceneName()
    {
        return "Collada Scene";
    }

    /// <summary>
    /// Always reports success without changing anything.
    /// </summary>
    public Brimeto.Core.Result ShowScene(string scenename, bool moveCamera, float transitionTime = 1.0f)
    {
        return Brimeto.Core.Result.Success;
    }

    /// <summary>
    /// Returns the live list, not a copy.
    /// </summary>
    public List<string> GetLayerNames()
    {
        return _layers;
    }

    public List<string> GetSceneNames()
    {
        return _scenes;
    }

    /// <summary>
    /// Always true; layer visibility is not tracked here.
    /// </summary>
    public bool SetLayerVisibility(string layerName, bool bShow)
    {
        return true;
    }

    public bool GetLayerVisibility(string layerName)
    {
        return true;
    }

    public string GetScenePreviewFile(string sceneName)
    {
        return null;
    }

    /// <summary>
    /// Frees every resource this loader created: the material textures, the materials (including
    /// the white fallback), the cached meshes and the root object. Unity's Destroy takes effect at
    /// the end of the frame. Safe to call twice, since the caches are nulled afterwards.
    /// </summary>
    public void ResetModel()
    {
        if (_matCache != null)
        foreach (var mat in _matCache)
        {
            if (mat.Value != null)
            {
                if (mat.Value.mainTexture != null)
                {
                    // Textures belong to a single material in this loader, so each is destroyed
                    // along with that material.
                    UnityEngine.Object.Destroy(mat.Value.mainTexture);
                }
                UnityEngine.Object.Destroy(mat.Value);
            }
        }
        if (_meshCache != null)
        foreach (var mesh in _meshCache)
        {
            UnityEngine.Object.Destroy(mesh.Value);
        }
        if (_rootGO != null)
            UnityEngine.Object.Destroy(_rootGO);
        // The caches are dropped after the destroys, because the loops above read them.
        _ClearCaches();
        _rootGO = null;

        // Also releases assets that are no longer referenced once the objects above are gone.
        Resources.UnloadUnusedAssets();
    }

    /// <summary>
    /// Walks the parsed object graph by reflection and records every object that has a non-empty
    /// string "id" property under "#" + id, the same form as COLLADA URL references such as
    /// "#geom1". Arrays are walked item by item and class-typed properties are followed. A later
    /// object with the same id replaces an earlier one.
    /// </summary>
    void _loadIntoCache(object item)
    {
        // Try cache this item under its ID
        System.Type it = item.GetType();
        // Generated element classes expose their id attribute as a property named "id"; types
        // without one are still searched.
        PropertyInfo pid = it.GetProperty("id");
        if (pid != null)
        {
            string resId = pid.GetValue(item, null) as string;
            if (resId != null && resId != string.Empty && resId.Length > 0)
            {
                // The leading '#' lets URL strings from the document be used directly as keys.
                _loadCache['#' + resId] = item;
            }
        }
        // Parse into any arrays or classes within this item
        PropertyInfo[] props = it.GetProperties();
        // Every public property is visited, so elements nested at any depth are indexed.
        foreach (PropertyInfo pi in props)
        {
            System.Type piType = pi.PropertyType;
            // Checked before IsClass, since array types are classes too and must be walked per
            // item.
            if (piType.IsArray)
            {
                System.Collections.IEnumerable lst = pi.GetValue(item, null) as System.Collections.IEnumerable;
                if (lst != null)
                {
                    foreach (object child in lst)
                    {
                        _loadIntoCache(child);
                    }
                }
            }
            else if (piType.IsClass)
            {
                // Null children (optional elements that are absent) are skipped.
                object obj = pi.GetValue(item, null);
                if (obj != null)
                {
                    _loadIntoCache(obj);
                }
            }
        }
    }

    /// <summary>
    /// Converts the rotation part of a 4x4 matrix stored row by row (m[row * 4 + col]) into a
    /// normalized quaternion. The branch taken depends on the trace and on the largest diagonal
    /// entry, which keeps S away from zero. For the identity matrix, tr = 3, S = 4, w = 1 and x = y
    /// = z = 0.
    /// </summary>
    Quaternion matToQuat(double[] m)
    {
        double w, x, y, z;

        // Only the upper-left 3x3 block is read; the translation elements m[3], m[7], m[11] and
        // the bottom row are ignored.
        double m00 = m[0];
        double m01 = m[1];
        double m02 = m[2];
        double m10 = m[4];
        double m11 = m[5];
        double m12 = m[6];
        double m20 = m[8];
        double m21 = m[9];
        double m22 = m[10];

        // Picks the branch: a positive trace means w is the largest component.
        double tr = m00 + m11 + m22;
        double S;

        if (tr > 0) 
        { 
            S = System.Math.Sqrt(tr + 1.0) * 2; // S=4*qw 
            w = 0.25 * S;
            x = (m21 - m12) / S;
            y = (m02 - m20) / S;
            z = (m10 - m01) / S;
        }
        else if ((m00 > m11) && (m00 > m22))
        { 
            S = System.Math.Sqrt(1.0 + m00 - m11 - m22) * 2; // S=4*qx 
            w = (m21 - m12) / S;
            x = 0.25 * S;
            y = (m01 + m10) / S; 
            z = (m02 + m20) / S; 
        }
        else if (m11 > m22)
        {
            S = System.Math.Sqrt(1.0 + m11 - m00 - m22) * 2; // S=4*qy 
            w = (m02 - m20) / S;
            x = (m01 + m10) / S;
            y = 0.25 * S;
            z = (m12 + m21) / S;
        }
        else
        {
            S = System.Math.Sqrt(1.0 + m22 - m00 - m11) * 2; // S=4*qz 
            w = (m10 - m01)/ S;
            x = (m02 + m20) / S;
            y = (m12 + m21) / S;
            z = 0.25 * S;
        }
        // Normalizing removes any scale left in the matrix and rounding error.
        double mag = System.Math.Sqrt(x * x + y * y + z * z + w * w);
        // The result is built in x, z, y, w order, so the y and z components are swapped.
        return new Quaternion((float)(x / mag), (float)(z / mag), (float)(y / mag), (float)(w / mag));
    }

    /// <summary>
    /// Expands a COLLADA float source into Vector3s, reading stride values per element but using at
    /// most the first three. With stride 2 the z component is 0. Points are transformed by currMat;
    /// when isVector is set, the values are treated as directions and normalized. The result is
    /// cached under "#" + id so later submeshes of the same mesh reuse it.
    /// </summary>
    Vector3[] _sourceToVector3(source s, Matrix4x4 currMat, bool isVector = false)
    {
        long stride = s.technique_common.accessor.stride;
        long count = s.technique_common.accessor.count;
        Vector3[] ret = new Vector3[count];
        // The source's Item is cast to float_array, so any other array type raises an exception
        // here.
        double[] vals = ((float_array)s.Item).Values;
        for (long i = 0; i < count; ++i)
        {
            double v0 = vals[i * stride];
            // Missing components default to 0, so a source with stride 1 or 2 still gives a full
            // vector.
            double v1 = stride < 2 ? 0 : vals[i * stride + 1];
            double v2 = stride < 3 ? 0 : vals[i * stride + 2];
            Vector3 v = new Vector3((float)v0, (float)v1, (float)v2);
            // MultiplyVector ignores translation, which directions such as normals must not
            // receive.
            if (isVector)
                ret[i] = currMat.MultiplyVector(v); // Good for normals
            else
                ret[i] = currMat.MultiplyPoint(v);
            if (isVector)
                ret[i].Normalize();

            // Each value goes through TransformUtils.FromValnotec after the transform and
            // normalization.
            ret[i] = TransformUtils.FromValnotec(ret[i]);
        }
        // The cache key comes from the source id only, so a later request for the same source
        // returns this array whatever isVector or currMat it used.
        _vec3Cache["#" + s.id] = ret;
        return ret;
    }

    /// <summary>
    /// Like _sourceToVector3 but for two components with no transform, used for texture
    /// coordinates; with stride 1 the v coordinate is 0.
    /// </summary>
    Vector2[] _sourceToVector2(source s)
    {
        long stride = s.technique_common.accessor.stride;
        long count = s.technique_common.accessor.count;
        Vector2[] ret = new Vector2[count];
        double[] vals = ((float_array)s.Item).Values;
        for (long i = 0; i < count; ++i)
        {
            double v0 = vals[i * stride];
            double v1 = stride < 2 ? 0 : vals[i * stride + 1];
            ret[i] = new Vector2((float)v0, (float)v1);
        }
        _vec2Cache["#" + s.id] = ret;
        return ret;
    }

    /// <summary>
    /// Returns a new array that holds oldVals at the front and addVals starting at startPos, at
    /// least minLen long; gaps stay at default. For example, old length 6, add 9 at 6, minLen 15
    /// gives length 15; adding an empty array at 6 with minLen 15 still gives 15, with zeros in the
    /// new range.
    /// </summary>
    T[] _appendVals<T>(T[] oldVals, T[] addVals, int startPos = 0, int minLen = 0)
    {
        T[] newVals = new T[System.Math.Max(startPos + addVals.Length, minLen)];
        // Copies all of oldVals, so startPos must be at least oldVals.Length or its tail is
        // overwritten by addVals.
        System.Array.Copy(oldVals, 0, newVals, 0, oldVals.Length);
        System.Array.Copy(addVals, 0, newVals, startPos, addVals.Length);
        return newVals;
    }

    /// <summary>
    /// Appends one &lt;triangles&gt; primitive to ret as submesh subMesh and returns false when it
    /// has no usable POSITION source. Each triangle corner becomes its own vertex with no sharing,
    /// so n triangles add 3n vertices after the existing ones. twoSided adds reversed copies of
    /// every triangle, and isFlipped controls the winding of the primary copy.
    /// </summary>
    bool _addSubMesh(Mesh ret, triangles t, int subMesh, Matrix4x4 currMat, bool twoSided, bool isFlipped)
    {
        // Get combined mesh
        int[] inds = Collada141.COLLADA.ConvertIntArray(t.p);
        // posInput is recorded but the vertex data comes from vertInput.
        InputLocalOffset posInput = null;
        InputLocalOffset vertInput = null;
        InputLocalOffset normInput = null;
        InputLocalOffset tcInput = null;
        // A VERTEX input points to a <vertices> element whose own inputs hold the real sources;
        // they are given the VERTEX input's offset because they share its index slot.
        foreach (InputLocalOffset v in t.input)
        {
            if (v.semantic == "VERTEX")
            {
                posInput = v;
                // Looked up by the VERTEX source URL, which _loadIntoCache stored under "#" + id.
                if (_loadCache.ContainsKey(v.source))
                {
                    Collada141.vertices vertsElem = _loadCache[v.source] as Collada141.vertices;
                    foreach (InputLocal iv in vertsElem.input)
                    {
                        InputLocalOffset newOff = null;
                        // A semantic that is repeated replaces the earlier one, so the last
                        // POSITION, NORMAL or TEXCOORD inside <vertices> is used.
                        if (iv.semantic == "POSITION")
                            newOff = vertInput = new InputLocalOffset();
                        else if (iv.semantic == "NORMAL")
                            newOff = normInput = new InputLocalOffset();
                        else if (iv.semantic == "TEXCOORD")
                            newOff = tcInput = new InputLocalOffset();
                        if (newOff != null)
                        {
                            newOff.offset = v.offset;
                            newOff.semantic = iv.semantic;
                            newOff.source = iv.source;
                        }
                    }
                }
            }
            // Inputs given directly on <triangles> apply only when <vertices> did not already
            // supply that semantic.
            if (v.semantic == "POSITION" && vertInput == null)
                vertInput = v;
            if (v.semantic == "TEXCOORD" && tcInput == null)
                tcInput = v;
            if (v.semantic == "NORMAL" && normInput == null)
                normInput = v;
        }

        // Create vertex arrays
        if (vertInput == null)
            return false;

        // The source key must exist in the index; an unresolved reference drops the whole
        // primitive and no submesh is added.
        if (!_loadCache.ContainsKey(vertInput.source))
            return false;

        bool useNorm = false;
        bool useText = false;
        Vector2[] uvs = null;
        Vector3[] verts = null;
        Vector3[] norms = null;

        // Already converted in this mesh: reuse, so shared sources are expanded once per mesh.
        if (_vec3Cache.ContainsKey(vertInput.source)) verts = _vec3Cache[vertInput.source];
        else verts = _sourceToVector3(_loadCache[vertInput.source] as source, currMat);

        // Normals and UVs are optional; a missing or unresolved source just leaves that channel
        // out.
        if (normInput != null && _loadCache.ContainsKey(normInput.source))
        {
            if (_vec3Cache.ContainsKey(normInput.source)) norms = _vec3Cache[normInput.source];
            else norms = _sourceToVector3(_loadCache[normInput.source] as source, currMat, true);
        }
        if (tcInput != null && _loadCache.ContainsKey(tcInput.source))
        {
            if (_vec2Cache.ContainsKey(tcInput.source)) uvs = _vec2Cache[tcInput.source];
            else uvs = _sourceToVector2(_loadCache[tcInput.source] as source);
        }


        // Grows the submesh count before SetTriangles, which rejects an index beyond it.
        if (subMesh >= ret.subMeshCount)
            ret.subMeshCount = subMesh + 1;
        // t.count is the triangle count, so three indices per triangle.
        int[] triInds =     new int[t.count * 3];

        if (norms != null)
            useNorm = true;
        if (uvs != null)
            useText = true;
        // The index list <p> interleaves one index per input for each corner, so the number of
        // inputs is the stride through it.
        long inputCount = t.input.Length;
        long vertOffset = vertInput.offset;
        // long.MaxValue marks an unused channel; the loop reads it only when the matching flag is
        // set.
        long normOffset = !useNorm ? long.MaxValue : normInput.offset;
        long tcOffset = !useText ? long.MaxValue : tcInput.offset;

        // Build submesh here
        Vector3[] allVerts =     new Vector3[    triInds.Length];
        Vector2[] allUVs =       new Vector2[(!useText ? 0 : triInds.Length)];
        Vector3[] allNorms =     new Vector3[(!useNorm ? 0 : triInds.Length)];

        // New vertices go after those of earlier submeshes, so their indices start at the current
        // vertex count.
        int startInd = ret.vertexCount;
        for (long i = 0; i < triInds.Length; ++i)
        {
            // Corner i is vertex startInd + i, since corners are never shared.
            triInds[i] = (int)i + startInd;

            // With inputs VERTEX at offset 0, NORMAL at 1 and TEXCOORD at 2 (stride 3), corner 4
            // reads the position index at inds[12], the normal at inds[13] and the UV at inds[14].
            Vector3 p = verts[inds[i * inputCount + vertOffset]];
            allVerts[i] = new Vector3(p.x, p.y, p.z);

            if (useText)
            {
                Vector2 uv = uvs[inds[i * inputCount + tcOffset]];
                allUVs[i] = new Vector2(uv.x, uv.y);
            }

            if (useNorm)
            {
                p = norms[inds[i * inputCount + normOffset]];
                allNorms[i] = new Vector3(p.x, p.y, p.z);
            }
        }

        // Total vertex count after this submesh, passed as minLen so every channel stays the same
        // length as vertices.
        int newTri = startInd + allVerts.Length;
        // Vertices are written before normals and UVs, because Unity requires those arrays to
        // match the vertex count.
        ret.vertices = _appendVals(ret.vertices, allVerts, startInd, newTri);
        // With no normals or UVs the new range is filled with zeros; the normals are replaced
        // later by RecalculateNormals in _createMesh.
        ret.normals = _appendVals(ret.normals, allNorms, startInd, newTri);
        ret.uv = _appendVals(ret.uv, allUVs, startInd, newTri);
        // The stored winding is reversed for unmirrored geometry; under a mirroring transform it
        // is kept, because the mirroring already reverses it.
        if (!isFlipped)
            flipTriangles(triInds, 0);
        // The index list is doubled and the second half reversed, so both sides render from the
        // same vertices.
        if (twoSided)
        {
            // Passing triInds.Length as startPos places the copy after the original, giving 2n
            // indices.
            int[] temp = _appendVals(triInds, triInds, triInds.Length);
            flipTriangles(temp, triInds.Length);
            triInds = temp;
        }
        ret.SetTriangles(triInds, subMesh);
        return true;
    }

    /// <summary>
    /// Reverses the winding of each triangle from startIdx on by swapping its first two indices, so
    /// idx.Length - startIdx must be a multiple of three. For example, 0,1,2 becomes 1,0,2.
    /// </summary>
    void flipTriangles(int[] idx, int startIdx)
    {
        for (int i = startIdx; i < idx.Length; i += 3)
        {
            int tmp = idx[i + 1]; idx[i + 1] = idx[i]; idx[i] = tmp;
        }
    }

    // This is not the best solution, but at the moment I won't have all the mesh 
    // data at one time, so this will fetch in pieces
    Mesh _createMesh(mesh m, Matrix4x4 currMat, bool twoSided, bool isFlipped, out string[] materialMap)
    {
        // Builds one Unity mesh from all <triangles> primitives of a COLLADA mesh, one submesh per
        // primitive that loads, and returns in materialMap the material symbol of each submesh in
        // the same order. The vector caches are replaced first so converted sources are shared
        // only inside this mesh.
        _vec2Cache = new Dictionary<string, Vector2[]>();
        _vec3Cache = new Dictionary<string, Vector3[]>();

        Mesh ret = new Mesh();

        int subMesh = 0;
        List<string> matMap = new List<string>();
        // Items of any other type, such as other primitive kinds, are skipped and add no submesh.
        foreach (object o in m.Items)
        {
            if (o is triangles)
            {
                // subMesh rises only on success, so submesh indices stay contiguous and line up
                // with matMap entries.
                if (_addSubMesh(ret, o as triangles, subMesh, currMat, twoSided, isFlipped))
                {
                    subMesh += 1;
                    matMap.Add((o as triangles).material);
                }
            }
        }
        materialMap = matMap.ToArray();

        // Recomputes normals from the triangles, overwriting any taken from the file.
        ret.RecalculateNormals();
        ret.RecalculateBounds();

        return ret;
    }

    // collada_1_4_1::common_color_or_texture_type Type::Color4 | Texture
    bool loadColorOrTexture(Material ret, common_color_or_texture_type diff, effectFx_profile_abstractProfile_COMMON profile, float forceAlpha = -1.0f)
    {
        // A plain color sets the material color and picks a transparent shader when the final
        // alpha is not 1. A texture is searched for among the profile's surface newparams, loaded
        // from the DAE folder and assigned as the main texture. The result is false for
        // unsupported image types, unreadable files or an Item of another type.
        if (diff.Item is common_color_or_texture_typeColor)
        {
            common_color_or_texture_typeColor otd = diff.Item as common_color_or_texture_typeColor;
            double[] cols = otd.Values;
            // forceAlpha of 0 or more replaces the document's alpha; a negative value keeps
            // cols[3].
            ret.color = new Color((float)cols[0], (float)cols[1], (float)cols[2], forceAlpha >= 0 ? forceAlpha : (float)cols[3]);
            bool transparent = ret.color.a != 1.0f;

            // Nearly black diffuse colors are raised to dark grey, with alpha kept; for example
            // (0.005, 0, 0) becomes (0.1, 0.1, 0.1).
            if (ret.color.maxColorComponent < 0.01f)
                ret.color = new Color(0.1f, 0.1f, 0.1f, ret.color.a);
            if (transparent)
                ret.shader = Shader.Find("Legacy Shaders/Transparent/Diffuse");
            return true;
        }
        else if (diff.Item is common_color_or_texture_typeTexture)
        {
            common_color_or_texture_typeTexture ctt = diff.Item as common_color_or_texture_typeTexture;
            string imgFile = null;
            // No break: when several newparam surfaces have init_from, the last one decides the
            // file.
            foreach (object prof in profile.Items)
            {
                if (!(prof is common_newparam_type))
                    continue;
                common_newparam_type npt = prof as common_newparam_type;
                if (!(npt.Item is fx_surface_common))
                    continue;
                fx_surface_common fsc = npt.Item as fx_surface_common;
                if (fsc.init_from == null || fsc.init_from.Length == 0)
                    continue;
                imgFile = fsc.init_from[0].Value;
                // init_from usually names an <image> id, which is resolved to that image's file
                // path; a name not in the index is used as a path as it stands.
                if (_loadCache.ContainsKey('#' + imgFile))
                {
                    image img = _loadCache['#' + imgFile] as image;
                    if (img == null || !(img.Item is string))
                        continue;
                    imgFile = img.Item as string;
                }
            }

            if (imgFile == null)
            {
                // With no surface found the material keeps its color and this returns true.
                return ret != null;
            }

            // A 1x1 placeholder that LoadImage resizes, or that LoadTGA's result replaces.
            Texture2D tex = new Texture2D(1, 1);
            byte[] textureData;
            // If the file cannot be read, this falls through to return false and the material
            // keeps its color.
            if (PlatformUtils.ReadAllBytes(_daeDir + "/" + imgFile, out textureData) == Brimeto.Core.Result.Success)
            {
                // The extension check ignores case; only PNG, JPEG and TGA are handled.
                if (imgFile.ToLower().EndsWith(".png") || imgFile.ToLower().EndsWith(".jpg") || imgFile.ToLower().EndsWith(".jpeg"))
                    tex.LoadImage(textureData);
                else if (imgFile.ToLower().EndsWith(".tga"))
                    tex = TextureUtils.LoadTGA(_daeDir + "/" + imgFile);
                else
                {
                    Debug.LogError("Unable to load image: " + imgFile);
                    return false;
                }
                // Any pixel with alpha below 255 switches the material to the transparent shader.
                bool transparent = false;
                foreach (Color32 c32 in tex.GetPixels32())
                {
                    if (c32.a != 255)
                    {
                        transparent = true;
                        break;
                    }
                }
                if (transparent)
                {
                    ret.shader = Shader.Find("Legacy Shaders/Transparent/Diffuse");
                }

                // The texture is named after its file so it can be identified later.
                tex.name = Path.GetFileName(imgFile);
                tex.Apply();
                ret.mainTexture = tex;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Creates a Unity material for a COLLADA &lt;material&gt; by following instance_effect to the
    /// first profile of its effect. Lambert and Phong use their diffuse slot, and Constant uses its
    /// transparent slot with alpha forced to 1. Whenever any link is missing, a white diffuse
    /// material is returned, so the result is never null.
    /// </summary>
    Material _createMaterial(material mat)
    {
        // The default that every early return below hands back.
        Material ret = new Material(Shader.Find("Legacy Shaders/Diffuse"));
        ret.name = '#' + mat.id;
        ret.color = Color.white;

        if (mat.instance_effect == null)
            return ret;
        if (!_loadCache.ContainsKey(mat.instance_effect.url))
            return ret;

        // The URL must resolve to an <effect>; any other element type gives null here and an
        // exception on the next line.
        effect e = _loadCache[mat.instance_effect.url] as effect;
        if (e.Items == null || e.Items.Length == 0)
            return ret;

        // Only the first profile is read; any other profiles are ignored.
        effectFx_profile_abstractProfile_COMMON prof = e.Items[0];
        if (prof.technique == null)
            return ret;
        effectFx_profile_abstractProfile_COMMONTechnique eff = prof.technique;
        if (eff.Item is effectFx_profile_abstractProfile_COMMONTechniqueLambert)
        {
            effectFx_profile_abstractProfile_COMMONTechniqueLambert lambert = eff.Item as effectFx_profile_abstractProfile_COMMONTechniqueLambert;
            if (lambert.diffuse == null)
                return ret;
            common_color_or_texture_type diff = lambert.diffuse;
            loadColorOrTexture(ret, diff, prof);
        }
        else if (eff.Item is effectFx_profile_abstractProfile_COMMONTechniqueConstant)
        {
            effectFx_profile_abstractProfile_COMMONTechniqueConstant cons = eff.Item as effectFx_profile_abstractProfile_COMMONTechniqueConstant;
            if (cons.transparent == null)
                return ret;

            // alpha 1 keeps the constant color opaque whatever its alpha value.
            loadColorOrTexture(ret, cons.transparent, prof, 1.0f);
        }
        else if (eff.Item is effectFx_profile_abstractProfile_COMMONTechniquePhong)
        {
            effectFx_profile_abstractProfile_COMMONTechniquePhong diff = eff.Item as effectFx_profile_abstractProfile_COMMONTechniquePhong;
            if (diff.diffuse == null)
                return ret;
            loadColorOrTexture(ret, diff.diffuse, prof);
        }

        // A GOOGLEEARTH technique in the profile's first extra marks the material two-sided;
        // _LoadNode reads this tag when it builds meshes.
        if (prof.extra != null && prof.extra.Length > 0)
        {
            if (prof.extra[0].technique != null && prof.extra[0].technique.Length > 0)
            {
                if (prof.extra[0].technique[0].profile == "GOOGLEEARTH")
                    ret.SetOverrideTag("twoSided", "true");
            }
        }
        return ret;
    }

    /// <summary>
    /// Cache key for a node: its id, or "Empty" when it has none, with "-f" added when mirrored, so
    /// a node seen both ways gets two entries.
    /// </summary>
    string _GetNodeId(node n, bool isFlipped)
    {
        string goName = "Empty";
        if (n.id != null)
        {
            goName = n.id;
        }
        if (isFlipped)
            goName += "-f";
        return goName;
    }

    /// <summary>
    /// Name for a mesh object: node id plus geometry URL, for example "n1" and "#geo2" mirrored
    /// give "n1#geo2-f".
    /// </summary>
    string _GetNodeId(node n, instance_geometry geom, bool isFlipped)
    {
        string goName = "Empty";
        if (n.id != null)
        {
            goName = n.id;
        }
        if (geom.url != null)
        {
            goName += geom.url;
        }
        if (isFlipped)
            goName += "-f";
        return goName;
    }

    /// <summary>
    /// Mesh cache key: the geometry URL with "-f" when mirrored, so one geometry used by many nodes
    /// is built only once per winding.
    /// </summary>
    string _GetGeomId(instance_geometry geom, bool isFlipped)
    {
        string goName = "Empty";
        if (geom.url != null)
        {
            goName = geom.url;
        }
        if (isFlipped)
            goName += "-f";
        return goName;
    }

    /// <summary>
    /// Builds the GameObjects for one COLLADA node under inCurrObj and recurses into its children.
    /// A node id already built is cloned rather than rebuilt. Otherwise the node's matrix becomes a
    /// child transform, its first instance_node is loaded, its geometry instances become mesh
    /// objects, and its child nodes follow. isFlipped records whether an odd number of mirroring
    /// transforms lies above, which picks the triangle winding.
    /// </summary>
    IEnumerator _LoadNode(node n, GameObject inCurrObj, Matrix4x4 currMat, bool isFlipped)
    {
        // Attach any meshes, will be added at the same level unfortunately
        if (SetProgress(null, _progressContext.Progress())) yield break;
        yield return null;

        // Nodes without an id share the key "Empty"; the id check below keeps them from being
        // cloned from each other.
        string nodeId = _GetNodeId(n, isFlipped);
        if (n.id != null && _nodeCache.ContainsKey(nodeId))
        {
            // Instantiate in parallel
            GameObject cg = _nodeCache[nodeId];
            // The clone shares the cached meshes and materials, since mesh objects reference them
            // through sharedMesh and sharedMaterials.
            GameObject clone = GameObject.Instantiate(cg);
            clone.transform.SetParent(inCurrObj.transform, false);
        }
        else
        {
            // Create new node
            matrix mat = null;
            // Only the first <matrix> element is used; other transform elements of the node are
            // not read.
            if (n.Items != null)
            {
                foreach (object o in n.Items)
                {
                    if (o is matrix)
                    {
                        mat = o as matrix;
                        break;
                    }
                }
            }
            Matrix4x4 mat4x4 = Matrix4x4.identity;
            if (mat != null)
            {
                // Unity's indexer is column-major while COLLADA lists matrices row by row, so the
                // copy is transposed.
                for (int i = 0; i < 16; ++i)
                    mat4x4[i] = (float)mat.Values[i];
                mat4x4 = mat4x4.transpose;
            }

            GameObject currObj = inCurrObj;
            if (mat != null)
            {
                GameObject go = new GameObject(nodeId);
                go.transform.parent = currObj.transform;
                Vector3 pos;
                Quaternion rot;
                Vector3 scale;
                // The matrix is split into position, rotation and scale because a Transform cannot
                // hold a raw matrix.
                TransformUtils.Decompose4x4Matrix(mat4x4, out pos, out rot, out scale);
                go.transform.localPosition = TransformUtils.FromValnotec(pos);
                go.transform.localRotation = TransformUtils.FromValnotec(rot);
                go.transform.localScale = TransformUtils.FromValnotecScale(scale);
                // XOR because two mirrorings cancel: a flipped parent with a mirrored child is
                // unflipped again.
                isFlipped ^= TransformUtils.HasFlipTransform(scale);
                currObj = go;

                // Cached so a later node with the same id clones this subtree.
                _nodeCache[nodeId] = go;
            }

            // Process all instance_nodes
            if (n.instance_node != null && n.instance_node.Length > 0)
            {
                // Only the first instance_node is followed.
                InstanceWithExtra i = n.instance_node[0];
                if (_loadCache.ContainsKey(i.url))
                {
                    object instNode = _loadCache[i.url];
                    if (instNode is node)
                    {
                        // Loaded under this node's object with its flip state, so it inherits the
                        // transform.
                        yield return UiDispatcher.Instance().StartCoroutine(_LoadNode(instNode as node, currObj, currMat, isFlipped));
                    }
                }
            }
            if (n.instance_geometry != null && n.instance_geometry.Length > 0)
            {
                // A node without a matrix gets an identity container here; with a matrix, the
                // object made above is already cached and is used.
                if (!_nodeCache.ContainsKey(nodeId))
                {
                    // Create new container for immediate geometry, only once
                    GameObject go = new GameObject(nodeId);
                    go.transform.parent = currObj.transform;
                    go.transform.localPosition = Vector3.zero;
                    go.transform.localScale = Vector3.one;
                    go.transform.localRotation = Quaternion.identity;
                    currObj = go;
                    _nodeCache[nodeId] = go;
                }

                // Progress is split across this node's geometry instances.
                _progressContext.Activate(n.instance_geometry.Length);
                foreach (instance_geometry geom in n.instance_geometry)
                {
                    if (SetProgress(null, _progressContext.Progress())) yield break;
                    yield return null;

                    _progressContext.Tick();

                    // The mesh is built two-sided when any bound material carries the twoSided
                    // tag.
                    bool hasTwoSided = false;
                    Dictionary<string, Material> matMap = new Dictionary<string, Material>();
                    // Maps material symbols used in the geometry to materials, creating each one
                    // once and caching it by target URL.
                    if (geom.bind_material != null && geom.bind_material.technique_common != null && geom.bind_material.technique_common.Length > 0)
                    {
                        foreach (instance_material instMat in geom.bind_material.technique_common)
                        {
                            // Targets not in the document index are skipped; those symbols later
                            // get the white fallback.
                            if (!_loadCache.ContainsKey(instMat.target))
                                continue;
                            Material retMat = null;
                            if (_matCache.ContainsKey(instMat.target))
                            {
                                retMat = _matCache[instMat.target];
                            }
                            else if (_loadCache.ContainsKey(instMat.target)) // fetch material and generate new material
                            {
                                retMat = _createMaterial(_loadCache[instMat.target] as material);
                                if (retMat != null)
                                    _matCache[instMat.target] = retMat;
                            }
                            if (retMat == null)
                                continue;

                            // Once true it stays true, so one two-sided material is enough.
                            if (!hasTwoSided) hasTwoSided = (retMat.GetTag("twoSided", false) == "true");
                            matMap[instMat.symbol] = retMat;
                        }
                    }

                    Mesh m = null;
                    string[] matSymbols = null;
                    // The mesh cache key ignores two-sidedness, so a cached mesh keeps the
                    // sidedness of the first material binding it was built with.
                    string geomId = _GetGeomId(geom, isFlipped);
                    // Both caches must hold the key, since the symbols give the
                    // submesh-to-material order.
                    if (_meshCache.ContainsKey(geomId) && _matSymCache.ContainsKey(geomId))
                    {
                        m = _meshCache[geomId];
                        matSymbols = _matSymCache[geomId];
                    }
                    else if (_loadCache.ContainsKey(geom.url)) // If geom already loaded
                    {
                        // A geometry URL that resolves to an element other than <geometry> gives
                        // null here and an exception on the next line.
                        geometry g = _loadCache[geom.url] as geometry;
                        if (g.Item is mesh)
                        {
                            mesh msh = g.Item as mesh;

                            // Built with the shared identity currMat, so the mesh is in the
                            // geometry's own space and can be reused under any node.
                            m = _createMesh(msh, currMat, hasTwoSided, isFlipped, out matSymbols);
                            if (m != null)
                            {
                                m.name = geomId;
                                _meshCache[geomId] = m;
                                _matSymCache[geomId] = matSymbols;
                            }
                        }
                    }

                    // No mesh, no submeshes, or an empty first submesh produces no object.
                    if (m == null || m.GetIndices(0).Length == 0 || m.subMeshCount == 0)
                        continue;

                    // Map collada materials to unity materials, create null unity materials for later
                    Material[] mats = new Material[m.subMeshCount];
                    // Submeshes beyond the symbol list, or whose symbol is unbound, stay null and
                    // get the white fallback.
                    for (int i = 0; i < System.Math.Min(mats.Length, matSymbols.Length); ++i)
                    {
                        if (!matMap.ContainsKey(matSymbols[i]))
                            continue;
                        mats[i] = matMap[matSymbols[i]];
                    }
                    GameObject go = new GameObject(_GetNodeId(n, geom, isFlipped));
                    MeshFilter mf = go.AddComponent<MeshFilter>();
                    mf.sharedMesh = m;
                    MeshRenderer mr = go.AddComponent<MeshRenderer>();
                    Material whiteMat;
                    // One white material shared by every unbound slot, made on first need and kept
                    // in _matCache so ResetModel destroys it.
                    if (!_matCache.TryGetValue("", out whiteMat))
                    {
                        whiteMat = new Material(Shader.Find("Legacy Shaders/Diffuse"));
                        whiteMat.color = Color.white;
                        _matCache[""] = whiteMat;
                    }
                    for (int i = 0; i < mats.Length; ++i)
                    {
                        if (mats[i] == null)
                            mats[i] = whiteMat;
                    }
                    // sharedMaterials assigns the cached materials directly, without per-renderer
                    // copies.
                    mr.sharedMaterials = mats;
                    go.transform.parent = currObj.transform;
                    go.transform.localPosition = Vector3.zero;
                    go.transform.localRotation = Quaternion.identity;
                    go.transform.localScale = Vector3.one;
                    // Cached under the node-plus-geometry name, which _LoadNode's lookups by node
                    // id do not use.
                    _nodeCache[go.name] = go;
                }
            }
            // Child nodes are loaded in order under this node's object, carrying the current flip
            // state.
            if (n.node1 != null && n.node1.Length > 0)
            {
                _progressContext.Activate(n.node1.Length);
                foreach (node n1 in n.node1)
                {
                    // For Google Earth Pro, there is some stuff stored in
                    // node assets that may break the loader, so we'll 
                    // just avoid crashes and carry on.
                    var nodeVal = n1;
                    if (nodeVal != null)
                    {
                        // Each child finishes fully before the next starts, because the nested
                        // coroutine is awaited.
                        yield return UiDispatcher.Instance().StartCoroutine(_LoadNode(nodeVal, currObj, currMat, isFlipped));
                    }
                    _progressContext.Tick();
                }
            }
        }
    }
}
