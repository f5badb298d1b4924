using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Input field that takes the keys of the legacy VirtualKeyboard.
/// </summary>
public class InputFieldEx : InputField
{
    /// <summary>
    /// Applies a virtual key to the text as the matching keyboard event; Enter ends the edit.
    /// </summary>
    public void ProcessVirtualKey(VirtualKeyboardKey oKey)
    {
        Event keyEvent;
        switch (oKey.m_nKeyType)
        {
            case VirtualKeyType.Key:
                keyEvent = Event.KeyboardEvent(oKey.GetDisplayCharacter().ToString());
                break;
            case VirtualKeyType.Backspace:
                keyEvent = Event.KeyboardEvent("backspace");
                break;
            case VirtualKeyType.Left:
                keyEvent = Event.KeyboardEvent("left");
                break;
            case VirtualKeyType.Right:
                keyEvent = Event.KeyboardEvent("right");
                break;
            case VirtualKeyType.Tab:
                keyEvent = Event.KeyboardEvent("tab");
                break;
            case VirtualKeyType.Enter:
                DeactivateInputField();
                return;
            default:
                return;
        }
        ProcessEvent(keyEvent);
        UpdateLabel();
    }
}
