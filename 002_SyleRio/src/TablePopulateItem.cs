/*
 * Base row view that stores the item it shows and, while its toggle is visible, asks the table to
 * change that item's selection only when the current state differs from the requested one.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TablePopulateItem : MonoBehaviour
{
    public Table table;
    public TextMeshProUGUI ID;
    public Toggle Toggle;

    [HideInInspector] public TableItem tableData;

    public virtual void PopulateUI(TableItem data, int displayID)
    {
        tableData = data;
    }

    public void SetSelected(bool selected)
    {
        if (!Toggle.gameObject.activeSelf)
        {
            return;
        }

        if (table.IsIDSelected(tableData.ID) != selected)
        {
            table.SelectItem(tableData);
        }
    }

}
