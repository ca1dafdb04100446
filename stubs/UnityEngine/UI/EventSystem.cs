// Stands in for Unity's EventSystem: the selected object, selection events and UI raycasts.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();

        private GameObject m_CurrentSelected;
        private bool m_SelectionGuard;

        /// <summary>
        /// The first enabled EventSystem. Every Unity scene carries one; since scenes are not
        /// written here, one is made on first use when none is enabled.
        /// </summary>
        public static EventSystem current
        {
            get
            {
                if (Existing == null)
                {
                    new GameObject("EventSystem").AddComponent<EventSystem>();
                }
                return Existing;
            }
        }

        // The current EventSystem if one is enabled, without making one.
        internal static EventSystem Existing
        {
            get
            {
                m_EventSystems.RemoveAll(e => !e);
                return m_EventSystems.Count > 0 ? m_EventSystems[0] : null;
            }
        }

        public GameObject currentSelectedGameObject
        {
            get
            {
                return m_CurrentSelected;
            }
        }

        internal bool alreadySelecting
        {
            get
            {
                return m_SelectionGuard;
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!m_EventSystems.Contains(this))
            {
                m_EventSystems.Add(this);
            }
        }

        protected override void OnDisable()
        {
            m_EventSystems.Remove(this);
            base.OnDisable();
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            SetSelectedGameObject(selected, new BaseEventData(this));
        }

        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (m_SelectionGuard)
            {
                Debug.LogError("Attempting to select " + selected + "while already selecting an object.");
                return;
            }

            m_SelectionGuard = true;
            if (selected == m_CurrentSelected)
            {
                m_SelectionGuard = false;
                return;
            }

            ExecuteEvents.Execute<IDeselectHandler>(m_CurrentSelected, h => h.OnDeselect(pointer));
            m_CurrentSelected = selected;
            ExecuteEvents.Execute<ISelectHandler>(m_CurrentSelected, h => h.OnSelect(pointer));
            m_SelectionGuard = false;
        }

        /// <summary>
        /// Every raycast-target Graphic of a canvas under the pointer, topmost first: higher canvas sorting
        /// order first, then the later one in hierarchy order (drawn on top). Graphics under a
        /// CanvasGroup that blocks no raycasts are skipped. The screen point is taken as a world
        /// point, as on a screen-space overlay canvas.
        /// </summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<Graphic>();
            foreach (Graphic graphic in Graphic.ActiveGraphics)
            {
                if (!graphic || !graphic.raycastTarget || !graphic.isActiveAndEnabled || graphic.canvas == null)
                {
                    continue;
                }
                if (!CanvasGroup.GroupsAllow(graphic.transform, g => g.blocksRaycasts))
                {
                    continue;
                }
                RectTransform rect = graphic.rectTransform;
                Vector3 local = rect.InverseTransformPoint(new Vector3(eventData.position.x, eventData.position.y, rect.position.z));
                if (!rect.rect.Contains(local))
                {
                    continue;
                }
                hits.Add(graphic);
            }

            hits.Sort((a, b) =>
            {
                int orderA = a.canvas != null ? a.canvas.sortingOrder : 0;
                int orderB = b.canvas != null ? b.canvas.sortingOrder : 0;
                if (orderA != orderB)
                {
                    return orderB.CompareTo(orderA);
                }
                return CompareDrawOrder(b.transform, a.transform);
            });

            foreach (Graphic graphic in hits)
            {
                raycastResults.Add(new RaycastResult { gameObject = graphic.gameObject });
            }
        }

        // Compares the depth-first positions of two transforms: a parent comes before its
        // children, and a lower sibling index before a higher one.
        private static int CompareDrawOrder(Transform a, Transform b)
        {
            List<int> pathA = SiblingPath(a);
            List<int> pathB = SiblingPath(b);
            for (int i = 0; i < Math.Min(pathA.Count, pathB.Count); i++)
            {
                if (pathA[i] != pathB[i])
                {
                    return pathA[i].CompareTo(pathB[i]);
                }
            }
            return pathA.Count.CompareTo(pathB.Count);
        }

        private static List<int> SiblingPath(Transform t)
        {
            var path = new List<int>();
            for (Transform cur = t; cur != null; cur = cur.parent)
            {
                path.Insert(0, cur.GetSiblingIndex());
            }
            return path;
        }
    }

    /// <summary>
    /// Sends an event to every enabled component of a GameObject that handles it, as Unity's
    /// ExecuteEvents.Execute does.
    /// </summary>
    internal static class ExecuteEvents
    {
        public static bool Execute<T>(GameObject target, Action<T> functor) where T : IEventSystemHandler
        {
            if (target == null)
            {
                return false;
            }

            var handlers = new List<T>();
            foreach (Component component in target.GetComponents<Component>())
            {
                if (component is T handler && (!(component is Behaviour behaviour) || behaviour.isActiveAndEnabled))
                {
                    handlers.Add(handler);
                }
            }

            foreach (T handler in handlers)
            {
                functor(handler);
            }
            return handlers.Count > 0;
        }
    }
}
