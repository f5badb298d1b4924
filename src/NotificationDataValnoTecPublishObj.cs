/*
 * Publish notification describing an OBJ file, its MTL file, its material file list, its units and
 * a scene XML string, with the ValnoTecPublish type set by both constructors.
 */
using System.Collections.Generic;

public class NotificationDataValnoTecPublishObj : NotificationDataBase
{
    public string m_sObjFilename;
    public string m_sMtlFilename;
    /// <summary>
    /// Starts as an empty list so that the parameterless constructor never leaves it null. The full
    /// constructor replaces it with whatever list it is given.
    /// </summary>
    public List<string> m_oMaterialFiles = new List<string>();
    public VALNOTEC_UNITS m_nUnits = VALNOTEC_UNITS.Unknown;
    public string m_sXmlScenes;

    public NotificationDataValnoTecPublishObj()
    {
        m_nNotificationType = NOTIFICATIONTYPE.ValnoTecPublish;
    }

    /// <summary>
    /// Copies the string client ID into m_sClientFromID. The Guid argument is not stored in any
    /// field.
    /// </summary>
    public NotificationDataValnoTecPublishObj(System.Guid nClientFromID, string sClientFromID, string sObjFilename,
        string sMtlFilename, List<string> oMaterialFiles, VALNOTEC_UNITS nUnits, string sXmlScenes)
    {
        m_nNotificationType = NOTIFICATIONTYPE.ValnoTecPublish;
        m_sClientFromID = sClientFromID;
        m_sObjFilename = sObjFilename;
        m_sMtlFilename = sMtlFilename;
        m_oMaterialFiles = oMaterialFiles;
        m_nUnits = nUnits;
        m_sXmlScenes = sXmlScenes;
    }

    public override bool ShouldReplace(NotificationDataBase oNotificationBase)
    {
        // Gives true only when the argument is another notification of this type, without
        // comparing file names or units. Null or any other type gives false.
        NotificationDataValnoTecPublishObj oNotification = oNotificationBase as NotificationDataValnoTecPublishObj;
        if (oNotification == null)
            return false;
        return true;
    }
}
