// Stands in for Unity's legacy UI Text: the string it shows.
namespace UnityEngine.UI
{
    public class Text : MaskableGraphic
    {
        [SerializeField]
        protected string m_Text = string.Empty;

        public virtual string text
        {
            get
            {
                return m_Text;
            }
            set
            {
                string newText = value ?? string.Empty;
                if (m_Text == newText)
                {
                    return;
                }
                m_Text = newText;
                // Unity also marks layout dirty here; this stub doesn't.
                SetVerticesDirty();
            }
        }
    }
}
