// Stands in for Unity's legacy InputField: its text, and focus taken when selected or pressed.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Selecting or pressing the field focuses it; losing the selection ends the edit. Typed
    /// characters are not read: callers set text.
    /// </summary>
    public class InputField : Selectable
    {
        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        [SerializeField]
        private LineType m_LineType = LineType.SingleLine;

        [SerializeField]
        protected string m_Text = string.Empty;

        private bool m_AllowInput;

        public string text
        {
            get
            {
                return m_Text;
            }
            set
            {
                string newText = value ?? "";
                if (m_LineType == LineType.SingleLine)
                {
                    newText = newText.Replace("\n", "").Replace("\r", "");
                }
                // Unity also applies the character limit and validation and raises onValueChanged
                // on a change; this stub only strips line breaks.
                m_Text = newText;
            }
        }

        public bool isFocused
        {
            get
            {
                return m_AllowInput;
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

        protected override void OnDisable()
        {
            m_AllowInput = false;
            base.OnDisable();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (IsActive() && IsInteractable())
            {
                // Unity grants focus on its next update after selection; this stub grants it at
                // once.
                m_AllowInput = true;
            }
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            m_AllowInput = false;
            base.OnDeselect(eventData);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable())
            {
                return;
            }
            EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            base.OnPointerDown(eventData);
        }
    }
}
