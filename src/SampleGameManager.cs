/*
 * Drives the sample's screens from the SampleStateManager state machine. Start attaches the enter
 * and leave handlers and then starts the machine in the Start state; OnDestroy detaches them.
 * _OnEnterState picks an enter method by the new state, and _OnLeaveState picks an exit method by
 * the old one. Most states load a panel from a Resources path and show it, and their exit closes
 * it again. The three Connect listing states instantiate plain prefabs and destroy them. The two
 * model states share one panel and read a model path from the event data.
 */
using System;
using Brimeto.Core;
using UnityEngine;
using UnityEngine.UI;

public partial class SampleGameManager : UnitySingleton<SampleGameManager> {
    /// <summary>
    /// Each panel field holds the open instance for one state; its enter method closes and replaces
    /// it, and its exit method closes it and sets it to null, so a field never keeps two copies
    /// open.
    /// </summary>
    protected SampleStartScreen m_oPanelStartScreen;
    protected SampleControlDemo m_oPanelSampleControlDemo;
    protected SamplePanelDemo m_oPanelSamplePanelDemo;
    protected SampleTConnectDemo m_BrimetoConnectPanel;
    protected SampleBSQModelPanel m_bsqModelPanel;
    protected SampleToolbeltPanel m_oPanelSampleToolbelt;
    /// <summary>
    /// These three hold plain prefab instances rather than panels, so they are removed with
    /// GameObject.Destroy instead of ClosePanel.
    /// </summary>
    protected GameObject m_BrimetoConnectRegionsObject;
    protected GameObject m_BrimetoConnectProjectsObject;
    protected GameObject m_BrimetoConnectFoldersObject;

    /// <summary>
    /// Only _EnterGenericState sets this, so it tracks the model panel and not the demo panels
    /// opened by the other enter methods.
    /// </summary>
    public PanelBase currentPanel;

    public void Start() {
        // Instance() is called only for its effect here; the returned object is not kept.
        UnitySingleton<SurfaceObserverManager>.Instance();

        // The handlers are attached before the machine starts, so an enter event raised for the
        // initial state reaches _OnEnterState.
        SampleStateManager.Instance().EnterStateEvent += _OnEnterState;
        SampleStateManager.Instance().LeaveStateEvent += _OnLeaveState;
        SampleStateManager.Instance().Start(SM_STATE2.Start);
    }

    public void OnDestroy() {
        Debug.Log("SampleGameManager destroyed");
        // Detaching stops the state manager singleton from calling back into this object after it
        // is destroyed.
        SampleStateManager.Instance().EnterStateEvent -= _OnEnterState;
        SampleStateManager.Instance().LeaveStateEvent -= _OnLeaveState;
    }

    /// <summary>
    /// Dispatches on the state being entered, and oData is passed through unchanged. Only the model
    /// states read it; the other enter methods ignore their argument.
    /// </summary>
    protected void _OnEnterState(SM_STATE2 nOldState, SM_INPUT2 nInput, SM_STATE2 nNewState, object oData) {
        switch (nNewState) {
        case SM_STATE2.Start:
            _EnterStartState(oData);
            break;

        case SM_STATE2.ControlDemo:
            _EnterControlDemoState(oData);
            break;

        case SM_STATE2.PanelDemo:
            _EnterSamplePanelDemoState(oData);
            break;

        case SM_STATE2.ToolbeltDemo:
            _EnterToolbeltDemoState(oData);
            break;

        case SM_STATE2.BrimetoConnectDemo:
            _EnterBrimetoConnectDemoState(oData);
            break;

        case SM_STATE2.BrimetoConnectRegionListing:
            _EnterBrimetoConnectRegionsState(oData);
            break;

        case SM_STATE2.BrimetoConnectProjectListing:
            _EnterBrimetoConnectProjectsListingState(oData);
            break;

        case SM_STATE2.BrimetoConnectFolderListing:
            _EnterBrimetoConnectFoldersListingState(oData);
            break;

        case SM_STATE2.BrimetoConnectToDoListing:
            break;

        case SM_STATE2.BrimetoConnectToDoSelected:
            break;

        // ModelPPE and ModelRC share one panel field and the generic helper, which also sets
        // currentPanel.
        case SM_STATE2.ModelPPE:
        case SM_STATE2.ModelRC:
            m_bsqModelPanel = _EnterGenericState<SampleBSQModelPanel>(m_bsqModelPanel, "Panels/SampleBSQModelPanel");
            // oData must be a string: a null or non-string value gives null here, and Contains
            // then throws.
            string relativePath = oData as string;

            // The data may carry a network id after the model path
            if (relativePath.Contains(";")) {
                // split the string on ;
                string[] arr = relativePath.Split(';');
                // 0th item would be the model url
                string modelAbsUrl = Application.streamingAssetsPath + "/" + arr[0];
                // For "Models/a.skp;7", arr is ["Models/a.skp", "7"], which calls
                // LoadModel(streamingAssetsPath + "/Models/a.skp", 7). A missing or non-numeric
                // id, as in "Models/a.skp;", makes int.Parse throw. A path without ';' goes to
                // LoadModel unchanged, with no streaming-assets prefix.
                m_bsqModelPanel.LoadModel(modelAbsUrl, int.Parse(arr[1]));
            }
            else {
                // no network id case
                m_bsqModelPanel.LoadModel(relativePath);
            }
            break;

        case SM_STATE2.CubeRC:
            // The collaboration panel is held only in a local variable and shown modally.
            // _OnLeaveState has no CubeRC case, so nothing in this class closes it.
            SampleCubeCollaborationPanel m_SampleCubeCollaborationPanel =
                PanelBase.LoadPanel<SampleCubeCollaborationPanel>("Panels/Collaboration/SampleCubeCollaboratorPanel");
            m_SampleCubeCollaborationPanel.ShowModal();
            break;
        }
    }

    /// <summary>
    /// Dispatches on the state being left. Exit methods take no data and do nothing when their
    /// field is already null.
    /// </summary>
    protected void _OnLeaveState(SM_STATE2 nOldState, SM_INPUT2 nInput, SM_STATE2 nNewState, object oData) {
        switch (nOldState) {
        case SM_STATE2.Start:
            _ExitStartState();
            break;

        case SM_STATE2.ControlDemo:
            _ExitControlDemoState();
            break;

        case SM_STATE2.PanelDemo:
            _ExitSamplePanelDemoState();
            break;

        case SM_STATE2.ToolbeltDemo:
            _ExitToolbeltDemoState();
            break;

        case SM_STATE2.BrimetoConnectDemo:
            _ExitBrimetoConnectDemoState();
            break;

        case SM_STATE2.BrimetoConnectRegionListing:
            _ExitBrimetoConnectRegionsState();
            break;

        case SM_STATE2.BrimetoConnectProjectListing:
            _ExitBrimetoConnectProjectsListingState();
            break;

        case SM_STATE2.BrimetoConnectFolderListing:
            _ExitBrimetoConnectFoldersListingState();
            break;

        case SM_STATE2.BrimetoConnectToDoListing:
            break;

        case SM_STATE2.BrimetoConnectToDoSelected:
            break;

        case SM_STATE2.ModelPPE:
        case SM_STATE2.ModelRC:
            _ExitGenericState(m_bsqModelPanel);
            break;
        }
    }

    /// <summary>
    /// Any leftover start screen is closed first, so re-entering the state never stacks a second
    /// copy. The enter methods below follow the same close, load and show order.
    /// </summary>
    protected void _EnterStartState(object oData) {
        if (m_oPanelStartScreen != null) {
            m_oPanelStartScreen.ClosePanel();
            m_oPanelStartScreen = null;
        }

        m_oPanelStartScreen = PanelBase.LoadPanel<SampleStartScreen>("Panels/SampleStartScreen");
        m_oPanelStartScreen.ShowPanel();
    }

    protected void _ExitStartState() {
        if (m_oPanelStartScreen != null) {
            m_oPanelStartScreen.ClosePanel();
            m_oPanelStartScreen = null;
        }
    }

    protected void _EnterControlDemoState(object oDataControlDemo) {
        if (m_oPanelSampleControlDemo != null) {
            m_oPanelSampleControlDemo.ClosePanel();
            m_oPanelSampleControlDemo = null;
        }

        m_oPanelSampleControlDemo = PanelBase.LoadPanel<SampleControlDemo>("Panels/SampleControlDemo");
        m_oPanelSampleControlDemo.ShowPanel();
    }

    protected void _ExitControlDemoState() {
        if (m_oPanelSampleControlDemo != null) {
            m_oPanelSampleControlDemo.ClosePanel();
            m_oPanelSampleControlDemo = null;
        }
    }

    protected void _EnterSamplePanelDemoState(object oDataPanelDemo) {
        if (m_oPanelSamplePanelDemo != null) {
            m_oPanelSamplePanelDemo.ClosePanel();
            m_oPanelSamplePanelDemo = null;
        }

        m_oPanelSamplePanelDemo = PanelBase.LoadPanel<SamplePanelDemo>("Panels/SamplePanelDemo");
        m_oPanelSamplePanelDemo.ShowPanel();
    }

    protected void _EnterToolbeltDemoState(object oDataPanelDemo) {
        if (m_oPanelSampleToolbelt != null) {
            m_oPanelSampleToolbelt.ClosePanel();
            m_oPanelSampleToolbelt = null;
        }

        m_oPanelSampleToolbelt = PanelBase.LoadPanel<SampleToolbeltPanel>("Panels/SampleToolbeltPanel");
        m_oPanelSampleToolbelt.ShowPanel();
    }

    protected void _ExitToolbeltDemoState() {
        if (m_oPanelSampleToolbelt != null) {
            m_oPanelSampleToolbelt.ClosePanel();
            m_oPanelSampleToolbelt = null;
        }
    }

    protected void _ExitSamplePanelDemoState() {
        if (m_oPanelSamplePanelDemo != null) {
            m_oPanelSamplePanelDemo.ClosePanel();
            m_oPanelSamplePanelDemo = null;
        }
    }

    protected void _EnterBrimetoConnectDemoState(object oDataPanelDemo) {
        if (m_BrimetoConnectPanel != null) {
            m_BrimetoConnectPanel.ClosePanel();
            m_BrimetoConnectPanel = null;
        }

        m_BrimetoConnectPanel = PanelBase.LoadPanel<SampleTConnectDemo>("Panels/SampleTConnectDemo");
        m_BrimetoConnectPanel.ShowPanel();
    }

    protected void _ExitBrimetoConnectDemoState() {
        if (m_BrimetoConnectPanel != null) {
            m_BrimetoConnectPanel.ClosePanel();
            m_BrimetoConnectPanel = null;
        }
    }

    /// <summary>
    /// The loaded asset is cast with 'as', so a non-GameObject asset leaves the field null; if
    /// Resources.Load finds nothing, Instantiate throws instead.
    /// </summary>
    protected void _EnterBrimetoConnectRegionsState(object oDataPanelDemo) {
        if (m_BrimetoConnectRegionsObject != null) {
            GameObject.Destroy(m_BrimetoConnectRegionsObject);
            m_BrimetoConnectRegionsObject = null;
        }

        m_BrimetoConnectRegionsObject = GameObject.Instantiate(Resources.Load("Panels/ConnectRegionBrowser")) as GameObject;
    }

    protected void _ExitBrimetoConnectRegionsState() {
        if (m_BrimetoConnectRegionsObject != null) {
            GameObject.Destroy(m_BrimetoConnectRegionsObject);
            m_BrimetoConnectRegionsObject = null;
        }
    }

    protected void _EnterBrimetoConnectProjectsListingState(object oDataPanelDemo) {
        if (m_BrimetoConnectProjectsObject != null) {
            GameObject.Destroy(m_BrimetoConnectProjectsObject);
            m_BrimetoConnectProjectsObject = null;
        }

        m_BrimetoConnectProjectsObject = GameObject.Instantiate(Resources.Load("Panels/ConnectProjectsBrowser")) as GameObject;
    }

    protected void _ExitBrimetoConnectProjectsListingState() {
        if (m_BrimetoConnectProjectsObject != null) {
            GameObject.Destroy(m_BrimetoConnectProjectsObject);
            m_BrimetoConnectProjectsObject = null;
        }
    }

    protected void _EnterBrimetoConnectFoldersListingState(object oDataPanelDemo) {
        if (m_BrimetoConnectFoldersObject != null) {
            GameObject.Destroy(m_BrimetoConnectFoldersObject);
            m_BrimetoConnectFoldersObject = null;
        }

        m_BrimetoConnectFoldersObject = GameObject.Instantiate(Resources.Load("Panels/ConnectFileBrowser")) as GameObject;
    }

    protected void _ExitBrimetoConnectFoldersListingState() {
        if (m_BrimetoConnectFoldersObject != null) {
            GameObject.Destroy(m_BrimetoConnectFoldersObject);
            m_BrimetoConnectFoldersObject = null;
        }
    }

    /// <summary>
    /// Loads the model panel and passes oData straight to LoadModel, without calling ShowPanel or
    /// adding the streaming-assets prefix. The ModelPPE case in _OnEnterState uses
    /// _EnterGenericState instead.
    /// </summary>
    protected void _EnterBSQModelPPEState(object oDataPanelDemo) {
        if (m_bsqModelPanel != null) {
            m_bsqModelPanel.ClosePanel();
            m_bsqModelPanel = null;
        }

        m_bsqModelPanel = PanelBase.LoadPanel<SampleBSQModelPanel>("Panels/SampleBSQModelPanel");
        m_bsqModelPanel.LoadModel(oDataPanelDemo as string);
    }

    /// <summary>
    /// Closes the given panel, loads a fresh T from path, shows it and records it as currentPanel.
    /// The caller must store the return value, because assigning panel here changes only the
    /// parameter. The cast succeeds because the panel came from LoadPanel&lt;T&gt;.
    /// </summary>
    protected T _EnterGenericState<T>(PanelBase panel, string path) where T : PanelBase {
        if (panel != null) {
            panel.ClosePanel();
            panel = null;
        }

        panel = PanelBase.LoadPanel<T>(path);
        panel.ShowPanel();
        this.currentPanel = panel;
        return (T)panel;
    }

    /// <summary>
    /// Closes the given panel when it is not null. The null assignment changes only the parameter,
    /// so the caller's field still holds its reference.
    /// </summary>
    protected void _ExitGenericState(PanelBase panel) {
        if (panel != null) {
            panel.ClosePanel();
            panel = null;
        }
    }

    /// <summary>
    /// Exit counterpart of _EnterBSQModelPPEState; it closes m_bsqModelPanel and clears the field
    /// itself.
    /// </summary>
    protected void _ExitBSQModelPPEState() {
        if (m_bsqModelPanel != null) {
            m_bsqModelPanel.ClosePanel();
            m_bsqModelPanel = null;
        }
    }
}
