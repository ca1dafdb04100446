/*
 * Shows a set of serialized objects while the pointer is over this UI element and hides them when
 * it leaves; enabling the component hides them first.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ButtonHoverSetActive : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	[SerializeField]
	private GameObject[] _gameObjects;

	private void OnEnable()
	{
		ToggleAllGameObjects(isActive: false);
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		ToggleAllGameObjects(isActive: true);
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		ToggleAllGameObjects(isActive: false);
	}

	private void ToggleAllGameObjects(bool isActive)
	{
		for (int i = 0; i < _gameObjects.Length; i++)
		{
			_gameObjects[i].SetActive(isActive);
		}
	}
}
