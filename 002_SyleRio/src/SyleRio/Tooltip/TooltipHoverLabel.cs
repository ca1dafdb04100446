/*
 * Tooltip for a TextMeshPro label that shows only when the label is truncated, using the label's
 * full text as the tooltip text.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SyleRio.Tooltip
{
    [RequireComponent(typeof(TextMeshProUGUI))]
    public class TooltipHoverLabel : TooltipHoverItem
    {
        private TextMeshProUGUI _textUI;

        public void Start()
        {
            _textUI = GetComponent<TextMeshProUGUI>();
        }

        private void UpdateText()
        {
            if (_textUI != null)
            {
                Text = _textUI.text;
                if (PosOffset == 0 && _textUI.textInfo.lineInfo.Length > 0)
                {
                    // Only runs if PosOffset was set to 0, since the inherited default is 2. A
                    // first line height of 25 gives an offset of 3, which is nonzero and so is
                    // kept on later hovers.
                    PosOffset = 0.12f * _textUI.textInfo.lineInfo[0].lineHeight;
                }
            }
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            if (_textUI.isTextTruncated)
            {
                UpdateText();
                base.OnPointerEnter(eventData);
            }
        }
    }
}
