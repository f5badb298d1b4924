using System;
using System.Collections;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using UnityEngine;
using UnityEngine.Rendering;

using Brimeto.Core;
using Tekla.Technology.Proto.SimplifiedBimModel;

using Debug = UnityEngine.Debug;

/// <summary>
/// Importer for ValnoTec Pro Models .skp
/// </summary>
public partial class ValnoTecModel : IModel, IImmersiveModeProvider
{
	public GameObject						ModelTemplate;
	public Material 						MaterialTempate;
	public Material							TransparentMaterialTemplate;

	public bool AllowTransparency = false;

	public bool UseBoundsToCenter = false;

	public Light m_oMainLight;

	public ValnotecBoundingBox		m_oCurrentBoundingBox;

	public bool						ShowModelDebug = false;
	protected ValnotecScene				CurrentScene			= null;
	protected List<ValnotecScene>			m_oValnotecScenes		= new List<ValnotecScene>();
	protected List<ValnotecMonument>			m_oValnotecMonuments		= new List<ValnotecMonument>();
	protected List<GameObject>			m_oLayerObjects			= new List<GameObject>();
	protected Dictionary<string, GameObject>		m_oLayerNameMap			= new Dictionary<string, GameObject>();
	public int							MinLODLevel					= 0;
	public int							MaxLODLevel					= 200;
	public float						LODFactor						= 1.0f;
	protected Dictionary<int, UnityDefinition>		m_oUnityDefinitions			= new Dictionary<int, UnityDefinition>();
	protected Dictionary<int, List<UnityInstance>>	m_oUnityInstances			= new Dictionary<int, List<UnityInstance>>();
	protected Dictionary<int, List<int>>			m_oInstancesByDefinition		= new Dictionary<int, List<int>>();
	protected Dictionary<Guid, int>				m_oDefinitionByInstance   =   new Dictionary<Guid, int>();
	protected Dictionary<string, Texture2D>			m_oTextures					= new Dictionary<string, Texture2D>();
	private readonly List<int>				m_oHiddenEntityIDs				= new List<int>();
	public readonly Dictionary<int, UnityDefinition>	m_oEntitiesInDefinitions			= new Dictionary<int, UnityDefinition>();
	private readonly Dictionary<int, List<int>>		m_oEntitiesByLayer				= new Dictionary<int, List<int>>();
	private readonly Dictionary<string, int>			m_oLayerIDsByName				= new Dictionary<string, int>();
	public Dictionary<UnityInstance, GameObject>		m_oMeshByInstance				= new Dictionary<UnityInstance, GameObject>();
	private readonly List<int>				HiddenInstanceIDsOnExport				= new List<int>();

	public Workspace							m_oWorkspace					= new Workspace();
	public WorkspaceLod							m_oWorkspaceLOD					= null;

	public float LODUpdateSeconds = 20.0f;

	private float timeSinceLODUpdate = 0.0f;

	private string currentSceneName;

	// scale used when the model is loaded by user.
	public float m_nativeModelScale = 1;

	private ValnoTecSettings _settings;
	private string _modelFile;
	private List<ValnotecMaterial> _modelMaterials;
	private JObject _entityInfo;
	private ProgressFuncDelegate _progress;
	private GameObject m_rootGameObject;
	private Vector3 minBounds;
	private Vector3 maxBounds;
	private Dictionary<string, GameObject> _instanceCache;

	/// <summary>
	/// Offset of the model added to a scene's camera when a scene moves the view (zero unless set).
	/// </summary>
	public Vector3 ModelOffset;

	//
	//	Constructor
	//
	public ValnoTecModel(ValnoTecSettings settings)
	{
		minBounds = new Vector3(Mathf.Infinity, Mathf.Infinity, Mathf.Infinity);
		maxBounds = new Vector3(Mathf.NegativeInfinity, Mathf.NegativeInfinity, Mathf.NegativeInfinity);
		_instanceCache = new Dictionary<string, GameObject>();
		_settings = settings;
	}

	#region IModel Properties

	/// <summary>Model Name, only valid if it has been loaded.</summary>
	public string ModelName { get; set; }

	/// <summary>Get ModelGUID</summary>
	public string ModelID { get; set; }

	public IValnoTecModelViewer ModelViewer { get; set; }

	public Bounds modelBounds { get; set; }

	#endregion

	#region IModel Methods

	public ValnotecMaterial GetMaterial(int idx) {
		if (idx < 0)
			return null;
		return _modelMaterials[idx];
	}

	/// <summary>
	/// Access entity info by ID
	/// </summary>
	public JObject GetEntityInfo(string entityId) {
		if (_entityInfo == null) {
			return null;
		}
		JToken ob = null;
		if (_entityInfo.TryGetValue(entityId, out ob)) {
			return ob as JObject;
		}
		return null;
	}

	/// <summary>
	/// Loads Prefab Resource for parent object instances.
	/// </summary>
	public bool InitializeTemplates()
	{
		try
		{
			if (ModelTemplate == null)
			{
                Debug.Log("Model Template Created");
                ModelTemplate = UnityEngine.Object.Instantiate(Resources.Load("Prefabs/SUModelLoaderTemplateObject")) as GameObject;
			}
			if (MaterialTempate == null)
			{
				MaterialTempate = Resources.Load("Materials/SUModelLoaderNormal") as Material;
			}
			if (TransparentMaterialTemplate == null)
			{
				TransparentMaterialTemplate = Resources.Load("Materials/SUModelLoaderTransparent") as Material;
			}
		}
		catch (Exception e)
		{
			Debug.LogError("InitializeTemplates - Error: " + e.Message);
			return false;
		}
		return true;
	}

	/// <summary>
	/// Get  a list of scenes
	/// </summary>
	/// <returns></returns>
	public List<string> GetSceneNames()
	{
		if(m_oValnotecScenes == null)
		{
			return new List<string>();
		}
			
		return m_oValnotecScenes.Select(o => o.Label).ToList();
	}

	/// <summary>
	/// Display selected Scene 
	/// </summary>
	/// <param name="sceneName"></param>
	/// <param name="moveCamera"></param>
	public Brimeto.Core.Result ShowScene(string sceneName, bool moveCamera, float transitionTime = 1.0f)
	{
		return SetCurrentScene(sceneName, moveCamera, transitionTime);
	}

	public string GetScenePreviewFile(string sceneName)
	{
		ValnotecScene scene = m_oValnotecScenes.Find(x => x.Label == sceneName);
		if (scene == null)
		{

			return null;
		}
		return System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_modelFile), System.IO.Path.GetFileNameWithoutExtension(_modelFile)), scene.EntityID + "_" + RemoveIllegalCharacters(scene.Label) + ".jpg");
	}

	public Vector3? GetScenePosition(string sceneName)
	{
		ValnotecScene scene = m_oValnotecScenes.Find(x => x.Label == sceneName);
		if (scene == null)
		{
			return null;
		}
		return new Vector3(scene.m_Camera.m_Eye.x, scene.m_Camera.m_Eye.z, scene.m_Camera.m_Eye.y);
	}

	private object RemoveIllegalCharacters(string label)
	{
		Regex containsABadCharacter = new Regex("[" + Regex.Escape(@"\:*?""<>|/") + "]");
		return containsABadCharacter.Replace(label, "-");
	}

	public List<string> GetLayerNames() {
		return m_oLayerNameMap.Keys.ToList();
	}

	public bool SetLayerVisibility(string layerName, bool bShow) {
		if (!m_oLayerNameMap.ContainsKey(layerName))
			return false;

		GameObject layerObject = m_oLayerNameMap[layerName];
		bool bPrevShow = layerObject.activeInHierarchy;
		layerObject.SetActive(bShow);

		List<int> entities = m_oEntitiesByLayer[m_oLayerIDsByName[layerObject.name]];
		foreach (int entityId in entities) {
			if (HiddenInstanceIDsOnExport.Contains(entityId)) {
				continue;
			}
			if (m_oUnityInstances.ContainsKey(entityId)) {
				foreach (var instance in m_oUnityInstances[entityId]) {
					m_oMeshByInstance[instance].SetActive(bShow);
				}
			}
			else {
				Debug.LogError("Failed to find layer entity: " + entityId + ", to set visibility");
			}

		}
		return bPrevShow;
	}

	public bool GetLayerVisibility(string layerName) {
		if (!m_oLayerNameMap.ContainsKey(layerName))
			return false;

		GameObject layerObject = m_oLayerNameMap[layerName];
		return layerObject.activeInHierarchy;
	}

	/// <summary>
	/// Reads a HoloZU model: the .z file, its layer files and the optional entity info kept in the
	/// folder named like it.
	/// </summary>
	public IEnumerator LoadModel(string filePath, Action<Result> onDoneCallback) {
		ValnotecDownloadData data = new ValnotecDownloadData();
		data.m_sModelFilename = filePath;
		data.m_oValnotecLayers = new List<ValnotecLayer>();
		string folder = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath));
		Result res = ValnotecModelIO.LoadModel(filePath, out data.m_oValnotecModel);
		if (!res.Failed()) {
			foreach (ValnotecLayer layer in data.m_oValnotecModel.m_oLayers) {
				ValnotecLayer loaded;
				res = ValnotecModelIO.LoadLayer(Path.Combine(folder, layer.m_nEntityID + "_" + layer.m_sEntityName + ".l"), out loaded);
				if (res.Failed())
					break;
				data.m_oValnotecLayers.Add(loaded);
			}
		}
		string info;
		if (!res.Failed() && !PlatformUtils.ReadAllText(Path.Combine(folder, "entityinfo.json"), out info).Failed()) {
			try {
				data.m_oEntityInfo = JObject.Parse(info);
			} catch (Exception e) {
				Debug.LogException(e);
			}
		}
		if (res.Failed()) {
			onDoneCallback(res);
			yield break;
		}
		yield return LoadModel(data, filePath, onDoneCallback);
	}

	public IEnumerator LoadModel(IDownloadData downloadData, string resourcesPath, Action<Result> onDoneCallback) {
		yield return UiDispatcher.Instance().StartCoroutine(LoadModel(downloadData, resourcesPath, onDoneCallback, null));
	}

	public IEnumerator LoadModel(IDownloadData downloadData, string resourcesPath, Action<Result> done, ProgressFuncDelegate progress = null) {
		ValnotecDownloadData data = downloadData as ValnotecDownloadData;
		_entityInfo = data.m_oEntityInfo;
		yield return UiDispatcher.Instance().StartCoroutine(LoadValnotecModel(resourcesPath, data.m_oValnotecModel, data.m_oValnotecLayers, Vector3.zero, Quaternion.identity, done, progress));
		if (ModelTemplate != null)
		{
			Debug.Log("Model Template Destroyed");
			UnityEngine.Object.Destroy(ModelTemplate);
			ModelTemplate = null;
		}
	}

	/// <summary>
	/// Gets the root game object of this model.
	/// </summary>
	/// <returns>The root game object.</returns>
	public GameObject GetRootGameObject()
	{
		return m_rootGameObject;
	}

	/// <summary>
	/// Get the active scene name
	/// </summary>
	/// <returns></returns>
	public string GetCurrentSceneName()
	{
		return currentSceneName;
	}

	#endregion

	#region Protected - Generic functions

	bool _setProgress(string msg, float perc) {
		if (_progress != null)
			return _progress(msg, perc);
		return false;
	}

	/// <summary>
	/// Loads Valnotec file directly.
	/// </summary>
	/// <param name = "sModelPath">Model Path.</param>
	public virtual IEnumerator LoadValnotecModel(string sModelPath, ValnotecModelDataContainer oValnotecModel, List<ValnotecLayer> oValnotecLayers, Vector3 oAnchorPosition, Quaternion oRotation, Action<Result> done, ProgressFuncDelegate progress = null)
	{
		try {
			_progress = progress;
			_modelMaterials = oValnotecModel.m_oMaterials;
			ResetModel();
			InitializeTemplates();

			_modelFile = sModelPath;

			_settings.PropertyChanged += ValnoTecModel_PropertyChanged;

			m_oCurrentBoundingBox = oValnotecModel.m_oBoundingBox;

		} catch (Exception e) {
			done(Result.FromException(e));
			yield break;
		}

		if (_setProgress(SM.T("Loading Textures", "We are loading textures (images) from the model"), 0)) {
			done(Result.Cancelled);
			yield break;
		}
		yield return null;

		// Load all textures.
		Result oResult = Result.Success;
		yield return UiDispatcher.Instance().StartCoroutine(_LoadTextures(sModelPath, oValnotecModel, (res) => { oResult = res; }));
		if (oResult.Failed()) {
			done(oResult);
			yield break;
		}

		// Load all component definition.
		if (_setProgress(SM.T("Loading Definitions", "We are loading geometry definitions from the model"), 0)) {
			done(Result.Cancelled);
			yield break;
		}
		yield return UiDispatcher.Instance().StartCoroutine(_LoadDefinitions(oValnotecModel.m_oDefinitions, (res) => { oResult = res; }));
		if (oResult.Failed()) {
			done(oResult);
			yield break;
		}

		// Load model.
		if (_setProgress(SM.T("Initializing Engine", "We are setting up the graphics engine"), 0)) {
			done(Result.Cancelled);
			yield break;
		}
		List<GameObject> oLoadedObjects = null;
		yield return UiDispatcher.Instance().StartCoroutine(_LoadModel(oValnotecModel, oValnotecLayers, (objs, res) => { oLoadedObjects = objs; oResult = res; }));
		if (oResult.Failed())
		{
			if (oLoadedObjects != null)
			foreach (GameObject obj in oLoadedObjects)
				UnityEngine.Object.Destroy(obj);
			done(oResult);
			yield break;
		}
			
		try {
			// Setup default lighting.
			oResult = _SetupLight(oValnotecModel);
			if (oResult.Failed()) {
				done(oResult);
				yield break;
			}

			// Load Layers.
			m_rootGameObject = new GameObject("root2gameobject");
			m_rootGameObject.AddComponent<ValnotecEventListener>().Model = this;
			foreach (var obj in oLoadedObjects) {
				obj.transform.SetParent(m_rootGameObject.transform, false);
			}

			// We must store the native scale applied by exporter to be consistent during serialization.
			m_nativeModelScale = oValnotecModel.m_nScale;
			if (oResult.Failed())
			{
				done(oResult);
				yield break;
			}

			// Enables or disables the layers based on what the scene has stored
			if(CurrentScene != null) {
				if(CurrentScene.HiddenEntities.Count > 0) {
					foreach(ValnotecEntity hiddenEntity in CurrentScene.HiddenEntities) {
						if(HiddenInstanceIDsOnExport.Contains(hiddenEntity.EntityID))	{
							HiddenInstanceIDsOnExport.Remove(hiddenEntity.EntityID);
						}
					}
				}
				SetSceneVisibility(CurrentScene);
			}
			m_oWorkspaceLOD = new WorkspaceLod(m_oUnityInstances, this);

			// Necessary to ensure other components, such as CameraControl,
			// can be properly initialized.
			m_rootGameObject.SetActive(false);
			m_rootGameObject.SetActive(true);

			// After the model is loaded we no longer need the ModelTemplate object.
			// It is only a container for the model geometry.
			if (ModelTemplate != null)
			{
				Debug.Log("Model Template Destroyed");
				UnityEngine.Object.Destroy(ModelTemplate);
				ModelTemplate = null;
			}	

			done(Result.Success);
		} catch (Exception e) {
			done(Result.FromException(e));
		}
	}

	private void ValnoTecModel_PropertyChanged(object sender, PropertyChangedEventArgs e) {
		if (e.PropertyName == "TransparencyEnabled") {
			SetTransparencyEnabled(_settings.m_bTransparencyEnabled);
		}
	}

	public void UpdateLOD()
	{
		if (m_oWorkspaceLOD != null && _settings.m_bLODEnabled)
		{
			if (timeSinceLODUpdate < LODUpdateSeconds)
			{
				timeSinceLODUpdate += Time.deltaTime;
			}
			else
			{
				timeSinceLODUpdate = 0.0f;
				m_oWorkspaceLOD.HandleModelLod();
			}
		}
	}

	/// <summary>
	/// Setup main directional light from ValnoTec scene
	/// </summary>
	/// <param name="oValnotecModel"></param>
	/// <returns>True upon success.</returns>
	public virtual Result _SetupLight(ValnotecModelDataContainer oValnotecModel)
	{
		try {
			if (oValnotecModel.m_oSunDirection == null) {
				return Result.Success;
			}

			// Convert from Right hand to Left hand system.
			var direction = TransformUtils.FromValnotec(oValnotecModel.m_oSunDirection);
			var rot = Quaternion.LookRotation(direction).eulerAngles;

			return Result.Success;
		}
		catch (Exception e)
		{
			return Result.FromException(e);
		}
	}
	#endregion

	#region Protected - Load routines
	/// <summary>
	/// Load texture using Unity methods.
	/// </summary>
	/// <param name="sModelFile">Model File.</param>
	/// <param name="oValnotecModel">Valnotec Model.</param>
	protected virtual IEnumerator _LoadTextures(string sModelPath, ValnotecModelDataContainer oValnotecModel, Action<Result> done)
	{
		string sTextureFolder = Path.ChangeExtension(sModelPath, null);
		int pos = 0;
		int count = oValnotecModel.m_oTextures.Count;
		foreach (ValnotecTexture oValnotecTexture in oValnotecModel.m_oTextures)
		{
			try {
				string sTexturePath = Path.Combine(sTextureFolder, oValnotecTexture.m_sFilename);

				// If there is a TGA file extension then we need to use a different loader.
				if (sTexturePath.Substring(sTexturePath.Length - 3, 3).ToLower() == "tga")
				{
					var tex = TextureUtils.LoadTGA(sTexturePath);
					tex.name = oValnotecTexture.m_sFilename;
					m_oTextures[oValnotecTexture.m_sName] = tex;

				}
				else
				{
					// read texture bytes to prevent threading issues on android
					byte[] texture;
					Result readResult = PlatformUtils.ReadAllBytes(sTexturePath, out texture);
					if (readResult.Failed()) {
						done(readResult.AddError(string.Format("Failed to load texture '{0}'.", oValnotecTexture.m_sFilename)));
						yield break;
					}

					// tex.LoadImage will override the width, height, format type of existing tex as needed
					var tex = new Texture2D(1, 1);
					if (!tex.LoadImage(texture)) {
						done(new Result(-1, string.Format("Failed to load texture '{0}'.", oValnotecTexture.m_sFilename)));
						yield break;
					}

					tex.name = oValnotecTexture.m_sName;
					tex.Apply();
					m_oTextures[oValnotecTexture.m_sName] = tex;
				}

				GC.Collect();

				if (_setProgress(null, ++pos/(float)count)) {
					done(Result.Cancelled);
					yield break;
				}
			} catch (Exception e) {
				done(Result.FromException(e));
				yield break;
			}
			yield return null;
		}
		done(Result.Success);
	}

	/// <summary>
	/// Load all definitions.
	/// </summary>
	protected virtual IEnumerator _LoadDefinitions(List<ValnotecComponentDefinition> oDefinitions, Action<Result> done)
	{
		int pos = 0;
		int count = oDefinitions.Count;
		var sw = Stopwatch.StartNew();
		foreach (ValnotecComponentDefinition oValnotecDefinition in oDefinitions)
		{
			try {
				UnityDefinition oUnityDefinition = new UnityDefinition(oValnotecDefinition.m_nEntityID, oValnotecDefinition.m_sEntityName, this);
				Result res = oUnityDefinition.Load(oValnotecDefinition);
				if (res.Failed()) {
					done(res);
					yield break;
				}
				m_oUnityDefinitions[oUnityDefinition.m_nEntityID] = oUnityDefinition;

			} catch (Exception e) {
				done(Result.FromException(e));
				yield break;
			}
			++pos;

			if (sw.ElapsedMilliseconds > 30) {
				if (_setProgress(null, pos/(float)count)) {
					done(Result.Cancelled);
					yield break;
				}
				yield return null;
				sw.Reset();
				sw.Start();

			}
		}
		done(Result.Success);
	}
		
	/// <summary>
	/// Load model.
	/// </summary>
	protected virtual IEnumerator _LoadModel(ValnotecModelDataContainer oValnotecModel, List<ValnotecLayer> oValnotecLayers, Action<List<GameObject>, Result> done) {
		List<GameObject> oLoadedObjects = null;
		try {
			oLoadedObjects = new List<GameObject>();

			// Check what scene is active based on the active id value
			string activeSceneName = string.Empty;
			if (!string.IsNullOrEmpty(oValnotecModel.m_sActiveScene))	{
				activeSceneName = oValnotecModel.m_sActiveScene;
			}

			// Check the model for scenes.
			foreach (ValnotecScene oValnotecScene in oValnotecModel.m_oScenes) {
				if(ShowModelDebug) {
					Debug.Log("Scene detected: " + oValnotecScene.Label);
					Debug.Log("Scene eye = " + oValnotecScene.m_Camera.m_Eye.x + ", " + oValnotecScene.m_Camera.m_Eye.y + ", " + oValnotecScene.m_Camera.m_Eye.z);
				}
				m_oValnotecScenes.Add(oValnotecScene);

				// Sets the scene we'd like to start the model off with
				if(oValnotecScene.Label == activeSceneName) {
					CurrentScene = oValnotecScene;
				}
			}

			// Check the model for monuments.
			foreach (ValnotecMonument oValnotecMonument in oValnotecModel.m_oMonuments)
			{
				if(ShowModelDebug)
					Debug.Log("Monument detected of type: " + oValnotecMonument.m_MonumentType);
				m_oValnotecMonuments.Add(oValnotecMonument);
			}

			// store each layers entity ID so we can decide which geo will go in each layer
			foreach (ValnotecLayer oValnotecLayer in oValnotecModel.m_oLayers) {
				m_oEntitiesByLayer[oValnotecLayer.m_nEntityID] = new List<int>();
				m_oLayerIDsByName.Add(oValnotecLayer.m_sEntityName, oValnotecLayer.m_nEntityID);
			}
		} catch(Exception e) {
			oLoadedObjects = null;
			m_oLayerObjects.Clear();
			m_oLayerNameMap.Clear();
			done(oLoadedObjects, Result.FromException(e));
			yield break;
		}

		// Create container for each layer with corresponding definition and add to active scene list.
		int pos = 0;
		int count = oValnotecModel.m_oLayers.Count;
		foreach (ValnotecLayer oValnotecLayer in oValnotecModel.m_oLayers) {
			// Do this if we are loading all layers (not from a retrieved SGM)
			if (oValnotecLayers == null) {
				GameObject oLayer = null;
				// Setup a Unity game object that represents this layer.
				Result oResult = Result.Success;
				yield return UiDispatcher.Instance().StartCoroutine(_LoadLayer(oValnotecLayer, (layer, res) => { oLayer = layer; oResult = res; }));
				if (oResult.Failed())
				{
					UnityEngine.Object.Destroy(oLayer);
					done(oLoadedObjects, oResult);
					yield break;
				}
				oLoadedObjects.Add(oLayer);
				m_oLayerObjects.Add(oLayer);
				m_oLayerNameMap[oLayer.name] = oLayer;
			} else { // Do this if there is an SGM (thus the layers are all saved in oValnotecLayers)
				ValnotecLayer foundLayer = oValnotecLayers.Find(layer => layer.m_nEntityID == oValnotecLayer.m_nEntityID);
				if (foundLayer != null) {
					GameObject oLayer = null;
					// Setup a Unity game object that represents this layer.
					Result oResult = Result.Success;
					yield return UiDispatcher.Instance().StartCoroutine(_LoadLayer(foundLayer, (layer, res) => { oLayer = layer; oResult = res; }));
					if (oResult.Failed())
					{
						UnityEngine.Object.Destroy(oLayer);
						done(oLoadedObjects, oResult);
						yield break;
					}
					oLoadedObjects.Add(oLayer);
					m_oLayerObjects.Add(oLayer);
					m_oLayerNameMap[oLayer.name] = oLayer;
				}
			}
			++pos;
			if (_setProgress(null, pos/(float)count)) {
				done(oLoadedObjects, Result.Cancelled);
				yield break;
			}
		}

		try {
			// Hide the instances of every layer that is not visible
			foreach (ValnotecLayer oValnotecLayer in oValnotecLayers ?? oValnotecModel.m_oLayers) {
				if(oValnotecLayer.m_bVisible == false) {
					List<int> entities = m_oEntitiesByLayer[oValnotecLayer.m_nEntityID];
					foreach(int entityId in entities) {
						foreach(UnityInstance unityInstance in m_oUnityInstances[entityId]) {
							m_oMeshByInstance[unityInstance].SetActive(false);
						}
					}
				}

			}
			done(oLoadedObjects, Result.Success);
		} catch(Exception e) {
			oLoadedObjects = null;
			m_oLayerObjects.Clear();
			m_oLayerNameMap.Clear();
			done(oLoadedObjects, Result.FromException(e));
		}
	}

	/// <summary>
	/// Loading the children data of a layer
	/// </summary>
	/// <param name="oValnotecLayer"></param>
	/// <param name="done"></param>
	/// <returns></returns>
	protected virtual IEnumerator _LoadLayer(ValnotecLayer oValnotecLayer, Action<GameObject, Result> done)
	{
		GameObject oLayer = null;
		Debug.Log("Loading Layer: " + oValnotecLayer.m_sEntityName + " - " + oValnotecLayer.m_nEntityID);

		// Create new object for imported object.
		oLayer = new GameObject(oValnotecLayer.m_sEntityName);
		oLayer.transform.localPosition = Vector3.zero;
		oLayer.transform.localRotation = Quaternion.Euler(-90, 180, 0);
		oLayer.transform.localScale = new Vector3(-1, 1, 1);

		// Load Layer Definitions
		Result oResult = Result.Success;
		yield return UiDispatcher.Instance().StartCoroutine(_LoadDefinitions(oValnotecLayer.m_oDefinitions, (res) => { oResult = res; }));
		if (oResult.Failed())
		{
			done(oLayer, oResult);
			yield break;
		}

		// Load Layer Components
		Stopwatch sw = Stopwatch.StartNew();
		foreach (ValnotecComponentReference oReference in oValnotecLayer.m_oComponents)
		{
			try {
				oResult = _BuildInstanceTree(oReference, oLayer, ModelTemplate, MaterialTempate, TransparentMaterialTemplate, Matrix4x4.identity, GetMaterial(oReference.m_oValnotecMaterial));
				if (oResult.Failed())
				{
					done(oLayer, oResult);
					yield break;
				}
			} catch(Exception e) {
				oLayer = null;
				done(oLayer, Result.FromException(e));
				yield break;
			}

			// it is necessary to wait at least every 1/60th second to avoid UI lag perception
			if (sw.ElapsedMilliseconds > 30) {
				yield return null;
				sw.Reset();
				sw.Start();
			}
		}
		try {
			oLayer.SetActive(oValnotecLayer.m_bVisible);
			done(oLayer, Result.Success);
		} catch(Exception e) {
			oLayer = null;
			done(oLayer, Result.FromException(e));
		}
	}
	#endregion


	#region 3D Utilities
	//
	//	Passed in a unity definition, we redraw an instance of this definition
	//
	public Result ReDrawDefinition(UnityDefinition oUnityDefinition)
	{
		Debug.Log("Redrawing Definition: " + oUnityDefinition.m_sName);
		foreach (int instanceID in m_oInstancesByDefinition[oUnityDefinition.m_nEntityID])
		{
			List<UnityInstance> instanceList = m_oUnityInstances[instanceID];
			foreach (UnityInstance instance in instanceList)
			{
				ReDrawInstance(instance);
			}
		}
		return Result.Success;
	}

	//
	//	Pass this an instance, it will redraw it
	//
	public Result ReDrawInstance(UnityInstance oUnityInstance)
	{
		GameObject gameObject = null;
		m_oMeshByInstance.TryGetValue(oUnityInstance, out gameObject);
		UnityDefinition definition = null;
		if (!m_oUnityDefinitions.TryGetValue(m_oDefinitionByInstance[oUnityInstance.mUniqueID], out definition))
		{
			definition.OutputDebug();
		}

		// Decimate the mesh in the definition before redrawing
		if(_settings.m_bLODEnabled)
		{
			definition.DecimateImplementation(m_oWorkspaceLOD.currentInstanceLodLevelsById[oUnityInstance.mUniqueID]);
		}

		if (gameObject != null)
		{
			MeshFilter rendFilter = gameObject.GetComponent<MeshFilter>();
			rendFilter.mesh.Clear();
			if(ShowModelDebug) {
				Debug.Log("Redrawing mesh for " + definition.m_sName);
			}
			rendFilter.sharedMesh = definition.GetMesh(true)[0];
			int i;
			var oldVertices = rendFilter.mesh.vertices;
			Vector3[] newVerts = new Vector3[oldVertices.Length];
			for (i = 0; i < oldVertices.Length; i++)
			{
				newVerts[i] = oldVertices[i];
			}
			if (oUnityInstance.mHandSystem < 0)
			{
				for (int submeshIdx = 0; submeshIdx < rendFilter.mesh.subMeshCount; ++submeshIdx)
				{
					var indices = rendFilter.mesh.GetTriangles(submeshIdx);
					var newIndices = new int[indices.Length];
				
					for (int j = 0; j < indices.Length; j += 3)
					{
						newIndices[j] = indices[j];
						newIndices[j + 2] = indices[j + 1];
						newIndices[j + 1] = indices[j + 2];
					}
					rendFilter.mesh.SetTriangles(newIndices, submeshIdx);
				}
			}
			rendFilter.mesh.vertices = newVerts;
			MeshRenderer rendFacet = gameObject.GetComponent<MeshRenderer>();
			if (_settings.m_bTransparencyEnabled)
			{
				rendFacet.sharedMaterials = definition.GetMaterials(m_oTextures, MaterialTempate, TransparentMaterialTemplate);
			}
			else
			{
				rendFacet.sharedMaterials = definition.GetMaterials(m_oTextures, MaterialTempate, MaterialTempate);
			}
		}
		else
		{
			Debug.LogError("Failed to find game object for definition redraw: " + definition.m_sName);
		}

		return Result.Success;
	}

	private string GetRefKey(ValnotecComponentReference oReference, ValnotecMaterial defaultMaterial, float testHandSystem)
	{
		return string.Format("{0} - {1} - {2}", oReference.m_nDefinitionID, defaultMaterial != null ? defaultMaterial.m_nMaterialIdx : -1, testHandSystem < 0 ? -1 : 1);
	}

	protected virtual Result _BuildInstanceTree(ValnotecComponentReference oReference, GameObject oParent, GameObject modelTemplate, Material materialTemplate, Material transparentMaterialTemplate, Matrix4x4 parentMatrix, ValnotecMaterial defaultMaterial = null, float parentDet = -1)
	{
		try
		{
			// Setup transform.
			var tempTransform = ParseUtils.ParseMatrix(oReference.m_sTransform);

			Vector3 localPosition;
			Quaternion localRotation;
			Vector3 localScale;
			TransformUtils.Decompose4x4Matrix(tempTransform, out localPosition, out localRotation, out localScale);

			var flipTransform = ParseUtils.Parse3x3Matrix(oReference.m_sFlipArray);
			Vector3 xAxis = new Vector3(flipTransform[0, 0], flipTransform[0, 1], flipTransform[0, 2]);
			Vector3 yAxis = new Vector3(flipTransform[1, 0], flipTransform[1, 1], flipTransform[1, 2]);
			Vector3 zAxis = new Vector3(flipTransform[2, 0], flipTransform[2, 1], flipTransform[2, 2]);
			float quickDet = TransformUtils.HasFlipTransform(localScale) ? -1f : 1;

			string testKey = GetRefKey(oReference, defaultMaterial, quickDet);

			// Create new object for imported object.
			GameObject oInstanceObject = null;
			bool bNewInstance = false;
			if (!_instanceCache.TryGetValue(testKey, out oInstanceObject))
			{
				oInstanceObject = UnityEngine.Object.Instantiate(modelTemplate);
				bNewInstance = true;
				_instanceCache[testKey] = oInstanceObject;
			}
			else
			{
				oInstanceObject = UnityEngine.Object.Instantiate(oInstanceObject);
				bNewInstance = false;
			}

			oInstanceObject.name = oReference.m_nDefinitionID + "- " + oReference.EntityID;

			oInstanceObject.transform.parent = oParent.transform;
			oInstanceObject.transform.localPosition = localPosition;
			oInstanceObject.transform.localRotation = localRotation;
			oInstanceObject.transform.localScale = localScale;

			if (oReference.m_sName != null)
				oInstanceObject.name = oReference.m_sName + " - " + oReference.EntityID + " - " + oReference.m_nDefinitionID;

			if (!bNewInstance)
			{
				// We don't need to continue as a newly instanced object will have a complete tree.
				return Result.Success;
			}

			// Create ObjectInformation sub object which stores information
			// about part. This is mostly useful for debugging issues.
			ObjectInformation oInformation = null;
			if (ShowModelDebug)
			{
				oInformation = oInstanceObject.AddComponent<ObjectInformation>();
				oInformation.FixesApplied = new List<string>();
				oInformation.ValnotecXAxis = new Vector3(flipTransform[0, 0], flipTransform[0, 1], flipTransform[0, 2]);
				oInformation.ValnotecYAxis = new Vector3(flipTransform[1, 0], flipTransform[1, 1], flipTransform[1, 2]);
				oInformation.ValnotecZAxis = new Vector3(flipTransform[2, 0], flipTransform[2, 1], flipTransform[2, 2]);
				oInformation.ValnotecTransform = ParseUtils.ParseMatrix(oReference.m_sTransform);
				oInformation.FixesApplied.Add("quick determinant of this object is " + quickDet);
				oInformation.FixesApplied.Add("parent determinant of this object is " + parentDet);
				oInformation.FixesApplied.Add("Layer for object is: " + m_oLayerIDsByName.FirstOrDefault(x => x.Value == oReference.m_nLayerID).Key);
			}

			// Find mesh filter.
			var oRendererMeshFilter = oInstanceObject.GetComponent<MeshFilter>();

			UnityDefinition oUnityDefinition = null;
			if (!m_oUnityDefinitions.TryGetValue(oReference.m_nDefinitionID, out oUnityDefinition))
			{
				return new Result(-1, string.Format("Definition not found for '{0}'.", oReference.m_nDefinitionID));
			}

			UnityInstance oUnityInstance = new UnityInstance(oReference.EntityID, oReference.m_sName, oUnityDefinition);

			// Add to dictionary for UnityInstance tracking
			m_oDefinitionByInstance[oUnityInstance.mUniqueID] = oUnityDefinition.m_nEntityID;

			// Add to dictonary for tracking instance nesting for transformation restoring
			if (m_oUnityInstances.ContainsKey(oReference.EntityID))
			{
				m_oUnityInstances[oReference.EntityID].Add(oUnityInstance);
			}
			else
			{
				m_oUnityInstances[oReference.EntityID] = new List<UnityInstance>();
				m_oUnityInstances[oReference.EntityID].Add(oUnityInstance);
			}

			// Add instance to dictionary for tracking definitions to redraw.
			if (!m_oInstancesByDefinition.ContainsKey(oUnityDefinition.m_nEntityID))
			{
				m_oInstancesByDefinition.Add(oUnityDefinition.m_nEntityID, new List<int>());
			}
			m_oInstancesByDefinition[oUnityDefinition.m_nEntityID].Add(oUnityInstance.m_nEntityID);


			// Need to index instances by layer so we can be enable/disable on command
			if (m_oEntitiesByLayer.ContainsKey(oReference.m_nLayerID))
			{
				m_oEntitiesByLayer[oReference.m_nLayerID].Add(oReference.EntityID);
			}
			else
			{
				Debug.LogError("An entity has attempted to reference a layer that has not been loaded: " + oReference.m_nLayerID);
			}


			GameObject gameObject = null;
			m_oMeshByInstance.TryGetValue(oUnityInstance, out gameObject);
			if (gameObject == null)
			{
				m_oMeshByInstance.Add(oUnityInstance, oInstanceObject);
			}

			oUnityInstance.mOffsetTransform = tempTransform;
			oUnityInstance.mHandSystem = quickDet * parentDet;
			if (ShowModelDebug) {

				Debug.Log("Adding mesh for " + oUnityDefinition.m_sName + " to " + oReference.EntityID);
			}

			if (defaultMaterial != null)
				oUnityDefinition._ParseMaterial(defaultMaterial, true);
			var meshes = oUnityDefinition.GetMesh(false);
			quickDet *= parentDet;
			oRendererMeshFilter.sharedMesh = meshes[0];
			oRendererMeshFilter.mesh = transformMesh(oRendererMeshFilter.mesh, Matrix4x4.identity, quickDet);
			if (meshes.Count > 1)
			{
				for (int meshIx = 1; meshIx < meshes.Count; ++meshIx) 
				{
					GameObject subObj = new GameObject();
					subObj.name = oInstanceObject.name + " - submesh";
					subObj.transform.SetParent(oInstanceObject.transform, false);
					MeshRenderer subRenderer = subObj.AddComponent<MeshRenderer>();
					MeshFilter subFilter = subObj.AddComponent<MeshFilter>();
					subFilter.sharedMesh = transformMesh(meshes[meshIx], Matrix4x4.identity, quickDet);
					if (_settings.m_bTransparencyEnabled)
					{
						subRenderer.sharedMaterials = oUnityDefinition.GetMaterials(m_oTextures, materialTemplate, transparentMaterialTemplate);
					}
					else
					{
						subRenderer.sharedMaterials = oUnityDefinition.GetMaterials(m_oTextures, materialTemplate, materialTemplate);
					}
				}
			}

			var oRendererMeshRenderer = oInstanceObject.GetComponent<MeshRenderer>();
			var mesh = oRendererMeshFilter.mesh;
			mesh.RecalculateBounds();
			// All eight corners are held by the world box, so a rotated instance keeps its whole extent.
			Bounds worldBounds = PCMeshDisplay.TransformBounds(oRendererMeshFilter.transform, mesh.bounds);
			oUnityInstance.mBoundingBox = new AxisAlignedBox3(worldBounds.min, worldBounds.max);
			if (_settings.m_bTransparencyEnabled)
			{
				oRendererMeshRenderer.sharedMaterials = oUnityDefinition.GetMaterials(m_oTextures, materialTemplate, transparentMaterialTemplate);
			}
			else
			{
				oRendererMeshRenderer.sharedMaterials = oUnityDefinition.GetMaterials(m_oTextures, materialTemplate, materialTemplate);
			}

#if !UNITY_WEBGL && !UNITY_OPENGL_ES_3
			// WebGL only supports triangle meshes... so we need to filter any other types to prevent issues, namely currently with line meshes.
			if (mesh.GetTopology(0) == MeshTopology.Triangles && mesh.triangles != null && mesh.triangles.Length > 0) 
			{
				oInstanceObject.GetComponent<MeshCollider>().sharedMesh = mesh;
			}
#endif
			oInstanceObject.SetActive(!oReference.m_bHidden);
			if(oReference.m_bHidden)
			{
				if (!HiddenInstanceIDsOnExport.Contains(oReference.EntityID))
				{
					HiddenInstanceIDsOnExport.Add(oReference.EntityID);
				}
			}
			// Load embedded references.
			foreach (ValnotecComponentReference oReferenceEmbedded in oUnityDefinition.m_oReferences)
			{
				if (ShowModelDebug) {
					Debug.Log("Embedding component reference " + oReferenceEmbedded.m_sName);
					if (oReferenceEmbedded.m_oValnotecMaterial != -1) {
						Debug.Log("Detected embedded material: " + GetMaterial(oReferenceEmbedded.m_oValnotecMaterial).m_sMaterial);
					}
				}
				Result oResult = null;
				if (oReferenceEmbedded.m_oValnotecMaterial != -1) {
					oResult = _BuildInstanceTree(
						oReferenceEmbedded,
						oInstanceObject,
						modelTemplate,
                        materialTemplate,
                        transparentMaterialTemplate,
                        tempTransform,
						GetMaterial(oReferenceEmbedded.m_oValnotecMaterial),
						quickDet);
				} else if (defaultMaterial != null) {
					oResult = _BuildInstanceTree(
                        oReferenceEmbedded,
                        oInstanceObject,
                        modelTemplate,
                        materialTemplate, 
                        transparentMaterialTemplate,
						tempTransform, 
                        defaultMaterial, 
                        quickDet);
				} else {
					oResult = _BuildInstanceTree(
                        oReferenceEmbedded,
                        oInstanceObject,
                        modelTemplate,
                        materialTemplate,
                        transparentMaterialTemplate,
                        tempTransform,
                        parentDet: quickDet);
				}
				if (oResult.Failed())
					return oResult;
			}

			return Result.Success;
		}
		catch (Exception e)
		{
			return Result.FromException(e);
		}
	}

	private Mesh transformMesh(Mesh oMesh, Matrix4x4 offsetTransform, float handSystem) {
		var oldVertices = oMesh.vertices;
		Vector3[] newVerts = new Vector3[oldVertices.Length];
		for (int i = 0; i < oldVertices.Length; i++)
		{
			newVerts[i] = offsetTransform.MultiplyPoint(oldVertices[i]);
		}
		// reverse the triangle winding order if needed
		oMesh.vertices = newVerts;
		if (handSystem < 0)
		{
			for (int submeshIdx = 0; submeshIdx < oMesh.subMeshCount; ++submeshIdx)
			{
				if (oMesh.GetTopology(submeshIdx) != MeshTopology.Triangles)
					continue;

				var indices = oMesh.GetTriangles(submeshIdx);
				var newIndices = new int[indices.Length];
				for (int j = 0; j < indices.Length; j += 3)
				{
					newIndices[j] = indices[j];
					newIndices[j + 2] = indices[j + 1];
					newIndices[j + 1] = indices[j + 2];
				}
				oMesh.SetTriangles(newIndices, submeshIdx);
			}
		}
		if (oMesh.GetTopology(0) == MeshTopology.Triangles && oMesh.triangles != null && oMesh.triangles.Length > 0) {
			oMesh.RecalculateNormals();
		}
		return oMesh;
	}
		
	#endregion

	#region get and set
	/// <summary>
	//	Returns a list of the scenes
	/// </summary>
	/// <returns></returns>
	public List<ValnotecScene> GetScenes()
	{
		return m_oValnotecScenes;
	}

	public Dictionary<string, Texture2D> GetTextures()
	{
		return m_oTextures;
	}

	/// <summary>
	/// Resets the model and cleans up all unused data. 
	/// </summary>
	public void ResetModel()
	{
		CurrentScene = null;
		_settings.PropertyChanged -= ValnoTecModel_PropertyChanged;

		// We need to be careful to destroy on unused textures (e.g. .SKM textures).
		foreach (Texture2D oTexture in m_oTextures.Values)
		{
			UnityEngine.Object.Destroy(oTexture);
		}
		m_oTextures.Clear();

		foreach (var pair in m_oUnityDefinitions) {
			pair.Value.Clear();
		}
		m_oUnityDefinitions.Clear();
		m_oValnotecScenes.Clear();
		m_oValnotecMonuments.Clear();
		m_oLayerObjects.Clear();
		m_oLayerNameMap.Clear();
		m_oUnityDefinitions.Clear();
		m_oUnityInstances.Clear();
		m_oInstancesByDefinition.Clear();
		m_oDefinitionByInstance.Clear();
		m_oHiddenEntityIDs.Clear();
		m_oEntitiesInDefinitions.Clear();
		m_oMeshByInstance.Clear();
		m_oEntitiesByLayer.Clear();
		m_oLayerIDsByName.Clear();
		_instanceCache.Clear();

		// unload existing workspace if present
		m_oWorkspace = new Workspace();

		// unload lod data
		m_oWorkspaceLOD = null;

		// DestroyImmediate so object actually clean up.
		if (m_rootGameObject != null)
		{
			foreach (Transform child in m_rootGameObject.transform.Cast<Transform>().ToList())
			{
				UnityEngine.Object.DestroyImmediate(child.gameObject);
			}
		}

		if (ModelTemplate != null)
		{
			Debug.Log("Model Template Destroyed");
			UnityEngine.Object.Destroy(ModelTemplate);
		}

		// Unload and cleanup unused resources.
		Resources.UnloadUnusedAssets();
		GC.Collect();
	}

	public void SetTransparencyEnabled(bool transEnabled)
	{
		foreach (var instancePair in m_oMeshByInstance)
		{
			if (!instancePair.Key.mDefinition.HasTransparentMaterial)
				continue;
			MeshRenderer rendFacet = instancePair.Value.GetComponent<MeshRenderer>();
			instancePair.Key.mDefinition.ClearMaterials();
			if (transEnabled)
			{
				rendFacet.materials = instancePair.Key.mDefinition.GetMaterials(m_oTextures, MaterialTempate, TransparentMaterialTemplate);
			}
			else
			{
				rendFacet.materials = instancePair.Key.mDefinition.GetMaterials(m_oTextures, MaterialTempate, MaterialTempate);
			}
		}
	}

	private void Update() {
		if (m_oWorkspaceLOD != null && _settings.m_bLODEnabled)
		{
			if (timeSinceLODUpdate < LODUpdateSeconds)
			{
				timeSinceLODUpdate += Time.deltaTime;
			}
			else
			{
				timeSinceLODUpdate = 0.0f;
				m_oWorkspaceLOD.HandleModelLod();
			}
		}
	}

	public void AddEntity(ValnotecEntity entity)
	{
		switch (entity.myType)
		{
			// The entity is an edge.
			case ValnotecEntity.eType.Edge:
				Debug.Log("Adding an edge to the scene");
				GameObject lineSegment = new GameObject(entity.mEdge.m_nEntityID.ToString());
				LineRenderer lineRenderer = lineSegment.AddComponent<LineRenderer>();
				float[] points = ParseUtils.ParseFloats(entity.mEdge.m_sPoints);
				lineRenderer.SetPosition(0, new Vector3(points[0], points[2], points[1]));
				lineRenderer.SetPosition(1, new Vector3(points[3], points[5], points[4]));

				Material tempMaterial = Resources.Load<Material>("3DAssets/Materials/BBNormal");
				lineRenderer.material = tempMaterial;
				lineSegment.transform.parent = m_rootGameObject.transform;
				lineSegment.transform.localScale = Vector3.one;
				break;
			// The entity is a face.
			case ValnotecEntity.eType.Face:
				Debug.Log("Adding a face to the scene");
				break;
			default:
				break;
		}
	}

	public void ModifyEntity(ValnotecEntity entity)
	{
		switch (entity.myType)
		{
			// The entity is an edge.
			case ValnotecEntity.eType.Edge:
				GameObject lineSegment = GameObject.Find(entity.mEdge.m_nEntityID.ToString());
				if (lineSegment != null)
				{
					float[] points = ParseUtils.ParseFloats(entity.mEdge.m_sPoints);
					LineRenderer lineRenderer = lineSegment.GetComponent<LineRenderer>();
					lineRenderer.SetPosition(0, new Vector3(points[0], points[2], points[1]));
					lineRenderer.SetPosition(1, new Vector3(points[3], points[5], points[4]));
					lineRenderer.shadowCastingMode = ShadowCastingMode.Off;
					lineRenderer.receiveShadows = false;
				}
				else
				{
					Debug.LogError("Modification event detected for non-existant object!");
				}
				break;
			// The entity is a face.
			case ValnotecEntity.eType.Face:
				break;
			default:
				break;
		}
	}

	public void DeleteEntity(string entityID)
	{
		GameObject entity = GameObject.Find(entityID);
		UnityEngine.Object.Destroy(entity);
	}

	/// <summary>
	/// Given the parsed information from a scene, this method will turn off the appropriate
	/// layers and hide the correct instances within them.
	/// </summary>
	/// <param name="selectedScene">The scene we wish to affect.</param>
	public void SetSceneVisibility(ValnotecScene selectedScene)
	{
		Debug.Log("Setting Scene visibility for " + selectedScene.Label);
		currentSceneName = selectedScene.Label;
		string hiddenLog = string.Empty;

		// This list will hold all of the definitions that we need to redraw before continuing
		List<UnityDefinition> definitionsToRedraw = new List<UnityDefinition>();

		// iterate through all of the layers in the scene, hide and show them as needed
		foreach (var oLayerGameObject in m_oLayerObjects)
		{
			bool layerWasActive = false;

			// Iterate through the scenes layers to see if the layer is inactive, in which
			// case we want to disable it
			foreach(string inactiveLayerName in selectedScene.InactiveLayers) {
				// We found the layer in the scenes inactive layers list.
				if(inactiveLayerName == oLayerGameObject.name) {
					layerWasActive = true;
				}
			}

			SetLayerVisibility(oLayerGameObject.name, !layerWasActive);
		}

		// iterate through all of the entities that are hidden in this scene
		foreach (ValnotecEntity hiddenEntity in selectedScene.HiddenEntities)
		{
			hiddenLog = hiddenLog + " " + hiddenEntity.EntityID;

			// Check to see if the hidden entity is a definition face or an instance
			// of an instance
			if (!m_oInstancesByDefinition.ContainsKey(hiddenEntity.EntityID))
			{
				UnityDefinition definition = null;
				m_oEntitiesInDefinitions.TryGetValue(hiddenEntity.EntityID, out definition);

				if(definition == null) {

					// Turn off instances with the matching ID
					if(m_oUnityInstances.ContainsKey(hiddenEntity.EntityID)) {
						foreach(UnityInstance unityInstance in m_oUnityInstances[hiddenEntity.EntityID]) {
							m_oMeshByInstance[unityInstance].SetActive(false);
							Debug.Log("SetSceneVis - turning off instance object: " + unityInstance.m_sName + " - " + unityInstance.m_nEntityID);
						}
					} else {
						Debug.LogError("Failed to find GameObjects for Hidden Entity: " + hiddenEntity.EntityID);
					}
				} else {
					if(definitionsToRedraw.Contains(definition) == false) {
						definitionsToRedraw.Add(definition);
						// Make all faces visible again
						definition.SetAllFacesVisible();
					}

					// Hide the correct face
					Debug.Log("HiddenEntity: " + hiddenEntity.EntityID);
					definition.SetFaceHidden(hiddenEntity.EntityID);
					Debug.Log("Turning off face in " + definition.m_sName);
				}
			}
			else
			{
				foreach (var instanceID in m_oInstancesByDefinition[hiddenEntity.EntityID])
				{
					foreach (var oInstance in m_oUnityInstances[instanceID])
					{
						m_oMeshByInstance[oInstance].SetActive(false);

						if (ShowModelDebug)
						{
							Debug.Log("SetSceneVis - turning off instance object: " + oInstance.m_sName + " - " + oInstance.m_nEntityID);
						}
					}
				}
			}


			// Hide the part if we found it
			if (m_oUnityInstances.ContainsKey(hiddenEntity.EntityID))
			{
				foreach (var instance in m_oUnityInstances[hiddenEntity.EntityID])
				{
					m_oMeshByInstance[instance].SetActive(false);
					if(ShowModelDebug) {
						Debug.Log("SetSceneVis - turning off instance object: " + instance.m_sName + " - " + instance.m_nEntityID);
					}
				}
			}
		}

		if(hiddenLog != string.Empty) {
			if(ShowModelDebug) {
				Debug.Log("Hidden IDs: " + hiddenLog);
			}
		}

		// Redraw any definitions we've instructed to hide some of their faces.
		foreach (UnityDefinition definition in definitionsToRedraw)
		{
			definition.ReloadFaces();
			ReDrawDefinition(definition);
		}

		// Set current scene.
		CurrentScene = selectedScene;
	}

	/// <summary>
	/// Retrieves a definition if the definition exists.
	/// </summary>
	/// <param name="entityID">Entity ID of the desired definition.</param>
	/// <returns>The definition if found, null otherwise.</returns>
	public UnityDefinition GetDefinitionByID(int entityID)
	{
		if (m_oUnityDefinitions.ContainsKey(entityID))
		{
			return m_oUnityDefinitions[entityID];
		}
		else
		{
			return null;
		}
	}

	/// <summary>
	/// Retrieves a group of instances if the instance exists.
	/// </summary>
	/// <param name="entityID">Entity ID of the desired instance.</param>
	/// <returns>The instance if found, null otherwise.</returns>
	public List<UnityInstance> GetInstancesByID(int entityID)
	{
		if (m_oUnityInstances.ContainsKey(entityID))
		{
			return m_oUnityInstances[entityID];
		}
		else
		{
			return null;
		}
	}

	public GameObject GetObjectByInstance(UnityInstance mDefinition)
	{
		if (m_oMeshByInstance.ContainsKey(mDefinition))
		{
			return m_oMeshByInstance[mDefinition];
		}
		else
		{
			return null;
		}
	}

	public void SetSceneRotationAndPosition(ValnotecScene selectedScene, bool setPosition, float transitionTime)
	{
		if (ModelViewer == null) {
			return;
		}

		Vector3 eye = new Vector3(selectedScene.m_Camera.m_Eye.x, 0, selectedScene.m_Camera.m_Eye.y);
		Vector3 target = new Vector3(selectedScene.m_Camera.m_Target.x, 0, selectedScene.m_Camera.m_Target.y);

		float height = selectedScene.m_Camera.m_Eye.z - selectedScene.m_Camera.m_Target.z;
		float modelHeight = selectedScene.m_Camera.m_Eye.z + ModelOffset.y;

		Vector3 shotDirection = target - eye;
		Vector3 historicToPlayerForward = -(target + new Vector3(ModelOffset.x, 0, ModelOffset.z));
		Vector3 playerForward = UnitySingleton<UnifiedCamera>.Instance().GetCameraForward();
		playerForward = new Vector3(playerForward.x, 0, playerForward.z);
		playerForward.Normalize();

		Vector3 playerViewInShotDir = playerForward * shotDirection.magnitude;
		float angle = Vector3.Angle(shotDirection, playerViewInShotDir);
		int sign = Vector3.Cross(shotDirection, playerViewInShotDir).y < 0 ? -1 : 1;
		angle *= sign; // resolve to -180 to 180 degree;
		Vector3 newShotDirection = Quaternion.AngleAxis(angle, Vector3.up) * historicToPlayerForward;

		Vector3 playerTarget = UnitySingleton<UnifiedCamera>.Instance().GetCameraPosition() + playerViewInShotDir;
		Vector3 newEye = playerTarget + newShotDirection;
		newEye.y = newEye.y - selectedScene.m_Camera.m_Eye.z;

		var newRot = Quaternion.Euler(0, angle, 0);

		if (transitionTime <= 0.0f)
		{
			ModelViewer.SetModelRotation(newRot, false);
		}
		else
		{
			ModelViewer.TransitionModelRotation(newRot, transitionTime);
		}

		if (setPosition)
		{
			if (transitionTime <= 0.0f)
			{
				ModelViewer.SetModelPosition(newEye, false);
			}
			else
			{
				ModelViewer.TransitionModelPosition(newEye, transitionTime);
			}
		}
	}

	public virtual Result SetCurrentScene(string sSceneName, bool bMoveCamera, float transitionTime)
	{
		try {
			if (sSceneName == string.Empty) {
				CurrentScene = null;
				currentSceneName = null;
				return Result.Success;
			}

			if (CurrentScene != null && CurrentScene.Label == sSceneName)
			{
				currentSceneName = CurrentScene.Label;
				return Result.Success;
			}

			if (CurrentScene != null && CurrentScene.Label != null)
			{
				ValnotecScene oPrevValnotecScene = m_oValnotecScenes.Find(x => string.Compare(x.Label, CurrentScene.Label, StringComparison.CurrentCultureIgnoreCase) == 0);
				// A definition with several hidden faces is shown and redrawn once.
				var definitionsShown = new HashSet<UnityDefinition>();
				foreach (ValnotecEntity hiddenEntity in oPrevValnotecScene.HiddenEntities)
				{
					UnityDefinition definition = null;
					if (m_oEntitiesInDefinitions.TryGetValue(hiddenEntity.EntityID, out definition) && definitionsShown.Add(definition))
					{
						definition.SetAllFacesVisible();
						definition.ReloadFaces();
						ReDrawDefinition(definition);
					}
					List<UnityInstance> instanceList = GetInstancesByID(hiddenEntity.EntityID);
					if (instanceList == null)
					{
						Debug.Log("Failed to find GameObjects for Hidden Entity: " + hiddenEntity.EntityID);
						continue;
					}

					foreach (UnityInstance instance in instanceList)
					{
						GameObject instanceObject = GetObjectByInstance(instance);
						instanceObject.SetActive(true);
					}
				}
			}

			ValnotecScene oValnotecScene = m_oValnotecScenes.Find(o => string.Compare(o.Label, sSceneName, StringComparison.CurrentCultureIgnoreCase) == 0);
			if (oValnotecScene != null)
			{
				SetSceneVisibility(oValnotecScene);

				if (bMoveCamera)
				{
					SetSceneRotationAndPosition(oValnotecScene, true, transitionTime);
				}
			}
			return Result.Success;
		} catch (Exception e) {
			return Result.FromException(e);
		}
	}

	#endregion
}
