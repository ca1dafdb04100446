/*
 * Groups table. It builds a paged, sorted and filtered admin/GetGroups request, loads it through
 * DataManager and fills pageItems with TableItemGroup wrappers. RenderRow then spreads each item
 * across the column components. Every fetch also reloads organization info and refreshes the admin
 * filters of the linked users and admins tables. A counter tags each request so that only the
 * newest response is applied.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

public class TableGroups : Table
{
    public TableUsers TableUsers;
    public TableAdmins TableAdmins;

    [Header("Filters")]
    public TableFilter FilterAdmins;

    [Header("Columns")]
    public TableColumnActiveObject TableColumnUserLines;
    public TableColumnText TableColumnId;
    public TableColumnText TableColumnName;
    public TableColumnText TableColumnUsersAndAdmins;
    public TableColumnText TableColumnOwner;
    public TableColumnGroupButtons TableColumnGroupButtons;

    protected override void StartFetchItems(int page, int oldPage = -1, bool isForceFetch = false)
    {
        // A new fetch is skipped while one is running, unless it is forced.
        if (isFetchingItems && !isForceFetch)
        {
            return;
        }

        base.StartFetchItems(page, oldPage, isForceFetch);
    }

    protected override void FetchItems(int page, int oldPage = -1, bool isForceFetch = false)
    {
        base.FetchItems(page, oldPage, isForceFetch);
        // Sorting ascending on a column X gives "asc(X)"; descending gives "desc(X)".
        string sortBy = SortingAsc ? "asc(" + CurrentSortingColumn + ")" : "desc(" + CurrentSortingColumn + ")";
        string request = "admin/GetGroups";
        request += "&NumRows=" + ItemsPerPage;
        request += "&PageNum=" + page;
        request += "&Sort_by=" + sortBy;

        request += GetFiltersAPIParameters();

        // This runs alongside the groups request. Its callback refills the filters of the other
        // two tables with the refreshed organization data.
        dataManager.LoadOrganizationInfo(false, () =>
        {
            if (TableUsers != null)
            {
                TableUsers.FillFilters();
            }
            if (TableAdmins != null)
            {
                TableAdmins.FillFilters();
            }
        });

        // The counter is raised, then this request's number is captured. A response whose number
        // is no longer the latest is dropped, so a slow earlier page cannot overwrite a newer one.
        latestAPICallCount++;
        int apiCallID = latestAPICallCount;
        dataManager.RunGetCoroutine<OrgGroupsDataResult>(request, (data) =>
        {
            if (apiCallID != latestAPICallCount)
                return;

            if (LoadingIcon != null)
            {
                LoadingIcon.SetActive(false);
            }

            // On any other result, pageItems keeps its earlier contents and RenderItems still
            // redraws the page.
            if (data.Result == "Success")
            {
                pageItems.Clear();
                totalItems = data.Data.Pagination.Total;
                Pagination.TotalPages = data.Data.Pagination.NumPages;

                foreach (OrgGroup group in data.Data.Groups)
                {
                    pageItems.Add(new TableItemGroup(group.Instance, group));
                }
                PostFetchItems();
            }

            RenderItems(page);
        }, (UnityWebRequest error) =>
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Error fetching list of groups", 8);
        });
    }

    protected override string GetFiltersAPIParameters()
    {
        string admins = "";
        // A selection that contains "ALL" adds no admin parameter. Selected ids a and b give
        // "&AdminID=a,b", because the Substring removes the trailing comma.
        if (Filters.ContainsKey("AdminId") && !Filters["AdminId"].Contains("ALL"))
        {
            admins = "&AdminID=";
            foreach (string admin in Filters["AdminId"])
            {
                admins += admin + ",";
            }
            admins = admins.Substring(0, admins.Length - 1);
        }

        string name = "";
        // The group name parameter is added only when there is search text.
        if (searchString.Length > 0)
        {
            name = "&GroupName=" + searchString;
        }

        return admins + name;
    }

    /// <summary>
    /// The admin filter control is cleared before the base class clears the rest.
    /// </summary>
    protected override void ClearAllFilters()
    {
        FilterAdmins.ClearFilter();
        base.ClearAllFilters();
    }

    public override void FillFilters()
    {
        base.FillFilters();
        // "ALL" comes first, then the admins sorted by first name, keyed by Instance and labelled
        // with their full name. A duplicate Instance would make Dictionary.Add throw.
        Dictionary<string, string> admins = new()
        {
            { "ALL", "ALL" }
        };
        foreach (OrgInfoAdmin admin in dataManager.OrganizationInfo.OrgAdmins.OrderBy(e => e.FirstName))
        {
            admins.Add(admin.Instance, admin.FirstName + " " + admin.LastName);
        }

        FillFilterContent(FilterAdmins, admins, "AdminId");
    }

    protected override void RenderRow(int index, int rowId, TableItem item)
    {
        // A null item is an empty slot after the last item on the page, so every column clears
        // that slot.
        if (item != null)
        {
            OrgGroup data = ((TableItemGroup)item).GroupData;

            TableColumnUserLines.SetProperty(index);
            TableColumnSelect.SetProperty(index);
            // rowId 12 is shown as "12.".
            TableColumnId.SetProperty(index, string.Format("{0}.", rowId), true);
            // A null group name is shown as an empty string.
            TableColumnName.SetProperty(index, data.GroupName ?? "", true);
            TableColumnUsersAndAdmins.SetProperty(index, data.NumUsers.ToString(), true);
            TableColumnOwner.SetProperty(index, data.Owner, true);
            TableColumnGroupButtons.SetProperty(index, data);
        }
        else
        {
            TableColumnUserLines.Clear(index);
            TableColumnSelect.Clear(index);
            TableColumnId.Clear(index);
            TableColumnName.Clear(index);
            TableColumnUsersAndAdmins.Clear(index);
            TableColumnOwner.Clear(index);
            TableColumnGroupButtons.Clear(index);
        }
    }
}
