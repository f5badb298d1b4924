/*
 * Puts a tab button's icon, themed background and foreground, label, border and ButtonController
 * behind properties, and passes clicks on as OnClick.
 */
using System;
using UnityEngine;
using UI = UnityEngine.UI;

public partial class TabItemButton : MonoBehaviour
{
    public UI.Image ItemImage;
    public ThemeObject ItemBackground;
	public ThemeObject ItemForeground;
    public UI.Text ItemText;
    public GameObject ItemBorder;

    public event Action OnClick;
    public ButtonController ItemButton
    {
        get { return _btnController; }
    }

    /// <summary>
    /// Set in Awake; ItemButton returns null, and HighlightColor fails, if they are used before
    /// Awake has run.
    /// </summary>
    ButtonController _btnController;
    void Awake()
    {
        _btnController = GetComponent<ButtonController>();
    }

    public Sprite ItemSprite
    {
        get { return ItemImage.sprite; }
        set { ItemImage.sprite = value; }
    }

    public ActiveTheme.ThemeElement BackgroundTheme
    {
        get { return ItemBackground.ElementType; }
        set { ItemBackground.SetElementType(value); }
    }
    
    public ActiveTheme.ThemeElement ForegroundTheme
    {
        get { return ItemForeground.ElementType; }
        set { ItemForeground.SetElementType(value); }
    }
        
	/// <summary>
	/// Raises OnClick, and does nothing when no handler is attached.
	/// </summary>
	public void OnButtonClick()
    {
        if (OnClick != null) OnClick();
    }

    public bool ShowBorder
    {
        // Reads activeInHierarchy, so it reports false while any parent is inactive, even right
        // after ShowBorder was set to true.
        get { return ItemBorder.activeInHierarchy; }
        set { ItemBorder.SetActive(value); }
    }

    public Color HighlightColor
    {
        get { return _btnController.EmissionColor; }
        set { _btnController.SetEmissionColor(value); }
    }

    public string ButtonText
    {
        get { return ItemText.text; }
        set
        {
            ItemText.text = value;
            // The label object is hidden when the text is null or empty.
            ItemText.gameObject.SetActive(!string.IsNullOrEmpty(value));
        }
    }
}
