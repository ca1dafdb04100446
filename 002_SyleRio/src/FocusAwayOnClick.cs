/*
 * Clicking this object clears the EventSystem's current selection, removing focus from any
 * selected control.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class FocusAwayOnClick : MonoBehaviour, IPointerClickHandler
{
    public void OnPointerClick(PointerEventData data)
    {
        EventSystem.current.SetSelectedGameObject(null);
    }
}
