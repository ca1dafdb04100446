/*
 * Assigns one trainer to the rows selected in the users table. Submit collects the selection (or a
 * select-all's filters and exceptions) and shows those names with the eligible trainers in a
 * dropdown popup. A valid trainer choice from the dropdown goes to UpdateUser. listTrainers is
 * filled in Submit and read by UpdateUser by index, so both see the same order. On success both
 * the users and trainers tables are fetched again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Assign a trainer to the users
/// </summary>
public class UpdateOrgUserTrainer : MonoBehaviour
{
    public TableUsers TableUsers;
    public TableAdmins TableAdmins;
    public PopupDropdownSelect PopupDropdown;

    /// <summary>
    /// Eligible trainers in dropdown order; the dropdown's selected index points into this array.
    /// </summary>
    private OrgInfoAdmin[] listTrainers;

    void Start()
    {

    }

    /// <summary>
    /// Submits the update to the database and closes the popup if successful.
    /// </summary>
    public void Submit()
    {
        DataManager dataManager = Singleton<DataManager>.Instance;
        bool areAllSelected = false;
        string allSelectedFilters = "";
        Dictionary<string, TableItem> items = TableUsers.GetSelectedItems(out areAllSelected, out allSelectedFilters);
        List<string> itemNames = new List<string>();
        foreach (var v in items)
        {
            OrgUser data = ((TableItemUser)v.Value).UserData;
            itemNames.Add(data.FirstName + " " + data.LastName);
        }
        itemNames.Sort();
        // Under a select-all the listed names are exceptions. The header says so, or says "All
        // users" when there are none.
        if (areAllSelected)
        {
            if (items.Count > 0) itemNames.Insert(0, "All users except:");
            else itemNames.Insert(0, "All users");
        }

        // Only trainers whose CurStatus is "0" are offered, sorted by first name. The name list is
        // built from this array, so trainerNames[i] is listTrainers[i].
        listTrainers = dataManager.OrganizationInfo.OrgAdmins.Where(e => e.CurStatus == "0").OrderBy(e => e.FirstName).ToArray();
        List<string> trainerNames = listTrainers.Select(e => e.FirstName + " " + e.LastName).ToList();
        PopupDropdown.ShowPopup("ASSIGN TRAINER", "SELECTED USERS", "ASSIGN TO TRAINER", itemNames, trainerNames, false, "UPDATE");
        // Cleared first so handlers from earlier Submit calls don't fire again.
        PopupDropdown.Dropdown.OnValueChange.RemoveAllListeners();
        PopupDropdown.Dropdown.OnValueChange.AddListener(delegate
        {
            // check if user selected an item value and the item value isn't its place holder 
            if (PopupDropdown.SelectedListIndex == -1)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "No trainer has been selected", 8f);
                return;
            }
            UpdateUser(items, areAllSelected, allSelectedFilters, PopupDropdown.SelectedListIndex);

        });
    }

    void UpdateUser(Dictionary<string, TableItem> items, bool areAllSelected, string allSelectedFilters, int index)
    {
        // Rejects any index outside listTrainers. The listener already catches -1 for no
        // selection.
        if (index < 0 || index >= listTrainers.Length)
        {
            Debug.LogWarning("Given index (" + index + ") is not valid for listTrainers");
            return;
        }
        OrgInfoAdmin curTrainer = listTrainers[index];
        PopupDropdown.SetAPILoading(true);

        StartCoroutine(
            Singleton<DataEditManager>.Instance.AssignUsersToTrainer(
                items.Select(e => e.Value.ID).ToList(), areAllSelected, allSelectedFilters,
                curTrainer.Instance, success =>
                {
                    PopupDropdown.SetAPILoading(false);
                    if (success)
                    {
                        // The wording follows the listed item count: 1 gives the singular message,
                        // any other count the plural.
                        if (items.Count == 1)
                        {
                            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Trainer assigned to user successfully", 8f);
                        }
                        else
                        {
                            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Trainer assigned to users successfully", 8f);
                        }
                        // Both tables are fetched again after a successful assignment. On failure
                        // only an error is logged, and the popup stays open with loading cleared.
                        TableUsers.FetchItems();
                        TableAdmins.FetchItems();
                        PopupDropdown.HidePopup(true);
                    }
                    else
                    {
                        Debug.LogError("Error update users trainer");
                    }

                })
        );
    }

}
