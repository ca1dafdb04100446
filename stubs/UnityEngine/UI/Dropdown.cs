// Stands in for Unity's legacy Dropdown: its options, the chosen value with onValueChanged, the caption it shows, and the option list a click opens.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Dropdown : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField]
            private string m_Text;

            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            public string text
            {
                get
                {
                    return m_Text;
                }
                set
                {
                    m_Text = value;
                }
            }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField]
        private RectTransform m_Template;

        [SerializeField]
        private Text m_CaptionText;

        [SerializeField]
        private int m_Value;

        [SerializeField]
        private List<OptionData> m_Options = new List<OptionData>();

        [SerializeField]
        private DropdownEvent m_OnValueChanged = new DropdownEvent();

        // The open option list, or null.
        private GameObject m_Dropdown;

        /// <summary>
        /// The hidden template of the option list.
        /// </summary>
        public RectTransform template
        {
            get
            {
                return m_Template;
            }
            set
            {
                m_Template = value;
            }
        }

        /// <summary>
        /// The Text that shows the chosen option.
        /// </summary>
        public Text captionText
        {
            get
            {
                return m_CaptionText;
            }
            set
            {
                m_CaptionText = value;
                RefreshShownValue();
            }
        }

        public List<OptionData> options
        {
            get
            {
                return m_Options;
            }
            set
            {
                m_Options = value;
                RefreshShownValue();
            }
        }

        public DropdownEvent onValueChanged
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

        /// <summary>
        /// Setting another index raises onValueChanged; with no options the value stays as it is.
        /// </summary>
        public int value
        {
            get
            {
                return m_Value;
            }
            set
            {
                Set(value);
            }
        }

        private void Set(int value)
        {
            if (value == m_Value || options.Count == 0)
            {
                return;
            }

            m_Value = Math.Clamp(value, 0, options.Count - 1);
            RefreshShownValue();
            m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            if (m_CaptionText == null)
            {
                return;
            }

            OptionData data = null;
            if (options.Count > 0 && m_Value >= 0)
            {
                data = options[Math.Clamp(m_Value, 0, options.Count - 1)];
            }
            m_CaptionText.text = data != null && data.text != null ? data.text : "";
        }

        public void AddOptions(List<OptionData> options)
        {
            this.options.AddRange(options);
            RefreshShownValue();
        }

        public void AddOptions(List<string> options)
        {
            for (int i = 0; i < options.Count; i++)
            {
                this.options.Add(new OptionData(options[i]));
            }
            RefreshShownValue();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            Show();
        }

        /// <summary>
        /// Opens the option list as Unity does: a copy of the template, named "Dropdown List", beside
        /// it with the Canvas the template is given, holding one copy of the template's item (its
        /// Toggle and label) per option, the chosen one on; the item template stays in it, hidden.
        /// Picking an item chooses its option and closes the list.
        /// </summary>
        public void Show()
        {
            if (!IsActive() || !IsInteractable() || m_Dropdown != null || m_Template == null)
            {
                return;
            }
            if (m_Template.GetComponent<Canvas>() == null)
            {
                m_Template.gameObject.AddComponent<Canvas>();
            }
            m_Dropdown = Instantiate(m_Template.gameObject, m_Template.parent, false);
            m_Dropdown.name = "Dropdown List";
            m_Dropdown.SetActive(true);
            Toggle itemTemplate = m_Dropdown.GetComponentInChildren<Toggle>(true);
            if (itemTemplate == null)
            {
                return;
            }
            itemTemplate.gameObject.SetActive(true);
            List<Toggle> items = new List<Toggle>();
            for (int i = 0; i < options.Count; i++)
            {
                Toggle item = Instantiate(itemTemplate.gameObject, itemTemplate.transform.parent, false).GetComponent<Toggle>();
                item.name = "Item " + i + ": " + (options[i].text ?? "");
                Text label = item.GetComponentInChildren<Text>(true);
                if (label != null)
                {
                    label.text = options[i].text ?? "";
                }
                item.SetIsOnWithoutNotify(i == m_Value);
                items.Add(item);
                item.onValueChanged.AddListener(isOn => OnSelectItem(items, item));
            }
            itemTemplate.gameObject.SetActive(false);
        }

        public void Hide()
        {
            if (m_Dropdown != null)
            {
                Destroy(m_Dropdown);
                m_Dropdown = null;
            }
        }

        private void OnSelectItem(List<Toggle> items, Toggle toggle)
        {
            if (!toggle.isOn)
            {
                toggle.isOn = true;
            }
            value = items.IndexOf(toggle);
            Hide();
        }

        public void ClearOptions()
        {
            options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }
    }
}
