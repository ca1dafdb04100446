/*
 * Forwards pointer enter, exit and click to assignable UnityEvents and switches the shared
 * PointerCursor while an interactable control is hovered.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class HoverEvents : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    public UnityEvent PointerEnter;
    public UnityEvent PointerExit;
    public UnityEvent PointerClick;

    public PointerCursor.Type cursorTextureHand;
    public Vector2 hotSpot = new Vector2(22, 0);
    public CursorMode cursorMode = CursorMode.Auto;

    private bool isCursorHovering = false;

    public HoverEvents()
    {
        // Created here so Invoke has an event object even when none is assigned.
        PointerEnter = new UnityEvent();
        PointerExit = new UnityEvent();
        PointerClick = new UnityEvent();
    }

    void OnDisable()
    {
        // Resets the cursor if the object is disabled while still hovered, so the custom cursor
        // does not linger.
        if (isCursorHovering)
        {
            ResetCursorIcon();
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        PointerEnter.Invoke();

        // The custom cursor needs a non-default type and an interactable Selectable on this
        // object; otherwise only the event fires.
        if (cursorTextureHand != PointerCursor.Type.Default)
        {
            Selectable selectable = GetComponent<Selectable>();
            if (selectable != null && selectable.interactable)
            {
                Singleton<PointerCursor>.Instance.SetCursor(cursorTextureHand);
                isCursorHovering = true;
            }
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        PointerExit.Invoke();

        if (cursorTextureHand != PointerCursor.Type.Default)
        {
            // Resets whenever a custom type is set, whether or not enter actually changed the
            // cursor.
            ResetCursorIcon();
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        PointerClick.Invoke();
    }

    private void ResetCursorIcon()
    {
        Singleton<PointerCursor>.Instance.SetCursor(PointerCursor.Type.Default);
        isCursorHovering = false;
    }
}
