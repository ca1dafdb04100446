// Stands in for TextMeshPro's TMP_Dropdown: its options, the chosen value with onValueChanged, and the caption text, image and placeholder it shows.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// No option list ever opens here, since this stub handles no click or submit, and a choice
    /// comes only from setting value in code; TMP_Dropdown shows a list built from its template and
    /// sets the value when an item is picked.
    /// </summary>
    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            [SerializeField]
            private string m_Text;

            [SerializeField]
            private Sprite m_Image;

            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            public OptionData(string text, Sprite image)
            {
                this.text = text;
                this.image = image;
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

            public Sprite image
            {
                get
                {
                    return m_Image;
                }
                set
                {
                    m_Image = value;
                }
            }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField]
        private TMP_Text m_CaptionText;

        [SerializeField]
        private Image m_CaptionImage;

        [SerializeField]
        private Graphic m_Placeholder;

        [SerializeField]
        private int m_Value;

        [SerializeField]
        private List<OptionData> m_Options = new List<OptionData>();

        [SerializeField]
        private DropdownEvent m_OnValueChanged = new DropdownEvent();

        /// <summary>
        /// The text that shows the chosen option.
        /// </summary>
        public TMP_Text captionText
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

        /// <summary>
        /// The Image that shows the chosen option's image.
        /// </summary>
        public Image captionImage
        {
            get
            {
                return m_CaptionImage;
            }
            set
            {
                m_CaptionImage = value;
                RefreshShownValue();
            }
        }

        /// <summary>
        /// Shown while nothing is chosen; with one, the value can be -1 (nothing chosen).
        /// </summary>
        public Graphic placeholder
        {
            get
            {
                return m_Placeholder;
            }
            set
            {
                m_Placeholder = value;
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

        /// <summary>
        /// This stub has no SetValueWithoutNotify, so every change through value raises
        /// onValueChanged, while TMP_Dropdown also offers a silent setter.
        /// </summary>
        private void Set(int value)
        {
            if (value == m_Value || options.Count == 0)
            {
                return;
            }

            m_Value = Math.Clamp(value, m_Placeholder != null ? -1 : 0, options.Count - 1);
            RefreshShownValue();
            m_OnValueChanged.Invoke(m_Value);
        }

        public void RefreshShownValue()
        {
            OptionData data = null;
            if (options.Count > 0 && m_Value >= 0)
            {
                data = options[Math.Clamp(m_Value, 0, options.Count - 1)];
            }

            if (m_CaptionText != null)
            {
                m_CaptionText.text = data != null && data.text != null ? data.text : "";
            }
            if (m_CaptionImage != null)
            {
                m_CaptionImage.sprite = data != null ? data.image : null;
                m_CaptionImage.enabled = m_CaptionImage.sprite != null;
            }
            if (m_Placeholder != null)
            {
                m_Placeholder.enabled = options.Count == 0 || m_Value == -1;
            }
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

        public void ClearOptions()
        {
            options.Clear();
            m_Value = m_Placeholder != null ? -1 : 0;
            RefreshShownValue();
        }
    }
}
