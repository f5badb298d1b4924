using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One entry of a flat (one level) menu: a button with its text and a check mark.
/// LoadIntoMenu replaces a menu's entries with a title and one entry per string.
/// </summary>
public class FlatMenuItem : MonoBehaviour
{
	public Text ItemText;
	public GameObject Check;

	private Action<string> _onClick;
	private bool _isTitle;

	/// <summary>
	/// Whether the entry shows its check mark.
	/// </summary>
	public bool Checked
	{
		get { return Check.activeSelf; }
		set { Check.SetActive(value); }
	}

	/// <summary>
	/// Removes the entries a previous call put under the menu, then adds the title (when not null)
	/// and one entry per item; clicking an entry calls onClick with its text. Null items give an
	/// empty menu.
	/// </summary>
	public static FlatMenuItem[] LoadIntoMenu(RectTransform menu, string title, string[] items, Action<string> onClick)
	{
		foreach (FlatMenuItem old in menu.GetComponentsInChildren<FlatMenuItem>(true))
		{
			if (old.transform.parent == menu)
			{
				old.transform.SetParent(null, false);
				Destroy(old.gameObject);
			}
		}

		if (title != null)
		{
			_Create(menu, title, null)._isTitle = true;
		}

		List<FlatMenuItem> result = new List<FlatMenuItem>();
		if (items != null)
		{
			foreach (string item in items)
			{
				result.Add(_Create(menu, item, onClick));
			}
		}
		return result.ToArray();
	}

	private static FlatMenuItem _Create(RectTransform menu, string text, Action<string> onClick)
	{
		GameObject go = new GameObject(text);
		go.transform.SetParent(menu, false);
		FlatMenuItem item = go.AddComponent<FlatMenuItem>();

		GameObject textObject = new GameObject("Text");
		textObject.transform.SetParent(go.transform, false);
		item.ItemText = textObject.AddComponent<Text>();
		item.ItemText.text = text;

		item.Check = new GameObject("Check");
		item.Check.transform.SetParent(go.transform, false);
		item.Check.AddComponent<Image>();
		item.Check.SetActive(false);

		if (onClick != null)
		{
			item._onClick = onClick;
			go.AddComponent<Button>().onClick.AddListener(item.OnClick);
		}
		return item;
	}

	public void OnClick()
	{
		if (!_isTitle && _onClick != null)
		{
			_onClick(ItemText.text);
		}
	}
}
