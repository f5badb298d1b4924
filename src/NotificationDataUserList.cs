/*
 * Notification that carries a list of users, with the LoggedInUsers type set by both constructors.
 */
using System.Collections.Generic;

public class NotificationDataUserList : NotificationDataBase
{
    public List<UserInfo> m_oUsers
    {
        get; set;
    }

    public NotificationDataUserList()
    {
        m_nNotificationType = NOTIFICATIONTYPE.LoggedInUsers;
    }
    public NotificationDataUserList(List<UserInfo> oUsers)
    {
        m_nNotificationType = NOTIFICATIONTYPE.LoggedInUsers;
        m_oUsers = oUsers;
    }

    public override bool ShouldReplace(NotificationDataBase oNotificationBase)
    {
        // Only the argument's type is checked: another user-list notification gives true, while
        // null or any other type gives false. The two lists are never compared.
        NotificationDataUserList oNotification = oNotificationBase as NotificationDataUserList;
        if (oNotification == null)
            return false;
        return true;
    }
}
