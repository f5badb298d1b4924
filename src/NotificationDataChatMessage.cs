/// <summary>
/// Chat notification carrying the sender and text, with the Message type set by both constructors.
/// ShouldReplace is overridden to return false for every argument, including another chat message.
/// </summary>
public class NotificationDataChatMessage : NotificationDataBase
{
    public string m_sMessage { get; set; }

    public NotificationDataChatMessage()
    {
        m_nNotificationType = NOTIFICATIONTYPE.Message;
    }
    public NotificationDataChatMessage(string sClientFromID, string sMessage)
    {
        m_nNotificationType = NOTIFICATIONTYPE.Message;
        m_sClientFromID = sClientFromID;
        m_sMessage = sMessage;
    }

    public override bool ShouldReplace(NotificationDataBase oNotification)
    {
        return false;
    }
}
