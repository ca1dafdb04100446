// Stands in for Unity's Slider: a value kept between minValue and maxValue, placing the fill and handle anchors.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    /// <summary>
    /// Only code changes the value here: there is no direction, wholeNumbers, dragging or key
    /// handling, unlike Unity's Slider, which also rounds to whole numbers, follows its direction
    /// and moves with pointer drags and arrow keys.
    /// </summary>
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField]
        private SliderEvent m_OnValueChanged = new SliderEvent();

        [SerializeField]
        private RectTransform m_FillRect;

        [SerializeField]
        private RectTransform m_HandleRect;

        [SerializeField]
        private float m_MinValue = 0;

        [SerializeField]
        private float m_MaxValue = 1;

        [SerializeField]
        protected float m_Value;

        public RectTransform fillRect
        {
            get
            {
                return m_FillRect;
            }
            set
            {
                m_FillRect = value;
                UpdateVisuals();
            }
        }

        public RectTransform handleRect
        {
            get
            {
                return m_HandleRect;
            }
            set
            {
                m_HandleRect = value;
                UpdateVisuals();
            }
        }

        public float minValue
        {
            get
            {
                return m_MinValue;
            }
            set
            {
                if (m_MinValue == value)
                {
                    return;
                }
                m_MinValue = value;
                Set(m_Value);
                UpdateVisuals();
            }
        }

        public float maxValue
        {
            get
            {
                return m_MaxValue;
            }
            set
            {
                if (m_MaxValue == value)
                {
                    return;
                }
                m_MaxValue = value;
                Set(m_Value);
                UpdateVisuals();
            }
        }

        public virtual float value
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

        // Raised when value changes (a min/max change that clamps it too), not by SetValueWithoutNotify.
        public SliderEvent onValueChanged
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

        public virtual void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private float NormalizedValue
        {
            get
            {
                if (Mathf.Abs(maxValue - minValue) < 1e-6f)
                {
                    return 0;
                }
                return Mathf.InverseLerp(minValue, maxValue, value);
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Set(m_Value, false);
            UpdateVisuals();
        }

        private void Set(float input, bool sendCallback = true)
        {
            float newValue = Mathf.Clamp(input, minValue, maxValue);
            if (m_Value == newValue)
            {
                return;
            }

            m_Value = newValue;
            UpdateVisuals();
            if (sendCallback)
            {
                m_OnValueChanged.Invoke(newValue);
            }
        }

        // Left to right: the fill's anchors span 0..value, a filled fill Image takes the value as
        // fillAmount, and the handle's anchors sit at the value.
        private void UpdateVisuals()
        {
            if (m_FillRect != null && m_FillRect.parent is RectTransform)
            {
                Image fillImage = m_FillRect.GetComponent<Image>();
                Vector2 anchorMax = new Vector2(1f, 1f);
                if (fillImage != null && fillImage.type == Image.Type.Filled)
                {
                    fillImage.fillAmount = NormalizedValue;
                }
                else
                {
                    anchorMax.x = NormalizedValue;
                }
                m_FillRect.anchorMin = Vector2.zero;
                m_FillRect.anchorMax = anchorMax;
            }

            if (m_HandleRect != null && m_HandleRect.parent is RectTransform)
            {
                Vector2 anchorMin = Vector2.zero;
                Vector2 anchorMax = new Vector2(1f, 1f);
                anchorMin.x = anchorMax.x = NormalizedValue;
                m_HandleRect.anchorMin = anchorMin;
                m_HandleRect.anchorMax = anchorMax;
            }
        }
    }
}
