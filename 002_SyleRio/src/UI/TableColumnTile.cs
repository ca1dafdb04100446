using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// One column in PopupManageTableColumns: its name, a toggle to show it, and a drag handle to move
/// it. While a tile is dragged the others show drop zones; a drop on a tile's left zone puts the
/// dragged column before it, on the last tile's right zone after it.
/// </summary>
public class TableColumnTile : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _name;
    [SerializeField] private Toggle _toggle;
    [SerializeField] private GameObject _leftDropZone;
    [SerializeField] private GameObject _rightDropZone;

    /// <summary>
    /// The tile being dragged, if any; drops are only taken from it.
    /// </summary>
    private static TableColumnTile _draggedTile;

    private int _index;
    private Action<int, int> _onReorder;
    private Action<int> _onDragStart;
    private Action<int> _onDragEnd;

    public void Init(PopupManageTableColumns.ColumnState columnState, int index, Action<int, bool> onToggle, Action<int, int> onReorder, Action<int> onDragStart, Action<int> onDragEnd)
    {
        _index = index;
        _onReorder = onReorder;
        _onDragStart = onDragStart;
        _onDragEnd = onDragEnd;

        _name.text = columnState.Name;

        // The tile is pooled, so the old listener goes before the state is set.
        _toggle.onValueChanged.RemoveAllListeners();
        _toggle.isOn = columnState.IsActive;
        _toggle.onValueChanged.AddListener((bool isOn) => { onToggle(_index, isOn); });

        ToggleLeftDropZone(false);
        ToggleRightDropZone(false);
    }

    public void ToggleLeftDropZone(bool isActive)
    {
        _leftDropZone.SetActive(isActive);
    }

    public void ToggleRightDropZone(bool isActive)
    {
        _rightDropZone.SetActive(isActive);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        _draggedTile = this;
        _onDragStart?.Invoke(_index);
    }

    public void OnDrag(PointerEventData eventData)
    {
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (_draggedTile == this)
        {
            _draggedTile = null;
        }

        _onDragEnd?.Invoke(_index);
    }

    /// <summary>
    /// With both zones shown (the last tile), the right half of the tile takes the drop after it.
    /// A tile showing no zone leaves the order as it is.
    /// </summary>
    public void OnDrop(PointerEventData eventData)
    {
        if (_draggedTile == null || _draggedTile == this)
        {
            return;
        }

        int fromIndex = _draggedTile._index;
        bool isRight = _rightDropZone.activeSelf && (!_leftDropZone.activeSelf || eventData.position.x > transform.position.x);

        if (isRight)
        {
            _onReorder?.Invoke(fromIndex, _index + 1);
        }
        else if (_leftDropZone.activeSelf)
        {
            _onReorder?.Invoke(fromIndex, _index);
        }
    }
}
