using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lists name and value pairs (an entity's attributes, a model's details) as rows of a scroll
/// list.
/// </summary>
public class EntityInfoAttributeTab
{
    /// <summary>
    /// Adds one detail row per pair under the list's content, stacked from the top.
    /// </summary>
    public static void AddScrollListItems(List<KeyValuePair<string, string>> items, RectTransform content)
    {
        DetailListItem template = Resources.Load<DetailListItem>("Prefabs/ModelPreview/DetailListItem");
        float height = 0f;
        foreach (KeyValuePair<string, string> item in items)
        {
            DetailListItem row = Object.Instantiate<DetailListItem>(template);
            row.HeaderString = item.Key;
            row.ValueString = item.Value;
            row.transform.SetParent(content, false);
            height += row.rectTransform.sizeDelta.y;
            row.rectTransform.anchoredPosition = new Vector2(0f, -height + row.rectTransform.sizeDelta.y / 2f);
        }
        content.sizeDelta = new Vector2(content.sizeDelta.x, height);
    }
}
