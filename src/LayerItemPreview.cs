using UnityEngine.UI;

/// <summary>
/// A layer's entry in the layer list; its toggle shows whether the layer is visible.
/// </summary>
public class LayerItemPreview : AdvancedImageListItemPreview
{
    public Toggle VisibilityToggle;

    private bool _isVisible;

    public bool IsVisible
    {
        get { return _isVisible; }
        set
        {
            _isVisible = value;
            if (VisibilityToggle != null)
                VisibilityToggle.isOn = value;
        }
    }
}
