/*
 * A column that shows or hides one GameObject per row index: Clear deactivates it and SetProperty
 * activates it.
 */
using UnityEngine;

public class TableColumnActiveObject : TableColumn
{
    [SerializeField] GameObject[] _toggles;

    public override void Clear(int index)
    {
        _toggles[index].SetActive(false);
    }

    public void SetProperty(int index)
    {
        _toggles[index].SetActive(true);
    }
}
