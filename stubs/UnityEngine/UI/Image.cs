// Stands in for Unity's Image and RawImage: the sprite or texture and the fill settings they hold.

namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }

        public enum FillMethod
        {
            Horizontal,
            Vertical,
            Radial90,
            Radial180,
            Radial360
        }

        [SerializeField]
        private Sprite m_Sprite;

        [SerializeField]
        private Type m_Type = Type.Simple;

        [SerializeField]
        private bool m_PreserveAspect;

        [SerializeField]
        private FillMethod m_FillMethod = FillMethod.Radial360;

        [Range(0, 1)]
        [SerializeField]
        private float m_FillAmount = 1.0f;

        [SerializeField]
        private float m_PixelsPerUnitMultiplier = 1.0f;

        private Sprite m_OverrideSprite;

        public Sprite sprite
        {
            get
            {
                return m_Sprite;
            }
            set
            {
                if (m_Sprite == value)
                {
                    return;
                }
                m_Sprite = value;
                // Unity also marks layout and material dirty when the sprite changes; this stub
                // marks only the vertices.
                SetVerticesDirty();
            }
        }

        /// <summary>
        /// The sprite shown: the override when one is set, otherwise sprite.
        /// </summary>
        public Sprite overrideSprite
        {
            get
            {
                return m_OverrideSprite != null ? m_OverrideSprite : sprite;
            }
            set
            {
                if (m_OverrideSprite == value)
                {
                    return;
                }
                m_OverrideSprite = value;
                SetVerticesDirty();
            }
        }

        public Type type
        {
            get
            {
                return m_Type;
            }
            set
            {
                // Unity redraws when the type changes; this stub only stores it, as it does for
                // preserveAspect, fillMethod and fillAmount.
                m_Type = value;
            }
        }

        public bool preserveAspect
        {
            get
            {
                return m_PreserveAspect;
            }
            set
            {
                m_PreserveAspect = value;
            }
        }

        public FillMethod fillMethod
        {
            get
            {
                return m_FillMethod;
            }
            set
            {
                m_FillMethod = value;
            }
        }

        public float fillAmount
        {
            get
            {
                return m_FillAmount;
            }
            set
            {
                m_FillAmount = Mathf.Clamp01(value);
            }
        }

        public float pixelsPerUnitMultiplier
        {
            get
            {
                return m_PixelsPerUnitMultiplier;
            }
            set
            {
                m_PixelsPerUnitMultiplier = Mathf.Max(0.01f, value);
            }
        }
    }

    public class RawImage : MaskableGraphic
    {
        [SerializeField]
        private Texture m_Texture;

        public Texture texture
        {
            get
            {
                return m_Texture;
            }
            set
            {
                if (m_Texture == value)
                {
                    return;
                }
                m_Texture = value;
                // Unity also marks the material dirty for a new texture; this stub does not.
                SetVerticesDirty();
            }
        }
    }
}
