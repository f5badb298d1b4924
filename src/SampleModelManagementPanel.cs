/*
 * Loads a sample model from the streaming assets folder, lets the user place it, and opens an
 * options menu when the model is tapped. LoadModel asks ModelSceneManager for the model. On
 * success it opens a placement panel whose anchor pick moves the model and the collaboration root,
 * and it adds a tap handler to the model. A tap makes the holder the selected one and shows the
 * menu when CollaborationManager reports presenter status for it. The menu can close everything
 * or, outside a session, load the other of the two sample models.
 */
using System;
using Brimeto.Core;
using UnityEngine;
using UnityEngine.UI;
using PRIROVEX.Collaboration;

public class SampleModelManagementPanel : DlgBase
{
    
    protected ModelHolder m_holder;
    public ModelOptionsPanel oSampleMenu;
    private string currentModel;
    /// <summary>
    /// Both paths begin with '/', because LoadModel appends them to streamingAssetsPath with no
    /// separator.
    /// </summary>
    private String brimetoModel ="/FBX/BrimetoNewZealand_03a.skp";
    private String whistlerLibrary ="/FBX/WhistlerLibrary_02.skp";

    public override void Start()
    {
        base.Start();
        LoadModel(brimetoModel,-1);
        currentModel = brimetoModel;
    }

    /// <summary>
    /// ModelID and ModelPath both get the full streaming-assets path, and RelativePath keeps
    /// filePath as given. networkId is passed through to ModelSceneManager; this class always
    /// passes -1.
    /// </summary>
    public void LoadModel(string filePath, int networkId)
    {
        ModelData modelData = new ModelData();
        // Web files tend to be reached with Url or path 
        modelData.ModelID = Application.streamingAssetsPath + filePath;
        modelData.ModelPath = Application.streamingAssetsPath + filePath;
        modelData.RelativePath = filePath;
        
        // The variable starts as Cancelled and changes only inside the callback. Nothing after the
        // LoadModel call reads it.
        Result loadStatus = Result.Cancelled;
        IModel model = new BSQModel();
        ModelSceneManager modelSceneMgr = UnitySingleton<ModelSceneManager>.Instance();

        modelSceneMgr.LoadModel(modelData, model, (modelID, status) =>
        {
            loadStatus = status;
            if (loadStatus == Result.Success)
            {
                ModelHolder _holder = UnitySingleton<ModelSceneManager>.Instance().GetModelHolder(modelID);

                PlacementPanel _panel = PanelBase.LoadPanel<PlacementPanel>("Panels/PlacementPanel");
                // registering for EventAnchorPicked to position and rotate game object
                _panel.EventAnchorPicked += (position, rotation) =>
                {
                    _OnEventAnchorPicked(modelID, position, rotation);
                    CollaborationManager.Instance().gameObject.transform.position = position;
                    CollaborationManager.Instance().gameObject.transform.rotation = rotation;
                    CollaborationManager.Instance().m_RootTransform = CollaborationManager.Instance().gameObject.transform;
                    // Save position for this model
                    _holder.SaveModelTransform(position, 1f, rotation);
                    
                    _holder.SetTableTopMode(position, rotation, true, DimensionUtils.InchesToMeters, 1f, 1f);
                    _holder.GetModel().GetRootGameObject().SetActive(true);
                };

                _panel.ShowPanel();
                // start tracking to pick anchor point for the model
                _panel.StartAnchorTracking();
                // Each successful load adds its own tap handler to that model's root, so every
                // loaded model routes taps to TapHandler_EventModelTapped.
                ModelTapHandler tapHandler = _holder.GetModel().GetRootGameObject().AddComponent<ModelTapHandler>();
                tapHandler.modelHolder = _holder;
                tapHandler.EventModelTapped += TapHandler_EventModelTapped;
            }
        } ,networkId);
    }

    protected virtual void _OnEventAnchorPicked(string modelID, Vector3 position, Quaternion rotation) {
        UnitySingleton<ModelSceneManager>.Instance().SetModelPlacement(modelID, position, rotation);
    }

    /// <summary>
    /// The previous selection gets its collider re-enabled before the tapped holder replaces it.
    /// Because holder was just stored, the null check passes whenever holder is not null.
    /// </summary>
    void TapHandler_EventModelTapped(ModelHolder holder)
    {
        Debug.Log("TapHandler_EventModelTapped"+holder.GetModel().ModelID);
        // If Selected Holder was not null, reenable its collider
        if (UnitySingleton<ModelSceneManager>.Instance().SelectedHolder != null)
        {
            UnitySingleton<ModelSceneManager>.Instance().SelectedHolder.CanEnableModelCollider = true;
        }

        // Store new selection
        UnitySingleton<ModelSceneManager>.Instance().SelectedHolder = holder;
        if (UnitySingleton<ModelSceneManager>.Instance().SelectedHolder != null)
        {
            ActionAfter_ModelPlaced(UnitySingleton<ModelSceneManager>.Instance().SelectedHolder);
        }
        m_holder = holder;
 
    }

    private void ActionAfter_ModelPlaced(ModelHolder holder)
    {
        bool isPresenter = CollaborationManager.Instance().CheckIsPresenter(holder);
        if (isPresenter)
        {
            ShowMenuPanel();
        }
    }

    /// <summary>
    /// The menu is created and subscribed only on the first call and is reused afterwards, so
    /// OptionsClosed and AddModel never get duplicate handlers.
    /// </summary>
    public void ShowMenuPanel()
    {
        if (!oSampleMenu)
        {
            oSampleMenu = PanelBase.LoadPanel<ModelOptionsPanel>("Panels/ModelOptionsPanel");
            oSampleMenu.OptionsClosed += OSampleMenu_OptionsClosed;
            oSampleMenu.AddModel += OSampleMenu_AddModel;
        }

        oSampleMenu.ShowPanel();
        oSampleMenu.SetModel(UnitySingleton<ModelSceneManager>.Instance().SelectedHolder);
       
    }

    private void OSampleMenu_OptionsClosed()
    {
        // Closing the options clears every model from the scene manager, then sends
        // OperationCancelled to the state machine, then closes this panel.
        UnitySingleton<ModelSceneManager>.Instance().ClearAllModels();
        SampleStateManager.Instance().Notify(SM_INPUT2.OperationCancelled);
        ClosePanel();
    }

    private void OSampleMenu_AddModel()
    {
        SessionManager sessionManager = CollaborationManager.Instance().RoomManager;

        // A model is added only when CollaborationManager has no RoomManager; during a session
        // this press does nothing here.
        if (sessionManager == null) {
            setModelPath();
            LoadModel(currentModel,-1);
        }
    }

    /// <summary>
    /// Toggles between the two sample paths: with brimetoModel current it switches to
    /// whistlerLibrary, and with any other value it switches back to brimetoModel.
    /// </summary>
    private void setModelPath()
    {
        if (currentModel.CompareTo(brimetoModel) == 0)
        {
            currentModel = whistlerLibrary;
        }
        else
        {
            currentModel = brimetoModel;
        }
        Debug.Log("MODEL PATH" + currentModel);
    }

}
