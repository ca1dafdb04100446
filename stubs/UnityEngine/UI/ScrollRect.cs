// Stands in for Unity's ScrollRect: moves its content by drag and scroll within the view, kept in step with its scrollbars.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Movement is clamped to the content's edges (no elastic overshoot or inertia, which are only
    /// seen while drawing).
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        [SerializeField]
        private RectTransform m_Content;

        [SerializeField]
        private bool m_Horizontal = true;

        [SerializeField]
        private bool m_Vertical = true;

        [SerializeField]
        private float m_ScrollSensitivity = 1.0f;

        [SerializeField]
        private Scrollbar m_HorizontalScrollbar;

        [SerializeField]
        private Scrollbar m_VerticalScrollbar;

        private Vector2 m_PointerStartLocalCursor = Vector2.zero;
        private Vector2 m_ContentStartPosition = Vector2.zero;
        private bool m_Dragging;

        // Content and view edges in the view's local space.
        private Vector2 m_ContentMin;
        private Vector2 m_ContentMax;
        private Vector2 m_ViewMin;
        private Vector2 m_ViewMax;

        private Vector2 m_PrevPosition = Vector2.zero;
        private Vector2 m_PrevContentMin;
        private Vector2 m_PrevContentMax;
        private Vector2 m_PrevViewMin;
        private Vector2 m_PrevViewMax;

        public RectTransform content
        {
            get
            {
                return m_Content;
            }
            set
            {
                m_Content = value;
            }
        }

        public bool horizontal
        {
            get
            {
                return m_Horizontal;
            }
            set
            {
                m_Horizontal = value;
            }
        }

        public Scrollbar horizontalScrollbar
        {
            get
            {
                return m_HorizontalScrollbar;
            }
            set
            {
                if (m_HorizontalScrollbar)
                {
                    m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
                }
                m_HorizontalScrollbar = value;
                if (m_HorizontalScrollbar && IsActive())
                {
                    m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
                }
            }
        }

        public Scrollbar verticalScrollbar
        {
            get
            {
                return m_VerticalScrollbar;
            }
            set
            {
                if (m_VerticalScrollbar)
                {
                    m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                }
                m_VerticalScrollbar = value;
                if (m_VerticalScrollbar && IsActive())
                {
                    m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
                }
            }
        }

        /// <summary>
        /// 0 at the bottom of the content, 1 at the top.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get
            {
                return GetNormalizedPosition(1);
            }
            set
            {
                SetNormalizedPosition(value, 1);
            }
        }

        // The ScrollRect's own rect is the view.
        private RectTransform ViewRect
        {
            get
            {
                // Unity uses the viewport rect when one is set and falls back to its own only
                // without one; here the view is always this rect.
                return (RectTransform)transform;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_HorizontalScrollbar)
            {
                m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
                m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            }
            if (m_VerticalScrollbar)
            {
                m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        protected override void OnDisable()
        {
            if (m_HorizontalScrollbar)
            {
                m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
            }
            if (m_VerticalScrollbar)
            {
                m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
            }
            m_Dragging = false;
            base.OnDisable();
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null)
            {
                return;
            }

            UpdateBounds();
            Vector2 delta = data.scrollDelta;
            // Down is positive for scroll events, while in UI system up is positive.
            delta.y *= -1;
            if (m_Vertical && !m_Horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y))
                {
                    delta.y = delta.x;
                }
                delta.x = 0;
            }
            if (m_Horizontal && !m_Vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x))
                {
                    delta.x = delta.y;
                }
                delta.y = 0;
            }

            Vector2 position = m_Content.anchoredPosition;
            position += delta * m_ScrollSensitivity;
            position += CalculateOffset(position - m_Content.anchoredPosition);
            SetContentAnchoredPosition(position);
        }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || m_Content == null)
            {
                return;
            }

            UpdateBounds();
            m_PointerStartLocalCursor = LocalCursor(eventData);
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive())
            {
                return;
            }

            UpdateBounds();
            Vector2 pointerDelta = LocalCursor(eventData) - m_PointerStartLocalCursor;
            Vector2 position = m_ContentStartPosition + pointerDelta;
            position += CalculateOffset(position - m_Content.anchoredPosition);
            SetContentAnchoredPosition(position);
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            m_Dragging = false;
        }

        /// <summary>
        /// Brings the scrollbars up to date once the content or the view has moved or resized.
        /// </summary>
        protected virtual void LateUpdate()
        {
            if (m_Content == null)
            {
                return;
            }

            UpdateBounds();
            if (m_ViewMin != m_PrevViewMin || m_ViewMax != m_PrevViewMax || m_ContentMin != m_PrevContentMin
                || m_ContentMax != m_PrevContentMax || m_Content.anchoredPosition != m_PrevPosition)
            {
                UpdateScrollbars();
                UpdatePrevData();
            }
        }

        private Vector2 LocalCursor(PointerEventData eventData)
        {
            // Unity maps the screen point through the event camera onto the view's plane; this
            // stub treats the screen position as a world point, which agrees with Unity only where
            // screen and world points coincide, as on an overlay canvas.
            Vector3 local = ViewRect.InverseTransformPoint(new Vector3(eventData.position.x, eventData.position.y, ViewRect.position.z));
            return new Vector2(local.x, local.y);
        }

        private void SetHorizontalNormalizedPosition(float value)
        {
            SetNormalizedPosition(value, 0);
        }

        private void SetVerticalNormalizedPosition(float value)
        {
            SetNormalizedPosition(value, 1);
        }

        private float GetNormalizedPosition(int axis)
        {
            UpdateBounds();
            float contentSize = m_ContentMax[axis] - m_ContentMin[axis];
            float viewSize = m_ViewMax[axis] - m_ViewMin[axis];
            if (contentSize <= viewSize || Mathf.Abs(contentSize - viewSize) < 1e-4f)
            {
                return m_ViewMin[axis] > m_ContentMin[axis] ? 1 : 0;
            }
            return (m_ViewMin[axis] - m_ContentMin[axis]) / (contentSize - viewSize);
        }

        private void SetNormalizedPosition(float value, int axis)
        {
            if (m_Content == null)
            {
                return;
            }

            UpdateBounds();
            float hiddenLength = (m_ContentMax[axis] - m_ContentMin[axis]) - (m_ViewMax[axis] - m_ViewMin[axis]);
            float contentMinPosition = m_ViewMin[axis] - value * hiddenLength;
            float newAnchoredPosition = m_Content.anchoredPosition[axis] + contentMinPosition - m_ContentMin[axis];

            Vector2 anchoredPosition = m_Content.anchoredPosition;
            if (Mathf.Abs(anchoredPosition[axis] - newAnchoredPosition) > 0.01f)
            {
                anchoredPosition[axis] = newAnchoredPosition;
                m_Content.anchoredPosition = anchoredPosition;
                UpdateBounds();
            }
        }

        private void SetContentAnchoredPosition(Vector2 position)
        {
            if (!m_Horizontal)
            {
                position.x = m_Content.anchoredPosition.x;
            }
            if (!m_Vertical)
            {
                position.y = m_Content.anchoredPosition.y;
            }

            // Unity leaves the scrollbars to LateUpdate; here they follow at once, and saving the
            // previous data means LateUpdate then sees no change.
            if (position != m_Content.anchoredPosition)
            {
                m_Content.anchoredPosition = position;
                UpdateBounds();
                UpdateScrollbars();
                UpdatePrevData();
            }
        }

        private void UpdateScrollbars()
        {
            if (m_HorizontalScrollbar)
            {
                float contentWidth = m_ContentMax.x - m_ContentMin.x;
                m_HorizontalScrollbar.size = contentWidth > 0 ? Mathf.Clamp01((m_ViewMax.x - m_ViewMin.x) / contentWidth) : 1;
                m_HorizontalScrollbar.value = GetNormalizedPosition(0);
            }
            if (m_VerticalScrollbar)
            {
                float contentHeight = m_ContentMax.y - m_ContentMin.y;
                m_VerticalScrollbar.size = contentHeight > 0 ? Mathf.Clamp01((m_ViewMax.y - m_ViewMin.y) / contentHeight) : 1;
                m_VerticalScrollbar.value = verticalNormalizedPosition;
            }
        }

        private void UpdatePrevData()
        {
            m_PrevPosition = m_Content != null ? m_Content.anchoredPosition : Vector2.zero;
            m_PrevContentMin = m_ContentMin;
            m_PrevContentMax = m_ContentMax;
            m_PrevViewMin = m_ViewMin;
            m_PrevViewMax = m_ViewMax;
        }

        // The offset that brings the content, moved by delta, back inside the view's edges.
        private Vector2 CalculateOffset(Vector2 delta)
        {
            Vector2 offset = Vector2.zero;
            Vector2 min = m_ContentMin;
            Vector2 max = m_ContentMax;

            if (m_Horizontal)
            {
                min.x += delta.x;
                max.x += delta.x;
                float maxOffset = m_ViewMax.x - max.x;
                float minOffset = m_ViewMin.x - min.x;
                if (minOffset < -0.001f)
                {
                    offset.x = minOffset;
                }
                else if (maxOffset > 0.001f)
                {
                    offset.x = maxOffset;
                }
            }

            if (m_Vertical)
            {
                min.y += delta.y;
                max.y += delta.y;
                float maxOffset = m_ViewMax.y - max.y;
                float minOffset = m_ViewMin.y - min.y;
                if (maxOffset > 0.001f)
                {
                    offset.y = maxOffset;
                }
                else if (minOffset < -0.001f)
                {
                    offset.y = minOffset;
                }
            }

            return offset;
        }

        // Content smaller than the view is treated as filling it, around the content's pivot.
        private void UpdateBounds()
        {
            Rect viewRect = ViewRect.rect;
            m_ViewMin = new Vector2(viewRect.xMin, viewRect.yMin);
            m_ViewMax = new Vector2(viewRect.xMax, viewRect.yMax);

            // Unity, in clamped mode, also pushes the content back inside the view here when the
            // view outgrows it; this stub only measures, so the content is pulled back only by a
            // later scroll or drag.
            if (m_Content == null)
            {
                m_ContentMin = m_ViewMin;
                m_ContentMax = m_ViewMax;
                return;
            }

            Rect contentRect = m_Content.rect;
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            Vector2[] corners =
            {
                new Vector2(contentRect.xMin, contentRect.yMin),
                new Vector2(contentRect.xMin, contentRect.yMax),
                new Vector2(contentRect.xMax, contentRect.yMax),
                new Vector2(contentRect.xMax, contentRect.yMin)
            };
            foreach (Vector2 corner in corners)
            {
                Vector3 inView = ViewRect.InverseTransformPoint(m_Content.TransformPoint(corner));
                min = new Vector2(Mathf.Min(min.x, inView.x), Mathf.Min(min.y, inView.y));
                max = new Vector2(Mathf.Max(max.x, inView.x), Mathf.Max(max.y, inView.y));
            }

            Vector2 pivot = m_Content.pivot;
            for (int axis = 0; axis < 2; axis++)
            {
                float viewSize = m_ViewMax[axis] - m_ViewMin[axis];
                float contentSize = max[axis] - min[axis];
                float excess = viewSize - contentSize;
                if (excess > 0)
                {
                    float shift = excess * (pivot[axis] - 0.5f);
                    float center = (min[axis] + max[axis]) / 2 - shift;
                    min[axis] = center - viewSize / 2;
                    max[axis] = center + viewSize / 2;
                }
            }

            m_ContentMin = min;
            m_ContentMax = max;
        }
    }
}
