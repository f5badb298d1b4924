/*
 * Wraps a Text display as a numeric entry field that opens a NumPadKeyboard for editing. Text
 * passed to SetTextValidate is length-checked and must parse as a float or be a partial entry, and
 * every assignment to text raises onValueChange. Opening the keypad raises onKeyboardShown,
 * closing it raises onEndEdit, and an embed parent object is shown and hidden alongside an
 * embedded keypad.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public partial class NumPadInputField : MonoBehaviour
{
    [System.Serializable]
    public class OnChangeEvent : UnityEvent<string>{}

    public class OnShownEvent : UnityEvent{ }

    public enum InputType
    {
        Decimal,
        PositiveDecimal,
        WholeNumber,
        PositiveWholeNumber
    }

    public Text DisplayText;

    public OnChangeEvent onValueChange;

    public OnChangeEvent onEndEdit;

    public OnShownEvent onKeyboardShown;

    public InputType NumberType;

    public int MaxLength;

    public bool ShowKeypadOnStart;

    public bool EmbedKeypad;
    public bool HideCloseControls;

    /// <summary>Hides the top bar and Navigation button while showing the keypad while enabled</summary>
    public bool ShowHideEmbedParent;

    /// <summary>Offset of an embedded keypad from the prefab's anchor</summary>
    public Vector3 EmbedOffset;

    /// <summary>The object an embedded keypad fills, or null to show it under the field</summary>
    public GameObject EmbedParentObject;

    bool _isRaisingValueChanged;
    bool _isRaisingKeyboardShown;
    bool _isRaisingEndEdit;
    NumPadKeyboard _keyboard;
    string[] _validTexts;

    public string text {
        get { return DisplayText.text; }
        set { 
            DisplayText.text = value;
            RaiseValueChange();
        }
    }

    void RaiseValueChange()
    {
        // The flag stops a listener that sets text from re-raising the same event recursively; the
        // nested change is applied but not announced.
        if (_isRaisingValueChanged)
            return;
        
        _isRaisingValueChanged = true;
        onValueChange.Invoke(text);
        _isRaisingValueChanged = false;
    }

    void RaiseKeyboardShown()
    {
        if (_isRaisingKeyboardShown)
            return;
        
        _isRaisingKeyboardShown = true;
        onKeyboardShown.Invoke();
        _isRaisingKeyboardShown = false;
    }

    void RaiseEndEdit()
    {
        if (_isRaisingEndEdit)
            return;
        
        _isRaisingEndEdit = true;
        onEndEdit.Invoke(text);
        _isRaisingEndEdit = false;
    }

    void Start()
    {
        if (ShowKeypadOnStart)
        {
            OnEdit();
        }
    }

    public void OnEdit() 
    {
        _keyboard = NumPadKeyboard.Load(this, EmbedKeypad, EmbedOffset);
        // Wrap in if so if keyboard has error the keyboard shown event isn't raised.  NumPadKeyboard
        // instances handle the error messages
        if (_keyboard != null)
        {
            RaiseKeyboardShown();
            // The embed parent is shown only when the keypad is embedded and set to toggle it;
            // OnKeyPadClosed hides it under the same test.
            if (EmbedParentObject != null && EmbedKeypad && ShowHideEmbedParent)
                EmbedParentObject.SetActive(true);
        }
    }

    public void CloseKeyboard()
    {
        if (_keyboard != null) {
            _keyboard.OnClose();
        }
    }

    public void OnKeyPadClosed()
    {
        RaiseEndEdit();
        if (EmbedParentObject != null && EmbedKeypad && ShowHideEmbedParent)
            EmbedParentObject.SetActive(false);
    }

    public void SetTextValidate(string newText)
    {
        // A MaxLength of zero or less means no limit; an overlong entry is dropped silently,
        // leaving the text unchanged.
        if (MaxLength > 0 && newText.Length > MaxLength)
            return;

        bool isNumCheck = true;
        float validNum = 0;

        // Partial entries such as "-" or "-." skip parsing so the user can keep typing a number;
        // anything else must parse as a float, e.g. "1.5" is kept and "1.2.3" is dropped.
        if (System.Array.IndexOf(_validTexts, newText) >= 0)
            isNumCheck = false;

        if (!isNumCheck || float.TryParse(newText, out validNum))
            text = newText;
    }

    public NumPadInputField()
    {
        EmbedOffset = Vector3.zero;
        onValueChange = new OnChangeEvent();
        onEndEdit = new OnChangeEvent();
        onKeyboardShown =  new OnShownEvent ();;
        // Strings accepted without parsing: the empty string and the sign and point prefixes of a
        // number.
        _validTexts = new string[]{string.Empty, "-", ".", "-."};
    }
}
