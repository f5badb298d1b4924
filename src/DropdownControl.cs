/*
 * Runs a dropdown: a label shows the chosen option, and a panel is filled with copies of a
 * template row when it opens. ShowDropdown throws away the rows from its last run, copies
 * OptionTemplate once per option, stacks the copies downward and links each button to
 * OnItemSelected with that row's index. Picking a row moves the check mark, stores the index, and
 * SetDropboxText updates the label and raises DropdownChangedEvent. ShowDropdown needs
 * OptionPanelContent, which Start fills in from OptionPanel when it is unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public partial class DropdownControl : MonoBehaviour
{
        public delegate void DropdownChanged(int newIndex, string newOption);

    /// <summary>
    /// Raised on every SetDropboxText call, including from Start and SetCurrentSelection, not only
    /// when the user clicks.
    /// </summary>
    public event DropdownChanged DropdownChangedEvent;

        public Text LabelText;
        public string[] Options = new string[0];
        public DropdownOptionItem OptionTemplate;
        /// <summary>
        /// Index into Options, where -1 means nothing is chosen; any value outside Options gives an
        /// empty label.
        /// </summary>
        public int CurrentSelection = -1;
        public bool VariableHeight = true;
        /// <summary>
        /// When true, the panel opens in Start and stays open after a pick.
        /// </summary>
        public bool KeepVisible;
        public GameObject OptionPanel;
        public GameObject OptionPanelContent;

        /// <summary>
        /// Rows built by the last ShowDropdown, in the order they were made.
        /// </summary>
        private List<DropdownOptionItem> _oldObjects = new List<DropdownOptionItem>();

        // Use this for initialization
        void Start ()
        {
                // Fall back to the panel itself when no content object is set
            if (OptionPanelContent == null)
            {
                OptionPanelContent = OptionPanel;
            }
            
            SetDropboxText();

            if (KeepVisible)
            {
                ShowDropdown();
            }
        }

    /// <summary>
    /// No range check and no change to check marks on rows already shown, though the label and
    /// event still update.
    /// </summary>
    public void SetCurrentSelection(int val)
    {
        CurrentSelection = val;
        SetDropboxText();
    }

        private void SetDropboxText()
        {
        string dropboxText;
            // An index outside Options gives an empty label instead of throwing.
            if (CurrentSelection >= 0 && CurrentSelection < Options.Length)
            {
            dropboxText = Options[CurrentSelection];
            LabelText.text = dropboxText;
            }
            else
            {
            dropboxText = string.Empty;
            LabelText.text = dropboxText;
            }

            if (DropdownChangedEvent != null)
            {
            DropdownChangedEvent(CurrentSelection, LabelText.text);
        }
    }

        public void CloseDropdown()
        {
            OptionPanel.SetActive(false);
        }

        public void OnClickDropdown()
        {
            if (OptionPanel.activeInHierarchy)
            {
                CloseDropdown();
            }
            else
            {
                ShowDropdown();
            }
        }

        public void ShowDropdown()
        {
            OptionPanel.SetActive(true);

            // Clears rows from an earlier opening so repeated opens don't pile up copies.
            foreach (var optionItem in _oldObjects)
            {
                Destroy(optionItem.gameObject);
            }
            _oldObjects.Clear();

            // Do stuff with options
            float nextPosition = 0f;
            float heightSum = 0f;

            float spacerAmount = 5f;

            for (int i = 0; i < Options.Length; i++)
            {
                var optionText = Options[i];

                // Instantiate a new dropdown item
                var obj = Instantiate(OptionTemplate.gameObject);
                obj.SetActive(true);
                var optionItem = obj.GetComponent<DropdownOptionItem>();
                var objText = optionItem.LabelText;
                // A template without a label is dropped, so that option gets no row.
                if (objText == null)
                {
                    Destroy(obj);
                    continue;
                }

                // A new copy on each pass, so each listener keeps its own index.
                var idx = i;
                optionItem.IsChecked = (idx == CurrentSelection);
                // This index thing is a hack around variable capture of i in closure
                optionItem.ItemButton.onClick.AddListener(() => { OnItemSelected(idx); });

                objText.text = optionText;

                _oldObjects.Add(optionItem);

                // Then set it in the dropdown's _optionPanelContent, at the correct position
                obj.transform.SetParent(OptionPanelContent.transform, false);
                var trans = obj.transform as RectTransform;

                // Only the first row sees zero, so it goes half its height plus the spacer below
                // the anchor. With rows 30 tall: positions -20, -50, -80 and heightSum 10 + 90 =
                // 100.
                if (nextPosition == 0f)
                {
                    nextPosition = -trans.sizeDelta.y / 2f - spacerAmount;
                    heightSum += spacerAmount * 2;
                }

                trans.anchoredPosition = new Vector3(0f, nextPosition);

                heightSum += trans.sizeDelta.y;
                nextPosition -= trans.sizeDelta.y;
            }

            // Resize the drop-down panel to make borders not look weird (if that hasn't been
            // disabled, like it is in the settings menu)
            if (VariableHeight)
            {
                var rect = OptionPanelContent.transform as RectTransform;
                // Keeps the width and sets the height to the summed row heights plus spacers.
                rect.sizeDelta = new Vector2(rect.sizeDelta.x, heightSum);
            }
        }

        private void OnItemSelected(int idx)
        {
            if (!KeepVisible)
            {
                OptionPanel.SetActive(false);
            }

            // Unchecks the old row only if its index is within the built rows.
            if (CurrentSelection >= 0 && CurrentSelection < _oldObjects.Count)
            {
                _oldObjects[CurrentSelection].IsChecked = false;
            }
            _oldObjects[idx].IsChecked = true;

            CurrentSelection = idx;
            SetDropboxText();
        }
    }
