/*
 * Marks a UI area that accepts dragged pills. While the PillDragged singleton holds data whose
 * type matches this slot's type, hovering shows a highlight. A drop hides the highlight, clears
 * the dragged pill and plays its sound. Render and ClearSlot are empty hooks for subclasses to
 * fill.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class DropSlot : MonoBehaviour, IDropHandler, IPointerEnterHandler, IPointerExitHandler
{
    [Header("Setup")]
    [SerializeField] protected ProgramManager.PillDataType _slotType;

    [SerializeField] protected GameObject _hoverImage;

    public virtual void ClearSlot()
    {
        Render();
    }

    public virtual void OnDrop(PointerEventData eventData)
    {
        _hoverImage.SetActive(false);

        Singleton<PillDragged>.Instance.Clear();
        Singleton<PillDragged>.Instance.Play();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // A null Data means no pill is being dragged, so nothing is highlighted.
        if (Singleton<PillDragged>.Instance.Data != null && Singleton<PillDragged>.Instance.DataType == _slotType)
        {
            _hoverImage.SetActive(true);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (Singleton<PillDragged>.Instance.Data != null && Singleton<PillDragged>.Instance.DataType == _slotType)
        {
            _hoverImage.SetActive(false);
        }
    }

    public virtual void Render()
    {
    }

    protected virtual void OnAssignTabIndexChange(int index)
    {
    }
}
