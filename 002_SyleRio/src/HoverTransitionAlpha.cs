/*
 * Fades a CanvasGroup between default and hover alpha. With _isSetActive, it turns the group's
 * object on for a fade and off after a fade back to default.
 */
using System.Collections;
using UnityEngine;

public class HoverTransitionAlpha : HoverTransition
{
	[Header("Canvas Group")]
	[SerializeField]
	private CanvasGroup _canvasGroup;

	[SerializeField]
	private float _groupDefaultAlpha;

	[SerializeField]
	private float _groupHoverAlpha = 1f;

	[SerializeField]
	private bool _isSetActive;

	protected override void OnEnable()
	{
		base.OnEnable();
		_canvasGroup.alpha = _groupDefaultAlpha;
		if (_isSetActive)
		{
			_canvasGroup.gameObject.SetActive(value: false);
		}
	}

	public override IEnumerator ShowHoverEffect(bool isEnter)
	{
		if (_isSetActive)
		{
			_canvasGroup.gameObject.SetActive(value: true);
		}
		float initial = (isEnter ? _groupDefaultAlpha : _groupHoverAlpha);
		float target = (isEnter ? _groupHoverAlpha : _groupDefaultAlpha);
		// A ratio of zero would give a zero duration and jump straight to target, so it counts as
		// a full-length run.
		if (_currentTransitionRatio == 0f)
		{
			_currentTransitionRatio = 1f;
		}
		// The duration scales by how far the previous run got. For example, with 0.1 s and an exit
		// stopped at ratio 0.4, the enter takes 0.04 s.
		float animationDuration = _transitionDuration * _currentTransitionRatio;
		float elapsedTime = 0f;
		while (elapsedTime < animationDuration)
		{
			_currentTransitionRatio = elapsedTime / animationDuration;
			_canvasGroup.alpha = Mathf.Lerp(initial, target, _currentTransitionRatio);
			elapsedTime += Time.deltaTime;
			yield return null;
		}
		// The last frame's lerp stops short of target, so the exact value is set here.
		_canvasGroup.alpha = target;
		if (_isSetActive && !isEnter)
		{
			_canvasGroup.gameObject.SetActive(value: false);
		}
	}
}
