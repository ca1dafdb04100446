/*
 * Per-element tooltip settings. On pointer enter, it waits SecondsBeforeDisplay in real time, then
 * activates the shared TooltipHover and shows this element's text at its current position. Pointer
 * exit hides the shared tooltip and increments a counter that cancels any pending display.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SyleRio.Tooltip
{
    public class TooltipHoverItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public bool IsHoverable = true;

        [TextArea]
        public string Text;
        public TooltipHover.Anchor Anchor = TooltipHover.Anchor.Top;

        public bool IsOverrideAlignment;
        public TextAlignmentOptions TextAlign = TextAlignmentOptions.Center;

        public bool IsOverrideColor;
        public Color Color;

        public bool IsOverrideBg;
        public Color BgColor;

        public float PosOffset = 2f;

        public bool IsRestrictWidth = true;
        public float OverwriteWidth;

        public float SecondsBeforeDisplay;

        public bool IsEnableAnimation = true;
        public int TextBoxPadding = 20;
        public float TextLineHeight = 15;

        /// <summary>
        /// Incremented on every enter and exit; a waiting ShowText displays only if the value it
        /// took is still current.
        /// </summary>
        protected int _hoverCounter;
        private bool _isTooltipOpen;
        private bool _tooltipPressed;

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            if (!string.IsNullOrWhiteSpace(Text) && IsHoverable)
            {
                StartCoroutine(ShowText());
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hoverCounter++;
            // Hides the shared tooltip no matter which item opened it.
            TooltipHover.Instance.Hide();
            TooltipHover.Instance.gameObject.SetActive(false);
            _isTooltipOpen = false;
        }

        private System.Collections.IEnumerator ShowText()
        {
            _isTooltipOpen = true;
            _tooltipPressed = true;
            int currentHoverCounter = ++_hoverCounter;
            yield return new WaitForSecondsRealtime(SecondsBeforeDisplay);
            // Enter sets the counter to 1 and an exit at 0.2 s makes it 2, so after a 0.5 s wait 1
            // != 2 and nothing shows.
            if (currentHoverCounter == _hoverCounter)
            {
                TooltipHover.Instance.gameObject.SetActive(true);
                // The position is read after the delay, so an element that moved gets its latest
                // place.
                TooltipHover.Instance.Show(
                    Text, IsOverrideColor, Color, IsOverrideBg, BgColor, IsRestrictWidth, OverwriteWidth,
                    IsEnableAnimation, TextBoxPadding, TextLineHeight, new Vector3(
                        transform.position.x, transform.position.y, transform.position.z),
                    PosOffset, IsOverrideAlignment, TextAlign, Anchor
                );
            }
        }
    }
}
