/*
 * Builds a collapsible section whose toggle button expands or collapses the content by animating
 * its LayoutElement minHeight over _resizeDuration. The animation uses unscaled time, so it still
 * runs when the time scale is zero. Any running resize is stopped before a new one starts, and
 * each animation begins from the current height, so rapid clicks continue smoothly.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DropdownSection : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField]
    private Button _toggleButton = null;
    [SerializeField]
    private Transform _arrow = null;
    [SerializeField]
    private RectTransform _content = null;
    [SerializeField]
    private LayoutElement _contentLayoutElement = null;

    [Header("Settings")]
    [SerializeField]
    private float _resizeDuration = 0.1f;
    [SerializeField]
    private float _maxContentHeight = 200;

    private Coroutine _resizeCoroutine = null;

    public bool IsExpanded { get; private set; }

    private void Awake()
    {
        _toggleButton.onClick.AddListener(ToggleSection);
    }

    private void ToggleSection()
    {
        if (IsExpanded)
        {
            Collapse();
        }
        else
        {
            Expand();
        }
    }

    public void Expand()
    {
        IsExpanded = true;
        _arrow.localRotation = Quaternion.Euler(0, 0, -90);

        if (_resizeCoroutine != null)
        {
            StopCoroutine(_resizeCoroutine);
        }

        // The expanded height is the content's own height capped at _maxContentHeight: content of
        // 350 with the default cap gives 200.
        float targetValue = System.Math.Min(_content.sizeDelta.y, _maxContentHeight);
        _resizeCoroutine = StartCoroutine(ResizeContent(targetValue));
    }

    public void Collapse()
    {
        IsExpanded = false;
        _arrow.localRotation = Quaternion.Euler(0, 0, 90);

        if (_resizeCoroutine != null)
        {
            StopCoroutine(_resizeCoroutine);
        }

        _resizeCoroutine = StartCoroutine(ResizeContent(0));
    }

    private IEnumerator ResizeContent(float targetValue)
    {
        float currentValue = _contentLayoutElement.minHeight;
        float elapsedTime = 0;

        while (elapsedTime < _resizeDuration)
        {
            _contentLayoutElement.minHeight = Mathf.Lerp(currentValue, targetValue, elapsedTime / _resizeDuration);

            elapsedTime += Time.unscaledDeltaTime;
            yield return null;
        }

        // The loop can end just short of t = 1, so this final assignment lands exactly on the
        // target.
        _contentLayoutElement.minHeight = targetValue;
    }
}
