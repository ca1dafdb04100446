/*
 * Lets the Tab key move UI focus through an ordered list of Selectables, with Shift+Tab going
 * backward and the list wrapping around at both ends. Update reads the keys each frame and only
 * acts on Tab when the current EventSystem selection is in the list or an earlier Tab press
 * recorded one in selectedInput. HandleHotkeySelect tidies the field being left, asks
 * FindNextSelectable for the next active entry and selects it. It can then scroll that entry into
 * view. Escape, and Enter outside a multi-line field, clear both the EventSystem selection and
 * selectedInput.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TabNavigation : MonoBehaviour
{
	public List<Selectable> selectables = new List<Selectable>();
	public bool CanEnterNavigate = true;
	public bool ScrollToView;
	/// <summary>
	/// The Selectable chosen by the last Tab step. It keeps Tab working even when the EventSystem
	/// selection is not in the list.
	/// </summary>
	private Selectable selectedInput;

	private void Update()
	{
		if (Input.GetKeyDown(KeyCode.Tab))
		{
			var isCurSelectionFound = false;
			var currentlySelectedGo = EventSystem.current.currentSelectedGameObject;

			foreach (var selectable in selectables)
			{
				// The loop does not stop at the first match. It only records whether the current
				// selection belongs to this list.
				if (selectable != null && selectable.gameObject == currentlySelectedGo)
				{
					isCurSelectionFound = true;
				}
			}

			if (!isCurSelectionFound && !selectedInput)
			{
				return;
			}

			HandleHotkeySelect((Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)), true);

			if (ScrollToView)
			{
				ScrollToSelection();
			}
		}

		// Enter leaves a field only when CanEnterNavigate is set and the field is not multi-line.
		// In a multi-line field, Enter has to stay a newline.
		if (Input.GetKeyDown(KeyCode.Escape) ||
				((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) &&
				(!IsMultilineFieldSelected() && CanEnterNavigate)))
		{
			EventSystem.current.SetSelectedGameObject(null);
			selectedInput = null;
		}
	}

	private void HandleHotkeySelect(bool isNavigateBackward, bool isWrapAround)
	{
		var currentGo = EventSystem.current.currentSelectedGameObject;

		var tmpInput = currentGo != null ? currentGo.GetComponent<TMP_InputField>() : null;

		if (tmpInput != null)
		{
			// Strips trailing tab characters so the Tab press used for navigation does not stay in
			// the text of the field being left.
			tmpInput.text = tmpInput.text.TrimEnd('\t');
		}

		var placeholderInput = currentGo != null ? currentGo.GetComponent<DropdownPlaceholder>() : null;
		if (placeholderInput != null)
		{
			placeholderInput.TabHide();
		}

		if (currentGo != null && currentGo.activeInHierarchy)
		{
			var input = currentGo.GetComponent<Selectable>();
			if (input != null)
			{
				// IndexOf gives -1 when the selected object is not in the list. Going forward,
				// that starts the search at the first entry.
				var next = FindNextSelectable(selectables.IndexOf(input), isNavigateBackward, isWrapAround);

				if (next != null)
				{
					next.Select();
					var nextPlaceholderInput = next.gameObject.GetComponent<DropdownPlaceholder>();
					if (nextPlaceholderInput != null)
					{
						nextPlaceholderInput.TabEnter();
					}
					selectedInput = next;
				}
			}
			else
			{
				SelectFirstSelectable();
			}
		}
		else
		{
			SelectFirstSelectable();
		}
	}

	/// <summary>
	/// Selects entry 0 without checking that it is active. An empty or null list does nothing.
	/// </summary>
	private void SelectFirstSelectable()
	{
		if (selectables != null && selectables.Count > 0)
		{
			var firstSelectable = selectables[0];
			firstSelectable.Select();
			selectedInput = firstSelectable;
		}
	}

	private void ScrollToSelection()
	{
		if (selectedInput == null)
		{
			return;
		}

		var scrollRect = selectedInput.GetComponentInParent<ScrollRect>();
		if (scrollRect == null)
		{
			return;
		}

		// GetComponentInParent also checks the object itself, so this is the content's own
		// RectTransform.
		RectTransform scrollRectTransform = scrollRect.content.GetComponentInParent<RectTransform>();

		Vector2 localPoint = scrollRect.transform.InverseTransformPoint((Vector2)selectedInput.GetComponent<RectTransform>().position);
		// Delta is the content origin minus the selected item's position, both in the ScrollRect's
		// local space. Only its y value is applied, which moves the content vertically so the item
		// lines up with the content's origin.
		Vector2 delta = (Vector2)scrollRect.transform.InverseTransformPoint(scrollRectTransform.position) - localPoint;

		Canvas.ForceUpdateCanvases();
		scrollRectTransform.anchoredPosition = new Vector2(scrollRectTransform.anchoredPosition.x, delta.y);
	}

	public static bool IsMultilineFieldSelected()
	{
		var selectedGo = EventSystem.current.currentSelectedGameObject;
		if (selectedGo != null)
		{
			var input = selectedGo.GetComponent<InputField>();
			if (input != null)
			{
				// The legacy InputField is checked first. If one is found, TMP_InputField is never
				// consulted.
				return input.lineType == InputField.LineType.MultiLineNewline;
			}

			var tmpInput = selectedGo.GetComponent<TMP_InputField>();
			if (tmpInput != null)
			{
				return tmpInput.lineType == TMP_InputField.LineType.MultiLineNewline;
			}
		}

		return false;
	}

	public static bool IsDropdownFieldSelected()
	{
		var selectedGo = EventSystem.current.currentSelectedGameObject;
		return selectedGo != null && selectedGo.GetComponent<Dropdown>() != null;
	}

	/// <summary>
	/// Дает понять юнити что никакой объект на который "нажали" не выбран фокус
	/// </summary>
	public void RemoveFocus()
	{
		GUI.FocusControl(null);
		EventSystem.current.SetSelectedGameObject(null);
	}

	/// <summary>
	/// Each pass i looks at the entry i+1 steps away and stops at the first active one. If none is
	/// found, it returns the last candidate it tried. For example, with 4 entries and current index
	/// 1 going forward, it tries [2], then [3], then wraps to [0]. Going backward from index 0, the
	/// first candidate is [3]. With one entry or none, it returns null.
	/// </summary>
	private Selectable FindNextSelectable(int currentSelectableIndex, bool isNavigateBackward, bool isWrapAround)
	{
		Selectable nextSelectable = null;
		var selCount = selectables.Count;

		if (selCount > 1)
		{
			//We go in one direction until we find another selectable
			for (int i = 0; i < selCount; i++)
			{
				if (isNavigateBackward)
				{
					int nextIndex = (currentSelectableIndex - i) % selCount;
					if (nextIndex < 0)
					{
						// C# % keeps the sign of the left operand, so a negative remainder is
						// shifted back into 0..selCount-1.
						nextIndex = selCount + nextIndex;
					}

					if (nextIndex == 0)
					{
						nextSelectable = isWrapAround ? selectables[selCount - 1] : null;
					}
					else
					{
						nextSelectable = selectables[nextIndex - 1];
					}
				}
				else
				{
					int nextIndex = (currentSelectableIndex + i) % selCount;

					if (nextIndex == selCount - 1)
					{
						nextSelectable = isWrapAround ? selectables[0] : null;
					}
					else
					{
						nextSelectable = selectables[nextIndex + 1];
					}
				}

				if (nextSelectable != null && nextSelectable.gameObject.activeInHierarchy)
				{
					break;
				}
			}
		}

		return nextSelectable;
	}
}
