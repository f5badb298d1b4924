using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Attaching this component to a UI object will cause its text string to be translated, if there is a translated string available
/// In addition, it will add child components with the same capabilities to child objects
/// </summary>
public class StringTranslator : MonoBehaviour
{
    public const int MinFontSize = 15;

    private void Start()
    {
        // Translate Text components
        Text text = GetComponent<Text>();
        if (text != null)
        {
            // The text already on the component is the lookup key; untranslated text stays as it
            // is.
            string src = SM.T(text.text);

            text.text = src;

            if (!text.resizeTextForBestFit)
            {
                // If the user doesn't specify resizeTextForBestFit, we override that setting
                // We also remove horizontal overflow, so text gets resized
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.resizeTextForBestFit = true;
                // Allows shrinking to 15 at most; fonts already smaller than 15 never shrink below
                // their own size.
                text.resizeTextMinSize = Mathf.Min(text.fontSize, MinFontSize);
                text.resizeTextMaxSize = text.fontSize;
            }
        }

        // Translate TabControlSegmented Tool Tip
        TabItemBase tabItem = GetComponent<TabItemBase>();
        if (tabItem != null)
        {
            tabItem.ToolTipText = SM.T(tabItem.ToolTipText);
        }

        // Translate Tool Tip
        ToolTip toolTip = GetComponent<ToolTip>();
        if (toolTip != null)
        {
            toolTip.ToolTipText = SM.T(toolTip.ToolTipText);
        }

        // Translate ButtonController Text
        ButtonController buttonCtrl = GetComponent<ButtonController>();
        if (buttonCtrl != null)
        {
            buttonCtrl.text = SM.T(buttonCtrl.text);
        }

        // Translate Options in DropDownControl
        DropdownControl dropdown = GetComponent<DropdownControl>();
        if (dropdown != null)
        {
            for (int i = 0; i < dropdown.Options.Length; ++i)
            {
                // Options are replaced in place, so they are translated only once per Start call.
                dropdown.Options[i] = SM.T(dropdown.Options[i]);
            }
        }

        // Go through children and add StringTranslator components for them too
        AddToChildren();
    }      

    private void OnTransformChildrenChanged()
    {
        // Children added at runtime are picked up as well, and each new translator then recurses
        // into its own children.
        AddToChildren();
    }

    private void AddToChildren()
    {
        foreach (Transform child in transform)
        {
            GameObject go = child.gameObject;
            // Guards against duplicates, since this runs again whenever children change.
            if (go.GetComponent<StringTranslator>() == null)
                go.AddComponent<StringTranslator>();
        }
    }
}
