/*
 * Deletes organization groups after up to two confirmation popups. Submit takes either the single
 * GroupToDelete or the rows selected in TableGroups, records the count in _nbOfSelectedItems and
 * shows a first confirmation whose Continue handler runs CheckDependencies. CheckDependencies
 * refuses when the default group would be removed, asks again when users would be moved, and
 * otherwise goes straight to DeleteItems. DeleteItems sends the group instances to
 * DataEditManager.DeleteGroups and refreshes the tables and organization info on success.
 */
using System.Collections.Generic;
using UnityEngine;

// Helper class to simplify submitting group deletion requests
public class DeleteOrgGroupData : DeleteOrgData
{
    [HideInInspector] public OrgGroup GroupToDelete;
    public PopupCreateEditGroup PopupCreateEditGroup;

    public override void Submit() 
    {
        base.Submit();

        string message = "Are you sure you want to delete this group?";
        List<OrgGroup> groups = new List<OrgGroup>();
        bool areAllSelected = false;
        string allSelectedFilters = "";

        // A single group with a non-empty Instance takes precedence, so the table selection is
        // ignored and areAllSelected stays false with empty filters.
        if (GroupToDelete != null && GroupToDelete.Instance != "")
        {
            groups.Add(GroupToDelete);
            // Fixed at 1 so that later prompts and the success message use singular wording.
            _nbOfSelectedItems = 1;
        }
        else
        {
            Dictionary<string, TableItem> dictGroups = TableGroups.GetSelectedItems(out areAllSelected, out allSelectedFilters);   // Check if user is attempting to delete selected groups
            // The count used for wording comes from CountSelectedItems rather than from the
            // dictionary's size.
            _nbOfSelectedItems = TableGroups.CountSelectedItems();

            // With nothing selected only the error is shown.
            if (_nbOfSelectedItems > 1)
            {
                message = "Are you sure you want to delete these groups?";
            }
            else if (_nbOfSelectedItems <= 0)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "No groups have been selected.");
                Debug.LogError("No groups selected to delete");
                return;
            }

            foreach (KeyValuePair<string, TableItem> kvp in dictGroups)
            {
                // Every selected item is cast to TableItemGroup, so any other TableItem type here
                // would throw InvalidCastException.
                groups.Add(((TableItemGroup)kvp.Value).GroupData);
            }
        }
        PopupConfirm.ShowPopup(message, WarningColor.Red, "DELETE", "No", false, PopupCreateEditGroup != null);
        // Listeners are cleared first so that a handler left over from an earlier popup cannot
        // fire as well.
        PopupConfirm.OnContinue.RemoveAllListeners();
        // The closure captures this call's list and selection state, which are passed on to
        // CheckDependencies when the user continues.
        PopupConfirm.OnContinue.AddListener(delegate { CheckDependencies(groups, areAllSelected, allSelectedFilters); });
    }

    private void DeleteItems(List<OrgGroup> groups, bool areAllSelected, string allSelectedFilters)
    {
        // The base-class overload is called before the request is built.
        DeleteItems(areAllSelected, allSelectedFilters);

        List<string> groupInstances = new List<string>();

        for (int i = 0; i < groups.Count; i++)
        {
            groupInstances.Add(groups[i].Instance);
        }

        // The request runs as a coroutine on this component, and the callback runs when
        // DeleteGroups reports back.
        StartCoroutine(DataEditManager.Instance.DeleteGroups(groupInstances, areAllSelected, allSelectedFilters, delegate (GenericResponse response)
        {
            // Only an exact "Success" result refreshes anything; any other result leaves the
            // selection and tables as they were.
            if (response.Result == "Success")
            {
                // The selection is cleared before the refetch, so no deleted rows stay selected.
                TableGroups.UnselectAllItems();
                TableUsers.FetchItems();
                TableGroups.FetchItems();
                TableAdmins.FetchItems();

                DataManager.Instance.LoadOrganizationInfo(true);

                string successMsg = "Group has been deleted successfully";
                // The wording follows the count from Submit.
                if (_nbOfSelectedItems != 1) successMsg = "Groups have been deleted successfully";
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, successMsg);

                // The edit popup is closed only when one is attached.
                if (PopupCreateEditGroup != null) PopupCreateEditGroup.HidePopup(true);
            }
        }));

    }

    // Check dependencies before deleting the group

    private void CheckDependencies(List<OrgGroup> groups, bool areAllSelected, string allSelectedFilters)
    {
        DataManager dataManager = DataManager.Instance;
        int nbOfUsers = 0;
        bool isDefaultGroup = false;
        // Starts as the organization's stored name and is replaced by the matching group's own
        // name when it is found in the list.
        string defaultGroupName = dataManager.OrganizationInfo.OrgDetails.DefaultGroupName;

        if (!areAllSelected)
        {
            for (int i = 0; i < groups.Count; i++)
            {
                // Example: groups with 5 and 3 users give nbOfUsers 8. If the default group is
                // reached, the loop breaks and the count stops there.
                if (groups[i].Instance == dataManager.OrganizationInfo.OrgDetails.DefaultGroupId)
                {
                    isDefaultGroup = true;
                    defaultGroupName = groups[i].GroupName;
                    break;
                }

                int nbOfEnrols = groups[i].NumUsers;
                nbOfUsers += nbOfEnrols;
            }
        }
        else
        {
            // Select all
            isDefaultGroup = true;
            // Select-all treats the listed groups as the ones left out. Example: 2 admins plus 40
            // users gives 42, and listed groups with 10 and 5 users leave 27. The default group
            // counts as hit unless it is among the listed groups.
            nbOfUsers = dataManager.OrganizationInfo.OrgDetails.NumAdmins + dataManager.OrganizationInfo.OrgDetails.NumUsers;
            for (int i = 0; i < groups.Count; i++)
            {
                if (groups[i].Instance == dataManager.OrganizationInfo.OrgDetails.DefaultGroupId)
                {
                    isDefaultGroup = false;
                }
                int nbOfEnrols = groups[i].NumUsers;
                nbOfUsers -= nbOfEnrols;
            }
        }

        // Prompt to delete
        if (isDefaultGroup)
        {
            // Can't delete default group
            string errorMsg = "Cannot delete your default group";
            // When no name is known, the generic message is kept.
            if (defaultGroupName != null) errorMsg = "Cannot delete [" + defaultGroupName + "] as it is your default group.";
            PopupConfirm.ShowPopup(errorMsg, WarningColor.Red, "Ok", "No", true, PopupCreateEditGroup != null);
            // With the listeners cleared, pressing Ok only closes the popup.
            PopupConfirm.OnContinue.RemoveAllListeners();
        }
        else
        {
            if (nbOfUsers > 0)
            {
                // Has users attached, confirm to transfer before deleting
                string deleteType = "This group contains";
                if (_nbOfSelectedItems != 1) deleteType = "These groups contain";
                // Example: one group holding 1 user reads "This group contains 1 user. They will
                // be transferred to your default group."
                PopupConfirm.ShowPopup(string.Format("{0} {1} user{2}. They will be transferred to your default group.", deleteType, nbOfUsers, ((nbOfUsers == 1) ? "" : "s")), WarningColor.Red, "Continue", "No", false, PopupCreateEditGroup != null);
                PopupConfirm.OnContinue.RemoveAllListeners();
                // Deletion waits for this second confirmation.
                PopupConfirm.OnContinue.AddListener(delegate { DeleteItems(groups, areAllSelected, allSelectedFilters); });
            }
            else
            {
                // Can delete
                DeleteItems(groups, areAllSelected, allSelectedFilters);
            }
        }
    }
}
