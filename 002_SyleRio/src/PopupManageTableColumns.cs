/*
 * Lets the user turn table columns on or off and drag them into a new order. Tiles are rebuilt
 * from _columnStates after every reorder, and Submit passes the list back through the callback.
 * The list from ShowPopup is the caller's own List object, so toggles and moves change it in place
 * until a reset swaps in a clone of the defaults.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PopupManageTableColumns : PopupManager
{
    [Header("Setup")]
    [SerializeField] private UnityEngine.UI.Button _resetToDefault;
    [SerializeField] private Transform _content;

    private List<ColumnState> _columnStates;
    private List<ColumnState> _defaultColumnStates;
    private List<TableColumnTile> _columnTiles;
    private Action<List<ColumnState>> _onSubmit;

    public override void Start()
    {
        base.Start();

        _resetToDefault.onClick.AddListener(() =>
        {
            // A deep clone is used so that later toggles and moves never change the stored
            // defaults.
            _columnStates = _defaultColumnStates.DeepClone<List<ColumnState>>();
            RefreshTiles();
        });
    }

    public void ShowPopup(List<ColumnState> columnStates, List<ColumnStateWithGameObject> defaultColumnStates, Action<List<ColumnState>> onSubmit)
    {
        base.ShowPopup();

        _columnStates = columnStates;
        // The defaults are flattened into plain ColumnState entries, with names taken from each
        // column's GetName.
        _defaultColumnStates = defaultColumnStates.ConvertAll(c => { return new ColumnState() { Instance = c.Instance, Name = c.Column.GetName(), IsActive = c.IsActive }; });
        _onSubmit = onSubmit;

        RefreshTiles();
    }

    private void RefreshTiles()
    {
        _content.GetChild(0).gameObject.SetActive(false);
        // Hides leftover children beyond the current column count.
        for (int i = _columnStates.Count; i < _content.childCount; i++)
        {
            _content.GetChild(i).gameObject.SetActive(false);
        }

        _columnTiles = new List<TableColumnTile>();
        for (int i = 0; i < _columnStates.Count; i++)
        {
            _columnTiles.Add(_content.PoolFirstChildGameObject(i).GetComponent<TableColumnTile>());
            _columnTiles[i].Init(_columnStates[i],
                                i,
                                (index, isOn) => { ToggleColumnState(index, isOn); },
                                (fromIndex, toIndex) => { ReorderTiles(fromIndex, toIndex); },
                                (fromIndex) => { ToggleDropZones(fromIndex, true); },
                                (fromIndex) => { ToggleDropZones(fromIndex, false); }
                                );
            _columnTiles[i].gameObject.SetActive(true);
        }
    }

    public override void Submit()
    {
        _onSubmit.Invoke(_columnStates);
        HidePopup();
    }

    private void ToggleColumnState(int index, bool isOn)
    {
        _columnStates[index].IsActive = isOn;
    }

    private void ReorderTiles(int fromIndex, int toIndex)
    {
        // A drop target after the source is shifted down by one before MoveItem is called. For
        // example, dragging column 1 onto drop position 4 moves it to index 3.
        if (toIndex > fromIndex)
        {
            toIndex--;
        }

        _columnStates.MoveItem(fromIndex, toIndex);

        Debug.Log($"Move {_columnStates[fromIndex].Instance} to {toIndex}");
        RefreshTiles();
    }

    /// <summary>
    /// During a drag, left drop zones are shown on every tile except the dragged one and the one
    /// just after it. The right zone appears on the last tile unless the last tile itself is being
    /// dragged. For example, with 5 tiles and tile 2 dragged, left zones appear on tiles 0, 1 and
    /// 4, and the right zone on tile 4.
    /// </summary>
    private void ToggleDropZones(int fromIndex, bool isActive)
    {
        for (int i = 0; i < _columnTiles.Count; i++)
        {
            if (i != fromIndex && i != fromIndex + 1)
            {
                _columnTiles[i].ToggleLeftDropZone(isActive);
            }
        }
        if (fromIndex != _columnTiles.Count - 1)
        {
            _columnTiles[_columnTiles.Count - 1].ToggleRightDropZone(isActive);
        }
    }

    [System.Serializable]
    public class ColumnState
    {
        public string Instance;
        [HideInInspector] public string Name;
        public bool IsActive;
    }

    [System.Serializable]
    public class ColumnStateWithGameObject : ColumnState
    {
        public TableColumn Column;
    }
}
