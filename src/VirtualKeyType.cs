/// <summary>
/// What a virtual keyboard key does: type its character, edit, move the caret or change case.
/// </summary>
public enum VirtualKeyType
{
    Key,
    Backspace,
    Left,
    Right,
    Tab,
    Enter,
    CapsLock,
    Shift
}
