/// <summary>
/// Process-wide singleton that is created eagerly in a static field and returned by Instance(). The
/// protected constructor allows only subclasses to create more instances. Notify passes the
/// notification to every subscriber of NotificationAddedEvent and does nothing when there are none.
/// </summary>
public class NotificationManager
{
    public delegate void NotificationAdded(NotificationDataBase oNotification);
    public event NotificationAdded NotificationAddedEvent;

    public virtual void Notify(NotificationDataBase oNotificationData)
    {
        if (NotificationAddedEvent != null)
        {
            NotificationAddedEvent(oNotificationData);
        }
    }
	
    public static NotificationManager Instance()
    {
        return m_oInstance;
    }
	
    protected NotificationManager() {}
	
    protected static NotificationManager m_oInstance = new NotificationManager();
}
