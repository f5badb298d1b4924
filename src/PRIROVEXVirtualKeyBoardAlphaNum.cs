/*
 * Shows an on-screen keyboard with a letter pad and a number pad, parented under the
 * PRIROVEXInputField it types into and drawn one sorting order above that field's canvas. Launch
 * binds the field, closes whichever keyboard sits in the static slot, wires each child button to
 * _OnKeyPressed once, and leaves the letter pad showing. Each press plays a tap sound when an
 * AudioManager exists and passes the key to the field, while Shift and CapsLock toggle the letter
 * case shown on every key. Typing on a physical keyboard closes the panel and reactivates the
 * field.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// On-screen keyboard bound to a PRIROVEXInputField. Only one instance is current at a time, and
/// launching a new one closes the previous one.
/// </summary>
public class PRIROVEXVirtualKeyBoardAlphaNum : PanelBase {
    #region Instance Members
    protected PRIROVEXInputField m_oInput;

    /// <summary>
    /// Shared by every instance: Launch stores the newest keyboard here and ClosePanel clears it to
    /// null.
    /// </summary>
    protected static PRIROVEXVirtualKeyBoardAlphaNum m_oCurrentKeyboard;

    /// <summary>
    /// Set true once physical typing is seen in _CloseKeyboardIfHWKeyboardDetected.
    /// </summary>
    private bool m_HardWareKeyBoardDetected;

    private bool m_bKeyListenersAdded = false;

    /// <summary>
    /// The number and the letter keypads; one shows at a time.
    /// </summary>
    public GameObject m_numKeyPad;
    public GameObject m_alphaKeyPad;

    protected bool m_bIsShiftKeyPressed = false;
    public bool IsShiftKeyPressed
    {
        get { return this.m_bIsShiftKeyPressed; }
        set
        {
            this.m_bIsShiftKeyPressed = value;
            this._UpdateKeyStates();
        }
    }

    protected bool m_bIsCapsLockPressed = false;
    public bool IsCapsLockPressed
    {
        get { return this.m_bIsCapsLockPressed; }
        set
        {
            this.m_bIsCapsLockPressed = value;
            this._UpdateKeyStates();
        }
    }
    #endregion

    #region MonoBehaviour Methods

    public override void Start()
    {
        // Reads m_oInput, so Launch must have bound the field before Unity calls Start, or this
        // dereference throws; as a child the keyboard then follows the field's transform.
        this.gameObject.transform.parent = (m_oInput).gameObject.transform;

        RectTransform oRT = m_oInput.GetComponent<RectTransform>();
        RectTransform rt = this.GetComponent<RectTransform>();

        rt.sizeDelta = new Vector2(100, 150);
        rt.anchoredPosition = new Vector2(0.5f, 0.5f);
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        // With a local scale of 1 the keyboard sits 100 units below the field's centre, and the
        // offset grows with the scale, for example 200 units at a scale of 2.
        rt.localPosition = new Vector3(0, -100 * rt.localScale.y, 0);
        rt.localRotation = Quaternion.identity;

        this.GetComponent<Canvas>().overrideSorting = true;
        // One above the order of the field's canvas, so the keyboard draws over the field.
        this.GetComponent<Canvas>().sortingOrder = m_oInput.GetComponentInParent<Canvas>().sortingOrder + 1;
    }

    #endregion

    #region Implementation
    public Brimeto.Core.Result Launch(PRIROVEXInputField oInput)
    {
        try {
            // Both pads are switched on first because GetComponentsInChildren skips inactive
            // objects by default, and the hidden pad's buttons would otherwise get no listener.
            m_numKeyPad.SetActive(true);
            m_alphaKeyPad.SetActive(true);

            // Close any previous keyboard.
            if (m_oCurrentKeyboard != null) {
                m_oCurrentKeyboard.ClosePanel();
            }

            m_oCurrentKeyboard = this;

            this.m_oInput = oInput;

            Button[] arrButtons = this.GetComponentsInChildren<Button>();
            // The flag makes every Launch after the first skip the loop, so no button ever gets a
            // second listener that would send each press twice.
            for (int numTemp = 0; !m_bKeyListenersAdded && numTemp < arrButtons.Length; ++numTemp) {
                Button oButton = arrButtons[numTemp];
                // oButton is declared inside the loop, so each lambda captures its own button.
                // Listeners are added on the first Launch only.
                oButton.onClick.AddListener(() => {
                    this._OnKeyPressed(oButton);
                });
            }
            m_bKeyListenersAdded = true;
            
            // Once wired, only the letter pad stays visible.
            m_numKeyPad.SetActive(false);
            m_alphaKeyPad.SetActive(true);


            return Brimeto.Core.Result.Success;
        }
        catch (System.Exception ex) {
            Debug.Log(ex.ToString());
            // Failures are logged and handed back as a Result instead of being thrown to the
            // caller.
            return Brimeto.Core.Result.FromException(ex);
        }
    }

    protected virtual void _ResetShiftKey() {
        // Reset the shift key after a key has been pressed.
        if (this.IsShiftKeyPressed) {
            this.IsShiftKeyPressed = false;
        }
    }

    public override void ClosePanel() {
        m_oCurrentKeyboard = null;
        base.ClosePanel();
    }

    protected virtual void _OnKeyPressed(Button oButton) {
        if (UnitySingleton<AudioManager>.Instance() != null) {
            UnitySingleton<AudioManager>.Instance().PlayTapAudio();
        }

        VirtualKeyboardKey oKey = oButton.GetComponent<VirtualKeyboardKey>();
        if (oKey == null) {
            Debug.LogError("Not a virtual key.");
            return;
        }

        switch (oKey.m_nKeyType) {
            case VirtualKeyType.Key:
                // Character can be updated to whatever is stored in the oKey object. (DYNAMIC OR STATIC KEY);
                m_oInput._ProcessVirtualKey(oKey);
                // Shift applies to one character: after a character key it drops back, which also
                // refreshes the key labels.
                this._ResetShiftKey();
                break;
            case VirtualKeyType.Backspace:
            case VirtualKeyType.Left:
            case VirtualKeyType.Right:
            case VirtualKeyType.Tab:
            case VirtualKeyType.Enter:
                m_oInput._ProcessVirtualKey(oKey);
                break;
            case VirtualKeyType.CapsLock:
                // Toggling goes through the property setter so every key label is refreshed at
                // once.
                this.IsCapsLockPressed = !this.IsCapsLockPressed;
                break;
            case VirtualKeyType.Shift:
                this.IsShiftKeyPressed = !this.IsShiftKeyPressed;
                break;
        }
    }

    protected virtual void _CloseKeyboardIfHWKeyboardDetected() {
        if (Input.anyKeyDown) {
            // A non-empty inputString means characters came from a physical keyboard this frame,
            // so the panel closes and the field is activated again.
            if (!string.IsNullOrEmpty(Input.inputString)) {
                this.m_HardWareKeyBoardDetected = true;
                this.ClosePanel();
                this.m_oInput.ActivateInputField();
            }
        }
    }

    public override void Update()
    {
        this._CloseKeyboardIfHWKeyboardDetected();
    }

    protected virtual void _UpdateKeyStates() {
        // Upper case letters vs lower case letters.
        // XOR Operation.
        bool bIsUpperCase = this.IsCapsLockPressed;
        // Shift inverts the Caps Lock result: caps on with shift gives lower case, caps off with
        // shift gives upper case.
        if (this.IsShiftKeyPressed) {
            bIsUpperCase = !bIsUpperCase;
        }

        VirtualKeyboardKey[] arrKeys = this.GetComponentsInChildren<VirtualKeyboardKey>(); 
        foreach(VirtualKeyboardKey oKey in arrKeys) {
            oKey.Uppercase = bIsUpperCase;
            oKey.UpdateKeyState();
        }
    }

    /// <summary>
    /// Called by buttons to swap pads; after either call exactly one pad is active.
    /// </summary>
    public void ShowAlphabetKeyBoard()
    {
        m_numKeyPad.SetActive(false);
        m_alphaKeyPad.SetActive(true);
    }

    public void ShowNumKeyPad()
    {
        m_numKeyPad.SetActive(true);
        m_alphaKeyPad.SetActive(false);
    }

    #endregion
}
