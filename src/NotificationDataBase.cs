/// <summary>
/// Base notification with a type, a timestamp string and a sender ID, whose ShouldReplace returns
/// true for any argument.
/// </summary>
public class NotificationDataBase
{
    public NOTIFICATIONTYPE m_nNotificationType { get; set; }
    public string m_sTimestamp { get; set; }
    public string m_sClientFromID { get; set; }

    public virtual bool ShouldReplace(NotificationDataBase oNotification)
    {
        return true;
    }
}
