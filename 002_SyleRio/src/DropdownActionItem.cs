/*
 * Represents one dropdown row. Init sets the label, replaces the button's click listeners with the
 * given action, and stores hover callbacks that the pointer enter and exit handlers invoke when
 * they are set.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class DropdownActionItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	[SerializeField]
	private Button _button = null;

	[SerializeField]
	private TMP_Text _text = null;

	private Action _onPointerEnter = null;
	private Action _onPointerExit = null;

	public void Init(string text, Action onClick, Action onPointerEnter = null, Action onPointerExit = null)
	{
		_text.text = text;
		// Clearing listeners first matters because pooled rows are initialised again on every
		// fill.
		_button.onClick.RemoveAllListeners();
		_button.onClick.AddListener(() =>
		{
			onClick?.Invoke();
		});

		_onPointerEnter = onPointerEnter;
		_onPointerExit = onPointerExit;
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		_onPointerEnter?.Invoke();
	}
	public void OnPointerExit(PointerEventData eventData)
	{
		_onPointerExit?.Invoke();
	}
}
