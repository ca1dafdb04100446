/*
 * Column with one settings button per row. SetProperty binds the button to open the group edit
 * popup for that row's group and shows it, and Clear hides it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class TableColumnGroupButtons : TableColumn
{
    [SerializeField] Table table;
    [SerializeField] GameObject _blocker;
    [SerializeField] PopupCreateEditGroup _popupEditGroup;

    [Serializable]
    class GroupButtons
    {
        public Button Settings;
    }
    [SerializeField] GroupButtons[] _buttons;

    public override void Clear(int index)
    {
        _buttons[index].Settings.gameObject.SetActive(false);
    }

    public void SetProperty(int index, OrgGroup data)
    {
        // Row slots are reused across pages, so old listeners are removed first. Otherwise one
        // click would open the popup for every group bound to this slot before.
        _buttons[index].Settings.onClick.RemoveAllListeners();
        _buttons[index].Settings.onClick.AddListener(() =>
        {
            _popupEditGroup.ShowPopup(data);
        });

        _buttons[index].Settings.gameObject.SetActive(true);
    }
}
