// Stands in for TextMeshPro's TMP_Text, TextMeshProUGUI and TextMeshPro: the text and its style (nothing is drawn; sizes are estimates).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0x0,
        Bold = 0x1,
        Italic = 0x2,
        Underline = 0x4,
        LowerCase = 0x8,
        UpperCase = 0x10,
        SmallCaps = 0x20,
        Strikethrough = 0x40,
        Superscript = 0x80,
        Subscript = 0x100,
        Highlight = 0x200
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        TopJustified = 264,
        TopFlush = 272,
        TopGeoAligned = 288,
        Left = 513,
        Center = 514,
        Right = 516,
        Justified = 520,
        Flush = 528,
        CenterGeoAligned = 544,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
        BottomJustified = 1032,
        BottomFlush = 1040,
        BottomGeoAligned = 1056,
        BaselineLeft = 2049,
        Baseline = 2050,
        BaselineRight = 2052,
        BaselineJustified = 2056,
        BaselineFlush = 2064,
        BaselineGeoAligned = 2080,
        MidlineLeft = 4097,
        Midline = 4098,
        MidlineRight = 4100,
        MidlineJustified = 4104,
        MidlineFlush = 4112,
        MidlineGeoAligned = 4128,
        CaplineLeft = 8193,
        Capline = 8194,
        CaplineRight = 8196,
        CaplineJustified = 8200,
        CaplineFlush = 8208,
        CaplineGeoAligned = 8224,
        Converted = 0xFFFF
    }

    public struct TMP_LineInfo
    {
        public float lineHeight;
    }

    /// <summary>
    /// The laid-out lines of a text.
    /// </summary>
    public class TMP_TextInfo
    {
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
    }

    /// <summary>
    /// Nothing is drawn, so measures come from a plain estimate: each visible character (rich text
    /// tags left out) half the font size wide, each line 1.2 font sizes high plus lineSpacing
    /// (hundredths of the font size).
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private const float CharacterWidth = 0.5f;
        private const float LineHeight = 1.2f;
        /// <summary>
        /// Strips anything between &lt; and &gt;, where TMP_Text strips only tags it recognizes and
        /// shows the rest, so "x &lt; y &gt; z" becomes "x  z" here.
        /// </summary>
        private static readonly Regex RichTextTag = new Regex("<[^>]*>");

        [SerializeField]
        protected string m_text = string.Empty;

        /// <summary>
        /// This stub has no public fontSize, so estimates use this field, which is 36 unless a
        /// subclass changes it; TMP_Text exposes it as fontSize.
        /// </summary>
        [SerializeField]
        protected float m_fontSize = 36;

        [SerializeField]
        protected FontStyles m_fontStyle = FontStyles.Normal;

        [SerializeField]
        protected TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;

        [SerializeField]
        protected float m_lineSpacing = 0;

        public virtual string text
        {
            get
            {
                return m_text;
            }
            set
            {
                string newText = value ?? string.Empty;
                if (m_text == newText)
                {
                    return;
                }
                m_text = newText;
                SetVerticesDirty();
            }
        }

        public FontStyles fontStyle
        {
            get
            {
                return m_fontStyle;
            }
            set
            {
                m_fontStyle = value;
            }
        }

        public TextAlignmentOptions alignment
        {
            get
            {
                return m_textAlignment;
            }
            set
            {
                m_textAlignment = value;
            }
        }

        public float lineSpacing
        {
            get
            {
                return m_lineSpacing;
            }
            set
            {
                m_lineSpacing = value;
            }
        }

        /// <summary>
        /// Built anew on each read, with one entry per line split at '\n', no wrapping and no
        /// lineCount; TMP_Text fills textInfo when it lays out the mesh.
        /// </summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                string[] lines = VisibleLines();
                var info = new TMP_TextInfo { lineInfo = new TMP_LineInfo[lines.Length] };
                for (int i = 0; i < lines.Length; i++)
                {
                    info.lineInfo[i].lineHeight = m_fontSize * (LineHeight + m_lineSpacing * 0.01f);
                }
                return info;
            }
        }

        /// <summary>
        /// True when a line of the text is wider than the text's rect.
        /// </summary>
        public bool isTextTruncated
        {
            get
            {
                float width = rectTransform.rect.width;
                foreach (string line in VisibleLines())
                {
                    if (line.Length * m_fontSize * CharacterWidth > width)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        private string[] VisibleLines()
        {
            string visible = RichTextTag.Replace(m_text ?? string.Empty, string.Empty);
            return visible.Length == 0 ? new string[0] : visible.Split('\n');
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TextMeshPro : TMP_Text
    {
    }

    /// <summary>
    /// The caret graphic an input field places among its children.
    /// </summary>
    public class TMP_SelectionCaret : MaskableGraphic
    {
    }
}
