/// <summary>
/// Scene-change notification carrying a scene name, with the ValnoTecChangeScene type set by both
/// constructors. ShouldReplace returns true for any notification of this same type, whatever its
/// scene name, and false for null or other types.
/// </summary>
public class NotificationDataValnoTecChangeScene : NotificationDataBase
{
    public string m_sSceneName
    {
        get; set;
    }

    public NotificationDataValnoTecChangeScene()
    {
        m_nNotificationType = NOTIFICATIONTYPE.ValnoTecChangeScene;
    }
    public NotificationDataValnoTecChangeScene(string sSceneName)
    {
        m_nNotificationType = NOTIFICATIONTYPE.ValnoTecChangeScene;
        m_sSceneName = sSceneName;
    }

    public override bool ShouldReplace(NotificationDataBase oNotificationBase)
    {
        NotificationDataValnoTecChangeScene oNotification = oNotificationBase as NotificationDataValnoTecChangeScene;
        if (oNotification == null)
            return false;
        return true;
    }
}
