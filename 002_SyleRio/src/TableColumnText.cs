/*
 * A text column: each row slot is a TMP text that is given a string and tinted with the active or
 * inactive color. Clear blanks the text but keeps its color.
 */
using TMPro;
using UnityEngine;

public class TableColumnText : TableColumn
{
    [SerializeField] TMP_Text[] _texts;

    public override void Clear(int index)
    {
        _texts[index].text = "";
    }

    public void SetProperty(int index, string data, bool isActive = true)
    {
        _texts[index].text = data;
        _texts[index].color = isActive ? _activeColor : _inactiveColor;
    }
}
