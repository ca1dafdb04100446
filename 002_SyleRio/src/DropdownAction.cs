/*
 * Fills an action dropdown panel from a dictionary and wires each item's click and hover
 * callbacks. It reuses child objects of a container, with the first child acting as the template.
 * The panel height grows with the item count up to a cap. TogglePanel shows or hides the panel,
 * registers a blocker, and opens the list upward or downward depending on which half of the screen
 * the panel sits in.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DropdownAction : MonoBehaviour
{
	[SerializeField]
	private Button _button = null;

	[SerializeField]
	private RectTransform _arrow = null;

	[SerializeField]
	private Transform _container = null;

	[SerializeField]
	private RectTransform _rectTransform = null;

	[SerializeField]
	private float _templateHeight = 0;

	[SerializeField]
	private int _maxHeight = 300;

	public void Fill<T>(Dictionary<string, T> items, Action<string, T> onClick, Action<T, GameObject> onPointerEnter = null, Action<T, GameObject> onPointerExit = null)
	{
		// The template height is measured only on the first fill, and the template is then hidden;
		// a serialized non-zero height skips this step.
		if (_templateHeight == 0)
		{
			Transform itemTemplate = _container.transform.GetChild(0);
			_templateHeight = itemTemplate.GetComponent<RectTransform>().rect.height;
			itemTemplate.gameObject.SetActive(false);
		}

		if (items == null || items.Count == 0)
		{
			_arrow.gameObject.SetActive(false);
			_button.interactable = false;

			return;
		}

		_arrow.gameObject.SetActive(true);
		_button.interactable = true;

		// Children from index items.Count onward are hidden, so entries left over from a longer
		// earlier fill do not show.
		for (int i = items.Count; i < _container.transform.childCount; i++)
		{
			_container.transform.GetChild(i).gameObject.SetActive(false);
		}

		int childIndex = 0;

		foreach (KeyValuePair<string, T> item in items)
		{
			GameObject clone = _container.PoolFirstChildGameObject(childIndex++);

			clone.GetComponent<DropdownActionItem>().Init(item.Key, () =>
			{
				TogglePanel(false);
				onClick(item.Key, item.Value);
				onPointerExit?.Invoke(item.Value, clone);
			},
			() =>
			{
				onPointerEnter?.Invoke(item.Value, clone);
			},
			() =>
			{
				onPointerExit?.Invoke(item.Value, clone);
			});

			clone.SetActive(true);
		}

		// Example: 5 items of height 40 give 200, while 10 items would give 400, capped at the
		// default _maxHeight of 300.
		_rectTransform.sizeDelta = new Vector2(_rectTransform.sizeDelta.x, Mathf.Min(items.Count * _templateHeight, _maxHeight));
	}

	public void Disable()
	{
		_arrow.gameObject.SetActive(false);
		_button.interactable = false;
	}

	public void TogglePanel(bool toggle)
	{
		gameObject.AssignBlocker(toggle, TogglePanel);
		gameObject.SetActive(toggle);
		// The arrow turns 180 degrees on every call, so it keeps the right orientation only while
		// open and close calls alternate.
		_arrow.Rotate(0, 0, 180);

		bool isTop = Camera.main.WorldToScreenPoint(_rectTransform.position).y >= Screen.height / 2f;

		_rectTransform.anchorMin = new Vector2(_rectTransform.anchorMin.x, isTop ? 0 : 1);
		_rectTransform.anchorMax = new Vector2(_rectTransform.anchorMax.x, isTop ? 0 : 1);
		_rectTransform.pivot = new Vector2(_rectTransform.pivot.x, isTop ? 1 : 0);
		_rectTransform.anchoredPosition = new Vector2(_rectTransform.anchoredPosition.x, 0);
	}

	public void SwitchTogglePanel()
	{
		TogglePanel(!gameObject.activeSelf);
	}
}
