/*
 * Opens the export popup for either the signed-in user or the rows selected in a trainers, users
 * or groups table. It builds an ID-keyed item set, display names and titles, sorts the names,
 * prefixes an "All ..." heading when the whole table is selected, and adds the table's sort order
 * before handing everything to PopupExportData. When MyTraining is set it takes priority over
 * Table, and the export covers only the current user.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ExportData : MonoBehaviour
{
    [Header("Setup")]
    public PopupExportData PopupExportData;
    [Header("Current User")]
    public OrgMyTraining MyTraining;
    [Header("Other Users")]
    public Table Table;

    /// <summary>
    /// Cached on the first Submit and reused afterwards.
    /// </summary>
    private DataManager dataManager;
   
    public void Submit()
    {
        // Make sure we have at least one pointer
        if (MyTraining == null && Table == null)
        {
            Debug.LogError("Missing MyTraining or Table");
            return;
        }

        // Get datamanager
        if (dataManager == null)
        {
            dataManager = DataManager.Instance;
        }

        // Get items selected
        bool areAllSelected = false;
        string allSelectedFilters = "";

        Dictionary<string, TableItem> items = null;
        if (MyTraining != null)
        {
            // The value is null; it is never read, because the name below comes from dataManager
            // and only the keys are passed on.
            items = new Dictionary<string, TableItem>()
            {
                { dataManager.AllUserInfo.Data.Instance, null }
            };
        }
        else if (Table != null)
        {
            // In select-all mode the listed items are presented as exceptions to the whole table.
            items = Table.GetSelectedItems(out areAllSelected, out allSelectedFilters);
        }

        // Get naming of elements
        List<string> names = new List<string>();
        string singularTitle = "";
        string pluralTitle = "";
        if (MyTraining != null)
        {
            singularTitle = "Selected User";
            pluralTitle = "Users";

            names.Add(dataManager.AllUserInfo.Data.sFirstName + " " + dataManager.AllUserInfo.Data.sLastName);
        }
        else if (Table.GetType() == typeof(TableAdmins))
        {
            // Titles use "Trainers" for the singular label and "Admins" for the plural one.
            singularTitle = "Selected Trainers";
            pluralTitle = "Admins";

            foreach (var item in items)
            {
                var adminData = ((TableItemAdmin)(item.Value)).AdminData;
                names.Add(adminData.FirstName + " " + adminData.LastName);
            }
        }
        else if (Table.GetType() == typeof(TableUsers))
        {
            singularTitle = "Selected Users";
            pluralTitle = "Users";

            foreach (var item in items)
            {
                var userData = ((TableItemUser)(item.Value)).UserData;
                names.Add(userData.FirstName + " " + userData.LastName);
            }
        }
        else if (Table.GetType() == typeof(TableGroups))
        {
            singularTitle = "Selected Groups";
            pluralTitle = "Groups";

            foreach (var item in items)
            {
                var groupData = ((TableItemGroup)(item.Value)).GroupData;
                names.Add(groupData.GroupName);
            }
        }
        // Sorting happens before the heading insert so the heading stays first; for example,
        // select-all with rows "Zoe B" and "Amy C" gives "All users except:", "Amy C", "Zoe B".
        names.Sort();
        // Only the table branch can set this flag, so Table is not null inside.
        if (areAllSelected)
        {
            if (Table.GetType() == typeof(TableAdmins))
            {
                if (items.Count > 0)
                {
                    names.Insert(0, "All trainers except:");
                }
                else
                {
                    names.Insert(0, "All trainers");
                }
            }
            else if (Table.GetType() == typeof(TableGroups))
            {
                if (items.Count > 0)
                {
                    names.Insert(0, "All groups except:");
                }
                else
                {
                    names.Insert(0, "All groups");
                }
            }
            else
            {
                if (items.Count > 0)
                {
                    names.Insert(0, "All users except:");
                }
                else
                {
                    names.Insert(0, "All users");
                }
            }
        }

        // Sorting
        string sortedBy = "";
        if (Table != null)
        {
            // Example: SortingAsc false and column "Name" give "desc(Name)"; with MyTraining and
            // no Table it stays empty.
            sortedBy = (Table.SortingAsc ? "asc(" : "desc(") + Table.CurrentSortingColumn + ")";
        }

        // Set up popup
        PopupExportData.ShowPopup(singularTitle, pluralTitle, names, new List<string>(items.Keys), sortedBy, areAllSelected, allSelectedFilters);


    }
}
