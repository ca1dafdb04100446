// Stands in for Unity's Camera: keeps its settings and maps points between world and screen.
namespace UnityEngine
{
    /// <summary>
    /// The camera looks along its transform's forward (+z) axis and covers the whole screen.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        private const string MainCameraTag = "MainCamera";

        [SerializeField] private float m_FieldOfView = 60f;
        [SerializeField] private bool m_Orthographic;
        [SerializeField] private float m_OrthographicSize = 5f;

        /// <summary>
        /// The first enabled camera, on an active object, tagged "MainCamera"; null if there is none.
        /// </summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsOfType<Camera>())
                {
                    if (camera.isActiveAndEnabled && camera.CompareTag(MainCameraTag))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Vertical field of view in degrees.
        /// </summary>
        public float fieldOfView
        {
            get { return m_FieldOfView; }
            set { m_FieldOfView = value; }
        }

        public bool orthographic
        {
            get { return m_Orthographic; }
            set { m_Orthographic = value; }
        }

        /// <summary>
        /// Half the view's height in world units, when orthographic.
        /// </summary>
        public float orthographicSize
        {
            get { return m_OrthographicSize; }
            set { m_OrthographicSize = value; }
        }

        /// <summary>
        /// Pixels from the screen's bottom-left corner; z is the distance in front of the camera.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float halfHeight = HalfHeightAt(local.z);
            float halfWidth = halfHeight * Aspect();
            float x = (local.x / halfWidth + 1f) * 0.5f * Screen.width;
            float y = (local.y / halfHeight + 1f) * 0.5f * Screen.height;
            return new Vector3(x, y, local.z);
        }

        /// <summary>
        /// The world point at the given pixel and at z world units in front of the camera.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float halfHeight = HalfHeightAt(position.z);
            float halfWidth = halfHeight * Aspect();
            Vector3 local = new Vector3(
                (position.x / Screen.width * 2f - 1f) * halfWidth,
                (position.y / Screen.height * 2f - 1f) * halfHeight,
                position.z);
            return transform.position + transform.rotation * local;
        }

        private float HalfHeightAt(float depth)
        {
            if (m_Orthographic)
            {
                return m_OrthographicSize;
            }
            return depth * Mathf.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
        }

        private static float Aspect()
        {
            return Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
        }
    }
}
