/*
 * Acts as the single entry point for collaboration. StartCollaborationSetup either reuses a
 * connected session manager or replaces it with a new one that connects under the owner's name,
 * then routes room events and ModelSceneManager's add and delete events to it. The session manager
 * reports back through the notifier methods below, which show toasts and pass status on through
 * EventCollaborationStatus and EventSessionStatus. Several members dereference RoomManager
 * directly, so they need setup to have run first; CheckIsPresenter, isHost and
 * sendCollaborationEvent also work with no manager.
 */
using UnityEngine;
using UnityEngine.UI;
using PRIROVEX.Collaboration;

public class CollaborationManager : UnitySingleton<CollaborationManager>, ICollaborationNotifier
{
    public delegate void OnCollaborationSetupEvent(CollaborationConstants.CollaborationStatus status);
    public delegate void OnSessionStatusEvent(CollaborationConstants.SessionStatus status);
    public Transform m_RootTransform;


    private SessionManager m_RoomManager;
    public SessionManager RoomManager
    {
        get { return m_RoomManager; }
        set { m_RoomManager = value; }
    }
    public event OnCollaborationSetupEvent EventCollaborationStatus;
    public event OnSessionStatusEvent EventSessionStatus;
    public bool AllowCollaboration = true;
    public void StartCollaborationSetup(string OwnerName)
    {
        // An already connected manager is kept, and readiness is reported at once without
        // reconnecting.
        if (this.RoomManager != null && this.RoomManager.IsConnected())
        {
            OnCollaborationSetupReady();
        }
        else
        {
            // A manager that exists but is not connected is shut down first. That also removes the
            // scene subscriptions, which are added again below.
            if (this.RoomManager != null)
                this.ShutDown();
            this.RoomManager = new PhotonRoomManager(this);
            this.RoomManager.hostName = OwnerName;
            this.RoomManager.ConnectToServer();

        }
        // Removing before adding keeps exactly one subscription when setup is called repeatedly,
        // because removing a handler that is not attached does nothing. For example, two calls on
        // a connected manager still leave one handler.
        this.RoomManager.HandleEventRecieved -= this.HandleCollaborationEvent;
        this.RoomManager.HandleEventRecieved += this.HandleCollaborationEvent;
        ModelSceneManager.Instance().EventAddNetWorkObserver -= this.AddModelNetWorkOberserver;
        ModelSceneManager.Instance().EventAddNetWorkObserver += this.AddModelNetWorkOberserver;
        ModelSceneManager.Instance().EventDeleteNetworkEntities -= this.DeleteModelNetworkObserver;
        ModelSceneManager.Instance().EventDeleteNetworkEntities += this.DeleteModelNetworkObserver;
    }
    public void ShutDown()
    {
        // Needs a manager to exist. It is discarded afterwards, so the next
        // StartCollaborationSetup builds a new one.
        this.RoomManager.ShutDown();
        this.RoomManager = null;
        ModelSceneManager.Instance().EventAddNetWorkObserver -= this.AddModelNetWorkOberserver;
        ModelSceneManager.Instance().EventDeleteNetworkEntities -= this.DeleteModelNetworkObserver;

    }
    public void RequestHostOwnership()
    {
        this.RoomManager.RequestHostOwnership();
    }
    public bool CheckIsPresenter(ModelHolder holder)
    {
        // With no session manager, the local user counts as presenter for every holder.
        if (this.RoomManager == null)
        {
            return true;
        }
        else
        {
            return this.RoomManager.checkIsPresenter(holder);
        }
    }
    public bool isHost()
    {
        return this.RoomManager != null && this.RoomManager.isHost();
    }
    CollaborationSettingsPanel m_OptionsPanel;
    public void ShowOptionsPanel()
    {
        // The panel is loaded once and cached, so later calls reuse the same instance.
        if (m_OptionsPanel == null)
        {
            m_OptionsPanel = PanelBase.LoadPanel<CollaborationSettingsPanel>("Panels/CollaborationSettingsPanel");
        }
        m_OptionsPanel.MinimizePanel();
        m_OptionsPanel.ShowPanel(null, true);


    }
    public void HideOptionsPanel()
    {
        if (m_OptionsPanel != null)
        {
            m_OptionsPanel.HidePanel();
        }
    }
    public void sendCollaborationEvent(CollaborationConstants.CollaborationEvents collaborationEvent, object metaData, bool isReliable, RaiseEventOptions options)
    {
        if (this.RoomManager != null)
        {
            this.RoomManager.sendCollaborationEvent(collaborationEvent, metaData, isReliable, options);
        }
    }

    /// <summary>
    /// Subscribed to ModelSceneManager.EventAddNetWorkObserver, which LoadModel raises after
    /// registering a newly loaded model.
    /// </summary>
    private void AddModelNetWorkOberserver(ModelHolder modelHolder, int networkID, string modelPath)
    {
        this.RoomManager.CreateModelNetworkEntity(modelHolder, networkID, modelPath);
    }
    /// <summary>
    /// Subscribed to ModelSceneManager.EventDeleteNetworkEntities, which DeleteModel raises before
    /// the scene object is destroyed.
    /// </summary>
    private void DeleteModelNetworkObserver(ModelHolder holder)
    {
        this.RoomManager.DeleteModelNetworkEntity(holder);
    }
    private void HandleCollaborationEvent(CollaborationConstants.CollaborationEvents eventType, params object[] values)
    {
        switch (eventType)
        {
            // values[0] is shown as the requester, and values[1] must be a boxed int id. SetHost
            // is called only when the message box invokes its action.
            case CollaborationConstants.CollaborationEvents.kChangeHost:

                MessageBox.ShowError(null, "Presenter Request from " + values[0].ToString(), () =>
                {
                    bool result = this.RoomManager.SetHost((int)values[1]);
                }, "Presentation");
                break;
            // A plain message with no action. Event types not listed here are ignored.
            case CollaborationConstants.CollaborationEvents.kSayHello:
                MessageBox.ShowError(null, "Message from Presenter :" + values[0].ToString(), null, (string)null);
                break;
            default:
                break;
        }
    }
    /// <summary>
    /// Called directly by StartCollaborationSetup on reuse, and otherwise presumably by the session
    /// manager once connected.
    /// </summary>
    public void OnCollaborationSetupReady()
    {
        ToastPanel.Toast("Collaboration Setup Done", Color.green);
        if (EventCollaborationStatus != null)
        {
            EventCollaborationStatus(CollaborationConstants.CollaborationStatus.kCollaborationReady);
        }

    }
    public void OnCollbaorationSetupDisrupted()
    {
        ToastPanel.Toast("Collaboration Setup Disrupted", Color.red);
        // The settings panel is hidden because it is only useful while collaboration is up.
        this.HideOptionsPanel();
        if (EventCollaborationStatus != null)
        {
            EventCollaborationStatus(CollaborationConstants.CollaborationStatus.kCollaborationDisrupted);
        }
    }
    public void OnSessionListRefreshed()
    {
        if (EventCollaborationStatus != null)
        {
            EventCollaborationStatus(CollaborationConstants.CollaborationStatus.kCollaborationSessionsRefreshed);
        }
    }
    public void OnSessionJoined()
    {
        ToastPanel.Toast("A Collaborator Joined the session", Color.green);
        // The current session is recorded before the avatar is created.
        this.RoomManager.SetCurrentSession();

        this.RoomManager.CreateAvatar();
        if (EventSessionStatus != null)
        {
            EventSessionStatus(CollaborationConstants.SessionStatus.kSessionJoined);
        }
    }
    /// <summary>
    /// Clears the session but keeps the manager, so the connection stays available.
    /// </summary>
    public void OnSessionLeft()
    {
        ToastPanel.Toast("Left the Room", Color.red);
        CollaborationManager.Instance().RoomManager.CurrentSession = null;
        if (EventSessionStatus != null)
        {
            EventSessionStatus(CollaborationConstants.SessionStatus.kSessionLeft);
        }

    }
    public void OnSessionDestroyed()
    {
        ToastPanel.Toast("Room Destroyed", Color.red);
        CollaborationManager.Instance().RoomManager.CurrentSession = null;

        // Subscribers receive kSessionLeft here as well, so they see a destroyed room the same way
        // as leaving it.
        if (EventSessionStatus != null)
        {
            EventSessionStatus(CollaborationConstants.SessionStatus.kSessionLeft);
        }

    }
    public void OnSessionCreated()
    {

        ToastPanel.Toast("Room Created", Color.green);
        if (EventSessionStatus != null)
        {
            EventSessionStatus(CollaborationConstants.SessionStatus.kSessionCreated);
        }
    }
    public void OnUserJoined(PRIROVEX.Collaboration.UserEntity user)
    {
        Debug.Log("Player joined " + user.Name + "-" + user.UID);
        // Dereferences CurrentSession, so a session must be set when a user joins.
        this.RoomManager.CurrentSession.GetUsersList();
    }
    public void OnUserLeft(PRIROVEX.Collaboration.UserEntity user)
    {
        Debug.Log("Player Left " + user.Name + "-" + user.UID);
    }
    public void OnUserChanged(PRIROVEX.Collaboration.UserEntity user)
    {
        Debug.Log("Player changed " + user.Name + "-" + user.UID);
    }
    public void OnHostChanged(PRIROVEX.Collaboration.UserEntity user)
    {
        ToastPanel.Toast(user.Name + " is now the Presenter.", Color.green);
    }
}
