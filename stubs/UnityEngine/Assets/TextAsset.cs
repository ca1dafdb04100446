// Stands in for Unity's TextAsset.
namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's TextAsset, this one gives no bytes.
    /// </summary>
    public class TextAsset : Object
    {
        private readonly string m_Text;

        public TextAsset(string text)
        {
            m_Text = text ?? "";
        }

        public string text
        {
            get { return m_Text; }
        }
    }
}
