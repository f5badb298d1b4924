using System.Collections.Generic;
using Brimeto.Core;
using PRIROVEX.Collaboration;
using UnityEngine;
using UnityEngine.UI;

public class CollaborationSettingsPanel : PanelBase
{
    #region UIMEMBERS
    public Text m_HostText;
    public Text m_RoomTitleText;
    public Text m_DurationText;               
    public Toggle m_MicToggleBtn;
    public Text m_MicText;
    #endregion

    private PRIROVEX.Collaboration.SessionEntity m_CurrentSession;

    /// <summary>
    /// Refreshes at start so the labels match the current session.
    /// </summary>
    public override void Start()
    {
        base.Start();
        Refresh();
    }

    public void Refresh()
    {
        // Any exception is swallowed, so a failing refresh leaves labels partly updated with no
        // log.
        try
        {
            SessionManager roomManager = CollaborationManager.Instance().RoomManager;
            m_CurrentSession = roomManager.CurrentSession;

            if (m_CurrentSession != null)
            {
                PopulateUsers();
                m_RoomTitleText.text = m_CurrentSession.RoomName;
                m_DurationText.text = m_CurrentSession.GetUsersCount().ToString() + " Users";
                // Throws if there is no host user, and the catch then hides the error.
                m_HostText.text = m_CurrentSession.GetHostUser().Name;
            }
            else
            {
                ToastPanel.Toast("No active session !!", Color.green, 2);
                MinimizePanel();
            }
        }
        catch (System.Exception) { }
    }

    //populate users list.
    private void PopulateUsers()
    {
        // These fields are not declared in this class, so they must come from PanelBase or be set
        // up elsewhere.
        if (m_UserBrowserContent == null || m_UserListItem == null)
        {
            return;
        }

        //Create only if we need more items
        if (m_UserBrowserContent.transform.childCount != m_CurrentSession.GetMaxUsersCount())
        {
            int diff = m_CurrentSession.GetMaxUsersCount() - m_UserBrowserContent.transform.childCount;
            // A negative difference adds nothing.
            for (int index = 0; index < diff; index++)
            {
                GameObject obj1 = Instantiate<GameObject>(m_UserListItem);
                obj1.transform.SetParent(m_UserBrowserContent.transform);
                obj1.transform.localScale = new Vector3(1f, 1f, 1f);
                obj1.transform.localRotation = Quaternion.identity;
                // Resets z after reparenting so the item stays on the canvas plane.
                obj1.transform.localPosition = new Vector3(obj1.transform.localPosition.x, obj1.transform.localPosition.y, 0f);
                obj1.SetActive(false);
            }
        }
        //hideitems

        for (int index = 0; index < m_UserBrowserContent.transform.childCount; index++)
        {
            GameObject obj1 = m_UserBrowserContent.transform.GetChild(index).gameObject;
            obj1.SetActive(false);
        }

        List<PRIROVEX.Collaboration.UserEntity> userEntities = m_CurrentSession.GetUsersList();
        int itemIndex = 0;
        //and show only the users related list
        foreach (PRIROVEX.Collaboration.UserEntity user in userEntities)
        {
            UserListItem item = m_UserBrowserContent.transform.GetChild(itemIndex).GetComponent<UserListItem>();
            item.SetData(user);
            item.gameObject.SetActive(true);

            itemIndex++;
        }

    }//end of func

    #region UI_INTERATIONS
    //on Options clicked from the collaborationManager UI.
    public void OnOptionsClicked()
    {
        if (m_Panel.activeInHierarchy)
        {
            MinimizePanel();
        }
        else
        {
            MaximizePanel();
        }
    }

    public void MinimizePanel() { m_Panel.SetActive(false); }

    public void MaximizePanel()
    {
        m_Panel.SetActive(true);
        Refresh();
    }

    //Mute/UnMute Togle btn action
    public void OnMute()
    {
        // Toggle on means unmute: this user's own avatar sends the microphone to the room only
        // while it is on. The other users' voices keep playing.
        PhotonVoiceRecorder recorder = System.Array.Find(FindObjectsOfType<PhotonVoiceRecorder>(), r => r.GetComponent<PhotonView>().isMine);
        if (recorder != null)
            recorder.Transmit = m_MicToggleBtn.isOn;
        if (m_MicToggleBtn.isOn)
        {
            m_MicText.text = "Mute";
        }
        else
        {
            m_MicText.text = "Unmute";
        }
    }//end of func

    //open another dialog with all users list.
    public void OnAddMembers()
    {
        MessageBox.ShowError(null, "Panel to Invite members - Not Implemented yet.",
            () => { MinimizePanel(); }, string.Empty, "Invite Members");
    }

    //Ask the Colaboration Server to take over the ownership of the room.
    public void OnMakePresenter()
    {
        // Only sends the request. The host decides in DecideHostOwnership.
        CollaborationManager.Instance().RequestHostOwnership();
    }

    //stop teh current session
    public void OnStopSession()
    {
        // LeaveSession runs here and then again in ShutDown, so the room is left twice.
        if (m_CurrentSession != null)
        {
            m_CurrentSession.LeaveSession();
        }
        CollaborationManager.Instance().ShutDown();
        ClosePanel();
    }

    //Minimize the panel when the close is clicked and continue to call the API's to update the panel with proper data.
    public void OnClose()
    {
        MinimizePanel();
    }
    #endregion
}
