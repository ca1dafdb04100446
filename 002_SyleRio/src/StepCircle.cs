using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// This class handles the selection state of the circle, as well as notifying its owner (the CourseProgress component) about interactions with it.
/// 
/// Varying visualizations for the states of the circle, with the circle having a shadow behind it, are achieved by toggling the visibility of that shadow behind the circle (<c>_dotShadow</c>)
/// and on (and toggling visibility of) the "X" graphic that is just a child of the button (<c>_button</c>) (not assigned or visible here).
/// </summary>
public class StepCircle : MonoBehaviour
{
    /// <summary>
    /// The graphic (image) for the dot in the selected or unselected states.
    /// </summary>
    [SerializeField]
    private Graphic _dot;

    /// <summary>
    /// A secondary graphic that is only visible when the circle is "active" (see <c>SetActive</c>).
    /// </summary>
    [SerializeField]
    private Graphic _dotShadow;

    /// <summary>
    /// The button that users can click to select the circle.
    /// Visualization of the circles being active or not is done by toggling the visibility of an "x" (graphic) that is a child of the button itself, not the <c>_dot</c>.
    /// The "x" graphic is also toggled based on mouse hover and the mouse button state.
    /// </summary>
    [SerializeField]
    private Button _button;

    /// <summary>
    /// The numeric index of this circle on the Checklist Progress visualization.
    /// </summary>
    /// <seealso cref="CourseProgress"/>
    private int _index;

    /// <summary>
    /// The callback to invoke when the user clicks this circle button.
    /// </summary>
    private Action<int> _onClick;

    /// <summary>
    /// Whether this circle is selected ("active").
    /// </summary>
    private bool _isActive;

    //Initialize circle button state.
    private void OnEnable()
    {
        // _onClick and _index are read at click time, so an Init after enabling still applies.
        // Clicks only come through when Init supplied a callback, because the button is
        // non-interactable otherwise.
        _button.onClick.AddListener(HandleButtonClick);

        if (!_isActive)
        {
            // A zero duration hides both graphics immediately, so an inactive circle never fades
            // out on show.
            _dot.CrossFadeAlpha(0, 0, true);
            _dotShadow.CrossFadeAlpha(0, 0, true);
        }

    }

    private void OnDisable()
    {
        _button.onClick.RemoveListener(HandleButtonClick);
    }

    private void HandleButtonClick()
    {
        _onClick(_index);
    }

    /// <summary>
    /// Initialize this circle with the value and click callback passed into it.
    /// </summary>
    /// <param name="index">The index that's assigned to this circle.</param>
    /// <param name="onClick">Callback to invoke when this circle is clicked.</param>
    public void Init(int index, Action<int> onClick = null)
    {
        _index = index;
        // A circle without a callback is display-only.
        _button.interactable = onClick != null; ;
        _onClick = onClick;
    }

    /// <summary>
    /// Set whether the circle is active ("selected").
    /// </summary>
    /// <param name="isActive">Whether the circle should be set as selected or not.</param>
    /// <param name="fadeDuration">Duration of the fade.</param>
    public void SetActive(bool isActive, float fadeDuration = 0.1f)
    {
        // _isActive is stored so that a later OnEnable does not hide an active circle. The fade
        // ignores timeScale, so it still runs while the game is paused.
        _isActive = isActive;
        _dot.CrossFadeAlpha(isActive ? 1 : 0, fadeDuration, true);
        _dotShadow.CrossFadeAlpha(isActive ? 1 : 0, fadeDuration, true);
    }
}
