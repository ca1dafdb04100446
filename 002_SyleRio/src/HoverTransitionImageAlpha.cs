/*
 * Hover effect that fades only the alpha of one Image between _defaultAlpha and _hoverAlpha and
 * keeps its RGB, through the HoverTransition coroutine. Enabling and disabling both snap the alpha
 * back to the default.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class HoverTransitionImageAlpha : HoverTransition
{
    [Header("Canvas Group")]
    [SerializeField]
    private Image _image;
    [SerializeField]
    private float _defaultAlpha;
    [SerializeField]
    private float _hoverAlpha = 1.0f;

    protected override void OnEnable()
    {
        base.OnEnable();

        _image.color = new Color(_image.color.r, _image.color.g, _image.color.b, _defaultAlpha);
    }

    private void OnDisable()
    {
        _image.color = new Color(_image.color.r, _image.color.g, _image.color.b, _defaultAlpha);
    }

    public override IEnumerator ShowHoverEffect(bool isEnter)
    {
        float initial = isEnter ? _defaultAlpha : _hoverAlpha;
        float target = isEnter ? _hoverAlpha : _defaultAlpha;

        if (_currentTransitionRatio == 0.0f)
            _currentTransitionRatio = 1.0f;
        
        // Scales the duration by the ratio left from the last fade, or uses the full
        // _transitionDuration when that ratio is 0; e.g. a ratio of 0.4 with 0.5 seconds gives 0.2
        // seconds.
        float animationDuration = _transitionDuration * _currentTransitionRatio;
        float elapsedTime = 0.0f;
        while (elapsedTime < animationDuration)
        {
            _currentTransitionRatio = elapsedTime / animationDuration;

            // RGB is reread each frame, so color changes made elsewhere during the fade are kept.
            _image.color = new Color(
                _image.color.r, 
                _image.color.g,
                _image.color.b, 
                Mathf.Lerp(initial, target, _currentTransitionRatio));

            elapsedTime += Time.deltaTime;
            yield return null;
        }

        _image.color = new Color(
                _image.color.r, 
                _image.color.g,
                _image.color.b, 
                target);
    }
}
