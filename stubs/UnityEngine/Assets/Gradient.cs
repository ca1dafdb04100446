// Stands in for Unity's Gradient, GradientColorKey and GradientAlphaKey: evaluated for real (blend mode).
using System;

namespace UnityEngine
{
    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>
    /// A new gradient is opaque white. Colour and alpha are each blended linearly between the keys
    /// either side of the time, and hold the first or last key's value outside them.
    /// </summary>
    [Serializable]
    public class Gradient
    {
        [SerializeField] private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        [SerializeField] private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            if (colorKeys == null || alphaKeys == null)
            {
                throw new ArgumentNullException(colorKeys == null ? nameof(colorKeys) : nameof(alphaKeys));
            }
            m_ColorKeys = (GradientColorKey[])colorKeys.Clone();
            m_AlphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Color color = Color.white;
            if (m_ColorKeys.Length > 0)
            {
                int i = Segment(m_ColorKeys.Length, k => m_ColorKeys[k].time, time, out float t);
                color = Color.Lerp(m_ColorKeys[i].color, m_ColorKeys[Math.Min(i + 1, m_ColorKeys.Length - 1)].color, t);
            }
            float alpha = 1f;
            if (m_AlphaKeys.Length > 0)
            {
                int i = Segment(m_AlphaKeys.Length, k => m_AlphaKeys[k].time, time, out float t);
                alpha = Mathf.Lerp(m_AlphaKeys[i].alpha, m_AlphaKeys[Math.Min(i + 1, m_AlphaKeys.Length - 1)].alpha, t);
            }
            color.a = alpha;
            return color;
        }

        // The key before the time and how far (0..1) the time lies towards the next key.
        private static int Segment(int count, Func<int, float> timeOf, float time, out float t)
        {
            t = 0f;
            if (time <= timeOf(0) || count == 1)
            {
                return 0;
            }
            if (time >= timeOf(count - 1))
            {
                return count - 1;
            }
            int i = 0;
            while (timeOf(i + 1) < time)
            {
                i++;
            }
            float span = timeOf(i + 1) - timeOf(i);
            t = span > 0f ? (time - timeOf(i)) / span : 1f;
            return i;
        }
    }
}
