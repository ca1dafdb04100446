/*
 * Base class for hover effects: if Interactable is set, pointer enter and exit events stop any
 * running effect and start the subclass's ShowHoverEffect in that direction. Because
 * _fadeCoroutine holds the current effect, only one runs at a time. _currentTransitionRatio is
 * shared with subclasses to scale the next run's length.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;

public abstract class HoverTransition : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	[Header("Settings")]
	[SerializeField]
	protected float _transitionDuration = 0.1f;

	[SerializeField]
	protected bool _isPointerHover = true;

	protected float _currentTransitionRatio;

	protected Coroutine _fadeCoroutine;

	protected bool _isHovering;

	public bool Interactable
	{
		get
		{
			return _isPointerHover;
		}
		set
		{
			_isPointerHover = value;
		}
	}

	protected virtual void OnEnable()
	{
		// The ratio is reset so the first transition after enabling runs for the full duration.
		_currentTransitionRatio = 1f;
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		if (_isPointerHover)
		{
			HandleOnPointerEnter();
		}
	}

	public void HandleOnPointerEnter()
	{
		_isHovering = true;
		if (_fadeCoroutine != null)
		{
			StopCoroutine(_fadeCoroutine);
		}
		// StartCoroutine cannot run on an inactive object, so no effect starts here, though
		// _isHovering is still updated.
		if (base.gameObject.activeInHierarchy)
		{
			_fadeCoroutine = StartCoroutine(ShowHoverEffect(isEnter: true));
		}
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		if (_isPointerHover)
		{
			HandleOnPointerExit();
		}
	}

	public void HandleOnPointerExit()
	{
		_isHovering = false;
		if (_fadeCoroutine != null)
		{
			StopCoroutine(_fadeCoroutine);
		}
		if (base.gameObject.activeInHierarchy)
		{
			_fadeCoroutine = StartCoroutine(ShowHoverEffect(isEnter: false));
		}
	}

	public abstract IEnumerator ShowHoverEffect(bool isEnter);
}
