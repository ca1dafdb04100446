/*
 * Moves the current user or the rows selected in a users or trainers table into one organization
 * group chosen from a dropdown popup. Submit collects item IDs and display names, builds the group
 * list into listGroups, and arms the dropdown so a pick calls UpdateUser with the captured
 * selection. UpdateUser maps the picked index back into listGroups, sends AssignUsersToGroup while
 * the popup shows loading, and on success updates local data or the users table, refreshes the
 * groups table and closes the popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class UpdateOrgUserGroup : MonoBehaviour
{
    [Header("Setup")]
    public TableGroups TableGroups;
    public PopupDropdownSelect PopupDropdown;
    [Header("Current User")]
    public OrgMyTraining MyTraining;
    [Header("Other Users")]
    public Table TableUsers;

    /// <summary>
    /// Shared by Submit and UpdateUser; dropdown indexes point into it, so its order must match the
    /// labels shown. Each Submit replaces it.
    /// </summary>
    private OrgInfoGroup[] listGroups;
    public void Submit()
    {
        // Make sure we have at least one pointer
        if (MyTraining == null && TableUsers == null)
        {
            Debug.LogError("Missing MyTraining or TableUsers");
            return;
        }

        // Get datamanager
        DataManager dataManager = DataManager.Instance;

        // Get table selected elements
        bool areAllSelected = false;
        string allSelectedFilters = "";

        Dictionary<string, TableItem> items = null;

        List<string> userNames = new List<string>();
        if (MyTraining != null)
        {
            userNames.Add(dataManager.AllUserInfo.Data.sFirstName + " " + dataManager.AllUserInfo.Data.sLastName);

            // A real TableItem is built here because UpdateUser reads ID from every value.
            items = new Dictionary<string, TableItem>()
            {
                { dataManager.AllUserInfo.Data.Instance, new TableItem(dataManager.AllUserInfo.Data.Instance) }
            };
        }
        else
        {
            items = TableUsers.GetSelectedItems(out areAllSelected, out allSelectedFilters);
            // Get the names of the items
            foreach (var user in items)
            {
                OrgUser userData;
                // Exact type check: TableAdmins rows give AdminData, and rows of any other table
                // are read as user items.
                if (TableUsers.GetType() == typeof(TableAdmins))
                {
                    userData = ((TableItemAdmin)user.Value).AdminData;
                }
                else
                {
                    userData = ((TableItemUser)user.Value).UserData;
                }
                userNames.Add(userData.FirstName + " " + userData.LastName);
            }
            // Sorting comes before the heading insert, so the "All ..." heading stays first.
            userNames.Sort();

            if (areAllSelected)
            {
                if (TableUsers.GetType() == typeof(TableAdmins))
                {
                    if (items.Count > 0)
                    {
                        userNames.Insert(0, "All trainers except:");
                    }
                    else
                    {
                        userNames.Insert(0, "All trainers");
                    }
                }
                else
                {
                    if (items.Count > 0)
                    {
                        userNames.Insert(0, "All users except:");
                    }
                    else
                    {
                        userNames.Insert(0, "All users");
                    }
                }
            }
        }

        // Get available group names
        listGroups = dataManager.OrganizationInfo.OrgGroups.OrderBy(e => e.GroupName).ToArray();
        // Groups are already ordered by name; the ORG_ADMIN role further limits them to groups
        // whose Owner equals the current user's first and last name joined by a space.
        if (dataManager.UserAuthData.role == "ORG_ADMIN")
        {
            listGroups = listGroups.Where(e => e.Owner == (dataManager.AllUserInfo.Data.sFirstName + " " + dataManager.AllUserInfo.Data.sLastName)).ToArray();
        }
        // Labels are built from listGroups in the same order; for example, group "A" owned by "X"
        // appears as "A [X]" at A's index in listGroups.
        List<string> groupNames = listGroups.Select(e => e.GroupName + " [" + e.Owner + "]").ToList();

        // Show the dropdown
        string singularText = "SELECTED USERS";
        // In the MyTraining path TableUsers may be null, so the label stays SELECTED USERS.
        if (TableUsers != null && TableUsers.GetType() == typeof(TableAdmins))
        {
            singularText = "SELECTED TRAINERS";
        }
        PopupDropdown.ShowPopup("MOVE TO GROUP", singularText, "MOVE TO GROUP", userNames, groupNames, false, "UPDATE");
        // Clearing first keeps earlier Submit calls from also firing with an old selection.
        PopupDropdown.Dropdown.OnValueChange.RemoveAllListeners();
        PopupDropdown.Dropdown.OnValueChange.AddListener(() =>
        {
            // -1 means nothing was picked; the popup stays open after the error.
            if (PopupDropdown.SelectedListIndex == -1)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "No group has been selected");
                return;
            }
            UpdateUser(items, areAllSelected, allSelectedFilters, PopupDropdown.SelectedListIndex);
        });
    }

    private void UpdateUser(Dictionary<string, TableItem> items, bool areAllSelected, string allSelectedFilters, int index)
    {
        // The index is taken against the current listGroups, which Submit filled in label order.
        OrgInfoGroup selectedGroup = listGroups[index];
        // Loading is shown until the callback clears it, on success and on failure.
        PopupDropdown.SetAPILoading(true);
        // IDs come from each TableItem's ID value rather than from the dictionary keys.
        StartCoroutine(DataEditManager.Instance.AssignUsersToGroup(items.Select(e => e.Value.ID).ToList(), areAllSelected, allSelectedFilters, selectedGroup.Instance, (success) =>
        {
            PopupDropdown.SetAPILoading(false);
            if (success)
            {
                string message = "Changed group successfully";

                // The new group is written into the local user data so RefreshGroupInfo shows it.
                if (MyTraining != null)
                {
                    Singleton<DataManager>.Instance.AllUserInfo.Data.GroupId = selectedGroup.Instance;
                    Singleton<DataManager>.Instance.AllUserInfo.Data.GroupName = selectedGroup.GroupName;
                    MyTraining.RefreshGroupInfo();
                }
                else if (TableUsers != null)
                {
                    if (TableUsers.GetType() == typeof(TableAdmins))
                    {
                        // Plural unless exactly one item is selected; zero items also gives
                        // plural.
                        if (areAllSelected || items.Count != 1)
                        {
                            message = "Trainers have been added to the chosen group successfully";
                        }
                        else
                        {
                            message = "Trainer has been added to the chosen group successfully";
                        }
                    }
                    else
                    {
                        if (areAllSelected || items.Count != 1)
                        {
                            message = "Users have been added to the chosen group successfully";
                        }
                        else
                        {
                            message = "User has been added to the chosen group successfully";
                        }
                    }

                    TableUsers.FetchItems();
                }               

                NotificationsManager.ShowNotification(NotificationType.SUCCESS, message);

                // The groups table is refetched on every success, including the MyTraining path.
                TableGroups.FetchItems();
                PopupDropdown.HidePopup();
            }
            else
            {
                // On failure only an error is logged; the popup stays open with loading cleared.
                Debug.LogError("Error update users group");
            }
        }));
    }
}
