/*
 * Button hover effect that fades the icon and text together between a default and a hover color,
 * and the background between its own two colors, by overriding OnEnable and the ShowHoverEffect
 * coroutine of HoverTransition. It shares state with the base: _isHovering, which the color
 * setters read, and _currentTransitionRatio with _transitionDuration, which size each fade. Icon,
 * text and background are each optional and are skipped when unassigned.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class HoverTransitionButton : HoverTransition
{
    [Header("Icon/Text")]
    [SerializeField]
    private Image _icon;
    [SerializeField]
    private TMP_Text _text;
    [SerializeField]
    private Color _iconDefaultColor = new Color(1.0f, 1.0f, 1.0f, 0.6f);
    [SerializeField]
    private Color _iconHoverColor = new Color(0.96f, 0.64f, 0.0f, 1.0f);

    [Header("Background")]
    [SerializeField]
    private Image _background;
    [SerializeField]
    private Color _backgroundDefaultColor = new Color(0.0f, 0.0f, 0.0f, 0.0f);
    [SerializeField]
    private Color _backgroundHoverColor = new Color(0.0f, 0.0f, 0.0f, 0.24f);

    /// <summary>
    /// Always stores the new color, but repaints now only when not hovering; during a hover the
    /// color is used on the next fade back.
    /// </summary>
    public void SetIconDefaultColor(Color color)
    {
        _iconDefaultColor = color;

        if (_isHovering == false)
        {
            if (_icon != null)
                _icon.color = color;
            if (_text != null)
                _text.color = color;
        }
    }

    /// <summary>
    /// Mirrors SetIconDefaultColor for the hover color and applies it at once only while hovering.
    /// </summary>
    public void SetIconHoverColor(Color color)
    {
        _iconHoverColor = color;

        if (_isHovering == true)
        {
            if (_icon != null)
                _icon.color = color;
            if (_text != null)
                _text.color = color;
        }
    }

    /// <summary>
    /// Snaps every part back to its default color on each enable, which clears colors left over
    /// from an unfinished fade.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();

        if (_icon != null)
            _icon.color = _iconDefaultColor;
        if (_text != null)
            _text.color = _iconDefaultColor;
        if (_background != null)
            _background.color = _backgroundDefaultColor;
    }

    public override IEnumerator ShowHoverEffect(bool isEnter)
    {
        Color initialIconColor = isEnter ? _iconDefaultColor : _iconHoverColor;
        Color targetIconColor = isEnter ? _iconHoverColor : _iconDefaultColor;
        Color initialBackgroundColor = isEnter ? _backgroundDefaultColor : _backgroundHoverColor;
        Color targetBackgroundColor = isEnter ? _backgroundHoverColor : _backgroundDefaultColor;

        // A ratio of 0 gives the full duration; otherwise the duration is scaled, e.g.
        // _transitionDuration 0.3 with ratio 0.5 gives 0.15 seconds.
        if (_currentTransitionRatio == 0.0f)
            _currentTransitionRatio = 1.0f;
        
        float animationDuration = _transitionDuration * _currentTransitionRatio;
        float elapsedTime = 0.0f;
        while (elapsedTime < animationDuration)
        {
            _currentTransitionRatio = elapsedTime / animationDuration;

            Color blendedIconColor = Color.Lerp(initialIconColor, targetIconColor, _currentTransitionRatio);
            if(_icon != null)
                _icon.color = blendedIconColor;
            if(_text != null)
                _text.color = blendedIconColor;
            if (_background != null)
                _background.color = Color.Lerp(initialBackgroundColor, targetBackgroundColor, _currentTransitionRatio);

            elapsedTime += Time.deltaTime;
            yield return null;
        }

        // Sets the exact target after the loop, because the ratio on the last frame stays below 1;
        // this also covers a zero duration, where the loop never runs.
        if (_icon != null)
            _icon.color = targetIconColor;
        if (_text != null)
            _text.color = targetIconColor;
        if (_background != null)
            _background.color = targetBackgroundColor;
    }
}
