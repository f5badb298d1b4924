/// <summary>
/// Change notification made of a change-type string and raw change bytes. ShouldReplace gives true
/// only when the argument is also this type, its change type matches under a current-culture
/// case-insensitive comparison, and this instance's change type is not exactly "Add". For example,
/// "Move" against "MOVE" gives true and "Move" against "Rotate" gives false. "Add" against "add"
/// also gives false, because the final check is case-sensitive only on this side.
/// </summary>
public class NotificationDataValnoTecChange : NotificationDataBase
{
    public string m_sChangeType { get; set; }
    public byte[] m_oChangeData { get; set; }

    public NotificationDataValnoTecChange()
    {
        m_nNotificationType = NOTIFICATIONTYPE.ValnoTecChange;
    }
    public NotificationDataValnoTecChange(string sClientFromID, string sChangeType, byte[] oChangeData)
    {
        m_nNotificationType = NOTIFICATIONTYPE.ValnoTecChange;
        m_sClientFromID = sClientFromID;
        m_sChangeType = sChangeType;
        m_oChangeData = oChangeData;
    }

    public override bool ShouldReplace(NotificationDataBase oNotificationBase)
    {
        NotificationDataValnoTecChange oNotification = oNotificationBase as NotificationDataValnoTecChange;
        if (oNotification == null)
            return false;

        // See if they are the same type
        if (string.Compare(m_sChangeType, oNotification.m_sChangeType, System.StringComparison.CurrentCultureIgnoreCase) != 0)
            return false;

        if (m_sChangeType == "Add")
            return false;

        return true;
    }
}
