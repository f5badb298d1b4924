/*
 * Switches the sibling ThemeObject to HoverElementType while the pointer is over it, and restores
 * the type it remembered when the pointer leaves or is released.
 */
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(ThemeObject))]
public class ThemeObjectHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerUpHandler
{
    public ActiveTheme.ThemeElement HoverElementType;

    ThemeObject _themeObj;
    ActiveTheme.ThemeElement _originalType;

    public void OnPointerEnter(PointerEventData eventData)
    {
        // The current type is recorded on every enter, so a type set elsewhere between hovers is
        // the one that comes back.
        var currType = _themeObj.ElementType;
        if (currType != _originalType)
        {
            _originalType = currType;
        }
        _themeObj.SetElementType(HoverElementType);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _themeObj.SetElementType(_originalType);
    }

    /// <summary>
    /// Restoring on release as well as on exit resets the colour after a press, even if the pointer
    /// has not left.
    /// </summary>
    public void OnPointerUp(PointerEventData eventData)
    {
        _themeObj.SetElementType(_originalType);
    }

    void Awake()
    {
        _themeObj = GetComponent<ThemeObject>();
    }
}
