/*
 * Drives an on/off switch: a button click flips IsOn, invokes OnToggle with the new value and
 * animates the knob, side texts, track colors and optional label toward that state. SetValue
 * changes state only when it differs and skips the animation, though OnToggle still fires. Start
 * wires the button and snaps the visuals to the current IsOn without animating. TextStyle chooses
 * how the side texts react: Double dims the inactive side, Single shows only the side that
 * matches, and None keeps both in the active color.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ToggleSwitch : MonoBehaviour
{
	private enum TextStyle
	{
		Single,
		Double,
		None
	}

	[Header("Setup")]
	[SerializeField] private TextStyle _textStyle = TextStyle.Double;
	[SerializeField] private TextMeshProUGUI _label;
	[SerializeField] private TextMeshProUGUI _falseText;
	[SerializeField] private TextMeshProUGUI _trueText;
	[SerializeField] private Image _toggleBackground;
	[SerializeField] private Image _toggleForeground;
	[SerializeField] private Button _toggleButton;
	[SerializeField] private ToggleHoverStyling _toggleHoverStyling;

	[Header("Toggle Colors")]
	[SerializeField] private Color _colorTrueBackground = new(1f, 1f, 1f, .5f);
	[SerializeField] private Color _colorFalseBackground = new(1f, 1f, 1f, .1f);
	[SerializeField] private Color _colorTrueForeground = new(1f, 1f, 1f, .9f);
	[SerializeField] private Color _colorFalseForeground = new(1f, 1f, 1f, .5f);

	[Header("Text Colors")]
	[SerializeField] private Color _colorActiveText = new(1f, 1f, 1f, .75f);
	[SerializeField] private Color _colorInactiveText = new(1f, 1f, 1f, .4f);

	[Header("Transition")]
	[SerializeField] private float _onPosition = 25f;
	[SerializeField] private float _fadeDuration = 0.1f;

	public bool IsOn { get; private set; }
	public System.Action<bool> OnToggle { get; set; }

	private void Start()
	{
		_toggleButton.onClick.AddListener(ToggleValue);
		// Snaps the visuals to the current IsOn without animation and without invoking OnToggle.
		DoTransition(IsOn, false);
	}

	public void SetValue(bool isOn)
	{
		// Equal values do nothing, so OnToggle fires only on a real change.
		if (isOn != IsOn)
		{
			ToggleValue(false);
		}
	}

	/// <summary>
	/// Public entry used as the button listener; it always animates.
	/// </summary>
	public void ToggleValue()
	{
		ToggleValue(true);
	}

	public void SetInteractable(bool isInteractable)
	{
		_toggleButton.interactable = isInteractable;
		if (_toggleHoverStyling != null)
		{
			_toggleHoverStyling.SetInteractable(isInteractable);
		}
	}

	private void ToggleValue(bool isButtonPress)
	{
		// The state flips before OnToggle runs, so listeners see the new value both in the
		// argument and in IsOn.
		IsOn = !IsOn;
		OnToggle?.Invoke(IsOn);

		DoTransition(IsOn, isButtonPress);
	}

	private void DoTransition(bool isOn, bool isAnimate)
	{
		if (_toggleHoverStyling != null)
		{
			_toggleHoverStyling.isOn = isOn;
		}

		// Example: with _onPosition 25 the knob sits at x 25 when on and -25 when off, keeping its
		// y.
		var positionX = isOn ? _onPosition : -_onPosition;

		var toggleTransform = _toggleForeground.GetComponent<RectTransform>();

		var currentPos = toggleTransform.anchoredPosition;
		var targetPos = new Vector2(positionX, toggleTransform.anchoredPosition.y);

		// Without a label the start color defaults to white; it is only applied when a label
		// exists.
		var labelCurrentColor = _label != null ? _label.color : Color.white;
		var labelTargetColor = isOn ? _colorActiveText : _colorInactiveText;

		var falseCurrentColor = _falseText.color;
		// Both side texts target the active color; only Double style dims one of them below.
		var falseTargetColor = _colorActiveText;

		var trueCurrentColor = _trueText.color;
		var trueTargetColor = _colorActiveText;

		if (_textStyle == TextStyle.Double)
		{
			if (isOn)
			{
				falseTargetColor = _colorInactiveText;
			}
			else
			{
				trueTargetColor = _colorInactiveText;
			}
		}

		var backgroundCurrentColor = _toggleBackground.color;
		var backgroundTargetColor = isOn ? _colorTrueBackground : _colorFalseBackground;

		var foregroundCurrentColor = _toggleForeground.color;
		var foregroundTargetColor = isOn ? _colorTrueForeground : _colorFalseForeground;

		// Keep core functionality without animations.
		if (_textStyle == TextStyle.Single)
		{
			// Single style swaps which side text is active at once, even when the rest of the
			// switch animates.
			_trueText.gameObject.SetActive(IsOn);
			_falseText.gameObject.SetActive(!IsOn);
		}

		if (isAnimate)
		{
			// Start values are read now, so the animation begins from wherever the visuals
			// currently are.
			StartCoroutine(AnimateToggle(toggleTransform, currentPos, targetPos,
				labelCurrentColor, labelTargetColor,
				falseCurrentColor, falseTargetColor,
				trueCurrentColor, trueTargetColor,
				backgroundCurrentColor, backgroundTargetColor,
				foregroundCurrentColor, foregroundTargetColor));
		}
		else
		{
			toggleTransform.anchoredPosition = targetPos;
			_falseText.color = falseTargetColor;
			_trueText.color = trueTargetColor;
			_toggleBackground.color = backgroundTargetColor;
			_toggleForeground.color = foregroundTargetColor;
			if (_label != null)
			{
				_label.color = labelTargetColor;
			}
		}
	}

	private System.Collections.IEnumerator AnimateToggle(RectTransform toggleTransform,
		Vector2 currentPos, Vector2 targetPos,
		Color labelCurrentColor, Color labelTargetColor,
		Color falseCurrentColor, Color falseTargetColor,
		Color trueCurrentColor, Color trueTargetColor,
		Color backgroundCurrentColor, Color backgroundTargetColor,
		Color foregroundCurrentColor, Color foregroundTargetColor)
	{
		var elapsedTime = 0f;

		// Example: with _fadeDuration 0.1 and 0.04 second frames, t runs 0, 0.4 and 0.8, then the
		// lines after the loop set the exact targets.
		while (elapsedTime < _fadeDuration)
		{
			var t = elapsedTime / _fadeDuration;
			toggleTransform.anchoredPosition = Vector2.Lerp(currentPos, targetPos, t);
			_toggleBackground.color = Color.Lerp(backgroundCurrentColor, backgroundTargetColor, t);
			_toggleForeground.color = Color.Lerp(foregroundCurrentColor, foregroundTargetColor, t);

			// Side text and label colors interpolate only in Double style; in other styles they
			// jump to their targets when the loop ends.
			if (_textStyle == TextStyle.Double)
			{
				_falseText.color = Color.Lerp(falseCurrentColor, falseTargetColor, t);
				_trueText.color = Color.Lerp(trueCurrentColor, trueTargetColor, t);
				if (_label != null)
				{
					_label.color = Color.Lerp(labelCurrentColor, labelTargetColor, t);
				}
			}

			elapsedTime += Time.deltaTime;
			yield return null;
		}

		// This final assignment covers the end of the range the loop skips, and a zero duration
		// where the loop never runs.
		toggleTransform.anchoredPosition = targetPos;
		_falseText.color = falseTargetColor;
		_trueText.color = trueTargetColor;
		_toggleBackground.color = backgroundTargetColor;
		_toggleForeground.color = foregroundTargetColor;
		if (_label != null)
		{
			_label.color = labelTargetColor;
		}
	}
}
