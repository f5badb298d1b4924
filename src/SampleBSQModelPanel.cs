/*
 * Loads a BSQ model through ModelSceneManager, keyed by its file path. On success it opens a
 * placement panel. When an anchor is picked, the model is placed there, the collaboration root is
 * moved to the same pose, the pose is saved, and the model is switched to table-top mode and made
 * visible. A tap handler on the model makes it the scene manager's selected holder and opens
 * ModelOptionsPanel for a presenter. The Close keyword, the Escape key and closing the menu all
 * lead to CloseModel, which clears every model in the scene.
 */
using Brimeto.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class SampleBSQModelPanel : PanelBase
{
    private BSQModel bsqModel;
    protected ModelHolder m_holder;
    public ModelOptionsPanel oSampleMenu;

    public override void Start()
    {
        base.Start();
        // The keywords map Close to CloseModel and Menu to ShowMenuPanel.
        AddKeyWord("Close", CloseModel);
        AddKeyWord("Menu", ShowMenuPanel);
    }

    public void LoadModel(string filePath, int networkID = -1)
    {
        ModelData md = new ModelData();
        // The file path serves as both ID and path, so GetModelHolder(modelID) in the callback
        // finds the holder by that path.
        md.ModelID = filePath;
        md.ModelPath = filePath;

        // Starts as Cancelled and is overwritten only inside the load callback.
        Result loadStatus = Result.Cancelled;
        bsqModel = new BSQModel();
        {
            ModelSceneManager _msmanager = UnitySingleton<ModelSceneManager>.Instance();
            _msmanager.LoadModel(md, bsqModel,
                delegate (string modelID, Result status)
                {
                    loadStatus = status;
                    if (loadStatus == Result.Success)
                    {
                        ModelHolder _holder = UnitySingleton<ModelSceneManager>.Instance().GetModelHolder(modelID);

                        PlacementPanel _placementPanel = PanelBase.LoadPanel<PlacementPanel>("Panels/PlacementPanel");
                        // This handler runs only once an anchor is picked, so m_holder stays unset
                        // until the model is actually placed.
                        _placementPanel.EventAnchorPicked += delegate (Vector3 position, Quaternion rotation)
                        {
                            _OnEventAnchorPicked(modelID, position, rotation);
                            // Moving the collaboration root to the anchor gives the shared content
                            // the same origin as this model.
                            UnitySingleton<CollaborationManager>.Instance().gameObject.transform.position = position;
                            UnitySingleton<CollaborationManager>.Instance().gameObject.transform.rotation = rotation;
                            UnitySingleton<CollaborationManager>.Instance().m_RootTransform = UnitySingleton<CollaborationManager>.Instance().gameObject.transform;
                            // Saves the picked pose with a scale of 1 before entering table-top
                            // mode.
                            _holder.SaveModelTransform(position, 1f, rotation);
                            _holder.SetTableTopMode(position, rotation, true);
                            _holder.GetModel().GetRootGameObject().SetActive(true);
                            m_holder = _holder;
                        };
                        _placementPanel.ShowPanel(true);
                        _placementPanel.StartAnchorTracking();

                        // The tap handler is attached as soon as loading succeeds, so the model
                        // can be tapped even before an anchor is picked.
                        ModelTapHandler tapHandler = _holder.GetModel().GetRootGameObject().AddComponent<ModelTapHandler>();
                        tapHandler.modelHolder = _holder;
                        tapHandler.EventModelTapped += TapHandler_EventModelTapped;
                    }
                    else if (loadStatus.m_nError == 183)
                    {
                        ModelHolder _holder = UnitySingleton<ModelSceneManager>.Instance().GetModelHolder(modelID);
                        _holder.GetModel().GetRootGameObject().SetActive(true);
                    }
                }, networkID);
        }
    }

    protected virtual void _OnEventAnchorPicked(string modelID, Vector3 position, Quaternion rotation)
    {
        UnitySingleton<ModelSceneManager>.Instance().SetModelPlacement(modelID, position, rotation);
    }

    private void TapHandler_EventModelTapped(ModelHolder holder)
    {
        Debug.Log("TapHandler_EventModelTapped" + holder.GetModel().ModelID);
        // Before a new holder is selected, the collider of the previous selection is re-enabled.
        if (UnitySingleton<ModelSceneManager>.Instance().SelectedHolder != null)
        {
            UnitySingleton<ModelSceneManager>.Instance().SelectedHolder.CanEnableModelCollider = true;
        }

        UnitySingleton<ModelSceneManager>.Instance().SelectedHolder = holder;
        if (UnitySingleton<ModelSceneManager>.Instance().SelectedHolder != null)
            ActionAfter_ModelPlaced(UnitySingleton<ModelSceneManager>.Instance().SelectedHolder);
        m_holder = holder;
    }

    private void ActionAfter_ModelPlaced(ModelHolder holder)
    {
        // The menu opens only when CheckIsPresenter returns true for this holder.
        bool _ispresenter = UnitySingleton<CollaborationManager>.Instance().CheckIsPresenter(holder);
        if (_ispresenter)
        {
            ShowMenuPanel();
        }
    }

    public void ShowMenuPanel()
    {
        // Unity's object bool check also treats a destroyed panel as missing, so a new one is
        // loaded and OptionsClosed is subscribed once per loaded instance.
        if (!oSampleMenu)
        {
            oSampleMenu = PanelBase.LoadPanel<ModelOptionsPanel>("Panels/ModelOptionsPanel");
            oSampleMenu.OptionsClosed += OSampleMenu_OptionsClosed;            
        }
        oSampleMenu.ShowPanel(true);
        // The menu targets the scene manager's current selection rather than m_holder; with no
        // selection its model buttons do nothing.
        oSampleMenu.SetModel(UnitySingleton<ModelSceneManager>.Instance().SelectedHolder);
    }

    private void OSampleMenu_OptionsClosed()
    {
        CloseModel();
    }

    public override void Update()
    {
        base.Update();
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            CloseModel();
        }
        if(Input.GetKeyDown(KeyCode.M))
        {
            ShowMenuPanel();
        }
    }

    public void CloseModel()
    {
        // Cancellation is reported first, then all models are cleared, then the panel closes.
        SampleStateManager.Instance().Notify(SM_INPUT2.OperationCancelled, null);
        UnitySingleton<ModelSceneManager>.Instance().ClearAllModels();
        ClosePanel();
    }
}
