// Stands in for TextMeshPro's TMP_InputField: its text with onValueChanged, focus with onSelect/onEndEdit, and Enter with onSubmit.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Selecting the field focuses it (onSelect); losing the selection, or Enter on a single-line
    /// field, ends the edit (onEndEdit, after onSubmit for Enter). Escape ends it restoring the text
    /// it had when focused. Typed characters are not read: callers set text.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        [SerializeField]
        protected TMP_Text m_TextComponent;

        [SerializeField]
        protected Graphic m_Placeholder;

        [SerializeField]
        private LineType m_LineType = LineType.SingleLine;

        [SerializeField]
        private int m_CharacterLimit;

        [SerializeField]
        protected string m_Text = string.Empty;

        [SerializeField]
        private SubmitEvent m_OnEndEdit = new SubmitEvent();

        [SerializeField]
        private SubmitEvent m_OnSubmit = new SubmitEvent();

        [SerializeField]
        private SelectionEvent m_OnSelect = new SelectionEvent();

        [SerializeField]
        private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        private bool m_AllowInput;
        private string m_OriginalText = "";

        public string text
        {
            get
            {
                return m_Text;
            }
            set
            {
                SetText(value, true);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        public bool isFocused
        {
            get
            {
                return m_AllowInput;
            }
        }

        public TMP_Text textComponent
        {
            get
            {
                return m_TextComponent;
            }
            set
            {
                m_TextComponent = value;
                UpdateLabel();
            }
        }

        public Graphic placeholder
        {
            get
            {
                return m_Placeholder;
            }
            set
            {
                m_Placeholder = value;
                UpdateLabel();
            }
        }

        public LineType lineType
        {
            get
            {
                return m_LineType;
            }
            set
            {
                m_LineType = value;
            }
        }

        /// <summary>
        /// The most characters the text may hold; 0 for no limit.
        /// </summary>
        public int characterLimit
        {
            get
            {
                return m_CharacterLimit;
            }
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit)
                {
                    SetText(m_Text.Substring(0, m_CharacterLimit), true);
                }
            }
        }

        public OnChangeEvent onValueChanged
        {
            get
            {
                return m_OnValueChanged;
            }
            set
            {
                m_OnValueChanged = value;
            }
        }

        public SubmitEvent onEndEdit
        {
            get
            {
                return m_OnEndEdit;
            }
            set
            {
                m_OnEndEdit = value;
            }
        }

        public SubmitEvent onSubmit
        {
            get
            {
                return m_OnSubmit;
            }
            set
            {
                m_OnSubmit = value;
            }
        }

        public SelectionEvent onSelect
        {
            get
            {
                return m_OnSelect;
            }
            set
            {
                m_OnSelect = value;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Text == null)
            {
                m_Text = string.Empty;
            }
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }

        /// <summary>
        /// No content type or character validation runs here, only the null, line and limit rules
        /// below; TMP_InputField also filters each character by its validation setting.
        /// </summary>
        private void SetText(string value, bool sendCallback)
        {
            if (text == value)
            {
                return;
            }

            if (value == null)
            {
                value = "";
            }
            value = value.Replace("\0", string.Empty);
            if (m_LineType == LineType.SingleLine)
            {
                value = value.Replace("\n", "").Replace("\t", "");
            }
            m_Text = m_CharacterLimit > 0 && value.Length > m_CharacterLimit ? value.Substring(0, m_CharacterLimit) : value;

            if (sendCallback)
            {
                m_OnValueChanged.Invoke(m_Text);
            }
            UpdateLabel();
        }

        // The text component shows the text; the placeholder shows only while the text is empty.
        private void UpdateLabel()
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

        /// <summary>
        /// Private in this stub, so focus comes only through OnSelect; TMP_InputField makes
        /// ActivateInputField and DeactivateInputField public so code can focus or release the
        /// field.
        /// </summary>
        private void ActivateInputField()
        {
            if (m_AllowInput || !IsActive() || !IsInteractable())
            {
                return;
            }
            m_AllowInput = true;
            m_OriginalText = m_Text;
        }

        private void DeactivateInputField()
        {
            if (!m_AllowInput)
            {
                return;
            }
            m_AllowInput = false;
            UpdateLabel();
            if (IsInteractable())
            {
                m_OnEndEdit.Invoke(m_Text);
            }
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            m_OnSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        /// <summary>
        /// Keys come from the Input class in LateUpdate, and only Escape, Return and KeypadEnter
        /// act; TMP_InputField reads key events in OnUpdateSelected while selected, and there they
        /// also edit the text, move the caret and select.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (!m_AllowInput)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                SetText(m_OriginalText, true);
                DeactivateInputField();
                return;
            }

            if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) && m_LineType != LineType.MultiLineNewline)
            {
                m_OnSubmit.Invoke(m_Text);
                DeactivateInputField();
            }
        }
    }
}
