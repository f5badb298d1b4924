using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// A UI button's label text and hover glow: while the pointer is over the button, its image is lit
/// with the emission colour.
/// </summary>
public class ButtonController : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	/// <summary>
	/// Where the button's text is shown.
	/// </summary>
	public Text TextLabel;

	[SerializeField]
	private Color _emissionColor = Color.white;

	private bool _isLit;
	private Color _unlitColor;

	/// <summary>
	/// The button's text (for a tab button, what the tab does).
	/// </summary>
	public string text
	{
		get { return TextLabel.text; }
		set { TextLabel.text = value; }
	}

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
