/*
 * Creates a collaboration session from a name field and closes itself once the session is reported
 * as created. Start subscribes to the manager's session-status event and ClosePanel removes that
 * subscription, so every exit goes through ClosePanel. A create click shows a waiting panel and
 * asks the room manager for a session. If that call fails at once, it shows a toast and drops the
 * waiting panel; otherwise the waiting panel stays until the status handler closes it.
 */
using UnityEngine;
using UnityEngine.UI;
using Brimeto.Core;
using PRIROVEX.Collaboration;

public class CreateRoomPanel : PanelBase
{

    public Text m_NameText;
    public Text m_DescText;
    WaitingPanel waitPanel = null;
    private string m_DefaultRoomName = "Default";


    public override void Start()
    {
        base.Start();
        CollaborationManager.Instance().EventSessionStatus += CreateRoomPanel_EventSessionStatus;
    }

    public override void ClosePanel()
    {
        CollaborationManager.Instance().EventSessionStatus -= CreateRoomPanel_EventSessionStatus;
        base.ClosePanel();
    }

    /// <summary>
    /// Any status closes the waiting panel, but only kSessionCreated also closes this panel.
    /// </summary>
    private void CreateRoomPanel_EventSessionStatus(CollaborationConstants.SessionStatus status)
    {
        //Dispose of the Panel if we haven't yet
        if (waitPanel != null)
        {
            waitPanel.ClosePanel();//Close the panel
            waitPanel = null;
        }
        //Recieved create session event
        if (status == CollaborationConstants.SessionStatus.kSessionCreated)
        {
            ToastPanel.Toast("Session Created.", Color.green, 2);
            ClosePanel();//close this panel
        }
    }

    public void SetDefaultRoomName(string name)
    {
        m_DefaultRoomName = name;
        m_NameText.text = name;
    }

    /// <summary>
    ///  Func to handle the session from the collaboration Node
    /// </summary>
    public void OnCreateRooomClicked()
    {
        waitPanel = WaitingPanel.Show(this, "Creating a Session...", Color.white, 1);

        // An empty field keeps the previous or default name, and the same string is then used as
        // both the unique id and the display name.
        if (!m_NameText.text.Equals(string.Empty))
        {
            m_DefaultRoomName = m_NameText.text;
        }

        Result res;
        int mMaxUserCount = 12;
        SessionEntity createdSession = CollaborationManager.Instance().RoomManager.CreateSession(m_DefaultRoomName, m_DefaultRoomName, mMaxUserCount, out res);
        if (createdSession == null)
        {
            string toast_message = "Error creating session.";
            // Error code 183 in the result gets the more specific "already created" message.
            if (res.m_nError == 183)
            {
                toast_message = "Error - Session already created.";
            }
            ToastPanel.Toast(toast_message, Color.red, 2);
            waitPanel.ClosePanel();
            waitPanel = null;
        }
    }//~func

    public void OnCloseClicked()
    {
        // Goes through ClosePanel so the session event is unsubscribed.
        ClosePanel();
    }

    public void OnNameEditClicked()
    {

    }

    public void OnDescriptionEditClicked()
    {

    }

    public void OnInviteesEditClicked()
    {

    }
}//~class
