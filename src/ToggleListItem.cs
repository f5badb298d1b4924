/*
 * Shows a labelled checkbox and reports its label and state through CheckEvent.
 */
using System;
using UnityEngine;
using UI = UnityEngine.UI;

public class ToggleListItem : MonoBehaviour
{
    public UI.Toggle CheckBox;
    public UI.Text CheckBoxLabel;

    public event Action<string, bool> CheckEvent;

	// Use this for initialization
	void Start() 
    {
	}
	
	// Update is called once per frame
	void Update () 
    {
	}
	
    /// <summary>
    /// The label text set here is also what OnCheck later reports.
    /// </summary>
    public void SetLabelCheck(string label, bool check)
    {
        CheckBox.isOn = check;
        CheckBoxLabel.text = label;
    }

    public void OnCheck()
    {
        // Sends the current label text and isOn value, and does nothing when no handler is
        // attached.
        if (CheckEvent != null) CheckEvent(CheckBoxLabel.text, CheckBox.isOn);
    }
}
