/*
 * Loads a model file through SkpLib into a Unity GameObject hierarchy and exposes the model's
 * scenes, layers, insertion point and preview scale. LoadModel opens the model, reads its axis,
 * layers, scenes and units, then walks the root component with LoadInstance. LoadInstance bins
 * faces by material into LoadMergedFaces meshes and recurses into instances and groups through
 * PrepGroupOrInstance and PostLoadGroupOrInstance; GetMaterial turns source materials into cached
 * Unity materials and loads textures on the task pool. The loading coroutines share one stopwatch,
 * _sw, and yield a frame when it passes _loadThresholdMS; they also share _progressContext and the
 * instance maps. Scene and layer queries need a finished LoadModel, and ResetModel releases what a
 * load created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Brimeto.Core;
using Brimeto.Vce.Data.Skp.SkpLib;
using Brimeto.Vce.Geometry;
using UnityEngine;
using Camera = Brimeto.Vce.Data.Skp.SkpLib.Camera;
using Color = UnityEngine.Color;
using Material = UnityEngine.Material;
using Mesh = UnityEngine.Mesh;
using Object = UnityEngine.Object;
using SkpMaterial = Brimeto.Vce.Data.Skp.SkpLib.Material;
using Texture = UnityEngine.Texture;

/// ValnoTec サポートクラス
public partial class SKPModel : IModel, IImmersiveModeProvider, IInsertionPointProvider, IPreviewScaleProvider
{
    #region Member Variables
    //load variables
    private Model _suModel;
    private string _modelPath;
    /// <summary>
    /// Folder next to the model file, with the model's extension replaced by ".resources".
    /// LoadModel deletes and recreates it on every load, and it holds extracted texture files and
    /// one PNG thumbnail per scene.
    /// </summary>
    string _modelResPath;
    /// <summary>
    /// Name of the scene last passed to ShowScene. LoadModel sets it to null, so
    /// GetCurrentSceneName returns null until a scene is shown.
    /// </summary>
    string _currScene;
    List<string> _layerNames;
    /// <summary>
    /// Cached visibility per layer name. It starts from each layer's Visible flag and ShowScene
    /// refreshes it; SetLayerVisibility changes only this cache and never writes back to the layer.
    /// </summary>
    Dictionary<string, bool> _layerVis;
    List<string> _sceneNames;
    Dictionary<string, Scene> _sceneMap;
    Dictionary<string, Layer> _layerMap;
    /// <summary>
    /// Frame budget in milliseconds. The loading coroutines compare _sw against it and yield a
    /// frame once it is exceeded. LoadModel sets it from the display type.
    /// </summary>
    float _loadThresholdMS;
    public Bounds modelBounds { get; set; }

    Material _defaultMat;
    Material _transMat;

    /// <summary>
    /// Model axis origin in Unity world space, or null when the model has no axis or the axis sits
    /// at the model origin.
    /// </summary>
    private Vector3? _insertionPt;
    private GameObject _rootObject;
    private GameObject _entityTemplate;
    private GameObject _compDefTemplate;
    /// <summary>
    /// Maps "definitionId_materialId" to the GameObject later copies are cloned from. _instFlipMap
    /// holds the same for the opposite handedness, so mirrored and unmirrored uses of one
    /// definition are never shared.
    /// </summary>
    private Dictionary<string, GameObject> _instMap;
    private Dictionary<string, GameObject> _instFlipMap;

    private ProgressFuncDelegate _progress;
    private ProgressContext _progressContext;
    /// <summary>
    /// Maps an entity's PersistentOrID to the "definitionId_materialId" key it was built under.
    /// PostLoadGroupOrInstance uses it to find and remove a merged child's own entry.
    /// </summary>
    private Dictionary<long, string> _instDefMap;
    private Dictionary<long, string> _instDefFlipMap;
    private Stopwatch _sw;
    /// <summary>
    /// Unity materials keyed by source material PersistentOrID. Each id is built once by
    /// GetMaterial, and ResetModel destroys them all.
    /// </summary>
    private Dictionary<long, Material> _matMap;
    /// <summary>
    /// Unity textures keyed by texture PersistentOrID. An entry is null while its texture is still
    /// loading, and it can stay null if loading yields nothing.
    /// </summary>
    private Dictionary<long, Texture> _texMap;
    /// <summary>
    /// Per texture id, the materials built while the texture was still loading. They get
    /// mainTexture once it arrives.
    /// </summary>
    private Dictionary<long, List<Material>> _texUsers;
    /// <summary>
    /// Extensions that are written out as files and then loaded through GetTexture. Other formats
    /// are read from the image's raw pixels.
    /// </summary>
    private string[] _supportedExt;

    /// <summary>
    /// Largest texture side in pixels. ScaleWidthHeight shrinks anything bigger so that it keeps
    /// its aspect ratio.
    /// </summary>
    private const int MaxTextureSize = 1024;
    /// <summary>
    /// Inches to metres. ToVecM turns model inches into Unity metres with it.
    /// </summary>
    private const double InToM = 0.0254;
    private const int MaxUnityVerts = 65000;
    /// <summary>
    /// Half of MaxUnityVerts, because LoadMergedFaces stores every vertex twice, once for each
    /// side.
    /// </summary>
    private const int MaxFaceVerts = 32500;

    public event System.Action ElementVisibilityChanged;
    public string ModelID { get; set; }
    public string ModelName { get; set; }
    public IValnoTecModelViewer ModelViewer { get; set; }

    public LengthUnit ModelLengthUnit { get; private set; }
    public string PreviewScale { get; set; }
    public Vector3? PreviewModelPosition { get; set; }

    public Vector3? InsertionPoint
    {
        get { return _insertionPt; }
    }

    /// <summary>
    /// LoadModel fills ModelLengthUnit by casting the integer value of _suModel.Units, so these
    /// values must keep that numbering.
    /// </summary>
    public enum LengthUnit
    {
        Inches = 0,
        Feet = 1,
        Millimeters = 2,
        Centimeters = 3,
        Meters = 4,
        None = 5,
    }
    #endregion Member Variables
    #region Public Methods
    public SKPModel()
    {
        _currScene = string.Empty;

        _layerNames = new List<string>();
        _layerVis = new Dictionary<string, bool>();
        _sceneNames = new List<string>();
        _sceneMap = new Dictionary<string, Scene>();
        _layerMap = new Dictionary<string, Layer>();

        // Placeholder. LoadModel replaces it with a per-frame budget that depends on the device.
        _loadThresholdMS = 30f;

        _instMap = new Dictionary<string, GameObject>();
        _instFlipMap = new Dictionary<string, GameObject>();

        _instDefMap = new Dictionary<long, string>();
        _instDefFlipMap = new Dictionary<long, string>();
        _matMap = new Dictionary<long, Material>();

        _texMap = new Dictionary<long, Texture>();
        _texUsers = new Dictionary<long, List<Material>>();

        _supportedExt = new string[] { ".jpg", ".jpeg", ".png", ".tga", };
    }

    /// <summary>
    /// Runs action on the task pool and yields null each frame until it finishes. The flag is set
    /// only through the UI dispatcher, so the coroutine sees it on the main thread. If action
    /// throws, the flag is set all the same (the task pool logs the exception).
    /// </summary>
    public static IEnumerator BkAction(Action action)
    {
        bool taskDone = false;

        TaskPool.AddTask(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    UnitySingleton<UiDispatcher>.Instance().Dispatch(() => { taskDone = true; });
                }
            });

        // Polling once per frame keeps the calling coroutine suspended without blocking the main
        // thread while the work runs elsewhere.
        while (!taskDone)
            yield return null;
    }


    /// <summary>
    /// Convenience overload with no preview image and no progress callback. It just runs the full
    /// LoadModel as a nested coroutine.
    /// </summary>
    public IEnumerator LoadModel(string filePath, System.Action<Result> completionAction)
    {
        yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(
            LoadModel(filePath, null, completionAction, null));
    }

    public IEnumerator LoadModel(string filePath, string previewImageFile, System.Action<Result> done,
        ProgressFuncDelegate progress = null)
    {
        // In embedded mode the host supplies an already-open model handle. Otherwise the file is
        // parsed on the task pool, so the main thread keeps rendering.
        if (EmbeddedHelper.IsEmbedded)
        {
            IntPtr mPtr = IntPtr.Zero;
            EmbeddedHelper.GetLoadedModel(out mPtr);
            _suModel = new Model(mPtr);
        }
        else
        {
            yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(BkAction(() =>
            {
                _suModel = Model.CreateModelFromFile(filePath);
            }));
        }

        yield return null;

        // A null model means that parsing failed. The user is told, done gets Cancelled, and
        // nothing else is built.
        if (_suModel == null)
        {
            StatusPanelManager.Toast(SM.T("Unable to load model. Try saving to an earlier ValnoTec version."),
                Color.red, 3f);
            done(Result.Cancelled);
            yield break;
        }

        // Both thresholds are one frame at the target rate: 1000/90 ≈ 11.1 ms on VR devices and
        // 1000/30 ≈ 33.3 ms elsewhere.
        if (UnitySingleton<UnifiedCamera>.Instance().IsVRDevice())
            _loadThresholdMS = 1000f / 90f;
        else
            _loadThresholdMS = 1000f / 30f;
        _progress = progress;

        // For example, "house.skp" gives the folder "house.resources" in the same directory.
        _modelResPath = Path.ChangeExtension(filePath, ".resources");
        yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(BkAction(() =>
        {
            // Deleting first drops texture files and thumbnails left over from an earlier load of
            // the same file.
            PlatformUtils.DeleteFolder(_modelResPath);
            PlatformUtils.CreateFolder(_modelResPath);
        }));

        //SKP Data setup

        _defaultMat = Resources.Load<Material>("SKPModel/DefaultMaterial");
        // _transMat's shader later serves as a marker. Any mesh renderer that uses it is treated
        // as transparent, both in the merges and when SKPTransMesh is added.
        _transMat = Resources.Load<Material>("SKPModel/TransparentMaterial");

        _entityTemplate = Resources.Load<GameObject>("SKPModel/Entity");
        _compDefTemplate = Resources.Load<GameObject>("SKPModel/CompDef");

        // The root carries ShowWithCarouselModel, and its scale and position are the only ones
        // touched by preview fitting. The model geometry hangs under the child "SKP Model".
        _rootObject = new GameObject("SKP Root", typeof(ShowWithCarouselModel));

        var _modelRoot = new GameObject("SKP Model");
        _modelRoot.transform.SetParent(_rootObject.transform, false);
        _modelRoot.transform.localPosition = Vector3.zero;
        // ValnoTec is Z-up and Unity is Y-up. This rotation, together with the X mirror, turns
        // model axes into Unity axes.
        _modelRoot.transform.localRotation = Quaternion.Euler(-90f, 180f, 0f);
        _modelRoot.transform.localScale = new Vector3(-1, 1, 1);

        Axis axis = _suModel.ModelAxis;
        if (axis != null)
        {
            // ToVecM turns the axis origin from inches into metres. A zero result is treated as
            // "no insertion point" rather than a real point at the origin.
            _insertionPt = ToVecM(axis.Origin);
            if (_insertionPt.Value.sqrMagnitude == 0f)
            {
                _insertionPt = null;
            }
            else
            {
                // This runs while the root is still at the origin with unit scale, so the point
                // picks up only the model root's axis rotation and mirror.
                _insertionPt = _modelRoot.transform.TransformPoint(_insertionPt.Value);
            }
        }
        else
        {
            _insertionPt = null;
        }

        // Layers are keyed by name. When two layers share a name, the later one wins in both maps,
        // and _layerNames ends up holding each name once.
        var layers = _suModel.GetLayers();
        for (var i = 0; i < layers.Length; i++)
        {
            var layer = layers[i];
            _layerMap[layer.Name] = layer;
            _layerVis[layer.Name] = layer.Visible;
        }

        _layerNames = _layerVis.Keys.ToList();

        _sceneNames = new List<string>();
        // Scenes are keyed by name in _sceneMap, while _sceneNames keeps them in the model's order
        // for listing.
        var scenes = _suModel.GetScenes();
        for (var i = 0; i < scenes.Length; i++)
        {
            var scene = scenes[i];
            _sceneMap[scene.Name] = scene;
            _sceneNames.Add(scene.Name);
        }

        _currScene = null;

        // The unit enum is cast straight across, so the unit with integer value 2 becomes
        // Millimeters, and so on.
        var ut = (int)_suModel.Units;
        ModelLengthUnit = (LengthUnit)ut;

        //if embedded and no preview scale, scale to fit in front of the camera
        if (EmbeddedHelper.IsEmbedded)
        {
            // Only a missing or 1:1 preview scale is auto-fitted, and only when the root component
            // has a bounding box.
            if (PreviewScale == null || PreviewScale == "1:1")
            {
                Point3D p0, p1;
                if (_suModel.GetRootComponent().GetBoundingBox(out p0, out p1))
                {
                    var dims = new Vector3((float)(p1.X - p0.X), (float)(p1.Y - p0.Y), (float)(p1.Z - p0.Z));

                    var maxDim = Mathf.Max(dims.x, dims.y, dims.z) * DimensionUtils.InchesToMeters *
                                 ScaleUtils.ScaleTextToFloat(PreviewScale);

                    var cam = UnityEngine.Camera.main;
                    var dist = 2f;
                    // Visible height at distance dist: 2 * dist * tan(fov/2). With a 60° field of
                    // view this is 4 * tan(30°) ≈ 2.31 m.
                    var height = 2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                    // The model's largest side is made to fill 75% of that height. A 10 m model
                    // gives 2.31 * 0.75 / 10 ≈ 0.173.
                    var desiredScale = height * 0.75f / maxDim;

                    // The clamp keeps a huge model from scaling to zero, which would leave a zero
                    // scale on the root.
                    desiredScale = Mathf.Max(desiredScale, 0.0001f);

                    // A scale of 0.5 or more counts as fitting already. Only smaller results
                    // change PreviewScale and shrink the root, and KeepInFrontOfCamera then keeps
                    // it 2 m in front of the camera.
                    if (desiredScale < 0.5f)
                    {
                        PreviewScale = ScaleUtils.ScaleFloatToText(desiredScale);
                        
                        _rootObject.transform.localScale = desiredScale * Vector3.one;

                        _rootObject.AddComponent<KeepInFrontOfCamera>().Distance = dist;
                    }
                }
            }
        }

        // One progress unit for the whole load. LoadInstance subdivides it with Activate for every
        // level of nesting.
        _progressContext = ProgressContext.StartProgress(1);
        _setProgress(SM.T("Loading...", "We are loading the model"), _progressContext.Progress());

        // One stopwatch is shared by every loading coroutine. Each of them resets it after it
        // yields, so the budget is measured per frame.
        _sw = Stopwatch.StartNew();
        //Load from Root Component
        var cancelled = false;
        // The root starts with hand system -1, so an unmirrored chain keeps -1 and uses _instMap,
        // while an odd number of flips gives +1 and uses _instFlipMap. The callback fires only on
        // cancellation.
        yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(
            LoadInstance(_suModel.GetRootComponent(), null, _modelRoot, -1f, r => cancelled = true));
        if (cancelled)
        {
            done(Result.Cancelled);
            yield break;
        }

        // After the whole tree is built, children of the model root are merged where
        // AttemptChildMerge allows. It gets no stopwatch or callback and uses a fixed 30 ms
        // budget.
        yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(
            SKPEntityBehavior.AttemptChildMerge(_modelRoot, _transMat.shader, null, null, 30f));

        yield return null;

        // After the merges, every mesh with at least one material on the transparent shader gets
        // SKPTransMesh.
        var skpChilds = _modelRoot.GetComponentsInChildren<SKPEntityBehavior>();
        for (var i = 0; i < skpChilds.Length; i++)
        {
            var child = skpChilds[i];
            var mrend = child.GetComponent<MeshRenderer>();
            if (mrend == null)
                continue;

            if (mrend.sharedMaterials.Where((m) => m.shader == _transMat.shader).Count() > 0)
            {
                child.gameObject.AddComponent<SKPTransMesh>();
            }
        }
        // The broadcast reaches every component under the model root that implements
        // SKPLoadComplete. Objects without a receiver are ignored.
        _modelRoot.BroadcastMessage("SKPLoadComplete", SendMessageOptions.DontRequireReceiver);

        _progressContext.Tick();
        // _setProgress returns true when the progress callback asks to cancel, so every check like
        // this ends the load with Cancelled.
        if (_setProgress(null, _progressContext.Progress()))
        {
            done(Result.Cancelled);
            yield break;
        }

        // Thumbnails are rendered while any preview shrink is still applied. The root is brought
        // back to unit scale only afterwards.
        yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(GenerateThumbnails(_modelRoot,
            previewImageFile,
            (Result res) => { cancelled = true; }));
        if (cancelled)
        {
            done(Result.Cancelled);
            yield break;
        }

        //PreparingModel        
        _setProgress(SM.T("Preparing model", "We are preparing the model for display"), 0);
        yield return null;
        // Unused assets are unloaded on the main thread, while the garbage collection runs on the
        // task pool through BkAction.
        yield return Resources.UnloadUnusedAssets();
        yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(BkAction(System.GC.Collect));

        // The root returns to unit scale. If KeepInFrontOfCamera was added, its current position
        // is saved as PreviewModelPosition before the component is removed.
        _rootObject.transform.localScale = Vector3.one;

        var keepFormat = _rootObject.GetComponent<KeepInFrontOfCamera>();
        if (keepFormat != null)
        {
            PreviewModelPosition = _rootObject.transform.position;
            Object.Destroy(keepFormat);
        }

        // The root ends at the origin whether or not it was fitted. The fitted position lives on
        // only in PreviewModelPosition.
        _rootObject.transform.localPosition = Vector3.zero;
        done(Result.Success);
    }
    #endregion Public Methods
    #region IModel Methods
    /// <summary>
    /// Throws KeyNotFoundException for an unknown scene name. Returns null when the scene does not
    /// use a camera; otherwise it returns the eye point in metres.
    /// </summary>
    public Vector3? GetScenePosition(string scenename)
    {
        var scene = _sceneMap[scenename];
        if (!scene.UseCamera)
            return null;

        Point3D eyePt, focusPt;
        Vector3D upDir;
        scene.Camera.GetOrientation(out eyePt, out focusPt, out upDir);

        var p = ToVecM(eyePt);

        //swap Y/Z
        return new Vector3(p.x, p.z, p.y);
    }

    public string GetCurrentSceneName()
    {
        return _currScene;
    }

    public List<string> GetLayerNames()
    {
        return _layerNames;
    }

    /// <summary>
    /// Unknown layer names throw KeyNotFoundException, because this reads the dictionary indexer.
    /// </summary>
    public bool GetLayerVisibility(string layerName)
    {
        return _layerVis[layerName];
    }

    /// <summary>
    /// Returns the previous value. ElementVisibilityChanged fires only when the value actually
    /// changes, so setting the same value twice raises no event.
    /// </summary>
    public bool SetLayerVisibility(string layerName, bool bShow)
    {
        var oldVal = _layerVis[layerName];

        _layerVis[layerName] = bShow;
        if (oldVal != bShow)
            RaiseElementVisibilityChanged();

        return oldVal;
    }

    /// <summary>
    /// An unknown scene name counts as included, so it returns true instead of throwing.
    /// </summary>
    public bool IncludeInAnimation(string scenename)
    {
        Scene scene;
        if (!_sceneMap.TryGetValue(scenename, out scene))
            return true;
        return scene.IncludeInAnimation;
    }

    /// <summary>
    /// Activating a scene changes layer visibility in the ValnoTec model, so the cached visibility
    /// is copied back from each layer before listeners are told.
    /// </summary>
    public Result ShowScene(string scenename, bool moveCamera, float transitionTime = 1f)
    {
        // An unknown name throws here, before the scene is activated or any state changes.
        var mtScene = _sceneMap[scenename];
        _sceneMap[scenename].Activate();
        foreach (var name in _layerNames)
            _layerVis[name] = _layerMap[name].Visible;

        _currScene = scenename;
        RaiseElementVisibilityChanged();

        // The model moves only when the caller asks for it and the scene stores a camera. Layer
        // visibility is updated either way.
        if (moveCamera && mtScene.UseCamera)
        {
            SetSceneRotationAndPosition(_sceneMap[scenename], true, transitionTime);
        }

        return Result.Success;
    }

    /// <summary>
    /// Does nothing without a ModelViewer. Instead of moving the user, it turns and moves the model
    /// so that the scene's horizontal view direction lines up with the user's current facing.
    /// </summary>
    internal void SetSceneRotationAndPosition(Scene selectedScene, bool setPosition, float transitionTime)
    {
        if (ModelViewer == null)
            return;

        var scenecam = selectedScene.Camera;
        Point3D pos, tgt;
        Vector3D up;
        scenecam.GetOrientation(out pos, out tgt, out up);

        //setup position and rotation
        var vpos = ToVecM(pos);
        var vtgt = ToVecM(tgt);

        // Only the horizontal plane counts for the yaw, so ValnoTec X,Y become Unity X,Z.
        var cameraP0 = new Vector3(vpos.x, 0, vpos.y);
        var cameraP1 = new Vector3(vtgt.x, 0, vtgt.y);
        var origin = Vector3.zero;

        //Calculate Rotation Angle
        var v0 = cameraP1 - cameraP0;
        // v1 is the origin with y cleared, which is zero, so v2 below is simply the negated
        // horizontal target point.
        var v1 = origin;
        v1.y = 0;
        var v2 = -(cameraP1 + v1);
        var v3 = UnitySingleton<UnifiedCamera>.Instance().GetCameraForward();
        var v4 = new Vector3(v3.x, 0, v3.z);

        v4.Normalize();

        // The user's horizontal forward, stretched to the length of the scene camera's horizontal
        // eye-to-target vector.
        var resultV3 = v4 * v0.magnitude;

        var angleBetween = Vector3.Angle(v0, resultV3);
        // Vector3.Angle is unsigned, so the y of the cross product gives the turning direction.
        // For example, v0 forward and resultV3 right give y > 0 and +90°, and AngleAxis(+90, up)
        // turns forward into right.
        var _handed = Vector3.Cross(v0, resultV3).y < 0 ? -1 : 1;
        angleBetween *= _handed;

        // The negated target is turned by the same yaw. Adding it to camera position + resultV3
        // places the rotated target resultV3 ahead of the user, which puts the rotated eye point
        // at the user's horizontal position.
        var rotatedv3 = Quaternion.AngleAxis(angleBetween, Vector3.up) * v2;
        var camTravelV3 = UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition() + resultV3;
        var toPos = camTravelV3 + rotatedv3;
        // The model is lowered by the scene camera's eye height, vpos.z, because the Z-up height
        // lands on Unity's y.
        toPos.y -= vpos.z;

        var rotateTo = Quaternion.Euler(0, angleBetween, 0);

        // A zero or negative time snaps the model in place; a positive one animates over that many
        // seconds. The position follows the same rule when setPosition is true.
        if (transitionTime <= 0)
        {
            ModelViewer.SetModelRotation(rotateTo, false);
        }
        else
        {
            ModelViewer.TransitionModelRotation(rotateTo, transitionTime);
        }

        if (setPosition)
        {
            if (transitionTime <= 0)
            {
                ModelViewer.SetModelPosition(toPos, false);
            }
            else
            {
                ModelViewer.TransitionModelPosition(toPos, transitionTime);
            }
        }
    }

    public GameObject GetRootGameObject()
    {
        return _rootObject;
    }

    public List<string> GetSceneNames()
    {
        return _sceneNames;
    }

    /// <summary>
    /// Thumbnail path: "&lt;resources folder&gt;/&lt;scene PersistentOrID&gt;.png". This is the
    /// file GenerateThumbnails writes for that scene.
    /// </summary>
    public string GetScenePreviewFile(string sceneName)
    {
        return Path.Combine(_modelResPath, _sceneMap[sceneName].PersistentOrID + ".png");
    }

    /// <summary>
    /// resourcesPath is passed in the preview-image-file slot, so it is where the default-view
    /// thumbnail gets written.
    /// </summary>
    public IEnumerator LoadModel(IDownloadData modelData,
        string resourcesPath, System.Action<Result> completionAction)
    {
        yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(
            LoadModel(modelData.m_sModelFilename, resourcesPath, completionAction, null));
    }
    #endregion IModel Methods
    #region Event Methods
    private void RaiseElementVisibilityChanged()
    {
        if (ElementVisibilityChanged != null)
            ElementVisibilityChanged();
    }

    /// <summary>
    /// Returns false when no progress callback is set, so loading can never be cancelled without
    /// one.
    /// </summary>
    private bool _setProgress(string msg, float perc)
    {
        return _progress != null && _progress(msg, perc);
    }
    #endregion Event Methods
    /// <summary>
    /// Renders one 512×512 PNG per scene, plus an optional default-view preview. A temporary camera
    /// parented to the model root makes scene camera positions work in model space. Each PNG is
    /// written on the task pool.
    /// </summary>
    internal IEnumerator GenerateThumbnails(GameObject modelRoot, string previewImageFile, Action<Result> done)
    {
        if (_setProgress(SM.T("Generating Thumbnails",
                "We are generating thumbnail images from the model"),
            0f))
        {
            done(Result.Cancelled);
            yield break;
        }

        yield return null;

        var cameraGO = new GameObject("Scene Camera", typeof(UnityEngine.Camera));
        // Parenting to the model root lets ToVecM positions and rotations apply directly, so the
        // root's axis rotation and mirror carry over.
        cameraGO.transform.SetParent(modelRoot.transform, false);

        var camera = cameraGO.GetComponent<UnityEngine.Camera>();
        var resWidth = 512;
        var resHeight = 512;

        var numScenes = _sceneMap.Count;
        var currScene = 0;

        // A clear background keeps the area outside the model transparent in the PNGs.
        camera.backgroundColor = Color.clear;
        camera.clearFlags = CameraClearFlags.SolidColor;

        var activeScene = _currScene;

        var defaultCamera = _suModel.Camera;

        Point3D pos, tgt;
        Vector3D up;
        defaultCamera.GetOrientation(out pos, out tgt, out up);

        // The model's default camera is the fallback for the preview image and for any scene
        // without a usable perspective camera.
        var defaultPos = ToVecM(pos);
        var defaultDir = (ToVecM(tgt) - defaultPos).normalized;
        var defaultRotation = Quaternion.LookRotation(defaultDir, ToVec(up));
        var defaultFov = (float)defaultCamera.PerspectiveFrustumFOV;

        // A 32-bit depth buffer on the render texture. One RenderTexture and one Texture2D are
        // reused for every capture.
        var rt = new RenderTexture(resWidth, resHeight, 32);
        camera.targetTexture = rt;

        var screenShot = new Texture2D(resWidth, resHeight, TextureFormat.ARGB32, false);

        if (!string.IsNullOrEmpty(previewImageFile))
        {
            // The preview image is rendered only when the file is missing or empty, so an existing
            // preview is kept.
            if (!PlatformUtils.DoesFileExist(previewImageFile) || PlatformUtils.GetFileSize(previewImageFile) == 0)
            {
                cameraGO.transform.localPosition = defaultPos;
                cameraGO.transform.localRotation = defaultRotation;
                camera.fieldOfView = defaultFov;
                camera.Render();

                RenderTexture.active = rt;
                screenShot.ReadPixels(new Rect(0, 0, resWidth, resHeight), 0, 0);
                RenderTexture.active = null;

                var bytes = screenShot.EncodeToPNG();

                yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(BkAction(() =>
                {
                    PlatformUtils.DeleteFile(previewImageFile);
                    PlatformUtils.WriteAllBytes(previewImageFile, bytes);
                }));
            }
        }

        foreach (var scene in _sceneMap.Values)
        {
            // Progress runs from 0 in steps of 1/numScenes. With 4 scenes it reports 0, 0.25, 0.5
            // and 0.75.
            if (_setProgress(null, (currScene++) / (float)numScenes))
            {
                Object.Destroy(cameraGO);
                done(Result.Cancelled);
                yield break;
            }

            var filename = GetScenePreviewFile(scene.Name);

            //update to either prefile scene camera or default camera
            var sceneCam = scene.Camera;

            // The default camera is used when the scene has no camera flag, no camera object, a
            // zero handle or an orthographic camera.
            if (!scene.UseCamera || sceneCam == null || sceneCam.Handle == IntPtr.Zero ||
                !sceneCam.IsPerspective)
            {
                cameraGO.transform.localPosition = defaultPos;
                cameraGO.transform.localRotation = defaultRotation;
                camera.fieldOfView = defaultFov;
            }
            else
            {
                sceneCam.GetOrientation(out pos, out tgt, out up);
                var p0 = ToVecM(pos);
                var p1 = ToVecM(tgt);
                var ptup = ToVec(up);

                cameraGO.transform.localPosition = p0;
                cameraGO.transform.localRotation = Quaternion.LookRotation((p1 - p0).normalized, ptup);
                camera.fieldOfView = (float)sceneCam.PerspectiveFrustumFOV;
            }

            //move entities
            ShowScene(scene.Name, false);

            // ShowScene(scene, false) has just applied the scene's layer visibility without moving
            // the model, so the render shows that scene's layers.
            camera.Render();

            RenderTexture.active = rt;
            screenShot.ReadPixels(new Rect(0, 0, resWidth, resHeight), 0, 0);
            RenderTexture.active = null;

            var bytes = screenShot.EncodeToPNG();

            yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(BkAction(() =>
            {
                PlatformUtils.DeleteFile(filename);
                PlatformUtils.WriteAllBytes(filename, bytes);
            }));
        }

        // The scene that was active before is restored. When none was, _currScene stays on the
        // last scene rendered.
        if (activeScene != null)
            ShowScene(activeScene, false);

        camera.targetTexture = null;
        Object.Destroy(rt);
        Object.Destroy(screenShot);
        Object.Destroy(cameraGO);
    }

    #region Model Parsing
    /// <summary>
    /// Multiplies each coordinate by 0.0254 for positions in inches. For example, (100, 0, 50) in
    /// becomes (2.54, 0, 1.27) m.
    /// </summary>
    internal Vector3 ToVecM(Point3D pos)
    {
        return new Vector3((float)(pos.X * InToM),
            (float)(pos.Y * InToM),
            (float)(pos.Z * InToM));
    }

    /// <summary>
    /// Copies the components without scaling, for directions such as normals and up vectors.
    /// </summary>
    internal Vector3 ToVec(Vector3D pos)
    {
        return new Vector3((float)pos.X, (float)pos.Y, (float)pos.Z);
    }

    /// <summary>
    /// Builds one entity collection under parent: faces first, then component instances, then
    /// groups. Each child recurses with its own material when it has one, otherwise the inherited
    /// currMaterial. On cancellation it calls done and stops.
    /// </summary>
    internal IEnumerator LoadInstance(Entities entityVals, SkpMaterial currMaterial, GameObject parent,
        float parentHandSystem, Action<Result> done)
    {
        var insts = entityVals.GetInstances();
        var groups = entityVals.GetGroups();

        // Progress slots: one for all faces together, plus one for each instance and group.
        _progressContext.Activate(1 + insts.Length + groups.Length);//1 for faces

        var faces = entityVals.GetFaces();
        if (faces.Length > 0)
        {
            {
                var facesMatMap = new Dictionary<string, List<Face>>();

                List<Face> list = null;
                //Split into boins based on materials.
                foreach (var face in faces)
                {
                    // Bin key "frontId_backId", with 0 for a missing side. A face with front
                    // material 12 and no back material lands in "12_0".
                    var matNamesKey = string.Format("{0}_{1}",
                        face.FrontMaterial == null ? 0 : face.FrontMaterial.PersistentOrID,
                        face.BackMaterial == null ? 0 : face.BackMaterial.PersistentOrID);

                    if (!facesMatMap.TryGetValue(matNamesKey, out list))
                    {
                        list = new List<Face>();
                        facesMatMap[matNamesKey] = list;
                    }
                    list.Add(face);
                }

                // The face slot is split again, one sub-slot per material bin.
                _progressContext.Activate(facesMatMap.Count);
                //Process each mesh
                foreach (var entityList in facesMatMap)
                {
                    if (_setProgress(null, _progressContext.Progress()))
                    {
                        done(Result.Cancelled);
                        yield break;
                    }
                    // Each bin becomes one or more meshes under parent. currMaterial fills in for
                    // a face side that has no material.
                    yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(LoadMergedFaces(entityList.Value, entityList.Key, currMaterial,
                        parent, parentHandSystem));
                    _progressContext.Tick();

                    // Yields a frame once the shared budget is spent and restarts the stopwatch
                    // for the next frame.
                    if (_sw.ElapsedMilliseconds > _loadThresholdMS)
                    {
                        yield return null;
                        _sw.Reset();
                        _sw.Start();
                    }
                }
            }
        }
        // Closes the face slot even when there are no faces, so the instance and group ticks stay
        // aligned.
        _progressContext.Tick();


        if (insts.Length > 0)
        {
            foreach (var entity in insts)
            {
                if (_setProgress(null, _progressContext.Progress()))
                {
                    done(Result.Cancelled);
                    yield break;
                }

                GameObject inst;
                float effectiveHandSystem;
                // PrepGroupOrInstance returns true only for a new definition/material/handedness
                // combination. Only then is the contents loaded and post-processed; a repeat is a
                // clone of the first one built.
                if (PrepGroupOrInstance(entity, currMaterial, parent, parentHandSystem, out inst,
                    out effectiveHandSystem))
                {
                    // Instances recurse into their component's entities. The instance's own
                    // material, when set, overrides the inherited one for the whole subtree.
                    yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(LoadInstance(entity.Component.Entities,
                            entity.Material != null ? entity.Material : currMaterial, inst, effectiveHandSystem, done));

                    yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(PostLoadGroupOrInstance(entity, currMaterial, inst,
                            effectiveHandSystem));
                }

                _progressContext.Tick();
                if (_sw.ElapsedMilliseconds > _loadThresholdMS)
                {
                    yield return null;
                    _sw.Reset();
                    _sw.Start();
                }
            }
        }

        if (groups.Length > 0)
        {
            foreach (var entity in groups)
            {
                if (_setProgress(null, _progressContext.Progress()))
                {
                    done(Result.Cancelled);
                    yield break;
                }

                GameObject inst;
                float effectiveHandSystem;
                if (PrepGroupOrInstance(entity, currMaterial, parent, parentHandSystem, out inst,
                    out effectiveHandSystem))
                {
                    // Groups recurse into their definition's entities and override the material in
                    // the same way as instances.
                    yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(LoadInstance(entity.Definition.Entities,
                            entity.Material != null ? entity.Material : currMaterial, inst, effectiveHandSystem, done));

                    yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(PostLoadGroupOrInstance(entity, currMaterial, inst,
                            effectiveHandSystem));
                }

                _progressContext.Tick();
                if (_sw.ElapsedMilliseconds > _loadThresholdMS)
                {
                    yield return null;
                    _sw.Reset();
                    _sw.Start();
                }
            }
        }
    }

    /// <summary>
    /// Creates the GameObject for one group or component instance under parent and places it with
    /// the entity's transform. It returns the handedness the children should inherit.
    /// </summary>
    private bool PrepGroupOrInstance(DrawingElement entity, SkpMaterial currMaterial, GameObject parent,
        float parentHandSystem, out GameObject inst, out float effectiveHandSystem)
    {
        var useMat = entity.Material != null ? entity.Material : currMaterial;
        var matId = useMat != null ? useMat.PersistentOrID : 0;
        // Cache key: the definition id joined with the effective material id. For example,
        // definition 42 with material 7 gives "42_7", and with no material at all "42_0".
        var defId = string.Format("{0}_{1}",
            entity is Group
                ? (entity as Group).Definition.PersistentOrID
                : (entity as ComponentInstance).Component.PersistentOrID, matId);

        var matrix = GetMatrix(entity is Group
            ? (entity as Group).GetTransform()
            : (entity as ComponentInstance).GetTransform());

        // A mirroring transform flips the sign, so handedness depends on how many flips sit in the
        // chain up to the root.
        var mod = TransformUtils.HasFlipTransform(matrix) ? -1 : 1;
        effectiveHandSystem = mod * parentHandSystem;

        var instMap = effectiveHandSystem > 0 ? _instFlipMap : _instMap;
        var instDefMap = effectiveHandSystem > 0 ? _instDefFlipMap : _instDefMap;

        //used for tracking to send SKPLoadComplete
        instDefMap[entity.PersistentOrID] = defId;

        //find or add the component definition by material
        var addedToMap = false;
        // A missing entry, or one whose object Unity has destroyed (which compares equal to null),
        // gets a fresh empty template and is rebuilt from the model.
        if (!instMap.TryGetValue(defId, out inst) || inst == null)
        {
            instMap[defId] = inst = Object.Instantiate(_compDefTemplate);
            addedToMap = true;
        }
        else
        {
            GameObject comp = inst;
            // Later uses clone the first built object and call InstFrom on the clone. The clone
            // then starts with the original's geometry, and no contents are loaded for it.
            inst = Object.Instantiate(comp);
            inst.GetComponent<SKPEntityBehavior>().InstFrom(comp);
        }

        inst.name = entity.PersistentOrID + " - " + defId + " g";
        //insert the cloned definition into the proper place in the hierarchy
        inst.transform.SetParent(parent.transform, false);

        // The matrix is applied first, and then only the translation is scaled from inches to
        // metres. Rotation and scale come from the matrix unchanged.
        TransformUtils.SetupTransformFromMatrix(inst.transform, matrix);

        //put the localpostition into meters            	
        inst.transform.localPosition *= DimensionUtils.InchesToMeters;

        //mark the instance so that we can access the Material id and instance id easily later.
        inst.GetComponent<SKPEntityBehavior>().Attach(this, entity);

        // True tells LoadInstance that this object is new and still needs its contents and
        // post-processing.
        return addedToMap;
    }

    /// <summary>
    /// After a new definition is built, this merges its children. If only one mesh child is left,
    /// that child replaces the container, and the cache points at it.
    /// </summary>
    private IEnumerator PostLoadGroupOrInstance(DrawingElement entity, SkpMaterial currMaterial, GameObject inst,
        float effectiveHandSystem)
    {
        var useMat = entity.Material != null ? entity.Material : currMaterial;
        var matId = useMat != null ? useMat.PersistentOrID : 0;
        var defId = string.Format("{0}_{1}",
            entity is Group
                ? (entity as Group).Definition.PersistentOrID
                : (entity as ComponentInstance).Component.PersistentOrID, matId);

        //if a container has only 1 mesh, push it up the hierarchy to reduce empty transforms
        var instMap = effectiveHandSystem > 0 ? _instFlipMap : _instMap;
        var instDefMap = effectiveHandSystem > 0 ? _instDefFlipMap : _instDefMap;

        // A single child with a mesh can be pushed up at once. With more children,
        // AttemptChildMerge reports whether a single mergeable result remains.
        var canMergeUp = inst.transform.childCount == 1 &&
                         inst.transform.GetChild(0).GetComponent<MeshFilter>() != null;

        if (inst.transform.childCount > 1)
        {
            yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(SKPEntityBehavior.AttemptChildMerge(inst, _transMat.shader,
                (bool canMerge) => { canMergeUp = canMerge; }, _sw, _loadThresholdMS));
        }


        if (_sw.ElapsedMilliseconds > _loadThresholdMS)
        {
            yield return null;
            _sw.Reset();
            _sw.Start();
        }

        if (canMergeUp)
        {
            var child = inst.transform.GetChild(0).gameObject;
            var childSkp = child.GetComponent<SKPEntityBehavior>();

            var childSkpId = childSkp.AbsId;
            // The child's own cache entry is removed so that the key stops pointing at the child's
            // old definition, and then the merge runs.
            if (instDefMap.ContainsKey(childSkpId) && instMap.ContainsKey(instDefMap[childSkpId]))
            {
                instMap.Remove(instDefMap[childSkpId]);
            }
            yield return UnitySingleton<UiDispatcher>.Instance().StartCoroutine(childSkp.MergeUp(_sw, _loadThresholdMS));
            // From now on, copies of this definition clone the merged child instead of the
            // container.
            instMap[defId] = child;
            if (_sw.ElapsedMilliseconds > _loadThresholdMS)
            {
                yield return null;
                _sw.Reset();
                _sw.Start();
            }
        }
    }

    /// <summary>
    /// Scales 0–255 channels to 0–1. For example, 128 becomes about 0.502.
    /// </summary>
    internal Color GetColor(System.Drawing.Color col)
    {
        return new Color(col.R / 255f, col.G / 255f, col.B / 255f, col.A / 255f);
    }

    /// <summary>
    /// Returns a Unity material for a ValnoTec material, cached by PersistentOrID. A null material,
    /// or an id of 0 or below, shares the default material, and that material is never destroyed
    /// per id.
    /// </summary>
    internal Material GetMaterial(SkpMaterial mat)
    {
        if (mat == null || mat.PersistentOrID <= 0)
            return _defaultMat;

        Material ret = null;
        if (_matMap.TryGetValue(mat.PersistentOrID, out ret))
            return ret;

        // Only colored and textured types are built here. The rest of the method assumes one of
        // them set ret.
        switch (mat.Type)
        {
            case MaterialType.COLORED:
                var cc = GetColor(mat.Color);

                // A fully transparent color without the opacity flag takes its alpha from Opacity.
                if (cc.a == 0 && !mat.UseOpacity)
                {
                    cc.a = (float)mat.Opacity;
                }

                // The opaque material is used for pure black, or for near-full alpha when opacity
                // is off or also near full. Otherwise the transparent one is used. For example,
                // red with alpha 128 and no opacity flag gets the transparent material at alpha
                // about 0.5.
                if (cc.maxColorComponent == 0 ||
                    (cc.a > 0.999 && (!mat.UseOpacity || (mat.Opacity > 0.999))))
                {
                    ret = Object.Instantiate(_defaultMat);
                }
                else
                {
                    ret = Object.Instantiate(_transMat);
                }

                // Pure black keeps the template color, except that an alpha above 0.1 turns it
                // into a dark grey (0.1) with that alpha.
                if (cc.maxColorComponent > 0)
                    ret.color = cc;
                else if (cc.a > 0.1)
                    ret.color = new Color(0.1f, 0.1f, 0.1f, cc.a);
                break;

            case MaterialType.COLORIZED_TEXTURE:
            case MaterialType.TEXTURED:
                var tex = mat.Texture;

                // Substring finds the extension first so that it is available as the fallback if
                // Path.GetExtension throws. A name with no '.' has no extension.
                var ext = tex.FileName.LastIndexOf('.') < 0 ? string.Empty : tex.FileName.Substring(tex.FileName.LastIndexOf('.')).ToLower();
                try
                {
                    ext = Path.GetExtension(tex.FileName).ToLower();
                }
                catch (Exception)
                    //fallback
                {
                    UnityEngine.Debug.Log(string.Format("Problem file: {0} using extension {1}", tex.FileName, ext));
                }
                // Texture files are named by texture id, so materials that share a texture also
                // share a file. For example, texture 15 with ".png" becomes "15.png" in the
                // resources folder.
                var sTexturePath =
                    Path.Combine(_modelResPath, tex.PersistentOrID + ext);

                // The transparent material is used when the texture has alpha, or when opacity is
                // on and below 0.999.
                var useAlpha = tex.UseAlpha || (mat.UseOpacity && mat.Opacity < 0.999);

                if (useAlpha)
                {
                    ret = Object.Instantiate(_transMat);
                }
                else
                {
                    ret = Object.Instantiate(_defaultMat);
                }

                Texture uTex = null;
                // Each texture id is loaded once. Null reserves the slot, so later materials that
                // share the texture skip the load, start with no texture and wait for it in
                // _texUsers.
                if (!_texMap.TryGetValue(tex.PersistentOrID, out uTex))
                {
                    _texMap[tex.PersistentOrID] = null; //reserver spot
                    _texUsers[tex.PersistentOrID] = new List<Material>();
                    // The loader runs on the task pool. Steps that touch Unity objects are sent to
                    // the main thread with DispatchSingle, and the worker waits on uTexDone by
                    // sleeping 1 ms at a time.
                    TaskPool.AddTask(() =>
                        {
                            // Supported formats are written to disk once, outside embedded mode.
                            // Write errors are swallowed, and the fallback below then reads the
                            // raw image.
                            var supportedTexture = !EmbeddedHelper.IsEmbedded && _supportedExt.Contains(ext);
                            if (supportedTexture && !PlatformUtils.DoesFileExist(sTexturePath))
                            {
                                try
                                {
                                    tex.WriteToFile(sTexturePath);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            var uTexDone = false;
                            // When a file exists, Unity decodes it on the main thread through
                            // GetTexture. Embedded mode always takes the raw-image path.
                            if (!EmbeddedHelper.IsEmbedded && PlatformUtils.DoesFileExist(sTexturePath))
                            {
                                UnitySingleton<UiDispatcher>.Instance().DispatchSingle(() =>
                                    {
                                        uTex = GetTexture(sTexturePath);
                                        uTexDone = true;
                                    });
                            }
                            else
                            {
                                var image = tex.Image;
                                if (image != null)
                                {
                                    int width, height;
                                    image.GetPixelDimensions(out width, out height);
                                    // Oversized raw images are shrunk before their pixels are
                                    // copied, so that width and height match the data passed to
                                    // LoadRawTextureData.
                                    if (ScaleWidthHeight(ref width, ref height))
                                    {
                                        UnityEngine.Debug.Log(string.Format("Pre-resizing {0} to {1} x {2}", sTexturePath,
                                            width,
                                            height));
                                        image.Resize(width, height);
                                    }

                                    byte[] pixData = null;
                                    image.GetData(out pixData);
                                    // Missing pixel data or a missing image ends with uTex still
                                    // null. No texture is stored, and the waiting materials keep
                                    // none.
                                    if (pixData != null)
                                    {
                                        UnitySingleton<UiDispatcher>.Instance().DispatchSingle(() =>
                                        {
                                            var t2D = new Texture2D(width, height, TextureFormat.RGBA32, false);
                                            t2D.LoadRawTextureData(pixData);
                                            uTex = t2D;
                                            uTexDone = true;
                                        });
                                    }
                                    else
                                    {
                                        uTexDone = true;
                                    }

                                    image.Dispose();
                                }
                                else
                                {
                                    uTexDone = true;
                                }
                            }

                            while (!uTexDone)
                                PlatformUtils.Sleep(1);

                            uTexDone = false;
                            // The second main-thread step runs once the texture exists. It shrinks
                            // file-loaded textures to MaxTextureSize, applies them, stores them in
                            // _texMap and hands them to every waiting material.
                            UnitySingleton<UiDispatcher>.Instance().DispatchSingle(() =>
                                {
                                    if (uTex != null)
                                    {
                                        var tex2 = uTex as Texture2D;
                                        if (tex2 != null)
                                        {
                                            int newWidth = tex2.width, newHeight = tex2.height;
                                            if (ScaleWidthHeight(ref newWidth, ref newHeight))
                                            {
                                                UnityEngine.Debug.Log(
                                                    string.Format("Resizing {0} from {1} x {2} to {3} x {4}",
                                                        tex2.name,
                                                        tex2.width,
                                                        tex2.height, newWidth, newHeight));
                                                TextureScale.Bilinear(tex2, newWidth, newHeight);
                                            }
                                            // Apply uploads the pixels to the GPU after the
                                            // bilinear rescale or raw load.
                                            tex2.Apply();
                                        }
                                        _texMap[tex.PersistentOrID] = uTex;
                                        // Every material made while the texture loaded gets it
                                        // when it arrives.
                                        foreach (var user in _texUsers[tex.PersistentOrID])
                                            user.mainTexture = uTex;
                                    }
                                    uTexDone = true;
                                });

                            while (!uTexDone)
                                PlatformUtils.Sleep(1);
                            System.GC.Collect();
                        });
                }

                // The closure shares uTex. A material whose texture is still null goes on the
                // waiting list, whether it started the load or found the reserved null slot.
                ret.mainTexture = uTex;
                if (uTex == null)
                    _texUsers[tex.PersistentOrID].Add(ret);
                // A colorized texture is tinted by the material color, and opacity then scales
                // that color's alpha.
                if (mat.Type == MaterialType.COLORIZED_TEXTURE)
                {
                    ret.color = GetColor(mat.Color);
                }

                if (mat.UseOpacity)
                {
                    ret.color *= new Color(1, 1, 1, (float)mat.Opacity);
                }

                break;
        }

        //cull the alpha to match as close as possible
        if (mat.UseOpacity && mat.Opacity < 0.999)
        {
            var c = ret.color;
            // Alpha is floored at 0.35. Opacity 0.2 becomes 0.35, while 0.6 stays 0.6.
            c.a = (float)mat.Opacity >= 0.35 ? (float)mat.Opacity : 0.35f;
            ret.color = c;
        }

        // Every built material is cached, so later faces with this id reuse it without checking
        // its type again.
        _matMap[mat.PersistentOrID] = ret;

        return ret;
    }

    /// <summary>
    /// Returns true when either side exceeds MaxTextureSize, and scales the other side to keep the
    /// aspect ratio. For example, 2048×1024 becomes 1024×512, and 800×3000 becomes 273×1024.
    /// </summary>
    private bool ScaleWidthHeight(ref int newWidth, ref int newHeight)
    {
        var isResizeNecessary = false;
        if (newWidth > MaxTextureSize)
        {
            newHeight = (int)(((float)newHeight / newWidth) * MaxTextureSize);
            newWidth = MaxTextureSize;
            isResizeNecessary = true;
        }
        if (newHeight > MaxTextureSize)
        {
            newWidth = (int)(((float)newWidth / newHeight) * MaxTextureSize);
            newHeight = MaxTextureSize;
            isResizeNecessary = true;
        }

        return isResizeNecessary;
    }

    /// <summary>
    /// Loads an image file into a Texture2D named after the file. It returns null when the read
    /// fails, the decode fails or anything throws.
    /// </summary>
    internal Texture2D GetTexture(string sTexturePath)
    {
        try
        {
            // Files ending in "tga" go to TextureUtils.LoadTGA. Other formats are decoded by
            // Texture2D.LoadImage, which resizes the 1×1 placeholder.
            if (sTexturePath.Substring((sTexturePath.Length - 3), 3).ToLower() == "tga")
            {
                var loadTGA = TextureUtils.LoadTGA(sTexturePath);
                loadTGA.name = Path.GetFileNameWithoutExtension(sTexturePath);
                return loadTGA;
            }

            byte[] data = null;
            var result = PlatformUtils.ReadAllBytes(sTexturePath, out data);
            if (result.Failed())
                return null;

            var texture = new Texture2D(1, 1);
            if (!texture.LoadImage(data))
                return null;

            texture.name = Path.GetFileNameWithoutExtension(sTexturePath);
            return texture;
        }
        catch (Exception)
        {
            //doesn't exist
        }
        return null;
    }

    /// <summary>
    /// Copies all 16 entries as floats, indexed [row, column], before the transpose.
    /// </summary>
    internal Matrix4x4 GetMatrix(Matrix4D m)
    {
        var mat = new Matrix4x4();
        for (var i = 0; i < 4; i++)
        {
            for (var j = 0; j < 4; j++)
            {
                mat[i, j] = (float)m[i, j];
            }
        }

        // The transpose moves the ValnoTec matrix into Unity's row/column layout before the
        // transform is set up.
        return mat.transpose;
    }

    /// <summary>
    /// Returns the real-world size of the texture, pixel count times per-pixel size. Colored
    /// materials and missing textures get 1×1, which leaves the UVs unchanged.
    /// </summary>
    internal void GetTextureSize(SkpMaterial mat, out double width, out double height)
    {
        if (mat == null || mat.Type == MaterialType.COLORED || mat.Texture == null)
        {
            width = height = 1.0;
            return;
        }

        uint pixWidth;
        uint pixHeight;
        mat.Texture.GetDimensions(out pixWidth, out pixHeight, out width, out height);

        //width in meters
        width = width * pixWidth;
        height = height * pixHeight;
    }

    /// <summary>
    /// Builds meshes for one bin of faces that share front and back material ids. Only the first
    /// face's materials are read, since every face in the bin has the same ids. Each piece holds
    /// both sides of its faces, with the front and back materials.
    /// </summary>
    internal IEnumerator LoadMergedFaces(List<Face> faces, string mergedName,
        SkpMaterial currMaterial, GameObject parent, float handSystem)
    {
        //should be added to the parent transform
        List<int[]> itemsF = new List<int[]>();
        List<int[]> itemsB = new List<int[]>();

        // Only the first face is read; every face in the bin shares its ids, so currMaterial
        // stands in for any side that has no material.
        var frontMat = faces[0].FrontMaterial ?? currMaterial;
        var backMat =
            faces[0].BackMaterial ??
            currMaterial;
        double frontWidth, frontHeight, backWidth, backHeight;

        GetTextureSize(frontMat, out frontWidth, out frontHeight);
        GetTextureSize(backMat, out backWidth, out backHeight);

        /*  Normals */
        List<Vector3[]> tmpNormals = new List<Vector3[]>();

        /*  UVs */
        List<Vector2[]> tmpUV = new List<Vector2[]>();
        List<Vector2[]> tmpUVBack = new List<Vector2[]>();

        /*  Verts  */
        List<Vector3[]> tmpPoints = new List<Vector3[]>();

        //Get the mesh data
        foreach (var facePt in faces)
        {
            // The SkpLib mesh is disposed after each face is read. Its vertices, normals, UVs and
            // indices are copied into per-face arrays.
            using (var mesh = new Brimeto.Vce.Data.Skp.SkpLib.Mesh(facePt))
            {
                var faceNormals = mesh.GetNormals();
                var points = mesh.GetVertices();

                tmpPoints.Add((from Point3D p in points select ToVecM(p)).ToArray());
                tmpNormals.Add((from Vector3D n in faceNormals select ToVec(n)).ToArray());
                // ValnoTec UVs are multiplied by the texture's real-world size, which gives repeats
                // per metre. V is flipped because Unity's texture origin is bottom-left.
                tmpUV.Add((from Point3D uvPt in mesh.GetFrontSTQCoords() select new Vector2((float)(uvPt.X * frontWidth), 1.0f - (float)(uvPt.Y * frontHeight))).ToArray());
                tmpUVBack.Add((from Point3D uvPt in mesh.GetBackSTQCoords() select new Vector2((float)(uvPt.X * backWidth), 1.0f - (float)(uvPt.Y * backHeight))).ToArray());

                // Indices count from the face's first vertex; the back side is the same triangles
                // wound the other way.
                var front = mesh.GetVertexIndices().Select(i => (int)i).ToArray();
                itemsF.Add(front);
                itemsB.Add(GetBackVerticies(front));
            }
        }

        //merge all the things
        var verts = GetMergedArray(tmpPoints);
        var normals = GetMergedArray(tmpNormals);
        var uv = GetMergedArray(tmpUV);
        var uvBack = GetMergedArray(tmpUVBack);

        // Zero normals are replaced with forward, so every vertex has a usable unit normal.
        for (var idx = 0; idx < normals.Length; idx++)
            if (normals[idx].sqrMagnitude == 0)
                normals[idx] = Vector3.forward;

        //have to split it up into 65k verts each; every vertex is stored twice, once per side
        List<List<Face>> facesSplitting = new List<List<Face>>();
        List<int> vertCntAtIndex = new List<int>();
        //simple sum (more than 32.5k? start a new list)
        if (verts.Length * 2 > MaxUnityVerts)
        {
            // Faces are never split, so a single face with more than MaxFaceVerts vertices still
            // makes up a piece on its own.
            int cnt = 0;
            var tmpList = new List<Face>();
            for (int f = 0; f < faces.Count; f++)
            {
                // The face that would push the running count past MaxFaceVerts starts the next
                // piece. Example: counts 20000 and 15000 give pieces of 20000 and 15000.
                if (cnt + tmpPoints[f].Length > MaxFaceVerts && tmpList.Count > 0)
                {
                    vertCntAtIndex.Add(cnt);
                    facesSplitting.Add(tmpList);
                    tmpList = new List<Face>();
                    cnt = 0;
                }
                tmpList.Add(faces[f]);
                cnt += tmpPoints[f].Length;
            }

            // The last piece is added after the loop. A model below the limit uses one piece that
            // holds every vertex.
            vertCntAtIndex.Add(cnt);
            facesSplitting.Add(tmpList);
        }
        else
        {
            vertCntAtIndex.Add(verts.Length);
            facesSplitting.Add(faces);
        }

        // Both sides are resolved through the material cache, so reference equality tells whether
        // one shared material covers both sides.
        var frontUMat = GetMaterial(frontMat);
        var backUMat = GetMaterial(backMat);

        int splitCounter = 0;
        // The piece's first vertex and first face in the merged arrays.
        int firstVertex = 0;
        int firstFace = 0;
        foreach (var face in facesSplitting)
        {
            var objFront = new GameObject(mergedName);
            objFront.transform.SetParent(parent.transform, false);

            var entB = objFront.AddComponent<SKPEntityBehavior>();
            var vertCount = vertCntAtIndex[splitCounter];

            // The back side gets its own copy of the vertices, after the front ones, so that each
            // side keeps its normals and UVs.
            var vertArray = verts.Skip(firstVertex).Take(vertCount).ToArray();
            // Vertices firstVertex..firstVertex+vertCount-1, repeated. Index i is the front copy
            // and i+vertCount the back copy.
            vertArray = vertArray.Concat(vertArray).ToArray();
            var frontNormals = normals.Skip(firstVertex).Take(vertCount).ToArray();
            // Back normals are negated, so lighting works from either side.
            var normalsArray = frontNormals.Concat(frontNormals.Select(n => -n)).ToArray();
            var uvArray = uv.Skip(firstVertex).Take(vertCount).Concat(uvBack.Skip(firstVertex).Take(vertCount)).ToArray();

            var vpos = 0;
            // Each call rebases per-face indices onto this piece's vertices, starting from 0. The
            // back indices are then shifted by vertCount onto the back copy.
            var frontIndices = GetMergedArrayIndexes(itemsF.GetRange(firstFace, face.Count),
                tmpPoints.GetRange(firstFace, face.Count), ref vpos);
            vpos = 0;
            var backIndices = GetMergedArrayIndexes(itemsB.GetRange(firstFace, face.Count),
                tmpPoints.GetRange(firstFace, face.Count), ref vpos);
            OffsetIndexes(backIndices, vertCount);

            // The first triangle of each face, for Attach.
            var firstTriangles = new int[face.Count];
            // Running triangle count per face. For example, faces with 6 and 9 indices start at
            // triangles 0 and 2, and a third face would start at 5.
            for (int f = 1; f < face.Count; f++)
                firstTriangles[f] = firstTriangles[f - 1] + itemsF[firstFace + f - 1].Length / 3;

            var meshFilter = objFront.AddComponent<MeshFilter>();
            var msh = new Mesh();

            msh.vertices = vertArray;
            msh.normals = normalsArray;
            msh.uv = uvArray;

            Material[] mr;
            // One material for both sides: one submesh, the front triangles then the back ones.
            // Otherwise submesh 0 is the front and submesh 1 the back.
            if (frontUMat == backUMat)
            {
                mr = new[] { frontUMat };
                msh.subMeshCount = 1;
                // With one submesh the back triangles follow the front ones, so front triangle
                // numbers in firstTriangles stay valid.
                msh.SetTriangles(frontIndices.Concat(backIndices).ToArray(), 0);
            }
            else
            {
                mr = new[] { frontUMat, backUMat };
                msh.subMeshCount = 2;
                msh.SetTriangles(frontIndices, 0);
                msh.SetTriangles(backIndices, 1);
            }

            meshFilter.mesh = msh;
            var mRend = objFront.AddComponent<MeshRenderer>();

            mRend.sharedMaterials = mr;

            objFront.transform.localScale = new Vector3(1, 1, 1);
            objFront.transform.localPosition = Vector3.zero;
            objFront.transform.localRotation = Quaternion.Euler(Vector3.zero);

            // Links the piece to its faces, with each face's first triangle, so that triangles can
            // be traced back to face entities.
            entB.Attach(this, face.Cast<DrawingElement>(), firstTriangles);

            // Added after the mesh is assigned, so the collider picks up the finished mesh.
            objFront.AddComponent<MeshCollider>();
            splitCounter++;
            // The offsets move on to the next piece's first vertex and face in the merged per-bin
            // arrays.
            firstVertex += vertCount;
            firstFace += face.Count;
            if (_sw.ElapsedMilliseconds > _loadThresholdMS)
            {
                yield return null;
                _sw.Reset();
                _sw.Start();
            }
        }
    }

    /// <summary>
    /// Joins arrays in list order into one array. An empty list gives an empty array.
    /// </summary>
    public static T[] GetMergedArray<T>(List<T[]> val)
    {
        int sum = 0;
        foreach (var arr in val)
        {
            sum += arr.Length;
        }

        var mergedArray = new T[sum];
        int currentPosition = 0;
        foreach (var arr in val)
        {
            Array.Copy(arr, 0, mergedArray, currentPosition, arr.Length);
            currentPosition += arr.Length;
        }

        return mergedArray;
    }

    /// <summary>
    /// Concatenates index arrays and adds the vertices counted so far to each one. For example,
    /// faces with 3 and 4 vertices and indices [0,1,2] and [0,1,2,0,2,3] become
    /// [0,1,2,3,4,5,3,5,6], and vpos ends at 7.
    /// </summary>
    public static int[] GetMergedArrayIndexes(List<int[]> val, List<Vector3[]> verts, ref int vpos)
    {
        int sum = 0;
        foreach (var arr in val)
        {
            sum += arr.Length;
        }

        var mergedArray = new int[sum];
        int currentPosition = 0;
        for (var vi = 0; vi < val.Count; vi++)
        {
            var arr = val[vi];
            var len = arr.Length;
            Array.Copy(arr, 0, mergedArray, currentPosition, len);
            for (var idx = 0; idx < len; idx++)
                mergedArray[currentPosition + idx] += vpos;
            currentPosition += len;
            vpos += verts[vi].Length;
        }

        return mergedArray;
    }

    /// <summary>
    /// Adds vpos to every index in place.
    /// </summary>
    public static void OffsetIndexes(int[] idxs, int vpos)
    {
        for (var idx = 0; idx < idxs.Length; idx++)
            idxs[idx] += vpos;
    }

    /// <summary>
    /// Swaps the second and third index of each triangle to reverse its winding. [0,1,2,0,2,3]
    /// becomes [0,2,1,0,3,2]. The length is assumed to be a multiple of three.
    /// </summary>
    public static int[] GetBackVerticies(int[] frontVtcs)
    {
        var back = new int[frontVtcs.Length];

        for (var i = 0; i < frontVtcs.Length; i += 3)
        {
            back[i] = frontVtcs[i];
            back[i + 1] = frontVtcs[i + 2];
            back[i + 2] = frontVtcs[i + 1];
        }

        return back;
    }

    /// <summary>
    /// Releases textures and materials made for this model. Its ValnoTec model is only disposed
    /// when it is not embedded, since embedded mode wraps a model handle supplied from outside.
    /// </summary>
    public void ResetModel()
    {
        // Cached textures and materials are destroyed before the maps are cleared. The shared
        // default material is not in _matMap, so it survives.
        foreach (var tex in _texMap.Values)
            Object.Destroy(tex);

        _texMap.Clear();

        foreach (var mat in _matMap.Values)
            Object.Destroy(mat);

        _matMap.Clear();

        _sceneMap.Clear();
        _sceneNames.Clear();
        _layerNames.Clear();
        _layerVis.Clear();
        _layerMap.Clear();
        _instMap.Clear();
        _instFlipMap.Clear();
        _instDefMap.Clear();
        _instDefFlipMap.Clear();

        if (!EmbeddedHelper.IsEmbedded)
            _suModel.Dispose();
        // Dropping the template material references lets UnloadUnusedAssets free them along with
        // anything else the model no longer references.
        _transMat = _defaultMat = null;
        Resources.UnloadUnusedAssets();
        System.GC.Collect();
    }
    #endregion Model Parsing
}
