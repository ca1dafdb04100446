// Stands in for Unity's Material and Shader: property values kept by name; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A shader is known by its name only.
    /// </summary>
    public sealed class Shader : Object
    {
        private Shader(string name)
        {
            this.name = name;
        }

        public static Shader Find(string name)
        {
            return string.IsNullOrEmpty(name) ? null : new Shader(name);
        }
    }

    /// <summary>
    /// color is the "_Color" property and mainTexture "_MainTex". A colour never set reads as white
    /// for "_Color" and clear black otherwise; a float never set reads as 0.
    /// </summary>
    public class Material : Object
    {
        private const string ColorProperty = "_Color";
        private const string MainTextureProperty = "_MainTex";

        private Shader m_Shader;
        private Dictionary<string, Color> m_Colors = new Dictionary<string, Color>();
        private Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            if (shader == null)
            {
                throw new ArgumentNullException(nameof(shader));
            }
            m_Shader = shader;
            name = "";
        }

        /// <summary>
        /// A copy with the source's shader and property values.
        /// </summary>
        public Material(Material source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            m_Shader = source.m_Shader;
            m_Colors = new Dictionary<string, Color>(source.m_Colors);
            m_Floats = new Dictionary<string, float>(source.m_Floats);
            m_Textures = new Dictionary<string, Texture>(source.m_Textures);
            name = source.name;
        }

        public Color color
        {
            get { return GetColor(ColorProperty); }
            set { SetColor(ColorProperty, value); }
        }

        public Texture mainTexture
        {
            get { return m_Textures.TryGetValue(MainTextureProperty, out Texture texture) ? texture : null; }
            set { m_Textures[MainTextureProperty] = value; }
        }

        public Color GetColor(string name)
        {
            if (m_Colors.TryGetValue(name, out Color value))
            {
                return value;
            }
            return name == ColorProperty ? Color.white : new Color(0f, 0f, 0f, 0f);
        }

        public void SetColor(string name, Color value)
        {
            m_Colors[name] = value;
        }

        public float GetFloat(string name)
        {
            return m_Floats.TryGetValue(name, out float value) ? value : 0f;
        }

        public void SetFloat(string name, float value)
        {
            m_Floats[name] = value;
        }
    }
}
