// Stands in for Unity's UI layout components (LayoutElement, layout groups, fitters, LayoutRebuilder): plain holders, no layout pass.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    [Serializable]
    public class RectOffset
    {
        [SerializeField]
        private int m_Left;

        [SerializeField]
        private int m_Right;

        [SerializeField]
        private int m_Top;

        [SerializeField]
        private int m_Bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            m_Left = left;
            m_Right = right;
            m_Top = top;
            m_Bottom = bottom;
        }

        public int left
        {
            get
            {
                return m_Left;
            }
            set
            {
                m_Left = value;
            }
        }

        public int right
        {
            get
            {
                return m_Right;
            }
            set
            {
                m_Right = value;
            }
        }

        public int top
        {
            get
            {
                return m_Top;
            }
            set
            {
                m_Top = value;
            }
        }

        public int bottom
        {
            get
            {
                return m_Bottom;
            }
            set
            {
                m_Bottom = value;
            }
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        [SerializeField]
        private float m_MinWidth = -1;

        [SerializeField]
        private float m_MinHeight = -1;

        [SerializeField]
        private float m_PreferredWidth = -1;

        [SerializeField]
        private float m_PreferredHeight = -1;

        [SerializeField]
        private float m_FlexibleWidth = -1;

        public virtual float minWidth
        {
            get
            {
                return m_MinWidth;
            }
            set
            {
                // Unity marks the layout dirty when a size changes so the parent rebuilds; here
                // every size setter only stores the value.
                m_MinWidth = value;
            }
        }

        public virtual float minHeight
        {
            get
            {
                return m_MinHeight;
            }
            set
            {
                m_MinHeight = value;
            }
        }

        public virtual float preferredWidth
        {
            get
            {
                return m_PreferredWidth;
            }
            set
            {
                m_PreferredWidth = value;
            }
        }

        public virtual float preferredHeight
        {
            get
            {
                return m_PreferredHeight;
            }
            set
            {
                m_PreferredHeight = value;
            }
        }

        public virtual float flexibleWidth
        {
            get
            {
                return m_FlexibleWidth;
            }
            set
            {
                m_FlexibleWidth = value;
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField]
        protected RectOffset m_Padding = new RectOffset();

        [SerializeField]
        protected TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        public RectOffset padding
        {
            get
            {
                return m_Padding;
            }
            set
            {
                // Unity's layout groups rebuild when padding, alignment, spacing or the other
                // settings change; here the setters only store the value.
                m_Padding = value;
            }
        }

        public TextAnchor childAlignment
        {
            get
            {
                return m_ChildAlignment;
            }
            set
            {
                m_ChildAlignment = value;
            }
        }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField]
        protected float m_Spacing = 0;

        [SerializeField]
        protected bool m_ChildControlWidth = true;

        [SerializeField]
        protected bool m_ReverseArrangement = false;

        public float spacing
        {
            get
            {
                return m_Spacing;
            }
            set
            {
                m_Spacing = value;
            }
        }

        public bool childControlWidth
        {
            get
            {
                return m_ChildControlWidth;
            }
            set
            {
                m_ChildControlWidth = value;
            }
        }

        public bool reverseArrangement
        {
            get
            {
                return m_ReverseArrangement;
            }
            set
            {
                m_ReverseArrangement = value;
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    /// <summary>
    /// Unity resizes the RectTransform to its content's preferred size; this stub never resizes
    /// anything.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode
        {
            None,
            WidthControlsHeight,
            HeightControlsWidth,
            FitInParent,
            EnvelopeParent
        }

        [SerializeField]
        private AspectMode m_AspectMode = AspectMode.None;

        [SerializeField]
        private float m_AspectRatio = 1;

        public AspectMode aspectMode
        {
            get
            {
                return m_AspectMode;
            }
            set
            {
                // Unity resizes the RectTransform to match the mode and ratio; this stub only
                // stores them.
                m_AspectMode = value;
            }
        }

        public float aspectRatio
        {
            get
            {
                return m_AspectRatio;
            }
            set
            {
                m_AspectRatio = value;
            }
        }
    }

    /// <summary>
    /// ForceRebuildLayoutImmediate has an empty body: Unity computes sizes and positions under the
    /// root at once, while this stub leaves every RectTransform as it is.
    /// </summary>
    public class LayoutRebuilder
    {
        /// <summary>
        /// Rebuilds the layout under the transform at once; there is no layout pass to run here.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
