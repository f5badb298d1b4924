/*
 * Turns ValnoTec change notifications into calls on Model for as long as the component is alive.
 * Each change carries SharpSerializer bytes that are deserialized in the notification handler,
 * while the Model call itself is handed to UiDispatcher to run. Any exception raised while
 * deserializing or dispatching is logged through Result and does not reach the notifier.
 */
using System;
using System.IO;
using Polenter.Serialization;
using Brimeto.Core;
using UnityEngine;

/// <summary>
/// Applies the live ValnoTec changes that reach the NotificationManager to the model it listens
/// for.
/// </summary>
public class ValnotecEventListener : MonoBehaviour
{
    public ValnoTecModel Model;

    /// <summary>
    /// Start subscribes and OnDestroy unsubscribes the same method, so a destroyed listener stops
    /// receiving notifications.
    /// </summary>
    void Start()
    {
        NotificationManager.Instance().NotificationAddedEvent += ValnotecEventListener_NotificationAddedEvent;
    }
    
    void OnDestroy()
    {
        NotificationManager.Instance().NotificationAddedEvent -= ValnotecEventListener_NotificationAddedEvent;
    }

    /// <summary>
    /// Notifications that are not NotificationDataValnoTecChange are ignored, as are change types
    /// other than the three exact strings tested below.
    /// </summary>
    private void ValnotecEventListener_NotificationAddedEvent(NotificationDataBase oNotification)
    {
        try
        {
            var changeEvent = oNotification as NotificationDataValnoTecChange;
            if (changeEvent != null)
            {
                // "Add" and "onElementRemoved" carry one serialized ValnotecEntity, while
                // "Modified" carries a ValnotecEntities collection that is applied entry by entry.
                if (changeEvent.m_sChangeType == "Add")
                {
                    Debug.Log("Entity Addition Detected");
                    var activeEntity = SharpSerializer.Deserialize<ValnotecEntity>(new MemoryStream(changeEvent.m_oChangeData));
                    UnitySingleton<UiDispatcher>.Instance().Dispatch(() => { Model.AddEntity(activeEntity); });
                }

                if (changeEvent.m_sChangeType == "Modified")
                {
                    Debug.Log("Entity Modification Detected");
                    var activeEntities = SharpSerializer.Deserialize<ValnotecEntities>(new MemoryStream(changeEvent.m_oChangeData));
                    UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
                    {
                        foreach (var entity in activeEntities.mEntities)
                            Model.ModifyEntity(entity);
                    });
                }

                if (changeEvent.m_sChangeType == "onElementRemoved")
                {
                    Debug.Log("Entity Deletion Detected");
                    var removedEntity = SharpSerializer.Deserialize<ValnotecEntity>(new MemoryStream(changeEvent.m_oChangeData));
                    // Deletion hands the model the entity id as a string.
                    UnitySingleton<UiDispatcher>.Instance().Dispatch(() => { Model.DeleteEntity(removedEntity.EntityID.ToString()); });
                }
            }
        }
        catch (Exception ex)
        {
            Result.LogError(Result.FromException(ex));
        }
    }
}
