// Stands in for Unity's Renderer, MeshRenderer, SpriteRenderer and LineRenderer: plain holders; nothing is drawn.
namespace UnityEngine
{
    /// <summary>
    /// Reading material gives this renderer its own copy of the material it was given, once, so
    /// changing it leaves other renderers alone, as in Unity.
    /// </summary>
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material m_Material;
        private bool m_MaterialIsInstance;

        public bool enabled
        {
            get { return m_Enabled; }
            set { m_Enabled = value; }
        }

        public Material material
        {
            get
            {
                if (m_Material != null && !m_MaterialIsInstance)
                {
                    m_Material = new Material(m_Material) { name = m_Material.name + " (Instance)" };
                    m_MaterialIsInstance = true;
                }
                return m_Material;
            }
            set
            {
                m_Material = value;
                m_MaterialIsInstance = false;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Color m_Color = Color.white;

        public Sprite sprite
        {
            get { return m_Sprite; }
            set { m_Sprite = value; }
        }

        public Color color
        {
            get { return m_Color; }
            set { m_Color = value; }
        }
    }

    /// <summary>
    /// Keeps its points (two, as a new line renderer has) and its width multiplier.
    /// </summary>
    public sealed class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = new Vector3[2];
        [SerializeField] private float m_WidthMultiplier = 1f;

        public float widthMultiplier
        {
            get { return m_WidthMultiplier; }
            set { m_WidthMultiplier = value; }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Debug.LogError("LineRenderer.SetPosition index out of bounds!");
                return;
            }
            m_Positions[index] = position;
        }
    }
}
