// Stands in for Unity's Selectable (the base of Button, Toggle, InputField, Dropdown, Slider, Scrollbar) and ColorBlock.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        [SerializeField]
        private Transition m_Transition = Transition.ColorTint;

        [SerializeField]
        private ColorBlock m_Colors = ColorBlock.defaultColorBlock;

        [SerializeField]
        private bool m_Interactable = true;

        [SerializeField]
        private Graphic m_TargetGraphic;

        /// <summary>
        /// Transition, colors and targetGraphic are only stored: this stub never tints, swaps or
        /// animates anything on hover, press, select or disable, unlike Unity's Selectable, which
        /// applies them on each state change.
        /// </summary>
        public Transition transition
        {
            get
            {
                return m_Transition;
            }
            set
            {
                m_Transition = value;
            }
        }

        public ColorBlock colors
        {
            get
            {
                return m_Colors;
            }
            set
            {
                m_Colors = value;
            }
        }

        public Graphic targetGraphic
        {
            get
            {
                return m_TargetGraphic;
            }
            set
            {
                m_TargetGraphic = value;
            }
        }

        public Image image
        {
            get
            {
                return m_TargetGraphic as Image;
            }
            set
            {
                m_TargetGraphic = value;
            }
        }

        /// <summary>
        /// Turning it off while this object is the selected one clears the selection, as in Unity.
        /// </summary>
        public bool interactable
        {
            get
            {
                return m_Interactable;
            }
            set
            {
                if (m_Interactable == value)
                {
                    return;
                }
                m_Interactable = value;
                EventSystem eventSystem = EventSystem.Existing;
                if (!m_Interactable && eventSystem != null && eventSystem.currentSelectedGameObject == gameObject)
                {
                    eventSystem.SetSelectedGameObject(null);
                }
            }
        }

        /// <summary>
        /// Interactable itself and not switched off by a CanvasGroup above it.
        /// </summary>
        public virtual bool IsInteractable()
        {
            return m_Interactable && CanvasGroup.GroupsAllow(transform, g => g.interactable);
        }

        /// <summary>
        /// Reads EventSystem.current with no null check, where Unity's Select returns without
        /// selecting when there is no current EventSystem.
        /// </summary>
        public virtual void Select()
        {
            if (EventSystem.current.alreadySelecting)
            {
                return;
            }
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// Selects on any left press while interactable; Unity also skips the selection when the
        /// navigation mode is None.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            if (IsInteractable())
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
        }
    }

    /// <summary>
    /// Has no selectedColor or colorMultiplier, both of which Unity's ColorBlock carries.
    /// </summary>
    [Serializable]
    public struct ColorBlock
    {
        [SerializeField]
        private Color m_NormalColor;

        [SerializeField]
        private Color m_HighlightedColor;

        [SerializeField]
        private Color m_PressedColor;

        [SerializeField]
        private Color m_DisabledColor;

        [SerializeField]
        private float m_FadeDuration;

        public Color normalColor
        {
            get
            {
                return m_NormalColor;
            }
            set
            {
                m_NormalColor = value;
            }
        }

        public Color highlightedColor
        {
            get
            {
                return m_HighlightedColor;
            }
            set
            {
                m_HighlightedColor = value;
            }
        }

        public Color pressedColor
        {
            get
            {
                return m_PressedColor;
            }
            set
            {
                m_PressedColor = value;
            }
        }

        public Color disabledColor
        {
            get
            {
                return m_DisabledColor;
            }
            set
            {
                m_DisabledColor = value;
            }
        }

        public float fadeDuration
        {
            get
            {
                return m_FadeDuration;
            }
            set
            {
                m_FadeDuration = value;
            }
        }

        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    m_NormalColor = new Color(1f, 1f, 1f, 1f),
                    m_HighlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
                    m_PressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
                    m_DisabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f),
                    m_FadeDuration = 0.1f
                };
            }
        }
    }
}
