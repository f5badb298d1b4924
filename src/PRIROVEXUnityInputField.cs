using UnityEngine.UI;

/// <summary>
/// The input field PRIROVEXInputField builds on: Unity's InputField (focus, typed keys, label).
/// </summary>
public class PRIROVEXUnityInputField : InputField
{
}
