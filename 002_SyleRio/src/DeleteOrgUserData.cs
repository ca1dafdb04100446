/*
 * Asks for confirmation before deleting either one given user or the users selected in the users
 * table, then deletes them and refreshes related data. Submit runs the base class step, builds the
 * user list and a count, picks red warning text by select-all, count and each user's CurStatus,
 * and arms Continue with DeleteItems. DeleteItems runs the base deletion step, sends the users'
 * Instance values to DeleteUsers, and on success reloads the tables and organization info,
 * notifies, and hides the edit popup when one is linked.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class DeleteOrgUserData : DeleteOrgData
{
    /// <summary>
    /// Set from code rather than the Inspector; only read when isFromMenu is false.
    /// </summary>
    [HideInInspector]
    public OrgUser UserToDelete;
    public PopupEditUser PopupEditUser;
    public ProgramManager.ProgramCreationManager ProgramCreationManager;

    /// <summary>
    /// True when triggered from the users table menu, which reads the table selection; false
    /// deletes UserToDelete alone.
    /// </summary>
    [Header("Table Menu")]
    public bool isFromMenu;

    public override void Submit()
    {
        base.Submit();

        string text = "";
        string continueText = "";
        string cancelText = "";

        var users = new List<OrgUser>();
        bool areAllSelected = false;
        string allSelectedFilters = "";
        if (!isFromMenu)
        {
            //called from single temp user
            users.Add(UserToDelete);
            // Fixing the count at one makes the success message singular.
            _nbOfSelectedItems = 1;
        }
        else
        {
            //called from all users table
            var items = TableUsers.GetSelectedItems(out areAllSelected, out allSelectedFilters);
            // The success message later uses this count rather than users.Count.
            _nbOfSelectedItems = TableUsers.CountSelectedItems();
            foreach (var item in items)
            {
                users.Add(((TableItemUser)item.Value).UserData);
            }
        }
        // Select-all is tested before the counts, so it gets the generic plural text without
        // looking at any status.
        if (areAllSelected)
        {
            text = "The users you are attempting to delete may have an activated licensed that has already been used. Deleting the account will disable their training.\n\nAre you sure you want to deactivate and delete these users?";
            continueText = "Delete the users";
            cancelText = "Keep the users";
        }
        else if (users.Count == 1)
        {
            // A status of "0" picks the longer text that asks to deactivate as well as delete.
            if (users[0].CurStatus == "0")
                text = "The user you are attempting to delete has an activated license that has already been used. Deleting the account will disable their training.\n\nAre you sure you want to deactivate and delete this user?";
            else
                text = "Deleting the account will disable their training.\n\nAre you sure you want to delete this user?";
            continueText = "Delete the user";
            cancelText = "Keep the user";
        }
        else if (users.Count >= 1)
        {
            // Reached only with two or more users, since exactly one was handled above; a single
            // "0" status among them is enough for the longer text.
            if (users.Any(a => a.CurStatus == "0"))
                text = "One or more users you are attempting to delete have an activated license that has already been used. Deleting the accounts will disable their training.\n\nAre you sure you want to deactivate and delete these users?";
            else
                text = "Deleting the accounts will disable their training.\n\nAre you sure you want to delete these users?";
            continueText = "Delete the users";
            cancelText = "Keep the users";
        }
        else
        {
            // With nothing selected only the error is shown.
            NotificationsManager.ShowNotification(NotificationType.ERROR, "No users have been selected.");
            return;
        }
        PopupConfirm.ShowPopup(text, WarningColor.Red, continueText, cancelText, false, PopupEditUser != null);
        // Clearing first stops earlier Submit calls from also deleting on Continue.
        PopupConfirm.OnContinue.RemoveAllListeners();
        PopupConfirm.OnContinue.AddListener(() => DeleteItems(users, areAllSelected, allSelectedFilters));
    }
    private void DeleteItems(List<OrgUser> users, bool areAllSelected, string allSelectedFilters)
    {
        // The base deletion step runs first with the same select-all flag and filter.
        DeleteItems(areAllSelected, allSelectedFilters);

        var ids = new List<string>();
        for (int i = 0; i < users.Count; i++)
        {
            // Each user's Instance is the ID sent to DeleteUsers.
            ids.Add(users[i].Instance);
        }

        StartCoroutine(DataEditManager.Instance.DeleteUsers(ids, areAllSelected, allSelectedFilters, (succeed) =>
        {
            if (succeed)
            {
                // Marks the program creation manager's data for reload after users are gone.
                ProgramCreationManager.IsReloadData = true;

                // Deselect all items
                TableUsers.UnselectAllItems();

                // Refresh the user table
                TableUsers.FetchItems();

                TableGroups.FetchItems();
                TableAdmins.FetchItems();

                // Call the data load because some user might have been loaded into one of the groups
                DataManager.Instance.LoadOrganizationInfo();

                string message = "User has been deleted successfully";
                // Example: three selected rows give the plural message; a count of zero from the
                // table also gives plural.
                if (_nbOfSelectedItems != 1)
                {
                    message = "Users have been deleted successfully";
                }
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, message);

                // Hide the PopupEditUser if possible
                if (PopupEditUser != null)
                {
                    PopupEditUser.HidePopup();
                }
            }
        }));
    }

}
