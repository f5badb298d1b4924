using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows the legal details and the licences of the third-party software the application uses
/// (the text asset Resources/Legal).
/// </summary>
public class LegalTabItem : ToolBase
{
    public Text LegalText;

    void Start()
    {
        TextAsset legal = Resources.Load<TextAsset>("Legal");
        LegalText.text = legal != null ? legal.text : string.Empty;
    }
}
