/*
 * Switches a table's action button between activating and deactivating the selected users or
 * trainers, and carries out the chosen action after a confirmation popup. Start subscribes to the
 * table's selection change, so each selection change recomputes the mode and, when the mode flips,
 * rewrites the button labels. Submit reads the selection and the mode at click time, picks a
 * warning worded for trainers or users and for one or many, and arms the popup's Continue with
 * ActivateItem or DeactivateItem. Both send the same ActivateUsers request with a true or false
 * flag, then notify and refetch the table.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ActivateOrgUserData : MonoBehaviour
{
    /// <summary>
    /// Table whose selection drives the mode; its concrete type picks both the trainer or user
    /// wording and the item casts.
    /// </summary>
    public Table Table;
    public PopupConfirm PopupConfirm;
    public string TextSingularActivate;
    public string TextPluralActivate;
    public string TextSingularDeactivate;
    public string TextPluralDeactivate;

    /// <summary>
    /// Button on the same GameObject whose singular and plural labels are swapped; it is fetched in
    /// Start before the first UpdateActiveText call reads it.
    /// </summary>
    private TableActionButton tableActionButton;
    private bool _isAdminTable = false;
    /// <summary>
    /// Starts true and is only rewritten when the computed mode differs, so if the first computed
    /// mode is activate the button keeps the labels it already had.
    /// </summary>
    private bool isActivateMode = true; //turn to false if user is active to do deactivate

    private void Start()
    {
        // Exact type match, so a subclass of TableAdmins would not count as an admin table here.
        _isAdminTable = this.Table.GetType() == typeof(TableAdmins);

        Table.OnItemSelectedChange.AddListener(TableItemsSelectedChanged);
        tableActionButton = GetComponent<TableActionButton>();
        UpdateActiveText();
    }
    private void TableItemsSelectedChanged(TableItem item)
    {
        UpdateActiveText();
    }
    //update text and state of button (activate or deactivate mode)
    private void UpdateActiveText()
    {
        var selectedItems = Table.GetSelectedItems(out bool areAllSelected, out string filter);
        // Stays activate whenever the whole table is selected, because no per-item status is
        // checked in that case.
        bool activateMode = true;
        // Example: two selected rows with statuses "0" and "1" give activate mode, while two "0"
        // rows give deactivate; an empty selection makes Any false, so it also gives deactivate.
        // Any table that is not exactly TableUsers is read as admin items.
        if (!areAllSelected)
        {
            //activate if any selected user is inactive, else deactivate
            if (Table.GetType() == typeof(TableUsers))
                activateMode = selectedItems.Any(e => ((TableItemUser)e.Value).UserData.CurStatus == "1");
            else
                activateMode = selectedItems.Any(e => ((TableItemAdmin)e.Value).AdminData.CurStatus == "1");
        }
        // Labels are only rewritten and re-rendered when the mode changes, not on every selection
        // change.
        if (activateMode != isActivateMode)
        {
            isActivateMode = activateMode;
            if (isActivateMode)
            {
                //change text to activate (:TextSingularActivate)
                tableActionButton.TextSingular = TextSingularActivate;
                tableActionButton.TextPlural = TextPluralActivate;
            }
            else
            {
                //change text to deactivate (:TextSingularDeactivate)
                tableActionButton.TextSingular = TextSingularDeactivate;
                tableActionButton.TextPlural = TextPluralDeactivate;
            }
            tableActionButton.RenderText();
        }
    }
    //confirm popup warning activation
    public void Submit()
    {
        // IDs, select-all flag and filter are read once here; the Continue listener closes over
        // them, so the action uses the selection as it was when the popup opened.
        var items = Table.GetSelectedIDs(out bool areAllSelected, out string allSelectedFilters);

        string text = "";
        // Plural wording is used when the whole table is selected or more than one ID is present;
        // for example, one ID without select-all gets the singular trainer text.
        if (_isAdminTable && (areAllSelected || items.Count > 1))
        {
            //multiple users
            if (isActivateMode)
                text = "Please note that these trainers will be activated and added to your billing.";
            else
                text = "Please note that these trainers will be immediately cut off and will not be able to train or manage users. You will not be charged for these trainers in your next billing.";
        }
        else if (_isAdminTable)
        {
            //one user
            if (isActivateMode)
                text = "Please note that this trainer will be activated and added to your billing.";
            else
                text = "Please note that this trainer will be immediately cut off and will not be able to train or manage users. You will not be charged for this trainer in your next billing.";
        }
        else
        {
            if (areAllSelected || items.Count > 1)
            {
                //multiple users
                if (isActivateMode)
                    text = "Please note that these users will be activated and added to your billing.";
                else
                    text = "Please note that these users will be immediately cut off and will not be able to train. You will not be charged for the next billing.";
            }
            else
            {
                //one user
                if (isActivateMode)
                    text = "Please note that this user will be activated and added to your billing.";
                else
                    text = "Please note that this user will be immediately cut off and will not be able to train. You will not be charged for the next billing.";
            }
        }
        PopupConfirm.ShowPopup(text, WarningColor.Yellow);
        // Clearing first keeps earlier Submit calls from leaving extra listeners that would also
        // run on Continue.
        PopupConfirm.OnContinue.RemoveAllListeners();
        // The action is fixed by the mode at this call; a later selection change does not alter
        // which action this Continue runs.
        if (isActivateMode)
        {
            PopupConfirm.OnContinue.AddListener(() => ActivateItem(items, areAllSelected, allSelectedFilters));
        }
        else
        {
            PopupConfirm.OnContinue.AddListener(() => DeactivateItem(items, areAllSelected, allSelectedFilters));
        }
    }
    //activate selections and call post
    private void ActivateItem(List<string> items, bool areAllSelected = false, string allSelectedFilters = "")
    {
        // remove previous
        PopupConfirm.OnContinue.RemoveAllListeners();
        // Passing true makes this an activation; DeactivateItem sends false through the same call.
        // On failure the callback's error text is shown unchanged as the notification.
        StartCoroutine(DataEditManager.Instance.ActivateUsers(items, areAllSelected, allSelectedFilters, true, (succeed, error) =>
        {
            if (succeed)
            {
                string message = "";
                // Same one-versus-many rule as in Submit, so the success message matches the
                // warning the user confirmed.
                if (_isAdminTable && (areAllSelected || items.Count > 1))
                {
                    message = "Trainers have been activated successfully.";
                }
                else if (_isAdminTable)
                    message = "Trainer has been activated successfully.";
                else
                {
                    if (areAllSelected || items.Count > 1)
                        message = "Users have been activated successfully.";
                    else
                        message = "User has been activated successfully.";
                }
                // After the success notice the table is refetched so the rows show their new
                // statuses.
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, message);

                // Refresh the user table
                Table.FetchItems();
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, error);
            }
        }));
    }
    //deactivate selections and call post
    private void DeactivateItem(List<string> items, bool areAllSelected = false, string allSelectedFilters = "")
    {
        // remove previous
        PopupConfirm.OnContinue.RemoveAllListeners();
        // Mirrors ActivateItem with the flag set to false; only the wording of the messages
        // differs.
        StartCoroutine(DataEditManager.Instance.ActivateUsers(items, areAllSelected, allSelectedFilters, false, (succeed, error) =>
        {
            if (succeed)
            {
                string message = "";
                if (_isAdminTable && (areAllSelected || items.Count > 1))
                {
                    message = "Trainers have been deactivated successfully.";
                }
                else if (_isAdminTable)
                    message = "Trainer has been deactivated successfully.";
                else
                {
                    if (areAllSelected || items.Count > 1)
                        message = "Users have been deactivated successfully.";
                    else
                        message = "User has been deactivated successfully.";
                }                
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, message);

                // Refresh the user table
                Table.FetchItems();
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, error);
            }
        }));
    }
}
