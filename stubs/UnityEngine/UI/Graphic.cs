// Stands in for Unity's Graphic and MaskableGraphic: colour, raycast target and cross-fades (nothing is drawn).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        // The enabled graphics, which the EventSystem raycasts against.
        internal static readonly List<Graphic> ActiveGraphics = new List<Graphic>();

        [SerializeField]
        private Color m_Color = Color.white;

        [SerializeField]
        private bool m_RaycastTarget = true;

        [SerializeField]
        protected Material m_Material;

        public virtual Color color
        {
            get
            {
                return m_Color;
            }
            set
            {
                if (m_Color == value)
                {
                    return;
                }
                m_Color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget
        {
            get
            {
                return m_RaycastTarget;
            }
            set
            {
                m_RaycastTarget = value;
            }
        }

        public virtual Material material
        {
            get
            {
                return m_Material;
            }
            set
            {
                m_Material = value;
            }
        }

        public RectTransform rectTransform
        {
            get
            {
                return GetComponent<RectTransform>();
            }
        }

        /// <summary>
        /// The nearest enabled Canvas at or above this object.
        /// </summary>
        public Canvas canvas
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Canvas found = t.GetComponent<Canvas>();
                    if (found != null && found.isActiveAndEnabled)
                    {
                        return found;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Holds the tint that cross-fades and toggle effects apply on top of color.
        /// </summary>
        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer renderer = GetComponent<CanvasRenderer>();
                if (renderer == null)
                {
                    renderer = gameObject.AddComponent<CanvasRenderer>();
                }
                return renderer;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!ActiveGraphics.Contains(this))
            {
                ActiveGraphics.Add(this);
            }
        }

        protected override void OnDisable()
        {
            ActiveGraphics.Remove(this);
            base.OnDisable();
        }

        /// <summary>
        /// Marks the mesh for a rebuild; nothing is drawn here, so there is nothing to rebuild.
        /// </summary>
        public virtual void SetVerticesDirty()
        {
        }

        /// <summary>
        /// Applies the end colour to the CanvasRenderer at once; the fade itself is not drawn.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha, true);
        }

        private void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB)
        {
            if (!useRGB && !useAlpha)
            {
                return;
            }

            Color current = canvasRenderer.GetColor();
            Color result = current;
            if (useRGB)
            {
                result.r = targetColor.r;
                result.g = targetColor.g;
                result.b = targetColor.b;
            }
            if (useAlpha)
            {
                result.a = targetColor.a;
            }
            canvasRenderer.SetColor(result);
        }

        /// <summary>
        /// Applies the end alpha to the CanvasRenderer at once.
        /// </summary>
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
        {
            CrossFadeColor(new Color(1f, 1f, 1f, alpha), duration, ignoreTimeScale, true, false);
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }
}
