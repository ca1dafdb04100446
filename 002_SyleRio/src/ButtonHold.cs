/*
 * Turns pointer down and up on a UI element into three events. Down and up fire once each, and the
 * hold event fires every frame in between.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

public class ButtonHold : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public UnityEvent OnPointerDownEvent;
    public UnityEvent OnPointerHoldEvent;
    public UnityEvent OnPointerUpEvent;

    private bool _isHolding;

    private void Update()
    {
        if (_isHolding)
        {
            // Invoked once per rendered frame, so the number of calls depends on frame rate, not
            // on elapsed time.
            OnPointerHoldEvent?.Invoke();
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        _isHolding = true;
        OnPointerDownEvent?.Invoke();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        _isHolding = false;
        OnPointerUpEvent?.Invoke();
    }
}
