/*
 * Shows one user's name in a list row, in black for an ordinary user and red for the host; a null
 * entity leaves the text unchanged.
 */
using PRIROVEX.Collaboration;
using UnityEngine;
using UnityEngine.UI;

public class UserListItem : MonoBehaviour {
    public Text m_NameText;
    PRIROVEX.Collaboration.UserEntity m_User;

    public void SetData(PRIROVEX.Collaboration.UserEntity entity) {
        m_User = entity;
        if (m_User != null) { 
            m_NameText.text = m_User.Name;

            m_NameText.color = Color.black;
            if (m_User.IsHost()) {
                m_NameText.color = Color.red;
            }
        }
    }
}
