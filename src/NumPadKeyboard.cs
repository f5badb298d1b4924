/*
 * Provides an on-screen numeric keypad that edits the text of a NumPadInputField, either floating
 * over the field on its canvas or filling a separate embed parent. Load finds or instantiates the
 * keypad, and a second Load for the field it already serves closes it instead. Attach then
 * reparents it, turns off an enabled parent BumpDistance, and reshapes the keys for the field's
 * number type. On-screen keys arrive through OnKey and physical keys through Update, and both pass
 * through SendText, which builds the new string and hands it to the field for validation. OnClose
 * re-enables the bump component, notifies the field, and destroys the keypad unless the field
 * shows it from start.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class NumPadKeyboard : MonoBehaviour
{
	// Set in prefab.
	public Image KeypadBackground;
	/// <summary>
	/// KeyPad is the key grid whose rect is zeroed in compact embedded layouts; the other objects
	/// are buttons and the value display that Attach shows, hides or reorders per number type.
	/// </summary>
	public GameObject KeyPad;
	public GameObject KeyDone;
	public GameObject KeyBk;
	public GameObject DotButton;
	public GameObject MinusButton;
	public GameObject ValueEntry;

    /// <summary>
    /// The keypad prefab, loaded once.
    /// </summary>
    private static GameObject _template;

    /// <summary>
    /// The prefab's own anchored position (plus the embed offset), taken off when placing a keypad.
    /// </summary>
    private static Vector3 _prefabAnchorOffset;

    /// <summary>
    /// Holds the parent's BumpDistance only when Attach turned it off, so OnClose re-enables that
    /// one and no other.
    /// </summary>
    private BumpDistance _parentBump;
    private NumPadInputField _inputField;
    private bool _isEmbedded;

    public const string ControlBack = "Bk";
    public const string ControlClear = "Clear";

    /// <summary>
    /// Starts true so physical keys work before any select; Update recomputes it on each select by
    /// hit-testing the keypad and the field.
    /// </summary>
    private bool _isFocused = true;
    /// <summary>
    /// While true, the next key replaces the field's text instead of appending; every Attach sets
    /// it and any SendText clears it.
    /// </summary>
    private bool _isFirstChar = true;

    private bool _enableMinus = true;
    private bool _enableDot = true;

    /// <summary>
    /// This flag and the fields after it hold the prefab's key order and keypad rect, recorded on
    /// the first Attach so later Attach calls can undo the reshaping done for a previous field's
    /// number type.
    /// </summary>
    private bool _layoutSaved;
    private int _minusSibling;
    private Transform _bkParent;
    private int _bkSibling;
    private Vector2 _keyPadPos;
    private Vector2 _keyPadSize;

    /// <summary>
    /// Constructor a new instance of the class.
    /// </summary>
	public NumPadKeyboard() {
    }

	/// <summary>
	/// Loads this instance.
	/// </summary>
	/// <param name="inputField">Input field.</param>
	/// <param name="embed">If set to <c>true</c> embed.</param>
	/// <param name="embedOffset">Embed offset.</param>
    public static NumPadKeyboard Load (NumPadInputField inputField, bool embed, Vector3 embedOffset)
    {
        if (_template == null) {
            _template = Resources.Load<GameObject>("Prefabs/DlgControls/NumPadKeyboardNewUI");
        }

        // By default the keypad lives under the field's canvas; with embed it lives under the
        // field's direct parent, which also decides where an existing keypad is looked for.
        var parent = inputField.GetComponentInParent<Canvas>().gameObject;
        if (embed) {
            parent = inputField.transform.parent.gameObject;
        }
        // A keypad already under that parent is retargeted rather than a second one being created.
        var keyPad = parent.GetComponentInChildren<NumPadKeyboard>();

        if (keyPad == null) {
            keyPad = Instantiate(_template).GetComponent<NumPadKeyboard>();
            // The offset is static and is captured only when a keypad is instantiated, so a reused
            // keypad keeps the offset from the most recent instantiation.
            _prefabAnchorOffset = ((RectTransform)keyPad.transform).anchoredPosition3D;
            if (embed) {
                _prefabAnchorOffset += embedOffset;
            }
        } else {
            // Loading again for the same field acts as a toggle: the keypad closes and null is
            // returned, so callers must handle null.
            if (keyPad._inputField == inputField) {
                keyPad.OnClose();
                return null;
            }
        }

        keyPad._isEmbedded = embed;
        keyPad.Attach(parent, inputField);
        return keyPad;
    }

	/// <summary>
	/// Attach the specified parentCanvas and inputField.
	/// </summary>
	/// <param name="parentCanvas">Parent canvas.</param>
	/// <param name="inputField">Input field.</param>
    void Attach (GameObject parentCanvas, NumPadInputField inputField)
    {
        // When retargeting, the previous field is told its keypad closed before the new field
        // takes over.
        if (_inputField != null) {
            _inputField.OnKeyPadClosed();
        }

        // Only an enabled BumpDistance is disabled and remembered, so OnClose never turns on one
        // that was already off.
        var bump = parentCanvas.GetComponent<BumpDistance>();
        if (bump != null && bump.enabled) {
            bump.enabled = false;
            _parentBump = bump;
        }

        var inputFieldStartPos = (RectTransform)inputField.transform;
        // The field's world position is converted into the parent's local space so the keypad is
        // placed on the field, then the prefab's anchor offset is subtracted so the prefab's own
        // anchored position does not shift it.
        var inputFieldTargetPos = parentCanvas.transform.InverseTransformPoint(inputFieldStartPos.position);

        if (inputField.EmbedParentObject == null) {
            transform.SetParent(parentCanvas.transform, false);
            transform.localPosition = inputFieldTargetPos;
            ((RectTransform)transform).anchoredPosition3D -= _prefabAnchorOffset;
        }
        else {
            // An embed parent holds a single keypad: any other keypad under it is destroyed, and
            // this one is stretched to fill the parent with zero margins.
            var existingKeyPad = inputField.EmbedParentObject.GetComponentInChildren<NumPadKeyboard>();
            if (existingKeyPad != null && existingKeyPad != this) {
                GameObject.Destroy(existingKeyPad.gameObject);
            }

            transform.SetParent(inputField.EmbedParentObject.transform, false);
            var kbRect = (RectTransform)transform;
            kbRect.anchorMin = Vector2.zero;
            kbRect.anchorMax = Vector2.one;
            kbRect.anchoredPosition = Vector2.zero;
            kbRect.sizeDelta = Vector2.zero;

            // Embedded keypads hide their backdrop, and the Done key is hidden when the field
            // shows the keypad from start.
            KeypadBackground.enabled = false;
            if (inputField.ShowKeypadOnStart) {
                KeyDone.SetActive(false);
            }
        }

        _inputField = inputField;
        // Each attach starts fresh: the first key replaces the field's text and both optional keys
        // are re-enabled before the number type narrows them; any other type keeps both.
        _isFirstChar = true;
        _enableMinus = true;
        _enableDot = true;
        switch (_inputField.NumberType) {
        case NumPadInputField.InputType.WholeNumber:
            _enableDot = false;
            break;
        case NumPadInputField.InputType.PositiveDecimal:
            _enableMinus = false;
            break;
        case NumPadInputField.InputType.PositiveWholeNumber:
            _enableDot = false;
            _enableMinus = false;
            break;
        }

        // Disabling the UIBehaviours, inactive children included, leaves the button visible but
        // unresponsive; Update applies the same flags to physical keys.
        var dotUI = DotButton.GetComponentsInChildren<UIBehaviour>(true);
        foreach (var ui in dotUI) {
            ui.enabled = _enableDot;
        }
        var minusUI = MinusButton.GetComponentsInChildren<UIBehaviour>(true);
        foreach (var ui in minusUI) {
            ui.enabled = _enableMinus;
        }

        var padRect = (RectTransform)KeyPad.transform;
        // The first attach records the prefab layout and each later attach restores it first, so
        // the reshaping below starts from the original arrangement whatever the previous field's
        // type was.
        if (!_layoutSaved) {
            _layoutSaved = true;
            _minusSibling = MinusButton.transform.GetSiblingIndex();
            _bkParent = KeyBk.transform.parent;
            _bkSibling = KeyBk.transform.GetSiblingIndex();
            _keyPadPos = padRect.anchoredPosition;
            _keyPadSize = padRect.sizeDelta;
        } else {
            KeyBk.transform.SetParent(_bkParent, false);
            KeyBk.transform.SetSiblingIndex(_bkSibling);
            MinusButton.transform.SetSiblingIndex(_minusSibling);
            DotButton.SetActive(true);
            MinusButton.SetActive(true);
            ValueEntry.SetActive(true);
            padRect.anchoredPosition = _keyPadPos;
            padRect.sizeDelta = _keyPadSize;
        }

        // With minus allowed but no dot, as for WholeNumber, the minus button takes the dot's slot
        // and the dot is hidden.
        if (_enableMinus && !_enableDot) {
            MinusButton.transform.SetSiblingIndex(DotButton.transform.GetSiblingIndex());
            DotButton.SetActive(false);
        }

        // Compact layout, only for an embedded keypad whose field lacks dot or minus and either
        // shows on start or hides close controls: the value display is hidden, backspace moves
        // into the minus button's container, and the grid rect is zeroed so it spans just its
        // anchors.
        if (!_enableMinus || !_enableDot) {
            if (inputField.ShowKeypadOnStart || inputField.HideCloseControls) {
                if (inputField.EmbedParentObject != null) {
                    ValueEntry.SetActive(false);

                    if (!_enableMinus) {
                        MinusButton.SetActive(false);
                    }

                    KeyBk.transform.SetParent(MinusButton.transform.parent, false);
                    var keyPadRect = (RectTransform)KeyPad.transform;
                    keyPadRect.anchoredPosition = keyPadRect.sizeDelta = Vector2.zero;
                }
            }
        }
    }

	/// <summary>
	/// Executed when did click numpad.
	/// </summary>
    bool _DidClickNumpad ()
    {
        // Returns true when the current UI raycast hits the keypad, the field, or any descendant
        // of either; the two root checks are tried before walking every child.
        if (RaycastUtils.RaycastUIRectTransform(transform as RectTransform) != null) {
            return true;
        }
        if (RaycastUtils.RaycastUIRectTransform(_inputField.transform as RectTransform) != null) {
            return true;
        }

        var rectTrans = GetComponentsInChildren<RectTransform>();
        foreach (var r in rectTrans) {
            if (RaycastUtils.RaycastUIRectTransform(r) != null) {
                return true;
            }
        }

        var inputTrans = _inputField.GetComponentsInChildren<RectTransform>();
        foreach (var r in inputTrans) {
            if (RaycastUtils.RaycastUIRectTransform(r) != null) {
                return true;
            }
        }

        return false;
    }

	/// <summary>
	/// Executed every frame.
	/// </summary>
    void Update ()
    {
        // Focus changes only on a select: selecting outside the keypad and field stops physical
        // keys from editing, selecting back inside resumes them, and without a select the last
        // state holds.
        if (UnitySingleton<InputManager>.Instance().IsSelectDetected()) {
            _isFocused = _DidClickNumpad();
        }

        if (!_isFocused) {
            return;
        }

        // Top-row and keypad digits send the same character; keys pressed in the same frame are
        // each sent, in the order checked here.
        if (Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Keypad0)) {
            SendText("0");
        }
        if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) {
            SendText("1");
        }
        if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) {
            SendText("2");
        }
        if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) {
            SendText("3");
        }
        if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4)) {
            SendText("4");
        }
        if (Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.Keypad5)) {
            SendText("5");
        }
        if (Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Keypad6)) {
            SendText("6");
        }
        if (Input.GetKeyDown(KeyCode.Alpha7) || Input.GetKeyDown(KeyCode.Keypad7)) {
            SendText("7");
        }
        if (Input.GetKeyDown(KeyCode.Alpha8) || Input.GetKeyDown(KeyCode.Keypad8)) {
            SendText("8");
        }
        if (Input.GetKeyDown(KeyCode.Alpha9) || Input.GetKeyDown(KeyCode.Keypad9)) {
            SendText("9");
        }
        // Dot and minus keys are ignored when the number type disallows them, matching the
        // disabled on-screen buttons.
        if (_enableDot && (Input.GetKeyDown(KeyCode.Period) || Input.GetKeyDown(KeyCode.KeypadPeriod))) {
            SendText(".");
        }
        if (_enableMinus && (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))) {
            SendText("-");
        }
        if (Input.GetKeyDown(KeyCode.Backspace)) {
            SendText(ControlBack);
        }
        // Escape clears the field rather than closing it; Enter or keypad Enter closes.
        if (Input.GetKeyDown(KeyCode.Escape)) {
            SendText(ControlClear);
        }
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) {
            OnClose();
        }
    }

	/// <summary>
	/// Sends the text.
	/// </summary>
	/// <param name="val">Value.</param>
    void SendText (string val)
    {
        // With _isFirstChar set, a digit replaces the text (text "42" and key "7" gives "7") and
        // backspace empties it; after that keys append ("7" then "5" gives "75") and backspace
        // drops the last character, giving an empty string when the text is already empty.
        string currentText = _inputField.text;
        var newText = string.Empty;
        switch (val) {
        case ControlBack:
            if (_isFirstChar) {
                newText = string.Empty;
            }
            else if (currentText.Length > 0) {
                newText = currentText.Remove(currentText.Length - 1);
            }
            break;
        case ControlClear:
            newText = string.Empty;
            break;
        default:
            if (_isFirstChar) {
                newText = val;
            }
            else {
                newText = currentText + val;
            }
            break;
        }

        // _isFirstChar is cleared after every key, backspace and clear included.
        _inputField.SetTextValidate(newText);
        _isFirstChar = false;
    }

	/// <summary>
	/// Raises the key event.
	/// </summary>
	public void OnKey ()
    {
        // On-screen keys are identified by the selected object's name: Key_7 sends "7", while
        // Key_Bk and Key_Clear send ControlBack and ControlClear; names without the Key_ prefix
        // are ignored.
        var selected = EventSystem.current.currentSelectedGameObject;
        var name = selected.name;
        if (name.StartsWith("Key_")) {
            SendText(name.Substring(4));
        }
    }

	/// <summary>
	/// Raises the close event.
	/// </summary>
	public void OnClose ()
    {
        if (_parentBump != null) {
            _parentBump.enabled = true;
        }
        if (_inputField != null) {
            _inputField.OnKeyPadClosed();
        }
        // When the field shows the keypad from start the keypad survives closing; otherwise it is
        // destroyed and the next Load instantiates a new one.
        if (!_inputField.ShowKeypadOnStart) {
            Destroy(gameObject);
        }
    }
}
