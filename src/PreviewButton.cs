using System.IO;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A button showing one IPreviewProvider: its name and, once downloaded, its preview image.
/// Clicking it raises ButtonClicked with the item.
/// </summary>
public class PreviewButton : MonoBehaviour
{
    public delegate void ButtonClickedDelegate(IPreviewProvider itemClicked);

    public event ButtonClickedDelegate ButtonClicked;

    public Image PreviewImage;
    public Text PreviewText;
    public GameObject TextAreaBackground;
    public GameObject Badge;
    public GameObject DownloadIcon;
    public GameObject RefreshIcon;
    public GameObject InfoIcon;

    private IPreviewProvider _modelData;

    public IPreviewProvider ModelData
    {
        get { return _modelData; }
    }

    protected virtual void Awake()
    {
        Button button = GetComponent<Button>();
        if (button != null)
        {
            button.onClick.AddListener(OnClick);
        }
    }

    /// <summary>
    /// Shows the item's name, then fetches its preview and shows the image when it arrives.
    /// </summary>
    public void SetData(IPreviewProvider data)
    {
        _modelData = data;
        PreviewText.text = data.DisplayName;
        data.DownloadPreview(success =>
        {
            if (success)
            {
                UnitySingleton<UiDispatcher>.Instance().Dispatch(() => _LoadPreviewImage(data));
            }
        });
    }

    private void _LoadPreviewImage(IPreviewProvider data)
    {
        // The item may have been replaced or the button destroyed meanwhile.
        if (this == null || data != _modelData)
        {
            return;
        }
        Stream stream = data.PreviewStream;
        if (stream == null)
        {
            return;
        }
        byte[] bytes;
        using (stream)
        {
            MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            bytes = memory.ToArray();
        }
        Texture2D texture = new Texture2D(2, 2);
        if (!texture.LoadImage(bytes))
        {
            return;
        }
        PreviewImage.sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        OnPreviewImageLoaded();
    }

    /// <summary>
    /// Called once the preview image is shown.
    /// </summary>
    protected virtual void OnPreviewImageLoaded()
    {
    }

    public void OnClick()
    {
        if (ButtonClicked != null)
        {
            ButtonClicked(_modelData);
        }
    }
}
