/*
 * One dropdown row: a label, a button and a check-mark object whose visibility marks selection.
 */
using UnityEngine;
using UnityEngine.UI;

public partial class DropdownOptionItem : MonoBehaviour
{
    public Text LabelText;

    public Button ItemButton;

    public GameObject Check;

    public bool IsChecked {
        get { return Check != null && Check.activeInHierarchy; }
        set { if (Check != null) Check.SetActive(value); }
    }
}
