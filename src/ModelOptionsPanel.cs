/*
 * Shows the edit menu for one ModelHolder, which is passed in through SetModel. The move, rotate
 * and scale buttons each open a tool panel attached to that same holder. Each tool panel can
 * switch straight to another tool, because its events are routed back into this panel's handlers.
 * While a tool is open the model's collider is disabled, and OnOperationComplete turns it back on.
 * The panel also raises OptionsClosed and AddModel for its owner, and opens collaboration settings
 * only while a room session exists.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public partial class ModelOptionsPanel : PanelBase
{
    /// <summary>
    /// Null until SetModel is called; every model action except OnOperationComplete returns early
    /// while it is null.
    /// </summary>
    private ModelHolder        m_holder = null;
    public Button              m_ScaleBtn;
    public Button              m_RotateBtn;
    public Button              m_MoveBtn;
    public Button              m_DeleteBtn;
    public Button              m_AddBtn;
    public GameObject          m_CollaborationSettings;


    /// <summary>
    /// OptionsClosed is raised by OnMenu just before the panel closes, and AddModel is raised by
    /// onAddModel; both are skipped when nobody has subscribed.
    /// </summary>
    public delegate void OptionsPanelClosed ();
    public delegate void AddNewModel ();
    public event OptionsPanelClosed OptionsClosed;
    public event AddNewModel AddModel;

    /// <summary>
    /// Only swaps the target reference; the button interactivity left by OnImmersiveClicked stays
    /// as it was.
    /// </summary>
    public void SetModel(ModelHolder holder)
    {
        m_holder = holder;
    }

    public  void OnImmersiveClicked()
    {
        if (m_holder == null)
        {
            return;
        }

        // Tabletop (explore) mode hands the model to the immersive view and locks every edit
        // button; any other mode restores the last saved table-top pose and unlocks them, so the
        // buttons always follow the mode that was just left.
        if (m_holder.Mode == ModelHolder.RoomMode.ExploreMode)
        {
            UnitySingleton<ImmersiveManager>.Instance().LaunchImmersiveMode(m_holder);
            m_ScaleBtn.GetComponent<Button>().interactable = false;
            m_RotateBtn.GetComponent<Button>().interactable = false;
            m_MoveBtn.GetComponent<Button>().interactable = false;
            m_DeleteBtn.GetComponent<Button>().interactable = false;
            m_AddBtn.GetComponent<Button>().interactable = false;
        }
        else 
        {
            m_holder.ResetToLastSavedTableTop();
            m_ScaleBtn.GetComponent<Button>().interactable = true;
            m_RotateBtn.GetComponent<Button>().interactable = true;
            m_MoveBtn.GetComponent<Button>().interactable = true;
            m_DeleteBtn.GetComponent<Button>().interactable = true;
            m_AddBtn.GetComponent<Button>().interactable = true;
        }
    }

    public  void OnButtonMove()
    {
        if (m_holder == null)
        {
            return;
        }
        // The collider stays off while the tool panel is open; the panel's completion event, wired
        // to OnOperationComplete, turns it back on.
        m_holder.CanEnableModelCollider = false;
        MoveModelPanel moveModelPanel = PanelBase.LoadPanel<MoveModelPanel>("Panels/MoveModelPanel");
        // The rotate and scale events let the user jump straight to another tool, which loads a
        // fresh panel and wires these handlers onto it.
        moveModelPanel.EventButtonMoveComplete      += OnOperationComplete;
        moveModelPanel.EventButtonRotate            += OnButtonRotate;
        moveModelPanel.EventButtonScale             += OnButtonScale;
        moveModelPanel.Attach(m_holder);
        // Shown with this menu as its parent panel.
        moveModelPanel.ShowPanel(this, true);
    }

    public virtual void OnButtonRotate()
    {
        if (m_holder == null)
        {
            return;
        }
        // Same pattern as OnButtonMove: collider off until EventButtonRotationComplete reaches
        // OnOperationComplete.
        m_holder.CanEnableModelCollider = false;
        RotateModelPanel oPanel = LoadPanel<RotateModelPanel>("Panels/RotateModelPanel");
        oPanel.EventButtonRotationComplete   += OnOperationComplete;
        oPanel.EventButtonMove               += OnButtonMove;
        oPanel.EventButtonScale              += OnButtonScale;
        oPanel.Attach(m_holder);
        oPanel.ShowPanel(this, true);
    }

	public virtual void OnButtonScale()
	{
        if (m_holder == null)
        {
            return;
        }
        // Same pattern again; EventButtonScaleComplete restores the collider.
        m_holder.CanEnableModelCollider = false;
        ScaleModelPanel scaleModelPanel = PanelBase.LoadPanel<ScaleModelPanel>("Panels/ScaleModelPanel");
        scaleModelPanel.EventButtonScaleComplete     += OnOperationComplete;
        scaleModelPanel.EventButtonMove              += OnButtonMove;
        scaleModelPanel.EventButtonRotate            += OnButtonRotate;
        scaleModelPanel.Attach(m_holder);
        scaleModelPanel.ShowPanel(this, true);
    }

    public void onButtonCollaboration()
    {
        PRIROVEX.Collaboration.SessionManager _photonRoomManager = UnitySingleton<CollaborationManager>.Instance().RoomManager;
        // The settings object is shown only while the collaboration manager has a room manager;
        // otherwise a green toast is shown for 2 seconds.
        if(_photonRoomManager!=null)
        {
            m_CollaborationSettings.SetActive(true);
            // GetComponentInParent searches the settings object itself first and then its
            // ancestors.
            CollaborationSettingsPanel panel = m_CollaborationSettings.GetComponentInParent<CollaborationSettingsPanel>();
            panel.Refresh();
        }else
        {
            ToastPanel.Toast("No active session !!",Color.green,2f);
        }
    }
 
	public virtual void OnButtonDelete()
	{
        if (m_holder == null)
        {
            return;
        }
        UnitySingleton<ModelSceneManager>.Instance().DeleteModel (m_holder, false);

    }

	public virtual void OnAlign()
	{
    }

    /// <summary>
    /// Shared completion handler for all three tool panels; it re-enables the collider that their
    /// opening buttons disabled.
    /// </summary>
    public void OnOperationComplete()
    {
        m_holder.CanEnableModelCollider = true;
    }

    public void OnMenu()
    {
        // The owner is notified before ClosePanel runs, so its handler still sees this panel open.
        if (OptionsClosed != null)
        {
            OptionsClosed ();
        }
        ClosePanel();
    }    

    public void onAddModel()
    {
        if(AddModel!=null)
        {
            AddModel();
        }
    }

    public void onSayHello()
    {
        // Sends the kSayHello collaboration event with the text "Hello", the flag true and default
        // raise options.
        UnitySingleton<CollaborationManager>.Instance().sendCollaborationEvent(PRIROVEX.Collaboration.CollaborationConstants.CollaborationEvents.kSayHello, "Hello", true, RaiseEventOptions.Default);
    }
}
