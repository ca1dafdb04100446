/*
 * Shared tooltip popup. Show sets the text's colors, width and padding and picks an anchor side.
 * It then rotates the pointer, sets the anchors and pivot of both rects to that side, places the
 * popup at a world position plus an offset and fades it in. Hide lowers the canvas sort order and
 * sets alpha to zero; Update hides and deactivates the popup on any left mouse press. Items call
 * Show and Hide on the single instance.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SyleRio.Tooltip
{
    public class TooltipHover : Singleton<TooltipHover>
    {
        /// <summary>
        /// Applied on Show so the tooltip draws above canvases with a lower order; Hide sets it to
        /// -1.
        /// </summary>
        [SerializeField] private int _sortOrder = 10000;

        [Header("Setup")]
        [SerializeField] private TextMeshProUGUI _text;
        [SerializeField] private Image _background;
        [SerializeField] private RectTransform _popup;
        [SerializeField] private Canvas _canvas;
        [SerializeField] private RectTransform _pointerContainer;
        [SerializeField] private RectTransform _pointer;
        [SerializeField] private VerticalLayoutGroup _toolipVerticalLayoutGroup;
        [SerializeField] private VerticalLayoutGroup _textVerticalLayoutGroup;

        [Header("Transition")]
        [SerializeField] private CanvasGroup _canvasGroup;
        [SerializeField] private float fadeDuration = 0.1f;

        /// <summary>
        /// Colors and width cached in Start are the fallbacks whenever Show is called without an
        /// override.
        /// </summary>
        private Color _originalColor;
        private Color _originalBgColor;
        private LayoutElement _layoutElement;
        private float _defaultWidth;

        public enum Anchor
        {
            Auto,
            Top,
            Bottom,
            Left,
            Right,
        }

        /// <summary>
        /// Caches defaults, then hides and deactivates itself; Show reads these cached values, so
        /// Start must have run once before any tooltip is shown.
        /// </summary>
        private void Start()
        {
            _originalColor = _text.color;
            _originalBgColor = _background.color;
            _layoutElement = _text.GetComponent<LayoutElement>();
            _defaultWidth = _layoutElement.preferredWidth;

            Hide();
            var _ = Instance;
            gameObject.SetActive(false);
        }

        private void Update()
        {
            // Runs only while the object is active, so any click dismisses a visible tooltip.
            if (Input.GetKeyDown(KeyCode.Mouse0))
            {
                Hide();
                gameObject.SetActive(false);
            }
        }

        public void Show(string text, bool isOverrideColor, Color color, bool isOverrideBg, Color bgColor,
            bool isRestrictWidth, float overwriteWidth, bool isEnableAnimation, int padding, float lineHeight,
            Vector3 position, float posOffset, bool isOverrideAlignment, TextAlignmentOptions textAlign, Anchor anchor)
        {
            var originalOffset = posOffset;
            // Auto picks Bottom above world y 0 and Top otherwise, negating the offset for Bottom;
            // posOffset 2 at y 3 gives Bottom with offset -2. An explicit anchor uses posOffset
            // with its sign unchanged.
            if (anchor == Anchor.Auto)
            {
                if (position.y > 0)
                {
                    anchor = Anchor.Bottom;
                    originalOffset = -posOffset;
                }
                else
                {
                    anchor = Anchor.Top;
                    originalOffset = posOffset;
                }
            }

            _text.color = isOverrideColor ? color : _originalColor;
            _background.color = isOverrideBg ? bgColor : _originalBgColor;
            _pointer.GetComponent<Image>().color = isOverrideBg ? bgColor : _originalBgColor;

            if (isRestrictWidth)
            {
                // An overwriteWidth of zero means the width cached in Start; -1 turns off the
                // LayoutElement's preferred width so the text sizes freely.
                _layoutElement.preferredWidth = overwriteWidth != 0 ? overwriteWidth : _defaultWidth;
            }
            else
            {
                _layoutElement.preferredWidth = -1;
            }

            _textVerticalLayoutGroup.padding.top = padding;
            _textVerticalLayoutGroup.padding.right = padding;
            _textVerticalLayoutGroup.padding.bottom = padding;
            _textVerticalLayoutGroup.padding.left = padding;
            _text.lineSpacing = lineHeight;

            // The pointer keeps its x and y rotation; z becomes 0 for Top, 180 for Bottom, 90 for
            // Left and -90 for Right.
            var pointerRotationEuler = _pointer.rotation.eulerAngles;

            // Each anchor sets one offset axis and puts the pivot on the side facing the point, so
            // Top grows upward from pivot (0.5, 0) and Left grows leftward from (1, 0.5).
            var anchorMinMax = new Vector2(0.5f, 0f);
            var offsetX = 0f;
            var offsetY = 0f;
            if (anchor == Anchor.Top)
            {
                anchorMinMax = new Vector2(0.5f, 0f);
                _pointer.rotation = Quaternion.Euler(pointerRotationEuler.x, pointerRotationEuler.y, 0f);
                // A zero offset falls back to 0.2 in the anchor's direction; Auto with posOffset 0
                // also lands here, since -0f equals 0f.
                if (originalOffset == 0f)
                {
                    originalOffset = 0.2f;
                }
                offsetY = originalOffset;
            }
            else if (anchor == Anchor.Bottom)
            {
                anchorMinMax = new Vector2(0.5f, 1f);
                _pointer.rotation = Quaternion.Euler(pointerRotationEuler.x, pointerRotationEuler.y, 180f);
                if (originalOffset == 0f)
                {
                    originalOffset = -0.2f;
                }
                offsetY = originalOffset;
            }
            else if (anchor == Anchor.Left)
            {
                anchorMinMax = new Vector2(1f, 0.5f);
                _pointer.rotation = Quaternion.Euler(pointerRotationEuler.x, pointerRotationEuler.y, 90f);
                if (originalOffset == 0f)
                {
                    originalOffset = -0.2f;
                }
                offsetX = originalOffset;
            }
            else if (anchor == Anchor.Right)
            {
                anchorMinMax = new Vector2(0f, 0.5f);
                _pointer.rotation = Quaternion.Euler(pointerRotationEuler.x, pointerRotationEuler.y, -90f);
                if (originalOffset == 0f)
                {
                    originalOffset = 0.2f;
                }
                offsetX = originalOffset;
            }

            // Leaves 10 units on the edge next to the point for vertical anchors and 14 for
            // horizontal ones.
            _toolipVerticalLayoutGroup.padding.top = anchor == Anchor.Bottom ? 10 : 0;
            _toolipVerticalLayoutGroup.padding.bottom = anchor == Anchor.Top ? 10 : 0;
            _toolipVerticalLayoutGroup.padding.left = anchor == Anchor.Right ? 14 : 0;
            _toolipVerticalLayoutGroup.padding.right = anchor == Anchor.Left ? 14 : 0;

            // The pointer container and the popup share anchors and pivot, so both attach to the
            // same side.
            _pointerContainer.anchorMin = anchorMinMax;
            _pointerContainer.anchorMax = anchorMinMax;
            _pointerContainer.pivot = anchorMinMax;
            _popup.anchorMin = anchorMinMax;
            _popup.anchorMax = anchorMinMax;
            _popup.pivot = anchorMinMax;

            _text.text = text;
            if (isOverrideAlignment)
            {
                _text.alignment = textAlign;
            }
            else
            {
                _text.alignment = (anchor == Anchor.Top || anchor == Anchor.Bottom) ?
                    TextAlignmentOptions.Left : TextAlignmentOptions.Left;
            }

            // Position and offset are in world units, not pixels.
            _popup.position = new Vector3(position.x + offsetX, position.y + offsetY, position.z);
            _canvas.sortingOrder = _sortOrder;
            StartCoroutine(FadeIn(isEnableAnimation));
        }

        public void Hide()
        {
            _canvas.sortingOrder = -1;
            _canvasGroup.alpha = 0f;
        }

        /// <summary>
        /// Lerps alpha from 0 to 1 over fadeDuration using unscaled time, so it still runs while
        /// timeScale is 0; 0.1 s at 60 fps takes about six frames. The final assignment guarantees
        /// full opacity and is the only step when animation is off.
        /// </summary>
        private System.Collections.IEnumerator FadeIn(bool isEnableAnimation)
        {
            if (isEnableAnimation)
            {
                var elapsedTime = 0f;
                while (elapsedTime < fadeDuration)
                {
                    _canvasGroup.alpha = Mathf.Lerp(0f, 1f, elapsedTime / fadeDuration);
                    elapsedTime += Time.unscaledDeltaTime;
                    yield return null;
                }
            }

            _canvasGroup.alpha = 1f;
        }
    }
}
