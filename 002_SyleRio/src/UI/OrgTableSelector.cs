using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Opens a table of the Organization page (users or trainers) with a given view: filters, sort
/// direction, search and page. Used by the home stats, the program list and the return from a
/// user's dashboard.
/// </summary>
public class OrgTableSelector : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TabSelector _sectionTabSelector;
    [SerializeField] private TableUsers _tableUsers;
    [SerializeField] private TableAdmins _tableAdmins;

    /// <summary>
    /// Only the given filters apply, ascending, without search, on the first page.
    /// </summary>
    public void SelectOrgTable(OrgDashboardOrgSectionPage page, Dictionary<string, List<string>> filters)
    {
        SelectOrgTable(page, filters, true, "", 1, true, null);
    }

    /// <summary>
    /// Restores the filters kept by Table.GetFilterData; without them, only the section is opened.
    /// onLoaded runs once the view is in place.
    /// </summary>
    public void SelectOrgTable(OrgDashboardOrgSectionPage page, FilterData filters, Action onLoaded)
    {
        Table table = SwitchSection(page);

        if (filters != null && table != null)
        {
            table.SetFilters(filters.Filters, table.SortingAsc, "", 1, true);
        }

        onLoaded?.Invoke();
    }

    /// <param name="sortingAsc">The sort direction, on the table's current sort column.</param>
    /// <param name="pageNumber">The page to open; 0 or less opens the first.</param>
    /// <param name="isClearFilters">Filters not given go back to their defaults.</param>
    public void SelectOrgTable(OrgDashboardOrgSectionPage page, Dictionary<string, List<string>> filters, bool sortingAsc, string searchString, int pageNumber, bool isClearFilters, Action onLoaded)
    {
        Table table = SwitchSection(page);

        if (table != null)
        {
            table.SetFilters(filters, sortingAsc, searchString, pageNumber, isClearFilters);
        }

        onLoaded?.Invoke();
    }

    /// <summary>
    /// The section's tab index is the page's value: 0 end users, 1 groups, 2 trainers.
    /// </summary>
    private Table SwitchSection(OrgDashboardOrgSectionPage page)
    {
        if (_sectionTabSelector != null)
        {
            _sectionTabSelector.SwitchPage((int)page);
        }

        return (page == OrgDashboardOrgSectionPage.Trainer) ? (Table)_tableAdmins : _tableUsers;
    }
}
