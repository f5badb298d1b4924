/*
 * Shows an on-screen keyboard for a PRIROVEXInputField and, while it is open, pins the
 * BumpDistance dialog holding that field so the field's bottom edge follows the keyboard's top
 * edge each frame. Launch snapshots the dialog's movement flags and pose, then turns off
 * billboarding and vertical bumping; ClosePanel puts the snapshot back. Key presses go to the
 * field, with Shift and CapsLock combining to set letter case. A static slot holds the one current
 * keyboard, and once physical typing is seen a static switch makes every later Launch refuse.
 */
using UnityEngine;
using Brimeto.Core;
using System;
using UnityEngine.UI;


/// <summary>
/// The virtual keyboard class.
/// Serves as a virtual keyboard.
/// </summary>
public class VirtualKeyboard : PanelBase {
    #region Local Definitions
    /// <summary>
    /// Snapshot of the parent dialog taken by _SaveDialogSettings; the nullable pose stays null
    /// until the first save.
    /// </summary>
    protected class SavedDialogSettings {
        public bool m_bBumpHorizontal = true;
        public bool m_bBumpVertical = true;
        public bool m_bBillboard = true;
        public bool m_bIsBumpDistanceEnabled = true;
        public Vector3? m_oDialogStartPosition;
        public Quaternion? m_oDialogStartRotation;
    }
    #endregion

    #region Members
    protected PRIROVEXInputField m_oInput;
    protected BumpDistance m_oParentDialog;

    /// <summary>
    /// Shared by all instances; it starts true and is set false when physical typing is detected.
    /// </summary>
    public static bool m_bKeyboardEnabled = true;
    protected static VirtualKeyboard m_oCurrentKeyboard;

    protected bool m_bIsShiftKeyPressed = false;

    private bool m_bKeyListenersAdded = false;

    protected bool m_bIsCapsLockPressed = false;

    protected VirtualKeyboard.SavedDialogSettings m_oSavedDialogSettings = new VirtualKeyboard.SavedDialogSettings();
    #endregion

    #region Methods
    public virtual Result Launch(PRIROVEXInputField oInput) {
        Result oResult;

        try {

            // A disabled keyboard closes itself, which also restores any dialog it had pinned, and
            // reports ERROR_NOINTERFACE.
            if (!m_bKeyboardEnabled) {
                this.ClosePanel();
                oResult = new Result(WINERROR.ERROR_NOINTERFACE, "Keyboard Disabled.");
                return oResult;
            }

            // Close any previous keyboard.
            if (m_oCurrentKeyboard != null) {
                m_oCurrentKeyboard.ClosePanel();
            }

            m_oCurrentKeyboard = this;

            this.m_oInput = oInput;


            Button[] arrButtons = this.GetComponentsInChildren<Button>();
            // The flag makes every Launch after the first skip the loop, so no button gets a
            // second listener that would send each press twice.
            for (int numTemp = 0; !m_bKeyListenersAdded && numTemp < arrButtons.Length; ++numTemp) {
                Button oButton = arrButtons[numTemp];
                oButton.onClick.AddListener(() => {
                    this._OnKeyPressed(oButton);
                });
            }
            m_bKeyListenersAdded = true;

            // Lock down the dialog this input field is on.
            this.m_oParentDialog = m_oInput.GetComponentInParent<BumpDistance>();
            // Without a BumpDistance ancestor the keyboard is still current and bound to the
            // field, but it returns ERROR_INVALID_PARAMETER and pins no dialog.
            if (this.m_oParentDialog == null) {
                oResult = new Result(WINERROR.ERROR_INVALID_PARAMETER, "Input is not on a movable panel.");
                return oResult;
            }

            // Saved before the flags below change so ClosePanel can put back the dialog's own
            // values.
            this._SaveDialogSettings();

            this.m_oParentDialog.enabled = true;
            this.m_oParentDialog.m_bBillboard = false;
            // Horizontal bumping is left as the dialog had it.
            this.m_oParentDialog.m_bBumpVertical = false;
            oResult = Result.Success;
        }
        catch (System.Exception ex) {
            oResult = Result.FromException(ex);
        }

        return oResult;
    }

    public override void ClosePanel() {
        // Restore runs first, while m_oParentDialog still points at the pinned dialog.
        this._RestoreDialogSettings();
        m_oCurrentKeyboard = null;
        base.ClosePanel();
    }

    protected virtual void _SaveDialogSettings() {
        m_oSavedDialogSettings.m_bIsBumpDistanceEnabled = m_oParentDialog.enabled;
        m_oSavedDialogSettings.m_bBillboard = m_oParentDialog.m_bBillboard;
        m_oSavedDialogSettings.m_bBumpHorizontal = m_oParentDialog.m_bBumpHorizontal;
        m_oSavedDialogSettings.m_bBumpVertical = m_oParentDialog.m_bBumpVertical;
        m_oSavedDialogSettings.m_oDialogStartPosition = m_oParentDialog.transform.position;
        m_oSavedDialogSettings.m_oDialogStartRotation = m_oParentDialog.transform.rotation;
    }

    protected virtual void _RestoreDialogSettings() {
        if (this.m_oParentDialog != null) {
            this.m_oParentDialog.enabled = m_oSavedDialogSettings.m_bIsBumpDistanceEnabled;
            this.m_oParentDialog.m_bBillboard = m_oSavedDialogSettings.m_bBillboard;
            this.m_oParentDialog.m_bBumpHorizontal = m_oSavedDialogSettings.m_bBumpHorizontal;
            this.m_oParentDialog.m_bBumpVertical = m_oSavedDialogSettings.m_bBumpVertical;
            // Launch saves right after it finds the dialog, so the pose values are present
            // whenever m_oParentDialog is non-null here.
            this.m_oParentDialog.gameObject.transform.position = m_oSavedDialogSettings.m_oDialogStartPosition.Value;
            this.m_oParentDialog.gameObject.transform.rotation = m_oSavedDialogSettings.m_oDialogStartRotation.Value;
        }
    }

    public void LateUpdate() {
        this._UpdateDialogPosition();
    }

    public virtual void _UpdateDialogPosition() {
        try {
            // Dialog bumped forward or backwards to match movement in the in the keyboard.
            RectTransform rtInput = m_oInput.GetComponent<RectTransform>();
            Vector3[] arrInputBounds = new Vector3[4];
            rtInput.GetWorldCorners(arrInputBounds);
            // Unity returns world corners as bottom-left, top-left, top-right, bottom-right, so
            // this is the midpoint of the field's bottom edge; the keyboard point below is the
            // midpoint of its top edge.
            Vector3 vLastSizePoint = (arrInputBounds[3] + arrInputBounds[0]) / 2;
            Vector3 vDialogPosition = this.m_oParentDialog.transform.position;

            // Dialog moved to top edge of keyboard
            RectTransform rtKeyboard = this.GetComponent<RectTransform>();
            Vector3[] arrKeyboardBounds = new Vector3[4];
            rtKeyboard.GetWorldCorners(arrKeyboardBounds);
            Vector3 vKeyboardSidePoint = (arrKeyboardBounds[1] + arrKeyboardBounds[2]) / 2;

            // Shifts the dialog by the gap between those edges, keeps its own x, lifts it 0.003
            // and takes the keyboard edge's z. Example: dialog y 1.0, field bottom 0.8, keyboard
            // top 0.5 gives y 0.703.
            Vector3 vNewPos = vDialogPosition + (vKeyboardSidePoint - vLastSizePoint);
            vNewPos.x = vDialogPosition.x;
            vNewPos.y += 0.003f;
            vNewPos.z = vKeyboardSidePoint.z;

            // Set the new position.
            this.m_oParentDialog.gameObject.transform.position = vNewPos;
            // Matching the keyboard's rotation keeps the dialog parallel to it.
            this.m_oParentDialog.gameObject.transform.rotation = this.transform.rotation;
        }
        catch (System.Exception ex) {
            // Before Launch binds a field and a dialog the lookups above throw; the error is
            // logged and the frame skipped.
            Result.LogException(ex);
        }
    }

    protected virtual void _OnKeyPressed(Button oButton) {
        VirtualKeyboardKey oKey = oButton.GetComponent<VirtualKeyboardKey>();
        if (oKey == null) {
            Debug.LogError("Not a virtual key.");
            return;
        }

        switch (oKey.m_nKeyType) {
        case VirtualKeyType.Key:
            // Character can be updated to whatever is stored in the oKey object. (DYNAMIC OR STATIC KEY);
            this.m_oInput._ProcessVirtualKey(oKey);
            // Shift applies to one character, then drops back and refreshes the key labels.
            this._ResetShiftKey();
            break;
        case VirtualKeyType.Backspace:
        case VirtualKeyType.Left:
        case VirtualKeyType.Right:
        case VirtualKeyType.Tab:
        case VirtualKeyType.Enter:
            this.m_oInput._ProcessVirtualKey(oKey);
            break;
        case VirtualKeyType.CapsLock:
            // Toggling goes through the property setter so every key label is refreshed.
            this.IsCapsLockPressed = !this.IsCapsLockPressed;
            break;
        case VirtualKeyType.Shift:
            this.IsShiftKeyPressed = !this.IsShiftKeyPressed;
            break;
        }
    }

    protected virtual void _ResetShiftKey() {
        // Reset the shift key after a key has been pressed.
        if (this.IsShiftKeyPressed) {
            this.IsShiftKeyPressed = false;
        }
    }

    public bool IsShiftKeyPressed {
        get {
            return this.m_bIsShiftKeyPressed;
        }
        set {
            this.m_bIsShiftKeyPressed = value;
            this._UpdateKeyStates();
        }
    }

    public bool IsCapsLockPressed {
        get {
            return this.m_bIsCapsLockPressed;
        }
        set {
            this.m_bIsCapsLockPressed = value;
            this._UpdateKeyStates();
        }
    }

    protected virtual void _UpdateKeyStates() {
        // Upper case letters vs lower case letters.
        // XOR Operation.
        bool bIsUpperCase = this.IsCapsLockPressed;
        // Shift flips the Caps Lock result: both on gives lower case, shift alone gives upper
        // case.
        if (this.IsShiftKeyPressed) {
            bIsUpperCase = !bIsUpperCase;
        }

        VirtualKeyboardKey[] arrKeys = this.GetComponentsInChildren<VirtualKeyboardKey>();
        foreach (VirtualKeyboardKey oKey in arrKeys) {
            oKey.Uppercase = bIsUpperCase;
            oKey.UpdateKeyState();
        }
    }

    public override void Update() {
        base.Update();
        this._CloseKeyboardIfBluetoothKeyboardDetected();
    }

    
    protected virtual void _CloseKeyboardIfBluetoothKeyboardDetected() {
        if (Input.anyKeyDown) {
            if (!string.IsNullOrEmpty(Input.inputString)) {
                // Clearing the static switch affects every keyboard, so later Launch calls fail
                // until it is set true again.
                m_bKeyboardEnabled = false;
                this.ClosePanel();
                this.m_oInput.ActivateInputField();
            }
        }
    }

    #endregion
}
