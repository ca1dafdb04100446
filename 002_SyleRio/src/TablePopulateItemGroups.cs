/*
 * Alternate row view for a group. It writes the number, name, user count and owner, lets the name
 * and owner take raycasts only when truncated, and binds the edit button to open the group popup
 * for this row's group.
 */
using TMPro;
using UnityEngine.UI;

public class TablePopulateItemGroups : TablePopulateItem
{
    public TextMeshProUGUI Name;
    public TextMeshProUGUI Users;
    public TextMeshProUGUI Trainer;
    public Button ShowEditUserPopup;
    public PopupCreateEditGroup PopupEditGroup;

    public override void PopulateUI(TableItem tableItem, int displayID)
    {
        base.PopulateUI(tableItem, displayID);
        TableItemGroup data = (TableItemGroup)tableItem;
        ID.text = displayID.ToString() + ".";
        Name.text = data.GroupData.GroupName;
        Users.text = data.GroupData.NumUsers.ToString();
        Trainer.text = data.GroupData.Owner;
        Name.raycastTarget = Name.isTextTruncated;
        Trainer.raycastTarget = Trainer.isTextTruncated;

        // The row is reused, so the previous listener is removed before the new one is added.
        ShowEditUserPopup.onClick.RemoveAllListeners();
        ShowEditUserPopup.onClick.AddListener(() =>
        {
            PopupEditGroup.ShowPopup(data.GroupData);
        });
    }
}
