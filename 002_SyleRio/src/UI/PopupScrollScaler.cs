using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fits a popup's height to its scrolling content: the popup grows with the content, from
/// _minHeight up to _maxHeight, past which the content scrolls. Scroll fades (ImageScrollFade)
/// wait while IsResizing and are refreshed when the resize ends.
/// </summary>
public class PopupScrollScaler : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private RectTransform _popupTransform;
    [SerializeField] private RectTransform _scrollContent;
    /// <summary>
    /// The height of everything around the scroll view (header, buttons, padding).
    /// </summary>
    [SerializeField] private float _extraHeight;
    [SerializeField] private float _minHeight = 100f;
    [SerializeField] private float _maxHeight = 800f;

    public bool IsResizing { get; private set; }

    private Coroutine _resizeCoroutine;

    private void Awake()
    {
        if (_popupTransform == null)
        {
            _popupTransform = GetComponent<RectTransform>();
        }
    }

    /// <param name="enableAnimation">Eases to the new height over duration (real time) instead of
    /// jumping.</param>
    /// <param name="forceOption">1 rebuilds the content's layout before measuring it, for content
    /// changed in the same frame; 0 measures it as it is.</param>
    /// <param name="useMaxHeight">Takes the maximum height whatever the content.</param>
    public void RefreshPopupScrollSize(bool enableAnimation = false, float duration = 0.25f, int forceOption = 0, bool useMaxHeight = false)
    {
        if (_popupTransform == null || _scrollContent == null)
        {
            return;
        }

        if (forceOption == 1)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(_scrollContent);
        }

        float targetHeight = useMaxHeight ? _maxHeight : Mathf.Clamp(_scrollContent.rect.height + _extraHeight, _minHeight, _maxHeight);

        if (_resizeCoroutine != null)
        {
            StopCoroutine(_resizeCoroutine);
            _resizeCoroutine = null;
        }

        // A coroutine cannot run on an inactive object, so the height is set at once there.
        if (enableAnimation && duration > 0f && gameObject.activeInHierarchy)
        {
            _resizeCoroutine = StartCoroutine(Resize(targetHeight, duration));
        }
        else
        {
            SetHeight(targetHeight);
            EndResize();
        }
    }

    private IEnumerator Resize(float targetHeight, float duration)
    {
        IsResizing = true;

        float startHeight = _popupTransform.sizeDelta.y;
        float elapsedTime = 0f;
        while (elapsedTime < duration)
        {
            SetHeight(Mathf.Lerp(startHeight, targetHeight, elapsedTime / duration));
            elapsedTime += Time.unscaledDeltaTime;
            yield return null;
        }

        SetHeight(targetHeight);
        _resizeCoroutine = null;
        EndResize();
    }

    private void SetHeight(float height)
    {
        _popupTransform.sizeDelta = new Vector2(_popupTransform.sizeDelta.x, height);
    }

    private void EndResize()
    {
        IsResizing = false;

        foreach (ImageScrollFade scrollFade in GetComponentsInChildren<ImageScrollFade>())
        {
            scrollFade.Fade();
        }
    }
}
