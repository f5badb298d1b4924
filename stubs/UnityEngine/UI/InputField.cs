// Stand-in for UnityEngine.UI.InputField (no Unity here): the text with its character limit,
// onValueChanged on each change, focus by a click or by being selected, typing through keyboard
// events (ProcessEvent, or Input's typed characters and editing keys while focused and selected),
// and onEndEdit when the field loses focus (Return, deselection, ending the edit). The label Text
// shows the text; the placeholder shows while it is empty. No caret or selection is drawn. With
// nothing wired, label and placeholder are the editor's default children, made on first use.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler, IUpdateSelectedHandler
    {
        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        protected enum EditState
        {
            Continue,
            Finish
        }

        static readonly KeyCode[] s_EditKeys = { KeyCode.Backspace, KeyCode.Delete, KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.Return, KeyCode.KeypadEnter, KeyCode.Escape };

        [SerializeField]
        protected Text m_TextComponent;

        [SerializeField]
        protected Graphic m_Placeholder;

        [SerializeField]
        int m_CharacterLimit;

        [SerializeField]
        SubmitEvent m_OnEndEdit = new SubmitEvent();

        [SerializeField]
        OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        [SerializeField]
        protected string m_Text = string.Empty;

        bool m_AllowInput;
        bool m_WasCanceled;
        string m_OriginalText = string.Empty;
        int m_Caret;

        protected InputField()
        {
        }

        /// <summary>Setting it cuts the text to the character limit and raises onValueChanged on a change.</summary>
        public string text
        {
            get { return m_Text; }
            set
            {
                string kept = value ?? string.Empty;
                if (m_CharacterLimit > 0 && kept.Length > m_CharacterLimit)
                {
                    kept = kept.Substring(0, m_CharacterLimit);
                }
                if (m_Text == kept)
                {
                    return;
                }
                m_Text = kept;
                m_Caret = m_AllowInput ? Math.Min(m_Caret, m_Text.Length) : m_Text.Length;
                Changed();
            }
        }

        /// <summary>The label; with nothing wired, the editor's default "Text" child.</summary>
        public Text textComponent
        {
            get
            {
                if (m_TextComponent == null)
                {
                    m_TextComponent = UIDefaults.Child<Text>(transform, "Text");
                    UpdateLabel();
                }
                return m_TextComponent;
            }
            set
            {
                m_TextComponent = value;
                UpdateLabel();
            }
        }

        /// <summary>Shown while the text is empty; with nothing wired, the editor's default "Placeholder" Text child.</summary>
        public Graphic placeholder
        {
            get
            {
                if (m_Placeholder == null)
                {
                    Text shown = UIDefaults.Child<Text>(transform, "Placeholder");
                    shown.text = "Enter text...";
                    shown.fontStyle = FontStyle.Italic;
                    m_Placeholder = shown;
                    UpdateLabel();
                }
                return m_Placeholder;
            }
            set
            {
                m_Placeholder = value;
                UpdateLabel();
            }
        }

        /// <summary>0 means no limit; a smaller limit cuts the current text.</summary>
        public int characterLimit
        {
            get { return m_CharacterLimit; }
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                text = m_Text;
            }
        }

        public SubmitEvent onEndEdit
        {
            get { return m_OnEndEdit; }
            set { m_OnEndEdit = value; }
        }

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>True while the field takes typed input (after ActivateInputField).</summary>
        public bool isFocused
        {
            get { return m_AllowInput; }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        /// <summary>Gives the field focus (when active and interactable), with the caret at the end.</summary>
        public void ActivateInputField()
        {
            if (m_AllowInput || !IsActive() || !IsInteractable())
            {
                return;
            }
            m_AllowInput = true;
            m_WasCanceled = false;
            m_OriginalText = m_Text;
            m_Caret = m_Text.Length;
        }

        /// <summary>Takes the focus away and raises onEndEdit (Escape restores the text first).</summary>
        public void DeactivateInputField()
        {
            if (!m_AllowInput)
            {
                return;
            }
            m_AllowInput = false;
            if (m_WasCanceled)
            {
                text = m_OriginalText;
            }
            m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        /// <summary>A left click focuses the field.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            ActivateInputField();
        }

        /// <summary>
        /// Each frame while focused and selected: the characters typed (backspace '\b', return '\n'
        /// or '\r') and the editing keys pressed; Return or Escape ends the edit.
        /// </summary>
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!m_AllowInput)
            {
                return;
            }
            string typed = Input.inputString ?? string.Empty;
            bool finish = false;
            foreach (char c in typed)
            {
                string key = c == '\b' ? "backspace" : c == '\n' || c == '\r' ? "return" : c.ToString();
                if (KeyPressed(Event.KeyboardEvent(key)) == EditState.Finish)
                {
                    finish = true;
                    break;
                }
            }
            foreach (KeyCode key in s_EditKeys)
            {
                if (finish || !Input.GetKeyDown(key))
                {
                    continue;
                }
                bool typedToo = key == KeyCode.Backspace ? typed.IndexOf('\b') >= 0
                    : (key == KeyCode.Return || key == KeyCode.KeypadEnter) && (typed.IndexOf('\n') >= 0 || typed.IndexOf('\r') >= 0);
                if (!typedToo && KeyPressed(new Event { type = EventType.KeyDown, keyCode = key }) == EditState.Finish)
                {
                    finish = true;
                }
            }
            if (finish)
            {
                DeactivateInputField();
            }
            if (eventData != null)
            {
                eventData.Use();
            }
        }

        /// <summary>Applies one keyboard event to the text; ending the edit is left to the caller.</summary>
        public void ProcessEvent(Event e)
        {
            KeyPressed(e);
        }

        protected EditState KeyPressed(Event evt)
        {
            if (evt == null || evt.type != EventType.KeyDown)
            {
                return EditState.Continue;
            }
            switch (evt.keyCode)
            {
                case KeyCode.Backspace:
                    if (m_Caret > 0)
                    {
                        m_Caret--;
                        m_Text = m_Text.Remove(m_Caret, 1);
                        Changed();
                    }
                    return EditState.Continue;
                case KeyCode.Delete:
                    if (m_Caret < m_Text.Length)
                    {
                        m_Text = m_Text.Remove(m_Caret, 1);
                        Changed();
                    }
                    return EditState.Continue;
                case KeyCode.LeftArrow:
                    m_Caret = Math.Max(0, m_Caret - 1);
                    return EditState.Continue;
                case KeyCode.RightArrow:
                    m_Caret = Math.Min(m_Text.Length, m_Caret + 1);
                    return EditState.Continue;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    return EditState.Finish;
                case KeyCode.Escape:
                    m_WasCanceled = true;
                    return EditState.Finish;
            }
            char c = evt.character;
            if (c != '\0' && c != '\t' && c != '\r' && c != '\n')
            {
                Append(c);
            }
            return EditState.Continue;
        }

        /// <summary>Inserts a typed character at the caret, within the character limit.</summary>
        protected virtual void Append(char input)
        {
            if (m_CharacterLimit > 0 && m_Text.Length >= m_CharacterLimit)
            {
                return;
            }
            m_Caret = Math.Min(m_Caret, m_Text.Length);
            m_Text = m_Text.Insert(m_Caret, input.ToString());
            m_Caret++;
            Changed();
        }

        void Changed()
        {
            UpdateLabel();
            m_OnValueChanged.Invoke(m_Text);
        }

        /// <summary>Shows the text in the label and the placeholder while the text is empty.</summary>
        protected void UpdateLabel()
        {
            if (m_TextComponent != null)
            {
                m_TextComponent.text = m_Text;
            }
            if (m_Placeholder != null)
            {
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
            }
        }
    }
}
