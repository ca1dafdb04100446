// Stands in for Unity's Rigidbody, Collision, ContactPoint and CollisionDetectionMode: plain holders; no physics runs.
namespace UnityEngine
{
    public enum CollisionDetectionMode
    {
        Discrete = 0,
        Continuous = 1,
        ContinuousDynamic = 2,
        ContinuousSpeculative = 3,
    }

    /// <summary>
    /// Keeps its velocity and settings; nothing moves it.
    /// </summary>
    public sealed class Rigidbody : Component
    {
        [SerializeField] private bool m_IsKinematic;
        [SerializeField] private CollisionDetectionMode m_CollisionDetection = CollisionDetectionMode.Discrete;
        private Vector3 m_Velocity;

        public Vector3 velocity
        {
            get { return m_Velocity; }
            set { m_Velocity = value; }
        }

        public bool isKinematic
        {
            get { return m_IsKinematic; }
            set { m_IsKinematic = value; }
        }

        public CollisionDetectionMode collisionDetectionMode
        {
            get { return m_CollisionDetection; }
            set { m_CollisionDetection = value; }
        }
    }

    /// <summary>
    /// Unity's ContactPoint also gives the contact point, the separation and both colliders; this
    /// one carries only a normal.
    /// </summary>
    public struct ContactPoint
    {
        public ContactPoint(Vector3 normal)
        {
            this.normal = normal;
        }

        public Vector3 normal { get; }
    }

    public class Collision
    {
        public Collision(ContactPoint[] contacts)
        {
            this.contacts = contacts ?? new ContactPoint[0];
        }

        public ContactPoint[] contacts { get; }
    }
}
