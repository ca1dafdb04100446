using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The outline around a field or button. Its colour follows the state: TransitionColors' normal
/// colour, the highlighted one while hovered, the disabled one once SetDisabled(true); a colour
/// given to OverrideColor (an error) wins until RemoveColorOverride. Disabling the component
/// hides the outline.
/// </summary>
public class CustomOutline : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Setup")]
    [SerializeField] private Graphic _outline;

    public ColorBlock TransitionColors = ColorBlock.defaultColorBlock;

    private bool _isColorOverridden;
    private Color _overrideColor;
    private bool _isDisabled;
    private bool _isHovered;

    private void OnEnable()
    {
        if (_outline != null)
        {
            _outline.enabled = true;
        }
        Refresh();
    }

    private void OnDisable()
    {
        if (_outline != null)
        {
            _outline.enabled = false;
        }
    }

    public void OverrideColor(Color color)
    {
        _isColorOverridden = true;
        _overrideColor = color;
        Refresh();
    }

    public void RemoveColorOverride()
    {
        _isColorOverridden = false;
        Refresh();
    }

    public void SetDisabled(bool isDisabled)
    {
        _isDisabled = isDisabled;
        Refresh();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _isHovered = true;
        Refresh();
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isHovered = false;
        Refresh();
    }

    private void Refresh()
    {
        if (_outline == null)
        {
            return;
        }

        if (_isColorOverridden)
        {
            _outline.color = _overrideColor;
        }
        else if (_isDisabled)
        {
            _outline.color = TransitionColors.disabledColor;
        }
        else if (_isHovered)
        {
            _outline.color = TransitionColors.highlightedColor;
        }
        else
        {
            _outline.color = TransitionColors.normalColor;
        }
    }
}
