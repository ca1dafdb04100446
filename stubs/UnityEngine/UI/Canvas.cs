// Stands in for Unity's Canvas, CanvasGroup, CanvasRenderer and CanvasScaler: the settings they hold (nothing is drawn).
using System;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        [SerializeField]
        private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;

        [SerializeField]
        private int m_SortingOrder;

        [SerializeField]
        private Camera m_Camera;

        public RenderMode renderMode
        {
            get
            {
                return m_RenderMode;
            }
            set
            {
                m_RenderMode = value;
            }
        }

        public int sortingOrder
        {
            get
            {
                return m_SortingOrder;
            }
            set
            {
                m_SortingOrder = value;
            }
        }

        public Camera worldCamera
        {
            get
            {
                return m_Camera;
            }
            set
            {
                m_Camera = value;
            }
        }

        /// <summary>
        /// Brings canvas layout up to date; there is no layout pass to run here.
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField]
        private float m_Alpha = 1f;

        [SerializeField]
        private bool m_Interactable = true;

        [SerializeField]
        private bool m_BlocksRaycasts = true;

        public float alpha
        {
            get
            {
                return m_Alpha;
            }
            set
            {
                m_Alpha = value;
            }
        }

        public bool interactable
        {
            get
            {
                return m_Interactable;
            }
            set
            {
                m_Interactable = value;
            }
        }

        public bool blocksRaycasts
        {
            get
            {
                return m_BlocksRaycasts;
            }
            set
            {
                m_BlocksRaycasts = value;
            }
        }

        /// <summary>
        /// True unless an enabled CanvasGroup on the object or above it fails the check.
        /// </summary>
        internal static bool GroupsAllow(Transform start, Func<CanvasGroup, bool> allows)
        {
            // Every group up to the root is checked, unlike Unity, where a group with
            // ignoreParentGroups set stops the walk.
            for (Transform t = start; t != null; t = t.parent)
            {
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (group.enabled && !allows(group))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;

        public Color GetColor()
        {
            return m_Color;
        }

        public void SetColor(Color color)
        {
            m_Color = color;
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Only the reference resolution is kept; unlike Unity's CanvasScaler, there is no uiScaleMode
    /// and nothing rescales the canvas.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        [SerializeField]
        protected Vector2 m_ReferenceResolution = new Vector2(800, 600);

        public Vector2 referenceResolution
        {
            get
            {
                return m_ReferenceResolution;
            }
            set
            {
                m_ReferenceResolution = value;
            }
        }
    }
}
