/// <summary>
/// Kind of a NotificationDataBase; each NotificationData* class sets its own.
/// </summary>
public enum NOTIFICATIONTYPE
{
    Message,
    LoggedInUsers,
    ValnoTecChange,
    ValnoTecChangeScene,
    ValnoTecPublishModel,
    ValnoTecPublish
}
