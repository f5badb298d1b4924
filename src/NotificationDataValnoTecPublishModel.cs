/// <summary>
/// Publish-model notification carrying a sender ID and a model filename, with the
/// ValnoTecPublishModel type set by both constructors. ShouldReplace compares types only: any other
/// publish-model notification gives true, even one with a different filename, and null or other
/// types give false.
/// </summary>
public class NotificationDataValnoTecPublishModel : NotificationDataBase
{
    public string m_sModelFilename
    {
        get; set;
    }

    public NotificationDataValnoTecPublishModel()
    {
        m_nNotificationType = NOTIFICATIONTYPE.ValnoTecPublishModel;
    }
    public NotificationDataValnoTecPublishModel(string sClientFromID, string sModelFilename)
    {
        m_nNotificationType = NOTIFICATIONTYPE.ValnoTecPublishModel;
        m_sClientFromID = sClientFromID;
        m_sModelFilename = sModelFilename;
    }

    public override bool ShouldReplace(NotificationDataBase oNotificationBase)
    {
        NotificationDataValnoTecPublishModel oNotification = oNotificationBase as NotificationDataValnoTecPublishModel;
        if (oNotification == null)
            return false;
        return true;
    }
}
