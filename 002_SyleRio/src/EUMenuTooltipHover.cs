/*
 * Shows the tooltip one second after the pointer enters and hides it at once on exit. While the
 * hover lock object is active, the tooltip is left in whatever state it already has.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using SyleRio.Tooltip;

public class EUMenuTooltipHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GameObject Tooltip;
    public TooltipHoverLock HoverLock;

    bool isHovering;

    public virtual void OnPointerEnter(PointerEventData eventData)
    {
        // The delayed call reads isHovering only when it fires, so a pointer that leaves within
        // the second makes it hide rather than show.
        Invoke(nameof(SetTooltipStatus), 1f);
        isHovering = true;
    }

    public virtual void OnPointerExit(PointerEventData eventData)
    {
        isHovering = false;
        SetTooltipStatus();
    }

    void SetTooltipStatus()
    {
        if (HoverLock != null && HoverLock.gameObject.activeSelf)
        {
            return;
        }

        Tooltip.gameObject.SetActive(isHovering);
    }
}
