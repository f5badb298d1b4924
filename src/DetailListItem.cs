/*
 * Binds one row of a detail list to its UI: a header and a value text, an optional button shown in
 * place of the value text, and an optional numeric scale field. Button clicks and scale edits are
 * forwarded through events, with the scale passed as the field's raw text.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public partial class DetailListItem : MonoBehaviour
{
    public Text HeaderText;
    public Text ValueText;
    public GridLayoutGroup ImageItems;
    public Button DetailButton;
    public Text ButtonText;
    public GameObject TextArea;
    public GameObject ScaleArea;

    public RectTransform rectTransform
    {
        get { return this.transform as RectTransform; }
    }

    public string HeaderString
    {
        get { return HeaderText.text; }
        set { HeaderText.text = value; }
    }
	
    public string ValueString
    {
        get { return ValueText.text; }
        set { ValueText.text = value; }
    }

    public bool ShowButton
    {
        // activeInHierarchy reports false while any parent is inactive, even after ShowButton was
        // set to true.
        get { return DetailButton.gameObject.activeInHierarchy; }
        set
        {
            // The button and the text area are exclusive: showing one hides the other.
            DetailButton.gameObject.SetActive(value);
            TextArea.SetActive(!value);
        }
    }

    public NumPadInputField ScaleField;

    public bool ShowScale
    {
        get { return ScaleArea.activeInHierarchy; }
        set { ScaleArea.SetActive(value); }
    }

    public string ButtonString
    {
        get { return ButtonText.text; }
        set { ButtonText.text = value; }
    }

    public string ScaleValue
    {
        get { return ScaleField.text; }
        set { ScaleField.text = value; }
    }

    public event Action ButtonClicked;

    public void OnButtonClicked()
    {
        if (ButtonClicked != null)
        {
            ButtonClicked.Invoke();
        }
    }

    public event Action<string> ScaleChanged;

    public void OnScaleChanged()
    {
        if (ScaleChanged != null)
        {
            ScaleChanged.Invoke(ScaleValue);
        }
    }

    private void OnDestroy()
    {
        ScaleField.CloseKeyboard();
    }
}
