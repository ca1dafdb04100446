/*
 * Handles the program-assignment button, either for the signed-in user (MyTraining) or for rows
 * picked in a users or trainers table. Start connects table selection changes to ToggleButton.
 * ToggleButton enables the button only for a partial selection in which every member allows
 * customizable programs. Submit gathers names and ids, then takes one of two routes. Several or
 * all-selected users get a dropdown that appends a single program through UpdateProgram. One user
 * gets the reordering popup, whose UpdatePrograms delegate replaces that user's whole queue. The
 * allPrograms field is filled in Submit and must keep the dropdown's order, because UpdateProgram
 * indexes into it.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using SyleRio.Tooltip;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Change the users' assigned programs 
/// </summary>
public class UpdateOrgUserPrograms : MonoBehaviour
{
    [Header("Setup")]
    public ProgramManager.ProgramCreationManager ProgramCreationManager;
    public PopupAssignPrograms PopupPrograms;
    public PopupDropdownSelect PopupDropdown;
    public TooltipHoverItem Tooltip;

    [Header("Current User")]
    public OrgMyTraining MyTraining;

    [Header("Other Users")]
    public Table TableUsers;

    /// <summary>
    /// Programs sorted by title and rebuilt on each Submit. The dropdown's ListIndex values and
    /// UpdateProgram's index both refer to positions in this array, so its order must not change
    /// between showing the popup and confirming.
    /// </summary>
    private OrgInfoProgram[] allPrograms;

    void Start()
    {
        // With no table there is no selection to track, so the button state is left as it is.
        if (TableUsers != null)
        {
            TableUsers.OnItemSelectedChange.AddListener(TableItemsSelectedChanged);
            // Sets the initial state, since no selection event has fired yet.
            ToggleButton();
        }
    }

    void TableItemsSelectedChanged(TableItem item)
    {
        ToggleButton();
    }

    void ToggleButton()
    {
        // When areAllSelected is true, the selection is a select-all over the table's filters, and
        // items then holds the excluded rows rather than the chosen ones.
        Dictionary<string, TableItem> items = TableUsers.GetSelectedItems(out bool areAllSelected, out string allSelectedFilters);
        bool enableButton = false;
        // Disabled for a select-all and for an empty selection. Otherwise every selected row must
        // allow a customizable program; for example, three rows with one non-customizable row
        // disable the button.
        if (!areAllSelected && items.Count > 0)
        {
            // The concrete table type decides which item class to cast to; a row of the other
            // class would throw InvalidCastException.
            if (TableUsers.GetType() == typeof(TableAdmins))
            {
                enableButton = items.All(e => ((TableItemAdmin)e.Value).AdminData.HasCustomizableProgram);
            }
            else
            {
                enableButton = items.All(e => ((TableItemUser)e.Value).UserData.HasCustomizableProgram);
            }
        }
        GetComponent<Button>().interactable = enableButton;
        GetComponent<HoverStyling>().IsDisabled = !enableButton;
        // The tooltip is hoverable only while the button is disabled, so it explains why the
        // button can't be used.
        Tooltip.IsHoverable = !enableButton;
        if (!enableButton)
        {
            // A count of 1 picks the single-user wording; 0 or several pick the plural one.
            Tooltip.Text = items.Count == 1 ? "Cannot update the program queue of that user." : "Cannot update the program queue of some of the users.";
        }
    }

    /// <summary>
    /// Submits the update to the database and closes the popup if successful.
    /// </summary>
    public void Submit()
    {
        // With neither source there is nothing to act on. When both are set, the MyTraining branch
        // is taken.
        if (MyTraining == null && TableUsers == null)
        {
            Debug.LogError("Missing MyTraining or TableUsers");
            return;
        }
        DataManager dataManager = Singleton<DataManager>.Instance;
        bool areAllSelected = false;
        string allSelectedFilters = "";
        Dictionary<string, TableItem> items = null;
        List<string> itemNames = new List<string>();
        if (MyTraining != null)
        {
            itemNames.Add(dataManager.AllUserInfo.Data.sFirstName + " " + dataManager.AllUserInfo.Data.sLastName);
            // The current user is keyed by its Instance id with no table item. This keeps Count at
            // 1 and areAllSelected false, so the single-user path below is taken.
            items = new Dictionary<string, TableItem>() { { dataManager.AllUserInfo.Data.Instance, null } };
        }
        else
        {
            items = TableUsers.GetSelectedItems(out areAllSelected, out allSelectedFilters);
            foreach (KeyValuePair<string, TableItem> e in items)
            {
                OrgUser data;
                if (TableUsers.GetType() == typeof(TableAdmins))
                {
                    data = ((TableItemAdmin)e.Value).AdminData;
                }
                else
                {
                    data = ((TableItemUser)e.Value).UserData;
                }
                itemNames.Add(data.FirstName + " " + data.LastName);
            }
            // Names are sorted before the header is inserted, so the header stays first.
            itemNames.Sort();
            // With a select-all, the header tells whether the listed names are exclusions or
            // whether everyone is included. For example, 2 items give "All users except:" followed
            // by the two sorted names, and 0 items give "All users".
            if (areAllSelected)
            {
                if (TableUsers.GetType() == typeof(TableAdmins))
                {
                    if (items.Count > 0) itemNames.Insert(0, "All trainers except:");
                    else itemNames.Insert(0, "All trainers");
                }
                else
                {
                    if (items.Count > 0) itemNames.Insert(0, "All users except:");
                    else itemNames.Insert(0, "All users");
                }
            }
        }

        List<OrgInfoProgram> itemProgramList = new List<OrgInfoProgram>();
        // Sorted by title so the dropdown lists programs alphabetically. The same order stays in
        // allPrograms for UpdateProgram.
        allPrograms = dataManager.OrganizationInfo.OrgPrograms.OrderBy(e => e.sTitle).ToArray();

        itemProgramList = allPrograms.ToList();

        // Bulk path: more than one explicit selection, or any select-all, even one with no
        // exceptions. One selected row or the current user falls through to the reordering popup.
        if (!areAllSelected && items.Count > 1 || areAllSelected)
        {
            List<DropdownSelectItem> items2 = new List<DropdownSelectItem>();
            // ListIndex i is the position in itemProgramList, a copy of allPrograms, so it later
            // indexes allPrograms directly.
            for (int i = 0; i < itemProgramList.Count; i++)
            {
                items2.Add(new DropdownSelectItem()
                {
                    ListIndex = i,
                    Name = itemProgramList[i].sTitle,
                    Category = itemProgramList[i].Category
                });
            }
            string defaultTitle = "SELECTED USERS";
            string errorText = "A user must have at least one program assigned to them. Please select at least one program.";
            string warningText = "Please note that the chosen program will be added to the end of each user's program list. Go to each user individually to change their program order.";
            if (TableUsers.GetType() == typeof(TableAdmins))
            {
                defaultTitle = "SELECTED TRAINERS";
                errorText = "A trainer must have at least one program assigned to them. Please select at least one program.";
                warningText = "Please note that the chosen program will be added to the end of each trainer’s program list. Go to each trainer individually to change their program order.";
            }
            PopupDropdown.ShowPopup("SELECT PROGRAM", defaultTitle, "AVAILABLE PROGRAMS", itemNames, items2, false, "UPDATE");
            // Listeners are cleared first so handlers from earlier Submit calls don't fire again
            // on this popup.
            PopupDropdown.Dropdown.OnValueChange.RemoveAllListeners();
            PopupDropdown.Dropdown.OnValueChange.AddListener(delegate
            {
                // check if user selected an item value and the item value isn't its place holder 
                if (PopupDropdown.SelectedListIndex == -1)
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, errorText, 8f);
                    return;
                }
                // A confirmation comes before the bulk add, because the program goes to the end of
                // each queue and any reordering then has to be done per user.
                PopupPrograms.PopupConfirm.ShowPopup(warningText, 
                    WarningColor.Yellow, "CONTINUE", "No", false, true, PopupDropdown, true);
                PopupPrograms.PopupConfirm.OnContinue.RemoveAllListeners();
                PopupPrograms.PopupConfirm.OnContinue.AddListener(delegate
                {
                    // The loader stays on until UpdateProgram's callback clears it.
                    PopupDropdown.SetAPILoading(true);
                    List<string> primarys;
                    if (TableUsers.GetType() == typeof(TableAdmins))
                    {
                        // Instance ids of the listed rows. Under a select-all these are the
                        // exceptions and may be empty, with allSelectedFilters describing the
                        // rest.
                        primarys = items.Select(e => (TableItemAdmin)e.Value).ToList().Select(e => e.AdminData.Instance).ToList();
                    }
                    else
                    {
                        primarys = items.Select(e => (TableItemUser)e.Value).ToList().Select(e => e.UserData.Instance).ToList();
                    }
                    UpdateProgram(primarys, areAllSelected, allSelectedFilters, PopupDropdown.SelectedListIndex);
                });
            });
            return;
        }

        string _userId = "";
        // At least one row must be selected here. ToggleButton keeps the button disabled for an
        // empty selection, and ElementAt(0) takes the only selected row.
        if (MyTraining != null) _userId = dataManager.AllUserInfo.Data.Instance;
        else if (TableUsers.GetType() == typeof(TableAdmins)) _userId = ((TableItemAdmin)items.ElementAt(0).Value).AdminData.Instance;
        else _userId = ((TableItemUser)items.ElementAt(0).Value).UserData.Instance;
        // The first argument tells the popup whether trainers are being edited. The last delegate
        // refreshes My Training and/or the table.
        PopupPrograms.ShowPopup(TableUsers != null && TableUsers.GetType() == typeof(TableAdmins), itemNames, itemProgramList, _userId, delegate
        {
            if (MyTraining != null)
            {
                MyTraining.UpdateProgramQueue();
            }
            if (TableUsers != null)
            {
                TableUsers.FetchItems();
            }
        });
       // Reassigned on every Submit so it captures the current _userId. The callback reports
       // whether the queue was saved. It gets false, with no request sent, when the queue would be
       // empty.
       PopupPrograms.UpdatePrograms = delegate (bool isAfterProgramSkip, Action<bool> callback) {
            // An empty program list is accepted only when the guided-program toggle is on.
            if (PopupPrograms.ListReordering.SelectedItems.Count == 0 && PopupPrograms.GuidedProgram.isOn == false)
            {
                PopupPrograms.PopupConfirm.ShowPopup("Must have at least one program assigned", WarningColor.Yellow, "OK", "No", true, true, PopupPrograms, true);
                PopupPrograms.PopupConfirm.OnContinue.RemoveAllListeners();
                callback?.Invoke(false);
                return;
            }
            PopupPrograms.SubmitLoader.SetActive(true);
            List<OrgInfoProgram> programs = new List<OrgInfoProgram>();
            for (int i = 0; i < PopupPrograms.ListReordering.SelectedItems.Count; i++)
            {
                // Selected entries are titles. Each is matched to an organization program by
                // title, and List.Find returns the first match if titles repeat.
                OrgInfoProgram program = dataManager.OrganizationInfo.OrgPrograms.ToList().Find(e => e.sTitle == PopupPrograms.ListReordering.SelectedItems[i]);
                // A title that matches no organization program is sent as a stub whose Instance
                // and sTitle are both that string.
                if (program == null)
                {
                    program = new OrgInfoProgram()
                    {
                        Instance = PopupPrograms.ListReordering.SelectedItems[i],
                        sTitle = PopupPrograms.ListReordering.SelectedItems[i]
                    };
                }
                programs.Add(program);
            }

            StartCoroutine(
                Singleton<DataEditManager>.Instance.SetProgramsOfUser( _userId, programs, PopupPrograms.UserCurNTpIndex, PopupPrograms.GuidedProgram.isOn, success =>
                {
                    // The caller learns whether the queue was saved, so a skip waits for the save.
                    callback?.Invoke(success);
                    // IsReloadData is set on every successful save, including one after a skip.
                    // Refreshing, the success notification and closing the popup happen only when
                    // isAfterProgramSkip is false.
                    if (success)
                    {
                        ProgramCreationManager.IsReloadData = true;
                        if (!isAfterProgramSkip)
                        {
                            // if this popup is 'programs' popup from My Training page or 'Users' table page
                            if (MyTraining != null)
                            {
                                MyTraining.UpdateProgramQueue();
                            }
                            if (TableUsers != null)
                            {
                                TableUsers.FetchItems();
                            }
                            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Programs have been updated successfully", 8f);
                            PopupPrograms.HidePopup(true);
                        }
                    }
                    else
                    {
                        Debug.LogError("Error set programs of users");
                    }
                })
            );
        };
    }

    void UpdateProgram(List<string> items, bool areAllSelected, string allSelectedFilters, int index)
    {
        // index is the dropdown's ListIndex. It is valid because allPrograms was built in the same
        // order in Submit and is not rebuilt until the next Submit.
        OrgInfoProgram curProgram = allPrograms[index];

        StartCoroutine(
            Singleton<DataEditManager>.Instance.AddProgramToUsers(items, areAllSelected, allSelectedFilters, curProgram, success =>
            {
                // Loading is cleared on failure too, so the popup stays usable for another try;
                // only success closes it.
                PopupDropdown.SetAPILoading(false);
                if (success)
                {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Chosen program has been added to the end of the users' program list successfully", 8f);
                    TableUsers.FetchItems();
                    PopupDropdown.HidePopup(true);
                }
                else
                {
                    Debug.LogError("Error update groups trainer");
                }
            })
        );
    }
}
