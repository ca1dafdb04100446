/*
 * Paged table of organisation admins. FetchItems builds a GetAdmins request from the page, sort
 * order, filters and search text. It fills pageItems with TableItemAdmin rows, and RenderRow
 * writes each row into the column components. StartFetchItems drops calls made before Init, and
 * calls made while a fetch is running unless the fetch is forced. Each request is stamped with a
 * counter so only the newest response is applied. FillFilters builds option dictionaries: their
 * keys are stored in Filters and sent by GetFiltersAPIParameters, and their values are the labels
 * shown.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using System.Collections.Generic;

public class TableAdmins : Table
{
    public TableUsers TableUsers;
    public TableGroups TableGroups;
    [Header("Filters")]
    public TableFilter FilterGroups;
    public TableFilter FilterPrograms;
    public TableFilter FilterActivity;
    public TableFilter FilterSessionCount;
    public TableFilter FilterLastSessionDate;
    public TableFilter FilterStatus;
    public TableFilter FilterRenewalDate;

    [Header("Columns")]
    public TableColumnActiveObject TableColumnUserLines;
    public TableColumnText TableColumnId;
    public TableColumnText TableColumnName;
    public TableColumnText TableColumnGroupCount;
    public TableColumnText TableColumnUserCount;
    public TableColumnText TableColumnGroup;
    public TableColumnText TableColumnProgram;
    public TableColumnActivity TableColumnActivity;
    public TableColumnText TableColumnSessionCount;
    public TableColumnText TableColumnLastSessionDate;
    public TableColumnText TableColumnStatus;
    public TableColumnText TableColumnDateCreated;
    public TableColumnText TableColumnRenewalDate;
    public TableColumnUserButtons TableColumnUserButtons;

    protected override void Start()
    {
        // Set before base.Start so the base class uses this table's own column-state file.
        manageColumnStatesPath = Application.persistentDataPath + "/ColumnStatesAdmins.txt";
        base.Start();
    }

    protected override void StartFetchItems(int page, int oldPage = -1, bool isForceFetch = false)
    {
        // && binds tighter than ||. The method returns when the table is not initialised, or when
        // a fetch is running and isForceFetch is false. A forced fetch is still refused before
        // Init.
        if (!isInit || isFetchingItems && !isForceFetch)
            return;
        base.StartFetchItems(page, oldPage, isForceFetch);
    }

    protected override void FetchItems(int page, int oldPage = -1, bool isForceFetch = false)
    {
        base.FetchItems(page, oldPage, isForceFetch);
        // For example, SortingAsc false with column Name gives "desc(Name)".
        string sortColumn = (SortingAsc ? "asc(" : "desc(") + CurrentSortingColumn + ")";
        string api = "admin/GetAdmins";

        // The parameters are appended with '&'. With 20 rows on page 1 sorted by asc(Name) and no
        // filters or search, this gives
        // "admin/GetAdmins&NumRows=20&PageNum=1&Sort_by=asc(Name)&ShowPending=0".
        api += "&NumRows=" + ItemsPerPage;
        api += "&PageNum=" + page;
        api += "&Sort_by=" + sortColumn;
        api += GetFiltersAPIParameters();

        // Runs alongside the admin request. Its callback refills the filters of the linked user
        // and group tables.
        dataManager.LoadOrganizationInfo(false, () =>
        {
            if (TableUsers != null)
                TableUsers.FillFilters();
            if (TableGroups != null)
                TableGroups.FillFilters();
        });

        // The counter is incremented before it is captured, so this call holds the newest ID. A
        // later FetchItems raises the counter again, and the check below then discards this
        // response.
        latestAPICallCount++;
        int apiCallID = latestAPICallCount;
        dataManager.RunGetCoroutine<OrgAdminsDataResult>(api, (data) =>
        {
            if (apiCallID != latestAPICallCount)
                return;

            // The loading icon is hidden for the newest response whether or not its Result is
            // "Success".
            if (LoadingIcon != null)
                LoadingIcon.SetActive(false);
            // On any other Result, pageItems keeps its previous contents and RenderItems still
            // renders the page.
            if (data.Result == "Success")
            {
                pageItems.Clear();
                totalItems = data.Data.Pagination.Total;
                Pagination.TotalPages = data.Data.Pagination.NumPages;

                foreach (OrgAdmin admin in data.Data.Users)
                {
                    // The admin's Instance becomes the row ID used by selection.
                    pageItems.Add(new TableItemAdmin(admin.Instance, admin));
                }

                PostFetchItems();
            }
            RenderItems(page);
        }, (error) =>
        {
            // The error path only shows a notification; it neither hides the loading icon nor
            // renders.
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Error fetching list of trainers", 8f);
        }
        );
    }

    /// <summary>
    /// Each filter key adds "&amp;Param=v1,v2" unless the key is missing or its values include
    /// "ALL". For example, Groups {"a","b"} gives "&amp;Groups=a,b"; the Substring removes the
    /// trailing comma.
    /// </summary>
    protected override string GetFiltersAPIParameters()
    {
        string groupsSelected = "";
        string programsSelected = "";
        string activitySelected = "";
        string lastSessionDateSelected = "";
        string sessionCountSelected = "";
        string statusSelected = "";

        if (Filters.ContainsKey("Groups") && !Filters["Groups"].Contains("ALL"))
        {
            groupsSelected = "&Groups=";
            foreach (string item in Filters["Groups"])
            {
                groupsSelected += item + ",";
            }
            groupsSelected = groupsSelected.Substring(0, groupsSelected.Length - 1);
        }
        if (Filters.ContainsKey("Programs") && !Filters["Programs"].Contains("ALL"))
        {
            programsSelected = "&Programs=";
            foreach (string item in Filters["Programs"])
            {
                programsSelected += item + ",";
            }
            programsSelected = programsSelected.Substring(0, programsSelected.Length - 1);
        }
        if (Filters.ContainsKey("LastSessionDate") && !Filters["LastSessionDate"].Contains("ALL"))
        {
            lastSessionDateSelected = "&LastSessionDate=";
            foreach (string item in Filters["LastSessionDate"])
            {
                lastSessionDateSelected += item + ",";
            }

            lastSessionDateSelected = lastSessionDateSelected.Substring(0, lastSessionDateSelected.Length - 1);
        }
        if (Filters.ContainsKey("Activity") && !Filters["Activity"].Contains("ALL"))
        {
            activitySelected = "&Activity=";
            foreach (string item in Filters["Activity"])
            {
                activitySelected += item + ",";
            }
            activitySelected = activitySelected.Substring(0, activitySelected.Length - 1);

        }
        if (Filters.ContainsKey("Status") && !Filters["Status"].Contains("ALL"))
        {
            // The Status filter is sent under the name CurStatus.
            statusSelected = "&CurStatus=";
            foreach (string item in Filters["Status"])
            {
                statusSelected += item + ",";
            }
            statusSelected = statusSelected.Substring(0, statusSelected.Length - 1);

        }
        if (Filters.ContainsKey("SessionNumber") && !Filters["SessionNumber"].Contains("ALL"))
        {
            sessionCountSelected = "&SessionNumber=";
            foreach (string item in Filters["SessionNumber"])
            {
                sessionCountSelected += item + ",";
            }
            sessionCountSelected = sessionCountSelected.Substring(0, sessionCountSelected.Length - 1);

        }
        // ShowPending is always sent. It is "1" whenever Status contains "2", including the
        // default {ALL,0,1,2}, which sends no CurStatus but still sends ShowPending=1.
        string showPending = "&ShowPending=" + (Filters.ContainsKey("Status") && Filters["Status"].Contains("2") ? "1" : "0");
        // The search text is URL-escaped. An empty search adds nothing.
        string queryParam = searchString.Length > 0 ? "&Name=" + UnityWebRequest.EscapeURL(searchString) : "";
        // Only these six filters and the search contribute; FilterRenewalDate adds no parameter.
        return groupsSelected + programsSelected + activitySelected + lastSessionDateSelected + statusSelected + sessionCountSelected + queryParam + showPending;
    }

    public override void Init()
    {
        // The default Status selection holds every option, so pending invites are listed until the
        // user narrows the filter.
        if (!Filters.ContainsKey("Status") || (Filters["Status"] == null))
            Filters["Status"] = new string[] { "ALL", "0", "1", "2" };
        base.Init();
    }

    public override List<string> GetSelectedVELVOLIOId(out bool areAllSelected, out string allSelectedFilters)
    {
        // Besides the selected IDs, this returns the all-selected flag and the current filter
        // string, which together describe the whole matching set.
        areAllSelected = this.areAllSelected;
        allSelectedFilters = GetFiltersAPIParameters();
        return selectedItems.Select(e => e.Value.ID).ToList();
    }

    protected override void ClearAllFilters()
    {
        // Every filter widget is cleared before the base class resets its own state.
        FilterGroups.ClearFilter();
        FilterPrograms.ClearFilter();
        FilterActivity.ClearFilter();
        FilterSessionCount.ClearFilter();
        FilterLastSessionDate.ClearFilter();
        FilterStatus.ClearFilter();
        FilterRenewalDate.ClearFilter();

        base.ClearAllFilters();
    }

    public override void FillFilters()
    {
        base.FillFilters();

        // base.FillFilters has already run when this early return is taken.
        if (dataManager == null)
        {
            Debug.LogWarning("Not SuAdmin. Returning.");
            return;
        }
        // Every dictionary starts with "ALL". Keys are what Filters stores and the API receives;
        // values are the labels shown.
        Dictionary<string, string> groupFilters = new Dictionary<string, string>() { { "ALL", "ALL" } };

        Dictionary<string, string> programFilters = new Dictionary<string, string>() { { "ALL", "ALL" } };

        Dictionary<string, string> activityFilters = new Dictionary<string, string>() { { "ALL", "ALL" }, { "0", "Pending" }, { "1", "Active" }, { "2", "Recently Active" }, { "3", "Recently Inactive" }, { "4", "Inactive" } };

        Dictionary<string, string> statusFilters = new Dictionary<string, string>() { { "ALL", "ALL" }, { "0", "Activated" }, { "1", "Deactivated" }, { "2", "Awaiting Registration" } };

        // Keys are comparisons sent as-is, and each label is one lower than its key to match the
        // display below, which shows SessionNumber - 1. For example, "<=6" is labelled "≤ 5"
        // because a stored 6 is shown as 5, and "=1" is labelled "0".
        Dictionary<string, string> sessionCountFilters = new Dictionary<string, string>() { { "ALL", "ALL" }, { "=1", "0" }, { "<=6", "≤ 5" }, { ">=6", "≥ 5" }, { "<=21", "≤ 20" }, { ">=21", "≥ 20" } };

        // Dates are local calendar dates formatted "yyyy-MM-dd". They are computed
        // when the filters are filled, so they do not move on to the next day until FillFilters
        // runs again.
        Dictionary<string, string> lastSessionDateFilters = new Dictionary<string, string>() { { "ALL", "ALL" }, { "=" + DateTime.Today.ToString("yyyy-MM-dd"), "Today" }, { "=" + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), "Yesterday" }, { ">=" + DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd"), "Last 7 days" }, { ">=" + DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd"), "Last 30 days" }, { ">=" + DateTime.Today.AddDays(-90).ToString("yyyy-MM-dd"), "Last 90 days" } };

        // Options are sorted by name. Dictionary.Add throws if two groups share an Instance.
        foreach (OrgInfoGroup orgGroup in dataManager.OrganizationInfo.OrgGroups.OrderBy(e => e.GroupName))
        {
            groupFilters.Add(orgGroup.Instance, orgGroup.GroupName);
        }

        foreach (OrgInfoProgram orgProgram in dataManager.OrganizationInfo.OrgPrograms.OrderBy(e => e.sTitle))
        {
            programFilters.Add(orgProgram.Instance, orgProgram.sTitle);
        }

        // The third argument is the Filters key, which must match the keys read in
        // GetFiltersAPIParameters.
        FillFilterContent(FilterGroups, groupFilters, "Groups");
        FillFilterContent(FilterPrograms, programFilters, "Programs");
        FillFilterContent(FilterActivity, activityFilters, "Activity");
        FillFilterContent(FilterSessionCount, sessionCountFilters, "SessionNumber");
        FillFilterContent(FilterLastSessionDate, lastSessionDateFilters, "LastSessionDate");
        FillFilterContent(FilterStatus, statusFilters, "Status");
    }

    protected override void RenderRow(int index, int rowId, TableItem item)
    {
        if (item != null)
        {
            OrgAdmin adminData = ((TableItemAdmin)item).AdminData;
            // The program Instance is trimmed and lowercased for a case-insensitive match. When a
            // program matches, its title replaces the value; otherwise the lowercased Instance is
            // shown.
            string ntpName = adminData.sCurrentNTp.Trim().ToLower();

            if (!string.IsNullOrWhiteSpace(ntpName) && Singleton<DataManager>.Instance.OrganizationInfo.OrgPrograms != null)
            {
                var instanceProgram = Singleton<DataManager>.Instance.OrganizationInfo.OrgPrograms.Where(e => e.Instance != null && e.Instance.Trim().ToLower() == ntpName);
                if (instanceProgram != null && instanceProgram.Count() > 0)
                {
                    ntpName = instanceProgram.First().sTitle;
                }
            }

            // CurStatus "0" means activated, matching the "0" Activated status option.
            bool isActivated = adminData.CurStatus == "0";
            string status;
            // An invite is labelled Awaiting Registration whatever its CurStatus.
            if (adminData.IsInvite)
                status = "Awaiting Registration";
            else if (isActivated)
                status = "Activated";
            else
            {
                status = "Deactivated";
            }
            // Invites are shown by email.
            string name = adminData.IsInvite ? adminData.Email : (adminData.FirstName + " " + adminData.LastName);
            string renewalDate = "";
            string expDate = FormatExpDate(adminData.LicenseExpirationDate);
            adminData.LicenseExpirationDate.ToDateTimeAPI();
            // Renewal text rules, with expiry X and termination Y. An invite or a baseline package
            // shows "N/A". An activated admin with auto-renew shows "X". An activated admin
            // without auto-renew shows "X (Exp. Y)", or "N/A (Exp. Y)" when the raw dates are
            // equal. A deactivated admin shows "Exp. X".
            if (adminData.IsInvite || adminData.UserPackage.Contains("baseline"))
            {
                renewalDate = "N/A";
            }
            else
            {
                if (isActivated)
                {
                    if (adminData.IsAutoRenew)
                    {
                        renewalDate = expDate;
                    }
                    else
                    {
                        string termDate = FormatExpDate(adminData.LicenseTerminationDate);
                        if (adminData.LicenseTerminationDate != adminData.LicenseExpirationDate)
                            renewalDate = expDate + " (Exp. " + termDate + ")";
                        else
                            renewalDate = "N/A (Exp. " + termDate + ")";
                    }
                }
                else
                {
                    renewalDate = "Exp. " + expDate;
                }
            }

            TableColumnUserLines.SetProperty(index);
            TableColumnSelect.SetProperty(index, adminData);
            // rowId is shown with a trailing dot, so 3 becomes "3.". isActivated is passed to
            // every text column.
            TableColumnId.SetProperty(index, string.Format("{0}.", rowId), isActivated);
            TableColumnName.SetProperty(index, name, isActivated);
            TableColumnGroupCount.SetProperty(index, adminData.NumGroups, isActivated);
            TableColumnUserCount.SetProperty(index, adminData.NumUsers, isActivated);
            TableColumnGroup.SetProperty(index, adminData.GroupName, isActivated);
            TableColumnProgram.SetProperty(index, ntpName, isActivated);
            TableColumnActivity.SetProperty(index, adminData, isActivated);
            // The stored count is shown one lower, so 6 displays as "5". A stored 0 is left blank.
            TableColumnSessionCount.SetProperty(index, adminData.SessionNumber == 0 ? "" : (adminData.SessionNumber - 1).ToString(), isActivated);
            TableColumnLastSessionDate.SetProperty(index, !string.IsNullOrWhiteSpace(adminData.LastSessionDate) ? adminData.LastSessionDate.ToDateStringPretty() : "", isActivated);
            TableColumnStatus.SetProperty(index, status, isActivated);
            TableColumnDateCreated.SetProperty(index, !string.IsNullOrWhiteSpace(adminData.RegDate) ? adminData.RegDate.ToDateStringPretty() : "N/A", isActivated);
            TableColumnRenewalDate.SetProperty(index, renewalDate, isActivated);
            // The buttons column always gets true, whatever the activation state.
            TableColumnUserButtons.SetProperty(index, adminData, true);
        }
        else
        {
            // A null item empties every column at this row slot.
            TableColumnUserLines.Clear(index);
            TableColumnSelect.Clear(index);
            TableColumnId.Clear(index);
            TableColumnName.Clear(index);
            TableColumnGroupCount.Clear(index);
            TableColumnUserCount.Clear(index);
            TableColumnGroup.Clear(index);
            TableColumnProgram.Clear(index);
            TableColumnActivity.Clear(index);
            TableColumnSessionCount.Clear(index);
            TableColumnLastSessionDate.Clear(index);
            TableColumnStatus.Clear(index);
            TableColumnDateCreated.Clear(index);
            TableColumnRenewalDate.Clear(index);
            TableColumnUserButtons.Clear(index);
        }
    }
}

/// <summary>
/// Row item pairing the base ID with the full OrgAdmin record that RenderRow reads.
/// </summary>
public class TableItemAdmin : TableItem
{
    public OrgAdmin AdminData;
    public TableItemAdmin(string ID, OrgAdmin Admin) : base(ID)
    {
        AdminData = Admin;
    }
}
