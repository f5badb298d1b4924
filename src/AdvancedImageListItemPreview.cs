/*
 * Drives one entry of an image list that can show either as a grid tile or as a list row. The
 * LayoutGrid setter rearranges the preview image, the text background and the text area by
 * rewriting their RectTransform anchors, positions and sizes. The list layout differs depending on
 * whether the preview image has a sprite, so OnPreviewImageLoaded reapplies it once a sprite
 * arrives. The badge, download, refresh and info flags each mirror their value onto an icon's
 * active state, and the info icon also depends on the layout. Info clicks are forwarded to
 * subscribers with the item's ModelData.
 */
using UnityEngine;
using UnityEngine.UI;

public class AdvancedImageListItemPreview : PreviewButton
{
    public Image TextAreaBackgroundImage;

    /// <summary>
    /// Delegate for events that hand over the preview itself rather than its ModelData, as
    /// CollabItemPreview's microphone event does.
    /// </summary>
    public delegate void ButtonPreviewDelegate(AdvancedImageListItemPreview itemPreview);

    public Text BadgeText;
    private bool _hasBadge = false;
    public bool HasBadge
    {
        get { return _hasBadge; }
        set
        {
            _hasBadge = value;
            Badge.SetActive(_hasBadge);
        }
    }

    private bool _needsDownload = false;
    public bool NeedsDownload
    {
        get { return _needsDownload; }
        set
        {
            _needsDownload = value;
            DownloadIcon.SetActive(_needsDownload);
        }
    }

    private bool _needsRefresh = false;
    public bool NeedsRefresh
    {
        get { return _needsRefresh; }
        set
        {
            _needsRefresh = value;
            RefreshIcon.SetActive(_needsRefresh);
        }
    }

    private string _newModified = null;
    public string NewModified
    {
        get { return _newModified; }
        set { _newModified = value; }
    }

    public event PreviewButton.ButtonClickedDelegate InfoClicked;

    private bool _hasInfo = true;
    public bool HasInfo
    {
        get { return _hasInfo; }
        set
        {
            _hasInfo = value;
            InfoIcon.SetActive(_hasInfo);
        }
    }

    public string BadgeContent
    {
        get { return BadgeText.text; }
        set { BadgeText.text = value; }
    }


    /// <summary>
    /// Returns the RectTransform that sizes the text: the layout group parent of PreviewText when
    /// it has one, otherwise PreviewText's own rect. Both LayoutGrid and CollabItemPreview resize
    /// the rect this returns.
    /// </summary>
    public RectTransform PreviewTextAreaTransform
    {
        
        get
        {
            HorizontalOrVerticalLayoutGroup parent = this.PreviewText.transform.parent.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (parent == null)
            {
                return this.PreviewText.rectTransform;
            }
            return parent.transform as RectTransform;
        }
    }

    private bool _layoutGrid = true;
    public bool LayoutGrid
    {
        // Reports _layoutGrid, independent of the info icon's state.
        get
        {
            return _layoutGrid;
        }
        set
        {
            _layoutGrid = value;
            // The info icon shows only in grid layout and only when HasInfo is true; setting
            // HasInfo afterwards shows or hides the icon directly.
            InfoIcon.SetActive(value && _hasInfo);

            RectTransform previewRT = this.PreviewImage.transform as RectTransform;
            RectTransform textRT = this.TextAreaBackground.transform as RectTransform;
            RectTransform rtPrevText = this.PreviewTextAreaTransform;

            // Grid tile: the preview is 20 units short of its anchor span on each axis, and the
            // text background is a 50-unit strip anchored to the bottom edge and raised 27. The
            // text is shifted 22.5 (12.5 + 10) and narrowed by 55 (35 + 20), with a 12-point font.
            if (value)
            {
                previewRT.anchorMax = new Vector2(1, 1);
                previewRT.anchoredPosition = new Vector2(0, 0);
                previewRT.sizeDelta = new Vector2(-20, -20);

                textRT.anchorMax = new Vector2(1, 0);
                textRT.anchoredPosition = new Vector2(0f, 27f);
                textRT.sizeDelta = new Vector2(-4, 50);
                
                rtPrevText.anchoredPosition = new Vector2(12.5f + 10f, 0);
                rtPrevText.sizeDelta = new Vector2(-35 - 20, 0);
                this.PreviewText.fontSize = 12;
                this.TextAreaBackgroundImage.enabled = true;
            }
            else
            {
                // List row with a sprite: the preview is a 90-wide column anchored at the left
                // with its x at 55. The text background fills the rest, shifted 37 and narrowed by
                // 54, and the text uses a 17-point font with no background image.
                if (this.PreviewImage.sprite != null)
                {
                    previewRT.anchorMax = new Vector2(0, 1);
                    previewRT.sizeDelta = new Vector2(90, previewRT.sizeDelta.y);
                    previewRT.anchoredPosition = new Vector2(55, previewRT.anchoredPosition.y);

                    textRT.anchorMax = new Vector2(1, 1);
                    textRT.anchoredPosition = new Vector2(37.0f, 0);
                    textRT.sizeDelta = new Vector2(-54, -4);

                    rtPrevText.anchoredPosition = new Vector2(12.5f + 10f, 0);
                    rtPrevText.sizeDelta = new Vector2(-35 - 20, 0);
                    this.PreviewText.fontSize = 17;
                    this.TextAreaBackgroundImage.enabled = false;
                }
                else
                {
                    // List row without a sprite: the preview collapses to zero size and the text
                    // fills the row with a 5-unit inset.
                    previewRT.anchorMax = new Vector2(0, 1);
                    previewRT.sizeDelta = Vector2.zero;

                    textRT.anchorMax = new Vector2(1, 1);
                    textRT.anchoredPosition = Vector2.zero;
                    textRT.sizeDelta = Vector2.zero;

                    rtPrevText.anchoredPosition = Vector2.zero;
                    rtPrevText.sizeDelta = new Vector2(-5, -5);
                    this.PreviewText.fontSize = 17;
                    this.TextAreaBackgroundImage.enabled = false;
                }
                
            }
        }
    }

    protected override void OnPreviewImageLoaded()
    {
        // Only the list layout depends on the sprite, so a newly loaded image there switches the
        // row from the no-sprite arrangement to the image column; the grid layout needs no change.
        if (_layoutGrid == false && this.PreviewImage.sprite != null)
        {
            this.LayoutGrid = false;
        }
    }

    public void OnInfoClicked()
    {
        if (InfoClicked != null)
        {
            InfoClicked(this.ModelData);
        }
    }
    
}
