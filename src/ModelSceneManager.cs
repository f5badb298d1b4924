/*
 * Keeps a registry of loaded models keyed by model ID, each a GameObject parented under this
 * singleton and carrying a ModelHolder. LoadModel runs the model's loader as a coroutine; on
 * success it builds the holder, registers it, resets its transform, announces it to network
 * observers and placement listeners, and selects it. Lookup and placement go through the
 * dictionary, and the deletion helpers route through DeleteModel. DeleteModel clears the
 * selection, notifies network observers, removes every key pointing at the object and destroys it.
 * Most operations log exceptions instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PRIROVEX.Collaboration;
using Brimeto.Core;

public partial class ModelSceneManager :UnitySingleton<ModelSceneManager>
{
    public delegate void onCollaborationNeeded(ModelHolder modelHolder, int networkId, string relativePath);
    public delegate void onDeleteNetWorkEntity(ModelHolder modelHolder);
    public delegate void ModelPositionChanged(string modelID, Vector3 position, Quaternion rotation, float scale);
    public delegate void OnModelPlaced(string modelID, string modelPath, Vector3 position, Quaternion rotation, float scale, bool placed);
    /// <summary>
    /// Static, so it is shared by all instances. It is used only to build keys for models loaded
    /// without a ModelID.
    /// </summary>
    static int modelCounter;
    /// <summary>
    /// Maps a model key to the scene GameObject that holds its ModelHolder.
    /// </summary>
    private Dictionary<string, GameObject> modelsDict;
    public ModelSceneManager():base()
    {
        modelsDict = new Dictionary<string, GameObject>();
    }
    public ModelHolder SelectedHolder { get; set; }
    public event ModelPositionChanged EventTransformChanged;
    public event OnModelPlaced EventModelPlaced;
    public event onCollaborationNeeded EventAddNetWorkObserver;
    public event onDeleteNetWorkEntity EventDeleteNetworkEntities;
    public Result AddModel(string modelID,ModelHolder modelHolder)
    {
        var result = Result.Cancelled;
        // A duplicate ID is rejected before anything is changed.
        if(modelsDict.ContainsKey(modelID))
        {
            return new Result(WINERROR.ERROR_ALREADY_EXITS,"Already exists");
        }

        // Only valid holders are registered, and they are reparented under this manager. The
        // returned result stays Result.Cancelled in both remaining cases.
        if (modelHolder != null && modelHolder.IsValid())
        {
            modelHolder.gameObject.transform.SetParent(this.transform);
            modelsDict.Add(modelID, modelHolder.gameObject);
            
        }

        return result;
    }
    public void LoadModel(ModelData modelData, IModel model, Action<string,Result> onLoadCompleted,int networkID)
    {
        // A null ModelID skips this check, since ContainsKey throws on a null key. A generated key
        // is used later instead.
        if(modelData.ModelID != null && modelsDict.ContainsKey(modelData.ModelID))
        {
          
            if (onLoadCompleted != null)
                onLoadCompleted(modelData.ModelID, new Result(WINERROR.ERROR_ALREADY_EXITS, "Already loaded"));
            return;
        }
        // Everything below runs only when the model's loader invokes the callback. A failed status
        // is passed on without creating or registering a scene object.
        StartCoroutine(model.LoadModel(modelData.ModelPath,(status) =>
        {
            if (status.Failed())
            {
                if (onLoadCompleted != null)
                    onLoadCompleted(modelData.ModelID, status);
                return;
            }
            if (modelData.ModelID != null && modelsDict.ContainsKey(modelData.ModelID))
            {
                if (onLoadCompleted != null)
                    onLoadCompleted(modelData.ModelID, new Result(WINERROR.ERROR_ALREADY_EXITS, "Already loaded"));
                return;
            }
            // The scene object is named after the model path and reset to identity under this
            // manager.
            var sceneModelObject = new GameObject(modelData.ModelPath);
            sceneModelObject.transform.parent = this.transform;
            sceneModelObject.transform.localScale = new Vector3(1f, 1f, 1f);
            sceneModelObject.transform.localRotation = Quaternion.identity;
            sceneModelObject.transform.localPosition = Vector3.zero;
          
            var component = sceneModelObject.AddComponent<ModelHolder>();
            component.SetModel(model);
            var Key = modelData.ModelID;
            if (Key == null)
            {
                // For path "a/b.obj", with the counter going from 0 to 1 and a random draw of
                // 12345, the key is "a/b.obj112345".
                Key = modelData.ModelPath + (++modelCounter).ToString() + new System.Random().Next();
            }

            // Dictionary.Add throws on a duplicate key. A second load of the same ModelID started
            // before the first finished is caught by the check at the start of this callback.
            modelsDict.Add(Key, sceneModelObject);

            // The model carries its registry key from here on, so later lookups by its ModelID
            // find this entry.
            model.ModelID=Key;


            // Initial scale, position and rotation are applied with notification off, so the
            // default placement is not sent out as a transform change.
            component.SetModelScale(ModelHolder.initialScale, false);
            var localPosition = Vector3.zero;
            component.SetModelPosition(localPosition, false);
            var localRotation = Quaternion.identity;
            component.SetModelRotation(localRotation, false);

            // CollaborationManager subscribes here and creates the network entity for the new
            // holder.
            if (EventAddNetWorkObserver != null) EventAddNetWorkObserver(component, networkID, modelData.RelativePath);

            component.GetModel().GetRootGameObject().layer = LayerCache.Instance().m_nModelLayer;   

            // Transform changes on the holder are raised again as this manager's
            // EventTransformChanged.
            component.EventPositionChanged += ModelHolder_EventTransformChanged;
            if (this.EventModelPlaced != null) EventModelPlaced(Key,modelData.ModelPath, localPosition, localRotation, component.GetModelScale(),true);

            this.SelectedHolder = component;
            if (onLoadCompleted != null) onLoadCompleted(Key, status);

            }));
    }

    private void ModelHolder_EventTransformChanged(string modelID, Vector3 oPosition, Quaternion oRotation, float nScale)
    {
        if (EventTransformChanged != null)
        {
            EventTransformChanged(modelID, oPosition, oRotation, nScale) ;
        }
    }
    /// <summary>
    /// Unknown IDs and holders with no model are ignored silently. Scale is left unchanged, and
    /// bNotifyRemote is passed on to the holder.
    /// </summary>
    public void SetModelPlacement(string modelID, Vector3 position, Quaternion orientation, bool animated=false,bool bNotifyRemote=true)
    {
        try
        {
            ModelHolder modelHolder = null;
            GameObject modelObject = null;
            modelsDict.TryGetValue(modelID, out modelObject);

            if (modelObject != null)
            {
                modelHolder = modelObject.GetComponent<ModelHolder>();

                if (modelHolder != null&&modelHolder.GetModel()!=null)
                {
                    modelHolder.SetModelPosition(position, bNotifyRemote);
                    modelHolder.SetModelRotation(orientation, bNotifyRemote);

                }
            }
        }
        catch (Exception ex)
		{
			Debug.Log(ex.ToString());
		}
    }
    /// <summary>
    /// Returns null for an unknown ID, a missing ModelHolder, or a holder without a model. A null
    /// ID makes TryGetValue throw, which is logged, and null is returned.
    /// </summary>
    public ModelHolder GetModelHolder(string modelID)
    {

        try
        {
            ModelHolder modelHolder = null;
            GameObject modelObject = null;
            modelsDict.TryGetValue(modelID, out modelObject);

            if (modelObject != null)
            {
                modelHolder = modelObject.GetComponent<ModelHolder>();

                if (modelHolder != null && modelHolder.GetModel() != null)
                {
                    return modelHolder;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.Log(ex.ToString());
        }
        return null;
    }
    /// <summary>
    /// A linear reverse lookup. With no match, FirstOrDefault yields a default pair whose Key is
    /// null.
    /// </summary>
    public string  GetModelIDFromObject(GameObject modelObject)
    {
        string modelID=null;
        try
        {
            modelID = modelsDict.FirstOrDefault(x => x.Value == modelObject).Key;
             return modelID;
        }
        catch (Exception ex)
        {
            Debug.Log(ex.ToString());
        }
        return null;

    }
    public void DeleteOtherModelsExcept(ModelHolder holder)
    {
        try
        {
            // Keys are collected first because DeleteModel removes dictionary entries, and
            // changing a Dictionary while enumerating it throws.
            var listToRemove = new List<string>();
            foreach (var modelsKVP in modelsDict)
            {
                var cmodelholder = GetModelHolder(modelsKVP.Key);
                if(holder!=cmodelholder)
                {
                    listToRemove.Add(modelsKVP.Key);
                }
            }

            foreach(var key in listToRemove)
            {
                var cmodelholder = GetModelHolder(key);
                DeleteModel(cmodelholder);
            }

            SelectedHolder = holder;
        }
        catch (Exception ex)
        {
            Debug.Log(ex.ToString());
        }
    }
    public void ClearAllModels()
    {
        try
        {
            // The values are copied because DeleteModel removes entries. The final Clear drops
            // anything a failed delete left behind.
            var gameObjects = modelsDict.Values.ToList();
            foreach (var gameObject in gameObjects)
            {
                var MHolder = gameObject.GetComponent<ModelHolder>();
                DeleteModel(MHolder);
            }
            modelsDict.Clear();
        }
        catch (Exception ex)
        {
            Debug.Log(ex.ToString());
        }
    }
    public void DeleteModel(ModelHolder holder, bool overrideNetworkOwnership=false)
    {
        // The selection is cleared before the try, so it is reset even if a later step throws.
        if (holder == SelectedHolder)
        {
            SelectedHolder = null;
        }
       
        try
        {
            // Observers are told before the object is destroyed, so they still see a live holder.
            if (EventDeleteNetworkEntities != null)
            {
                EventDeleteNetworkEntities(holder);
            }
            
            GameObject childModelObject = holder.gameObject;

            if (childModelObject != null)
            {

                // Matches are copied before removal. Every key pointing at this object is removed,
                // which covers an object that AddModel registered under more than one ID.
                var modelKeys= modelsDict.Where(kvp => kvp.Value == childModelObject).ToList();
                foreach(var modelKvp in modelKeys)
                {
                    modelsDict.Remove(modelKvp.Key);
                }
                GameObject.Destroy(childModelObject);

                
            }
        }
        catch (Exception ex)
        {
            Debug.Log(ex.ToString());
        }
    }
}
