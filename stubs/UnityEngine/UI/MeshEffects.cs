// Stands in for Unity's mesh effects (BaseMeshEffect, Shadow, Outline) and the VertexHelper/UIVertex they edit.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color color;
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// The vertices of a graphic's mesh while it is being modified.
    /// </summary>
    public class VertexHelper
    {
        private readonly List<UIVertex> m_Vertices = new List<UIVertex>();

        public int currentVertCount
        {
            get
            {
                return m_Vertices.Count;
            }
        }

        public void PopulateUIVertex(ref UIVertex vertex, int i)
        {
            vertex = m_Vertices[i];
        }

        public void SetUIVertex(UIVertex vertex, int i)
        {
            m_Vertices[i] = vertex;
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour
    {
        protected Graphic graphic
        {
            get
            {
                return GetComponent<Graphic>();
            }
        }

        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        [SerializeField]
        private Color m_EffectColor = new Color(0f, 0f, 0f, 0.5f);

        public Color effectColor
        {
            get
            {
                return m_EffectColor;
            }
            set
            {
                m_EffectColor = value;
            }
        }

        /// <summary>
        /// The offset copies of the vertices are drawing only, so the mesh is left as it is.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh)
        {
        }
    }

    public class Outline : Shadow
    {
    }
}
