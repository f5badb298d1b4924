using UnityEngine;

/// <summary>
/// The introduction carousel. While it is open, tracking-lost prompts stay away and a loaded model
/// can be shown inside it.
/// </summary>
public class IntroCarouselPanel : PanelBase
{
    private static IntroCarouselPanel _activePanel;

    private GameObject _model;

    public static bool IsCarouselOpen
    {
        get { return _activePanel != null; }
    }

    /// <summary>
    /// True once a model has been handed to the open carousel.
    /// </summary>
    public static bool ShouldShowModel
    {
        get { return _activePanel != null && _activePanel._model != null; }
    }

    /// <summary>
    /// Shows the object inside the open carousel.
    /// </summary>
    public static void ShowWithModel(GameObject model)
    {
        if (_activePanel != null)
        {
            _activePanel._model = model;
            model.transform.SetParent(_activePanel.transform, true);
        }
    }

    public static void CloseActivePanel()
    {
        if (_activePanel != null)
        {
            _activePanel.ClosePanel();
        }
    }

    public override void Awake()
    {
        base.Awake();
        _activePanel = this;
    }

    public override void ClosePanel()
    {
        _activePanel = null;
        base.ClosePanel();
    }
}
