using System;
using System.IO;
using Tekla.Technology.Proto.SimplifiedBimModel;
using Polenter.Serialization;
using Brimeto.Core;
using UnityEngine;

public class ValnotecEventListener : MonoBehaviour
{
    void Start()
    {
        NotificationManager.Instance().NotificationAddedEvent += ValnotecEventListener_NotificationAddedEvent;
    }
    
    void OnDestroy()
    {
        NotificationManager.Instance().NotificationAddedEvent -= ValnotecEventListener_NotificationAddedEvent;
    }

    private void ValnotecEventListener_NotificationAddedEvent(NotificationDataBase oNotification)
    {
        try
        {
            var changeEvent = oNotification as NotificationDataValnoTecChange;
            if (changeEvent != null)
            {
                if (changeEvent.m_sChangeType == "Add")
                {
                    Debug.Log("Entity Addition Detected");
                    var activeEntity = SharpSerializer.Deserialize<ValnotecEntity>(new MemoryStream(changeEvent.m_oChangeData));
                    UnitySingleton<UiDispatcher>.Instance().Dispatch(() => { });
                }

                if (changeEvent.m_sChangeType == "Modified")
                {
                    Debug.Log("Entity Modification Detected");
                    var activeEntities = SharpSerializer.Deserialize<ValnotecEntities>(new MemoryStream(changeEvent.m_oChangeData));
                    UnitySingleton<UiDispatcher>.Instance().Dispatch(() => { });
                }

                if (changeEvent.m_sChangeType == "onElementRemoved")
                {
                    Debug.Log("Entity Deletion Detected");
                    UnitySingleton<UiDispatcher>.Instance().Dispatch(() => { });
                }
            }
        }
        catch (Exception ex)
        {
            Result.LogError(Result.FromException(ex));
        }
    }
}
