/*
 * Sets this image's alpha from the position of a ScrollRect's scrollbar, capped at _maxAlpha.
 * Awake caches the components and starts a coroutine that runs the first Fade after two
 * end-of-frame waits, and Fade is public so it can be called again later. Fade does nothing while
 * a parent PopupScrollScaler is resizing or this object is inactive.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Image))]
public class ImageScrollFade : MonoBehaviour
{
    [SerializeField] bool _isScrollTop;
    [SerializeField] ScrollRect _scroll;

    [SerializeField] float _maxAlpha = 0.25f;

    Image _image;
    Scrollbar _scrollbar;

    WaitForEndOfFrame _waitForFrame;
    PopupScrollScaler _popupScrollScaler;

    void Awake()
    {
        _image = GetComponent<Image>();
        _popupScrollScaler = GetComponentInParent<PopupScrollScaler>();

        _waitForFrame = new WaitForEndOfFrame();
        // When the ScrollRect allows horizontal scrolling, the horizontal scrollbar is used even
        // if vertical scrolling is also enabled.
        _scrollbar = _scroll.horizontal ? _scroll.horizontalScrollbar : _scroll.verticalScrollbar;

        StartCoroutine(UpdateFade());
    }

    public IEnumerator UpdateFade()
    {
        yield return _waitForFrame;
        yield return _waitForFrame;
        Fade();
    }

    public void Fade()
    {
        if (_popupScrollScaler != null && _popupScrollScaler.IsResizing || !gameObject.activeInHierarchy)
        {
            return;
        }

        // An inactive scrollbar gives the image an alpha of 0.
        if (_scrollbar.gameObject.activeInHierarchy)
        {
            float value;
            if (_scroll.horizontal)
            {
                value = _isScrollTop ? _scrollbar.value : 1 - _scrollbar.value;
            }
            else
            {
                // For a vertical top fade the value is reversed: a scrollbar value of 0.9 gives
                // alpha 0.1, and a value of 0.5 gives min(0.5, 0.25) = 0.25.
                value = _isScrollTop ? 1 - _scrollbar.value : _scrollbar.value;
            }
            _image.color = new Color(_image.color.r, _image.color.g, _image.color.b, Mathf.Min(value, _maxAlpha));
        }
        else
        {
            _image.color = new Color(_image.color.r, _image.color.g, _image.color.b, 0);
        }
    }
}
