// Stands in for Unity's Scrollbar: a scroll position and handle size, raising onValueChanged.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Scrollbar : Selectable
    {
        [Serializable]
        public class ScrollEvent : UnityEvent<float>
        {
        }

        [Range(0f, 1f)]
        [SerializeField]
        private float m_Value;

        [Range(0f, 1f)]
        [SerializeField]
        private float m_Size = 0.2f;

        [SerializeField]
        private ScrollEvent m_OnValueChanged = new ScrollEvent();

        /// <summary>
        /// Not clamped, as in Unity: a ScrollRect may push it past the ends.
        /// </summary>
        public float value
        {
            get
            {
                return m_Value;
            }
            set
            {
                Set(value, true);
            }
        }

        public float size
        {
            get
            {
                return m_Size;
            }
            set
            {
                m_Size = Mathf.Clamp01(value);
            }
        }

        public ScrollEvent onValueChanged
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

        private void Set(float input, bool sendCallback)
        {
            float currentValue = m_Value;
            // Unity also moves the handle before the callback; this stub has no handle, so only
            // the value and the event change.
            m_Value = input;
            if (currentValue == m_Value)
            {
                return;
            }
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(m_Value);
            }
        }
    }
}
