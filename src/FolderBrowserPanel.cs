using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A list of titled entries (FolderItem) shown as buttons under content, with Back and Close
/// buttons. Clicking an entry raises EventItemClicked with its index in the list given to
/// SetItems and its metadata.
/// </summary>
public class FolderBrowserPanel : MonoBehaviour
{
    public Button backButton;
    public Button closeButton;
    public RectTransform content;

    public event Action<int, object> EventItemClicked;
    public event Action EventCloseClicked;
    public event Action EventBackClicked;

    private readonly List<GameObject> m_oItems = new List<GameObject>();

    public void Awake()
    {
        backButton.onClick.AddListener(() =>
        {
            if (EventBackClicked != null)
            {
                EventBackClicked();
            }
        });
        closeButton.onClick.AddListener(() =>
        {
            if (EventCloseClicked != null)
            {
                EventCloseClicked();
            }
        });
    }

    /// <summary>Shows these entries in place of the ones shown before.</summary>
    public void SetItems(List<FolderItem> oItems)
    {
        HideAllItems();
        for (int i = 0; i < oItems.Count; i++)
        {
            int nIndex = i;
            FolderItem oItem = oItems[i];

            GameObject oButtonObject = new GameObject("Item" + i);
            oButtonObject.transform.SetParent(content, false);
            Button oButton = oButtonObject.AddComponent<Button>();
            GameObject oLabel = new GameObject("Text");
            oLabel.transform.SetParent(oButtonObject.transform, false);
            oLabel.AddComponent<Text>().text = oItem.title;
            oButton.onClick.AddListener(() =>
            {
                if (EventItemClicked != null)
                {
                    EventItemClicked(nIndex, oItem.metadata);
                }
            });
            m_oItems.Add(oButtonObject);
        }
    }

    public void HideAllItems()
    {
        foreach (GameObject oItem in m_oItems)
        {
            oItem.SetActive(false);
            Destroy(oItem);
        }
        m_oItems.Clear();
    }
}
