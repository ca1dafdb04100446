// Stands in for Unity's BaseEventData, PointerEventData and RaycastResult.
namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        private readonly EventSystem m_EventSystem;

        public BaseEventData(EventSystem eventSystem)
        {
            m_EventSystem = eventSystem;
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public int pointerId { get; set; } = -1;

        public Vector2 position { get; set; }

        public Vector2 scrollDelta { get; set; }

        public InputButton button { get; set; }
    }

    /// <summary>
    /// Holds only the hit object; Unity's also carries module, distance, depth and sorting data.
    /// </summary>
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }
}
