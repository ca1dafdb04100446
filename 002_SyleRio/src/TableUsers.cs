/*
 * Users table that builds query strings for a paged users endpoint, fetches one page, and fills
 * each column cell from the returned user records. FillFilters gives each filter panel its
 * key/label set, GetFiltersAPIParameters turns the table's Filters dictionary into query
 * parameters, and FetchItems joins those with paging and sorting. A counter tags each request so
 * that only the reply to the newest one is rendered. RenderRow turns one user into display text
 * such as status and renewal date, or clears the row when it is given no item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using TMPro;

/// <summary>
/// Table item that carries the full user record next to its ID, so RenderRow can read every field.
/// </summary>
public class TableItemUser : TableItem
{
    public OrgUser UserData;

    public TableItemUser(string ID, OrgUser user) : base(ID)
    {
        UserData = user;
    }
}

public class TableUsers : Table
{
    [Header("Filters")]
    public TableFilter FilterGroups;
    public TableFilter FilterAdmins;
    public TableFilter FilterPrograms;
    public TableFilter FilterActivity;
    public TableFilter FilterSessionCount;
    public TableFilter FilterLastSessionDate;
    public TableFilter FilterUserType;
    public TableFilter FilterStatus;
    public TableFilter FilterRenewalDate;

    [Header("Columns")]
    public TableColumnActiveObject TableColumnUserLines;
    public TableColumnText TableColumnId;
    public TableColumnText TableColumnName;
    public TableColumnText TableColumnGroup;
    public TableColumnText TableColumnAdmin;
    public TableColumnText TableColumnProgram;
    public TableColumnActivity TableColumnActivity;
    public TableColumnText TableColumnSessionCount;
    public TableColumnText TableColumnLastSessionDate;
    public TableColumnText TableColumnUserType;
    public TableColumnText TableColumnStatus;
    public TableColumnText TableColumnDateCreated;
    public TableColumnText TableColumnRenewalDate;
    public TableColumnUserButtons TableColumnUserButtons;

    protected override void Start()
    {
        manageColumnStatesPath = Application.persistentDataPath + "/ColumnStatesUsers.txt";

        // Removing the user type column if neither the inner nor the external org has a plan.
        if (string.IsNullOrWhiteSpace(Singleton<DataManager>.Instance.Licenses.Baseline.PaymentType) && string.IsNullOrWhiteSpace(Singleton<DataManager>.Instance.Licenses.External.PaymentType))
        {
            // The list is walked backwards so RemoveAt does not shift entries still to be checked.
            // This runs before base.Start, so that call sees the trimmed list.
            for (int i = DefaultTableColumnsStates.Count - 1; i >= 0; i--)
            {
                if (DefaultTableColumnsStates[i].Instance == "UserType")
                {
                    DefaultTableColumnsStates.RemoveAt(i);
                }
            }

            TableColumnUserType.gameObject.SetActive(false);
        }

        base.Start();
    }

    protected override void StartFetchItems(int page, int oldPage = -1, bool isForceFetch = false)
    {
        // Skips the request while isInit is false, and while a fetch is running unless the caller
        // forces it.
        if (!isInit || (isFetchingItems && !isForceFetch))
        {
            return;
        }

        base.StartFetchItems(page, oldPage, isForceFetch);
    }

    protected override void FetchItems(int page, int oldPage = -1, bool isForceFetch = false)
    {
        base.FetchItems(page, oldPage, isForceFetch);

        // Example: ascending on a column named Name gives "asc(Name)".
        string sortString = (SortingAsc ? "asc(" : "desc(") + CurrentSortingColumn + ")";

        string APIAppend = "admin/GetUsers";
        APIAppend += "&NumRows=" + ItemsPerPage;
        APIAppend += "&PageNum=" + page;
        APIAppend += "&Sort_by=" + sortString;
        APIAppend += GetFiltersAPIParameters();

        // Each request takes the next number, and a reply is kept only if no newer request has
        // started since. Example: requests 5 and 6 go out and 5 answers last; 5 differs from 6, so
        // it is dropped.
        latestAPICallCount++;
        int apiCallID = latestAPICallCount;
        dataManager.RunGetCoroutine<OrgUsersDataResult>(APIAppend, (OrgUsersDataResult data) =>
        {
            if (apiCallID != latestAPICallCount)
            {
                return;
            }

            if (LoadingIcon != null)
            {
                LoadingIcon.SetActive(false);
            }

            // On a result other than success, the page list is left as it was and is still
            // rendered again.
            if (data.Result == "Success")
            {
                // Page items are replaced, not appended, and each one is keyed by the user's
                // Instance.
                pageItems.Clear();
                totalItems = data.Data.Pagination.Total;
                Pagination.TotalPages = data.Data.Pagination.NumPages;
                foreach (OrgUser user in data.Data.Users)
                {
                    pageItems.Add(new TableItemUser(user.Instance, user));
                }

                PostFetchItems();
            }

            RenderItems(page);
        },
        (UnityWebRequest error) =>
        {
            // A failed request only shows a notification; the loading icon and the rows are left
            // as they are.
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Error fetching list of users", 8.0f);
        });
    }

    /// <summary>
    /// Each filter key whose array lacks "ALL" becomes one parameter listing its keys joined by
    /// commas. Example: Groups {"g1","g2"} gives "&amp;Groups=g1,g2", while {"ALL","g1"} adds
    /// nothing. The Status filter is sent as CurStatus.
    /// </summary>
    protected override string GetFiltersAPIParameters()
    {
        string groups = "";
        string admins = "";
        string programs = "";
        string activity = "";
        string sessionNumber = "";
        string lastSessionDate = "";
        string userType = "";
        string status = "";

        if (Filters.ContainsKey("Groups") && !Filters["Groups"].Contains("ALL"))
        {
            groups = "&Groups=";
            foreach (string filter in Filters["Groups"])
            {
                groups += filter + ",";
            }
            // Drops the trailing comma left by the loop.
            groups = groups.Substring(0, groups.Length - 1);
        }

        if (Filters.ContainsKey("Admins") && !Filters["Admins"].Contains("ALL"))
        {
            admins = "&Admins=";
            foreach (string filter in Filters["Admins"])
            {
                admins += filter + ",";
            }
            admins = admins.Substring(0, admins.Length - 1);
        }

        if (Filters.ContainsKey("Programs") && !Filters["Programs"].Contains("ALL"))
        {
            programs = "&Programs=";
            foreach (string filter in Filters["Programs"])
            {
                programs += filter + ",";
            }
            programs = programs.Substring(0, programs.Length - 1);
        }

        if (Filters.ContainsKey("LastSessionDate") && !Filters["LastSessionDate"].Contains("ALL"))
        {
            lastSessionDate = "&LastSessionDate=";
            foreach (string filter in Filters["LastSessionDate"])
            {
                lastSessionDate += filter + ",";
            }
            lastSessionDate = lastSessionDate.Substring(0, lastSessionDate.Length - 1);
        }

        if (Filters.ContainsKey("Activity") && !Filters["Activity"].Contains("ALL"))
        {
            activity = "&Activity=";
            foreach (string filter in Filters["Activity"])
            {
                activity += filter + ",";
            }
            activity = activity.Substring(0, activity.Length - 1);
        }

        if (Filters.ContainsKey("UserType") && !Filters["UserType"].Contains("ALL"))
        {
            userType = "&UserType=";
            foreach (string filter in Filters["UserType"])
            {
                userType += filter + ",";
            }
            userType = userType.Substring(0, userType.Length - 1);
        }

        if (Filters.ContainsKey("Status") && !Filters["Status"].Contains("ALL"))
        {
            status = "&CurStatus=";
            foreach (string filter in Filters["Status"])
            {
                status += filter + ",";
            }
            status = status.Substring(0, status.Length - 1);
        }

        if (Filters.ContainsKey("SessionNumber") && !Filters["SessionNumber"].Contains("ALL"))
        {
            sessionNumber = "&SessionNumber=";
            foreach (string filter in Filters["SessionNumber"])
            {
                sessionNumber += filter + ",";
            }
            sessionNumber = sessionNumber.Substring(0, sessionNumber.Length - 1);
        }
        // ShowPending is 1 only when the Status filter includes "2", the Awaiting Registration key
        // from FillFilters. It is sent even when Status also holds "ALL".
        string limitAPIFetchesAppend = "&ShowPending=" + ((Filters.ContainsKey("Status") && Filters["Status"].Contains("2")) ? "1" : "0");

        // searchString is URL-escaped, so an address with '+' or '&' is searched as typed.
        string nameSearch = (searchString.Length > 0) ? "&Name=" + UnityWebRequest.EscapeURL(searchString) : "";

        // Parameters are joined in a fixed order, with the name search and ShowPending last.
        return groups + admins + programs + activity + lastSessionDate + userType + status + sessionNumber + nameSearch + limitAPIFetchesAppend;
    }

    public override void Init()
    {
        // Without a stored Status filter, every status key plus "ALL" is preset before base.Init.
        // Because "2" is included, pending users are requested by default.
        if (!Filters.ContainsKey("Status") || Filters["Status"] == null)
        {
            Filters["Status"] = new string[]
            {
                "ALL", "0", "1", "2"
            };
        }

        base.Init();
    }

    /// <inheritdoc />
    public override List<string> GetSelectedVELVOLIOId(out bool areAllSelected, out string allSelectedFilters)
    {
        // Returns the IDs of every selected item, together with the same filter query that fetches
        // use.
        areAllSelected = this.areAllSelected;
        allSelectedFilters = GetFiltersAPIParameters();
        return selectedItems.Select(e => e.Value.ID).ToList();
    }

    protected override void ClearAllFilters()
    {
        // FillFilters here does not fill FilterRenewalDate, so its ClearFilter returns at once
        // while its defaults are unset.
        FilterGroups.ClearFilter();
        FilterAdmins.ClearFilter();
        FilterPrograms.ClearFilter();
        FilterActivity.ClearFilter();
        FilterSessionCount.ClearFilter();
        FilterLastSessionDate.ClearFilter();
        FilterUserType.ClearFilter();
        FilterStatus.ClearFilter();
        FilterRenewalDate.ClearFilter();

        base.ClearAllFilters();
    }

    public override void FillFilters()
    {
        // Every set starts with "ALL", which TableFilter uses to make each key a default. Date
        // keys are built from today's date each time this runs; for example, "Last 7 days" is ">="
        // followed by the date seven days back in yyyy-MM-dd.
        base.FillFilters();

        // Groups Filter
        var filterGroupsValues = new Dictionary<string, string>() {
            {"ALL", "ALL" }
        };

        // Admins Filter
        var filterAdminsValues = new Dictionary<string, string>() {
            {"ALL", "ALL" }
        };

        // SyleRio Filter
        var filterProgramsValues = new Dictionary<string, string>() {
            {"ALL", "ALL" }
        };

        // Activity Filter
        var filterStatusValues = new Dictionary<string, string>() {
            {"ALL", "ALL" },
            {"0", "Pending" },
            {"1", "Active" },
            {"2", "Recently Active" },
            {"3", "Recently Inactive" },
            {"4", "Inactive" },
        };

        // User Type Filter - Should include External Orgs plan
        var filterUserTypeValues = new Dictionary<string, string>() {
            {"ALL", "ALL" },
            {"full", "Standard" },
        };

        // Account Status Filter
        var filterUserStatusValues = new Dictionary<string, string>() {
            {"ALL", "ALL" },
            {"0", "Activated" },
            {"1", "Deactivated" },
            {"2", "Awaiting Registration" },
        };

        // Keys compare against the stored session number, which RenderRow shows minus one, so each
        // label runs one below its key: "=1" shows as 0 and "<=6" as ≤ 5.
        var filterSessionCountValues = new Dictionary<string, string>() {
            {"ALL", "ALL" },
            {"=1", "0" },
            {"<=6", "≤ 5" },
            {">=6", "≥ 5" },
            {"<=21", "≤ 20" },
            {">=21", "≥ 20" }
        };

        // Last Session Date
        var filterLastSessionDateValues = new Dictionary<string, string>() {
            {"ALL", "ALL" },
            {"=" + DateTime.Today.ToString("yyyy-MM-dd"), "Today" },
            {"=" + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), "Yesterday" },
            {">=" + DateTime.Today.AddDays(-7).ToString("yyyy-MM-dd"), "Last 7 days" },
            {">=" + DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd"), "Last 30 days" },
            {">=" + DateTime.Today.AddDays(-90).ToString("yyyy-MM-dd"), "Last 90 days" },
        };

        // Groups and programs are sorted by name and admins by first name. Only admins with
        // CurStatus "0" are offered.
        var groupsByName = dataManager.OrganizationInfo.OrgGroups.OrderBy(e => e.GroupName);
        foreach (OrgInfoGroup group in groupsByName)
        {
            filterGroupsValues.Add(group.Instance, group.GroupName);
        }

        var adminsByName = dataManager.OrganizationInfo.OrgAdmins.Where(e => e.CurStatus == "0").OrderBy(e => e.FirstName);
        foreach (OrgInfoAdmin admin in adminsByName)
        {
            filterAdminsValues.Add(admin.Instance, admin.FirstName + " " + admin.LastName);
        }

        var programsByName = dataManager.OrganizationInfo.OrgPrograms.OrderBy(e => e.sTitle);
        foreach (OrgInfoProgram program in programsByName)
        {
            filterProgramsValues.Add(program.Instance, program.sTitle);
        }

        // If organization has inner plan include inner user type
        if (!string.IsNullOrWhiteSpace(dataManager.Licenses.Baseline.PaymentType))
        {
            // User type options follow the org's licenses, matching the column that Start hides
            // when neither license has a payment type.
            filterUserTypeValues.Add("baseline", "Baseline");
        }

        // If organization has external plan include external user type
        if (!string.IsNullOrWhiteSpace(dataManager.Licenses.External.PaymentType))
        {
            filterUserTypeValues.Add("external", "Remote");
        }

        // Each set goes to its panel together with the Filters key that GetFiltersAPIParameters
        // reads back.
        FillFilterContent(FilterGroups, filterGroupsValues, "Groups");
        FillFilterContent(FilterAdmins, filterAdminsValues, "Admins");
        FillFilterContent(FilterPrograms, filterProgramsValues, "Programs");
        FillFilterContent(FilterActivity, filterStatusValues, "Activity");
        FillFilterContent(FilterSessionCount, filterSessionCountValues, "SessionNumber");
        FillFilterContent(FilterLastSessionDate, filterLastSessionDateValues, "LastSessionDate");
        FillFilterContent(FilterUserType, filterUserTypeValues, "UserType");
        FillFilterContent(FilterStatus, filterUserStatusValues, "Status");
    }

    protected override void RenderRow(int index, int rowId, TableItem item)
    {
        if (item != null)
        {
            OrgUser user = ((TableItemUser)item).UserData;

            // The program shows as the title of the org program whose Instance matches the user's
            // current program ID, ignoring case and outer spaces. With no match, the lowercased ID
            // is shown.
            string ntpName = user.sCurrentNTp.Trim().ToLower();
            if (!string.IsNullOrWhiteSpace(ntpName))
            {
                if ((Singleton<DataManager>.Instance.OrganizationInfo.OrgPrograms != null))
                {
                    IEnumerable<OrgInfoProgram> programs = Singleton<DataManager>.Instance.OrganizationInfo.OrgPrograms.Where(e => e.Instance != null && e.Instance.Trim().ToLower() == ntpName);
                    if ((programs != null) && (programs.Count() > 0))
                    {
                        ntpName = programs.First().sTitle;
                    }
                }
            }

            bool isActive = (user.CurStatus == "0");
            string userStatus;
            // An invite counts as Awaiting Registration whatever its CurStatus; otherwise
            // CurStatus "0" is Activated and anything else is Deactivated.
            if (user.IsInvite)
            {
                userStatus = "Awaiting Registration";
            }
            else if (isActive)
            {
                userStatus = "Activated";
            }
            else
            {
                userStatus = "Deactivated";
            }

            // Invites show their email in place of a name.
            string userName = (user.IsInvite) ? user.Email : user.FirstName + " " + user.LastName;

            string userType = (!string.IsNullOrWhiteSpace(user.UserType)) ? user.UserType : "";
            // Any value containing "baseline" or "external" maps to that plan's label; empty or
            // other values show as Standard.
            if (userType.Contains("baseline"))
            {
                userType = "Baseline";
            }
            else if (userType.Contains("external"))
            {
                userType = "Remote";
            }
            else
            {
                userType = "Standard";
            }

            string renewalDate = "";
            string userRenewalDate = FormatExpDate(user.LicenseExpirationDate);

            // Invites and baseline packages get N/A. Active auto-renew users get the expiration
            // date. Other active users get the expiration date plus "(Exp. termination date)", or
            // N/A in place of the expiration date when both dates are equal. Deactivated users get
            // "Exp." and the expiration date.
            if (user.IsInvite || user.UserPackage.Contains("baseline")) // "Awaiting Registration"
            {
                renewalDate = "N/A";
            }
            else if (isActive) // “Activated” 
            {
                if (user.IsAutoRenew) // “Active” and "Expired" users
                {
                    renewalDate = userRenewalDate;
                }
                else
                {
                    string userTermDate = FormatExpDate(user.LicenseTerminationDate);
                    // The raw date strings are compared, not the formatted ones.
                    if (user.LicenseTerminationDate != user.LicenseExpirationDate)
                    {
                        renewalDate = userRenewalDate + " (Exp. " + userTermDate + ")";
                    }
                    else
                    {
                        renewalDate = "N/A (Exp. " + userTermDate + ")";
                    }
                }
            }
            else // “Deactivated”
            {
                renewalDate = "Exp. " + userRenewalDate;
            }

            TableColumnUserLines.SetProperty(index);
            TableColumnSelect.SetProperty(index, user);
            // isActive goes to every column except the user lines, select and buttons columns.
            TableColumnId.SetProperty(index, $"{rowId}.", isActive);
            TableColumnName.SetProperty(index, userName, isActive);
            TableColumnGroup.SetProperty(index, user.GroupName, isActive);
            TableColumnAdmin.SetProperty(index, user.AdminName, isActive);
            TableColumnProgram.SetProperty(index, ntpName, isActive);
            TableColumnActivity.SetProperty(index, user, isActive);
            // A stored count of 0 shows 0; otherwise one less is shown, so 3 shows 2.
            TableColumnSessionCount.SetProperty(index, user.SessionNumber == 0 ? "0" : (user.SessionNumber - 1).ToString(), isActive);
            TableColumnLastSessionDate.SetProperty(index, !string.IsNullOrWhiteSpace(user.LastSessionDate) ? user.LastSessionDate.ToDateStringPretty("MMM dd, yyyy") : "", isActive);
            TableColumnUserType.SetProperty(index, userType, isActive);
            TableColumnStatus.SetProperty(index, userStatus, isActive);
            TableColumnDateCreated.SetProperty(index, !string.IsNullOrWhiteSpace(user.RegDate) ? user.RegDate.ToDateStringPretty("MMM dd, yyyy") : "N/A", isActive);
            TableColumnRenewalDate.SetProperty(index, renewalDate, isActive);
            // The buttons column always receives false in place of isActive.
            TableColumnUserButtons.SetProperty(index, user, false);
        }
        else
        {
            // With no item, every column cell at this index is cleared.
            TableColumnUserLines.Clear(index);
            TableColumnSelect.Clear(index);
            TableColumnId.Clear(index);
            TableColumnName.Clear(index);
            TableColumnGroup.Clear(index);
            TableColumnAdmin.Clear(index);
            TableColumnProgram.Clear(index);
            TableColumnActivity.Clear(index);
            TableColumnSessionCount.Clear(index);
            TableColumnLastSessionDate.Clear(index);
            TableColumnUserType.Clear(index);
            TableColumnStatus.Clear(index);
            TableColumnDateCreated.Clear(index);
            TableColumnRenewalDate.Clear(index);
            TableColumnUserButtons.Clear(index);
        }
    }
}
