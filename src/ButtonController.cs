using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Hover behaviour of a UI button: while the pointer is over it, its image is lit with the
/// emission colour. Also holds the button's hover text.
/// </summary>
public class ButtonController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	/// <summary>
	/// The text shown for the button while it is hovered (its tooltip).
	/// </summary>
	public string text;

	[SerializeField]
	private Color _emissionColor = Color.white;

	private bool _isLit;
	private Color _unlitColor;

	public Color EmissionColor
	{
		get { return _emissionColor; }
	}

	public void SetEmissionColor(Color color)
	{
		_emissionColor = color;
		Image image = GetComponent<Image>();
		if (_isLit && image != null)
		{
			image.color = _unlitColor + _emissionColor;
		}
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		Image image = GetComponent<Image>();
		if (!_isLit && image != null)
		{
			_unlitColor = image.color;
			image.color = _unlitColor + _emissionColor;
			_isLit = true;
		}
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		Image image = GetComponent<Image>();
		if (_isLit && image != null)
		{
			image.color = _unlitColor;
		}
		_isLit = false;
	}
}
