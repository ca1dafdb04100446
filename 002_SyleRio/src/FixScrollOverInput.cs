using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Fix the drop down or any other scroll area inside a main scroll area
/// by forwarding scroll and drag events back to the main scroll
/// area.
/// </summary>
public class FixScrollOverInput : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
{
    private ScrollRect _mainScroll;

    private void Start()
    {
        // GetComponentInParent checks this object first, so it must not carry a ScrollRect itself.
        // With none found, drag and scroll events are swallowed.
        _mainScroll = transform.GetComponentInParent<ScrollRect>();
    }

    /// <summary>
    /// Implementing these handlers makes this object take the events, so each one is passed on to
    /// keep the outer area scrolling.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        if (_mainScroll != null)
        {
            _mainScroll.OnBeginDrag(eventData);
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (_mainScroll != null)
        {
            _mainScroll.OnDrag(eventData);
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (_mainScroll != null)
        {
            _mainScroll.OnEndDrag(eventData);
        }
    }

    public void OnScroll(PointerEventData data)
    {
        if (_mainScroll != null)
        {
            _mainScroll.OnScroll(data);
        }
    }
}
