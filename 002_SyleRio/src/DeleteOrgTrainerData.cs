/*
 * Deletes trainer accounts after one or two confirmation popups. Submit takes TrainerToDelete when
 * isFromMenu is false, and otherwise takes the rows selected in TableAdmins. It picks a warning
 * based on select-all, the trainer count, and whether any trainer has CurStatus "0". Continuing
 * starts the CheckDependencies coroutine, which asks again when users or groups would be
 * transferred. DeleteItems then calls DataEditManager.DeleteAdmins and, on success, flags
 * ProgramCreationManager for reload and refreshes the tables. _nbOfSelectedItems, set in Submit,
 * chooses singular or plural wording in every later message.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ProgramManager;
using UnityEngine;

// Helper class to simplify submitting trainer deletion requests
public class DeleteOrgTrainerData : DeleteOrgData
{
    [HideInInspector] public OrgAdmin TrainerToDelete;
    public PopupEditTrainer PopupEditTrainer;
    public ProgramCreationManager ProgramCreationManager;

    [Header("Table Menu")]
    public bool isFromMenu = false;

    public override void Submit()
    {
        base.Submit();

        string message = "";
        string buttonYes = "";
        string buttonNo = "";

        List<OrgAdmin> admins = new List<OrgAdmin>();
        bool areAllSelected = false;
        string allSelectedFilters = "";


        if (!isFromMenu)
        {
            // Single-trainer path: areAllSelected stays false and the filters stay empty, so the
            // request names only this instance.
            admins.Add(TrainerToDelete);
            _nbOfSelectedItems = 1;
        }
        else
        {
            Dictionary<string, TableItem> dictAdmins = TableAdmins.GetSelectedItems(out areAllSelected, out allSelectedFilters);    // Check if user is attempting to delete selected trainers
            // The wording count comes from CountSelectedItems rather than from the dictionary's
            // size.
            _nbOfSelectedItems = TableAdmins.CountSelectedItems();

            foreach (KeyValuePair<string, TableItem> kvp in dictAdmins)
            {
                // Every selected item is cast to TableItemAdmin, so any other TableItem type would
                // throw InvalidCastException.
                admins.Add(((TableItemAdmin)kvp.Value).AdminData);
            }
        }


        // Select-all is checked first, so its message is used whatever the admins list holds.
        if (areAllSelected)
        {
            message = "The trainers you are attempting to delete may have an activated licensed that has already been used. Deleting the account will disable their training.\n\nAre you sure you want to deactivate and delete these trainers?";
            buttonYes = "Delete the trainers";
            buttonNo = "Keep the trainers";
        }
        else if (admins.Count == 1)
        {
            // A CurStatus of "0" selects the message about an already used license.
            if (admins[0].CurStatus == "0")
            {
                message = "The trainer you are attempting to delete has an activated license that has already been used. Deleting the account will disable their training.\n\nAre you sure you want to deactivate and delete this trainer?";
            }
            else
            {
                message = "Deleting the account will disable their training.\n\nAre you sure you want to delete this trainer?";
            }
            buttonYes = "Delete the trainer";
            buttonNo = "Keep the trainer";
        }
        else if (admins.Count >= 1)
        {
            // One trainer with CurStatus "0" is enough to show the stronger warning for the whole
            // batch.
            if (admins.Any(a => a.CurStatus == "0"))
            {
                message = "One or more trainers you are attempting to delete have an activated license that has already been used. Deleting the accounts will disable their training.\n\nAre you sure you want to deactivate and delete these trainers?";
            }
            else
            {
                message = "Deleting the accounts will disable their training.\n\nAre you sure you want to delete these trainers?";
            }
            buttonYes = "Delete the trainers";
            buttonNo = "Keep the trainers";
        }
        else
        {
            // With no trainers only the error is shown.
            NotificationsManager.ShowNotification(NotificationType.ERROR, "No trainers have been selected.");
            return;
        }

        PopupConfirm.ShowPopup(message, WarningColor.Red, buttonYes, buttonNo, false, PopupEditTrainer != null);
        PopupConfirm.OnContinue.RemoveAllListeners();
        // CheckDependencies is an iterator, so it only runs when started as a coroutine; calling
        // it directly would execute none of its body.
        PopupConfirm.OnContinue.AddListener(delegate { StartCoroutine(CheckDependencies(admins, areAllSelected, allSelectedFilters)); });
    }

    private void DeleteItems(List<OrgAdmin> admins, bool areAllSelected, string allSelectedFilters)
    {
        // The base-class overload is called before the request is built.
        DeleteItems(areAllSelected, allSelectedFilters);

        List<string> adminInstances = new List<string>();

        for (int i = 0; i < admins.Count; i++)
        {
            adminInstances.Add(admins[i].Instance);
        }

        // The callback receives a plain success flag; on failure nothing is refreshed or shown
        // here.
        StartCoroutine(DataEditManager.Instance.DeleteAdmins(adminInstances, areAllSelected, allSelectedFilters, (succeed) =>
        {
            if (succeed)
            {

                // ProgramCreationManager must be assigned, because it is used here without a null
                // check.
                ProgramCreationManager.IsReloadData = true;

                // The selection is cleared before the refetch, so no deleted rows stay selected.
                TableAdmins.UnselectAllItems();
                TableUsers.FetchItems();
                TableGroups.FetchItems();
                TableAdmins.FetchItems();

                DataManager.Instance.LoadOrganizationInfo(true);

                string successMsg = "Trainer has been deleted successfully";
                // Any count other than 1, including select-all counts, uses the plural message.
                if (_nbOfSelectedItems != 1) successMsg = "Trainers have been deleted successfully";
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, successMsg);

                if (PopupEditTrainer != null) PopupEditTrainer.HidePopup(true);
            }
        }));
    }

    // Check dependencies before deleting the trainer

    private IEnumerator CheckDependencies(List<OrgAdmin> admins, bool areAllSelected, string allSelectedFilters)
    {
        var nbOfUsers = 0;
        var nbOfGroups = 0;

        if (!areAllSelected)
        {

            for (int i = 0; i < admins.Count; i++)
            {
                // NumUsers and NumGroups are strings, and values that fail to parse count as 0.
                // Example: "3" and "x" add 3 and 0.
                int.TryParse(admins[i].NumUsers, out int nbOfEnrolsOut);
                int.TryParse(admins[i].NumGroups, out int nbOfGroupsOut);

                nbOfUsers += nbOfEnrolsOut;
                nbOfGroups += nbOfGroupsOut;
            }

            // Prompt to delete

            if (nbOfUsers > 0 || nbOfGroups > 0)
            {
                // Has users or groups attached, confirm to transfer before deleting
                string deleteType = "This trainer has";
                if (_nbOfSelectedItems != 1) deleteType = "These trainers have";
                // Only the non-zero counts are named. Example: two trainers with 2 users and 1
                // group read "These trainers have 2 users and 1 group assigned to them...".
                if (nbOfUsers > 0 && nbOfGroups > 0)
                {
                    PopupConfirm.ShowPopup(string.Format("{0} {1} user{2} and {3} group{4} assigned to them. All users and groups will be transferred to you. You can then assign the users to other trainers, move them to another group, etc.", deleteType, nbOfUsers, ((nbOfUsers == 1) ? "" : "s"), nbOfGroups, ((nbOfGroups == 1) ? "" : "s")), WarningColor.Red, "DELETE", "Cancel", false, PopupEditTrainer != null);
                }
                else if (nbOfUsers > 0)
                {
                    PopupConfirm.ShowPopup(string.Format("{0} {1} user{2} assigned to them. All users and groups will be transferred to you. You can then assign the users to other trainers, move them to another group, etc.", deleteType, nbOfUsers, ((nbOfUsers == 1) ? "" : "s")), WarningColor.Red, "DELETE", "Cancel", false, PopupEditTrainer != null);
                }
                else if (nbOfGroups > 0)
                {
                    PopupConfirm.ShowPopup(string.Format("{0} {1} group{2} assigned to them. All users and groups will be transferred to you. You can then assign the users to other trainers, move them to another group, etc.", deleteType, nbOfGroups, ((nbOfGroups == 1) ? "" : "s")), WarningColor.Red, "DELETE", "Cancel", false, PopupEditTrainer != null);
                }
                // The earlier Continue handler, which started this coroutine, is replaced so that
                // continuing now deletes.
                PopupConfirm.OnContinue.RemoveAllListeners();
                PopupConfirm.OnContinue.AddListener(delegate { DeleteItems(admins, areAllSelected, allSelectedFilters); });
            }
            else
            {
                // Can delete
                DeleteItems(admins, areAllSelected, allSelectedFilters);
            }
        }
        else
        {
            // Select all
            PopupConfirm.ShowPopup("All users and groups managed by the trainers will be transferred to you. You can then assign the users to other trainers, move them to another group, etc.", WarningColor.Red, "DELETE", "Cancel", false, PopupEditTrainer != null);
            PopupConfirm.OnContinue.RemoveAllListeners();
            PopupConfirm.OnContinue.AddListener(delegate { DeleteItems(admins, areAllSelected, allSelectedFilters); });
        }

        // The whole body runs on the first step of the coroutine; this yield only makes the method
        // a valid iterator and ends it one frame later.
        yield return null;
    }
}
