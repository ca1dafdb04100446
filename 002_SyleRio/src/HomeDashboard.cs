/*
 * Runs a home dashboard of expandable widgets where one widget's content is expanded at a time.
 * Start puts the main widget at index 0 and gives every widget its index and the SwitchWidget
 * callback. A switch request collapses the current widget, expands the chosen one or falls back to
 * the main one, and adapts the scroll layout; with animation, this happens between a fade-out and
 * a fade-in of both canvas groups.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class HomeDashboard : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private CanvasGroup _canvasGroupMain = null;
    [SerializeField] private CanvasGroup _canvasGroupBottom = null;
    [SerializeField] private float _fadeDuration = 0.1f;

    [Header("Widgets")]
    [SerializeField] LiteWidget _mainLiteWidget = null;
    [SerializeField] List<LiteWidget> _otherLiteWidgets = null;

    [Header("Layout Style")]
    [SerializeField] ScrollRect _layoutScrollRect = null;
    [SerializeField] GameObject _layoutScrollbar = null;
    [SerializeField] ContentSizeFitter _layoutContentSizeFitter = null;
    [SerializeField] RectTransform _layoutRectTransform = null;
    [SerializeField] VerticalLayoutGroup _layoutVerticalLayoutGroup = null;
    [SerializeField] int _layoutContentRightPaddingFill = 35;
    [SerializeField] int _layoutContentRightPaddingStandard = 170;

    /// <summary>
    /// Index 0 is the main widget after Start inserts it at the front of the list.
    /// </summary>
    private int _mainWidgetIndex = 0;
    /// <summary>
    /// Index of the widget whose content is currently expanded.
    /// </summary>
    private int _prevWidgetIndex = 0;

    void OnEnable() 
    {
        // The bottom group's object is only active while this dashboard is enabled.
        _canvasGroupBottom.gameObject.SetActive(true);
    }

    void OnDisable()
    {
        _canvasGroupBottom.gameObject.SetActive(false);
    }

    void Start()
    {
        // Init layout
        ChangeWidgetLayout(_mainLiteWidget.IsFillSpace);

        // After this insert, indices passed to Init match positions in _otherLiteWidgets, which
        // SwitchWidgetContent relies on.
        _otherLiteWidgets.Insert(0, _mainLiteWidget);
        for (int i = 0; i < _otherLiteWidgets.Count; i++)
        {
            int index = i;
            _otherLiteWidgets[i].Init(index, SwitchWidget);
        }
    }

    private void SwitchWidget(int index, bool isExpand, bool isPlayAnimation)
    {
        // Expanding the widget that is already open does nothing; a collapse request always
        // proceeds.
        if (isExpand && index == _prevWidgetIndex)
        {
            return;
        }

        if (isPlayAnimation)
        {
            // Content is swapped only after the fade-out completes, while the groups are invisible
            // and not interactable, then faded back in.
            StartCoroutine(FadeWidget(false, () =>
            {
                SwitchWidgetContent(index, isExpand);
                StartCoroutine(FadeWidget(true));
            }));
        }
        else 
        {
            SwitchWidgetContent(index, isExpand);
        }
    }

    private void SwitchWidgetContent(int index, bool isExpand)
    {
        // The previous widget collapses using the target's sibling index.
        _otherLiteWidgets[_prevWidgetIndex].CollapseContent(_otherLiteWidgets[index].TransformSiblingIndex);

        // Example: expanded 0, expand 2: 0 collapses, 2 expands, prev becomes 2. Collapsing 2 then
        // collapses it and re-expands 0.
        if (isExpand)
        {
            _otherLiteWidgets[index].ExpandContent();
            _prevWidgetIndex = index;
        }
        else
        {
            _otherLiteWidgets[_mainWidgetIndex].ExpandContent();
            _prevWidgetIndex = _mainWidgetIndex;
        }
        ChangeWidgetLayout(_otherLiteWidgets[_prevWidgetIndex].IsFillSpace);
    }

    private IEnumerator FadeWidget(bool isFadeIn, System.Action callback = null)
    {
        if (!isFadeIn)
        {
            // Interaction stays off from the start of a fade-out until a fade-in completes,
            // blocking clicks during a switch.
            _canvasGroupMain.interactable = false;
            _canvasGroupBottom.interactable = false;
        }

        // Starting from the current alpha avoids a jump if a fade begins partway through another.
        float currentAlpha = _canvasGroupMain.alpha;
        float targetAlpha = isFadeIn ? 1 : 0;

        float elapsedTime = 0f;
        while (elapsedTime < _fadeDuration)
        {
            float alpha = Mathf.Lerp(currentAlpha, targetAlpha, elapsedTime / _fadeDuration);
            _canvasGroupMain.alpha = alpha;
            _canvasGroupBottom.alpha = alpha;

            elapsedTime += Time.deltaTime;

            yield return null;
        }

        // Ensure the final alpha value is set
        _canvasGroupMain.alpha = targetAlpha;
        _canvasGroupBottom.alpha = targetAlpha;

        if (isFadeIn)
        {
            _canvasGroupMain.interactable = true;
            _canvasGroupBottom.interactable = true;
        }

        callback?.Invoke();
    }

    private void ChangeWidgetLayout(bool isFillSpace)
    {
        // Fill-space widgets take the full area, so scrolling, the scrollbar and content fitting
        // are disabled.
        _layoutScrollRect.enabled = !isFillSpace;
        _layoutScrollbar.SetActive(!isFillSpace);
        _layoutContentSizeFitter.enabled = !isFillSpace;

        _layoutVerticalLayoutGroup.padding.right = isFillSpace ? _layoutContentRightPaddingFill : _layoutContentRightPaddingStandard;

        // Stretches the content to its parent's anchors; anchors change only in fill mode.
        if (isFillSpace)
        {
            _layoutRectTransform.anchorMin = Vector3.zero;
            _layoutRectTransform.anchorMax = Vector3.one;
            _layoutRectTransform.sizeDelta = Vector2.zero;
        }
    }
}
