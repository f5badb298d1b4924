/*
 * Shows one session as a list row and raises EventRoomSelected with that session when the row is
 * clicked.
 */
using UnityEngine;
using UnityEngine.UI;

public class RoomItem : MonoBehaviour
{
    //UI
    public Text m_RoomName;
    public Text m_RoomDescription;
    public Text m_RoomHost;
    public Text m_RoomAttendeesCount;

    //data
    private PRIROVEX.Collaboration.SessionEntity m_Session;

    //delegate
    public delegate void OnRoomClicked(PRIROVEX.Collaboration.SessionEntity session);
    public event OnRoomClicked EventRoomSelected;

    public void OnRoomItemClicked()
    {
        if(EventRoomSelected != null)
        {
            EventRoomSelected(m_Session);
        }
    }

    public void SetContent(PRIROVEX.Collaboration.SessionEntity entity)
    {
        // The session is stored even when null, so a later click reports null, and the texts keep
        // their old values.
        m_Session = entity;

        if (entity == null)
            return;

        m_RoomName.text = entity.Name;
        // The description field shows the UID, and the host and attendee-count fields are blanked.
        m_RoomDescription.text = entity.UID.ToString();
     
        m_RoomHost.text = string.Empty;
        m_RoomAttendeesCount.text = string.Empty;
    }

    public void Clear()
    {

    }
}//~class
