/*
 * Extends the image list item into a row for a collaboration participant, with action, microphone
 * and remove buttons whose clicks are raised as events. Several states live only in the UI:
 * IsLocal in the sub text, IsPresenter in the bold style, and MicrophoneOn in which sprite the
 * microphone image shows. Start captures the image's starting sprite as the on sprite and
 * reapplies the stored microphone state. Update decides each frame whether the action button is
 * visible.
 */
using UnityEngine;
using UnityEngine.UI;

public class CollabItemPreview : AdvancedImageListItemPreview
{
    public Text ActionButtonText;
    public Image MicrophoneImage;
    public Sprite MicrophoneOffSprite;
    public Text SubItemText;
    public GameObject ActionButton;
    public GameObject MicrophoneButton;
    public GameObject RemoveButton;

    /// <summary>
    /// These static strings are built once and IsLocal compares against them, so the displayed sub
    /// text must stay exactly one of these two.
    /// </summary>
    private static string CO_LOCATED_TEXT = SM.T("Co-Located", "Indicates this user is in the same location");
    private static string REMOTE_TEXT = SM.T("Remote", "Indicates this user is not in the same location");
    
    private bool _showActionButton = true;
    public bool ShowActionButton
    {
        get { return _showActionButton;}
        set
        {
            ActionButton.SetActive(value);
            _showActionButton = value;
        }
    }

    public bool ShowMicrophoneButton
    {
        get { return MicrophoneButton.activeInHierarchy; }
        set { MicrophoneButton.SetActive(value); }
    }

    public bool ShowRemoveButton
    {
        get { return RemoveButton.activeInHierarchy; }
        set
        {
            RemoveButton.SetActive(value);
            // With the remove button shown, the text area is narrowed by 95 and moved 50; without
            // it, the text area returns to filling the row with a 5-unit inset.
            RectTransform rt = PreviewTextAreaTransform;
            if (value)
            {
                rt.sizeDelta = new Vector2(-95, -5);
                rt.anchoredPosition = new Vector2(50, 0);
            }
            else
            {
                rt.sizeDelta = new Vector2(-5, -5);
                rt.anchoredPosition = Vector2.zero;
            }
        }
    }

    public bool IsLocal
    {
        get { return (this.SubItemText.gameObject.activeInHierarchy && this.SubItemText.text == CO_LOCATED_TEXT); }
        set
        {
            if (this.SubItemText != null && this.SubItemText.gameObject != null)
            {
                this.SubItemText.gameObject.SetActive(true);
                this.SubItemText.text = value ? CO_LOCATED_TEXT : REMOTE_TEXT;
            }
        }
    }

    private Sprite MicrophoneOnSprite;

    bool _micOn = true;
    public bool MicrophoneOn
    {
        get
        {
            if (MicrophoneImage == null)
            {
                return _micOn;
            }
            else
            {
                // Once an image exists, the sprite in use is the source of truth rather than
                // _micOn.
                return MicrophoneImage.sprite == MicrophoneOnSprite;
            }
        }
        set
        {
            _micOn = value;
            // Before Start the on sprite is still null, so only _micOn is stored here, and Start
            // applies it later.
            if (MicrophoneImage != null && MicrophoneOnSprite != null && MicrophoneOffSprite != null)
            {
                MicrophoneImage.sprite = !_micOn ? MicrophoneOffSprite : MicrophoneOnSprite;
                MicrophoneImage.transform.parent.GetComponent<ThemeObject>().SetElementType(_micOn ? ActiveTheme.ThemeElement.MuteButtonOn : ActiveTheme.ThemeElement.MuteButtonOff);
            }
        }
    }

    public bool IsPresenter
    {
        // Only the main text's style is read, although the setter styles both texts.
        get { return PreviewText.fontStyle == FontStyle.Bold; }
        set
        {
            FontStyle style = value ? FontStyle.Bold : FontStyle.Normal ;
            this.SubItemText.fontStyle = style;
            this.PreviewText.fontStyle = style;
        }
    }

    public string ActionButtonString
    {
        get { return ActionButtonText.text; }
        set { ActionButtonText.text = value; }
    }

    public event ButtonClickedDelegate ActionClicked;

    public void OnActionButton()
    {
        if (this.ActionClicked != null)
        {
            this.ActionClicked.Invoke(this.ModelData);
        }
    }

    public event ButtonPreviewDelegate MicrophoneClicked;

    public void OnMicrophoneButton()
    {
        if (this.MicrophoneClicked != null)
        {
            // Passes the preview itself so a handler can read or set MicrophoneOn on it.
            this.MicrophoneClicked.Invoke(this);
        }
    }

    public event ButtonClickedDelegate RemoveClicked;

    public void OnRemoveButton()
    {
        if (this.RemoveClicked != null)
        {
            this.RemoveClicked.Invoke(this.ModelData);
        }
    }

    void Start()
    {
        this.MicrophoneOnSprite = this.MicrophoneImage.sprite;
        this.MicrophoneOn = _micOn;
    }

    void Update()
    {
        // This overrides ActionButton's state every frame. Even with ShowActionButton true, the
        // button is visible only while RaycastUIRectTransform returns a result for this item's
        // rect.
        if (this._showActionButton)
        {
            var testRay = RaycastUtils.RaycastUIRectTransform(
                this.transform as RectTransform);
            if (testRay != null)
            {
                this.ActionButton.SetActive(true);
            }
            else
            {
                this.ActionButton.SetActive(false);
            }
        }
        else
        {
            this.ActionButton.SetActive(false);
        }
    }
}
