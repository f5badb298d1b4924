/*
 * Colours a UI Graphic with the active theme's colour for ElementType. It reapplies that colour
 * when the theme changes and blends it halfway to white while the nearest parent Selectable is not
 * interactable. SetInteractable changes a Selectable and broadcasts InteractableChanged down its
 * hierarchy, and each ThemeObject there compares its remembered state with the parent. Theme
 * events may arrive off the main thread, so recolouring is sent through UiDispatcher. Reset paints
 * the graphic white and can lock it to white.
 */
using UnityEngine;
using UI = UnityEngine.UI;

public static class SelectableExtension
{
    /// <summary>
    /// Notifies only when the value actually changes, so setting the same value again does not
    /// trigger a broadcast.
    /// </summary>
    public static void SetInteractable(this UI.Selectable sel, bool value)
    {
        if (value != sel.interactable)
        {
            sel.interactable = value;
            ThemeObject.NotifySelectableChange(sel);
        }
    }
}

[RequireComponent(typeof(UI.Graphic))]
public class ThemeObject : MonoBehaviour
{
    public ActiveTheme.ThemeElement ElementType;
    public UI.Graphic ThemeGraphic;

    /// <summary>
    /// Nearest Selectable on this object or one of its ancestors, found in Start.
    /// </summary>
    UI.Selectable _parentSelectable = null;

    /// <summary>
    /// Set by Reset; while it is true, _colorOverride replaces the theme colour in every recolour.
    /// </summary>
    bool _useColorOverride;
    Color _colorOverride;

    public UI.Graphic UseGraphic
    {
        get { return ThemeGraphic != null ? ThemeGraphic : GetComponent<UI.Graphic>(); }
    }

    public void SetElementType(ActiveTheme.ThemeElement newType)
    {
        ElementType = newType;
        ThemeObject_ThemeChanged();
    }

    bool _isInteractable = true;
    public static void NotifySelectableChange(params Component[] items)
    {
        foreach (var item in items)
        {
            // The broadcast reaches the item and all its children, and DontRequireReceiver means
            // objects without a handler are skipped.
            item.BroadcastMessage("InteractableChanged", SendMessageOptions.DontRequireReceiver);
        }
    }

    void Start()
    {
        _parentSelectable = GetComponentInParent<UI.Selectable>();

        // Subscribes only if a graphic was found. OnDestroy unsubscribes anyway, and removing a
        // handler that was never added has no effect on a C# event.
        if (UpdateItemColor(_isInteractable))
        {
            Singleton<ActiveTheme>.Instance().ThemeChanged += ThemeObject_ThemeChanged;
        }
    }

    void OnDestroy()
    {
        Singleton<ActiveTheme>.Instance().ThemeChanged -= ThemeObject_ThemeChanged;
    }

    void InteractableChanged()
    {
        // Each branch acts only on a change of state, so repeated broadcasts do not recolour an
        // item that is already correct.
        if (_isInteractable && _parentSelectable != null && !_parentSelectable.IsInteractable())
        {
            _isInteractable = false;
            UpdateItemColor(_isInteractable);
        }
        if (!_isInteractable && _parentSelectable != null && _parentSelectable.IsInteractable())
        {
            _isInteractable = true;
            UpdateItemColor(_isInteractable);
        }
    }

    bool UpdateItemColor(bool isInteractable)
    {
        var uiItem = UseGraphic;
        if (uiItem != null)
        {
            var desiredColor = _useColorOverride ? _colorOverride : Singleton<ActiveTheme>.Instance().GetElementColor(ElementType);
            if (!isInteractable)
            {
                // Averages the colour with white, alpha included: (0.2, 0.4, 0.6, 1) becomes (0.6,
                // 0.7, 0.8, 1), and an alpha of 0.5 becomes 0.75.
                desiredColor = (desiredColor + new Color(1, 1, 1)) / 2;
            }
            uiItem.color = desiredColor;
            return true;
        }
        return false;
    }

    void ThemeObject_ThemeChanged()
    {
        // Unity UI must be changed on the main thread, so a call from another thread is queued
        // instead of run at once.
        if (UnitySingleton<UiDispatcher>.Instance().IsOnMainThread())
        {
            UpdateItemColor(_isInteractable);
        }
        else
        {
            UnitySingleton<UiDispatcher>.Instance().Dispatch(() =>
            {
                UpdateItemColor(_isInteractable);
            });
        }
    }

    /// <summary>
    /// With permanent true, the graphic stays white through later theme and interactable changes.
    /// With false, the override is cleared, so the next recolour brings back the theme colour.
    /// </summary>
    public void Reset(bool permanent = true)
    {
        var uiItem = UseGraphic;
        if (uiItem != null)
        {
            uiItem.color = Color.white;
        }
        _useColorOverride = permanent;
        _colorOverride = Color.white;
    }
}
