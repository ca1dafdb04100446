using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using static PopupManageTableColumns;

/// <summary>
/// Base of the paged tables (users, trainers, groups, coach users). It keeps the page, sort,
/// search, filter and selection state and the column layout. A subclass fetches one page into
/// pageItems in FetchItems, then calls PostFetchItems and RenderItems, and draws each row slot in
/// RenderRow. While areAllSelected is set, every row matching the filters counts as selected and
/// selectedItems holds the exclusions instead.
/// </summary>
public abstract class Table : MonoBehaviour
{
    [Header("Setup")]
    public Transform TableContent;
    public TableColumnSelect TableColumnSelect;
    public TMP_InputField SearchField;
    public GameObject LoadingIcon;
    public TablePagination Pagination;
    public PopupConfirm PopupConfirm;
    public PopupManageTableColumns PopupManageTableColumns;
    public int ItemsPerPage = 10;

    [Header("Sorting")]
    public string CurrentSortingColumn = "Name";
    public bool SortingAsc = true;

    [Header("Columns")]
    public List<ColumnStateWithGameObject> DefaultTableColumnsStates = new List<ColumnStateWithGameObject>();

    /// <summary>
    /// Raised with the row that changed, or null when the whole selection changed.
    /// </summary>
    public UnityEvent<TableItem> OnItemSelectedChange = new UnityEvent<TableItem>();

    [HideInInspector] public DataManager dataManager;
    [HideInInspector] public Dictionary<string, string[]> Filters = new Dictionary<string, string[]>();
    [HideInInspector] public Dictionary<string, TableItem> selectedItems = new Dictionary<string, TableItem>();
    [HideInInspector] public string searchString = "";
    [HideInInspector] public bool areAllSelected;

    protected string manageColumnStatesPath;
    protected bool isInit;
    protected bool isFetchingItems;
    protected int totalItems;
    /// <summary>
    /// Each request takes the next number; a response whose number is no longer the latest is
    /// dropped by the subclass.
    /// </summary>
    protected int latestAPICallCount;
    protected List<TableItem> pageItems = new List<TableItem>();

    private int _currentPage = 1;
    private List<TablePopulateItem> _rows = new List<TablePopulateItem>();
    private List<TableColumn> _allColumns = new List<TableColumn>();
    private List<ColumnState> _columnStates = new List<ColumnState>();
    private int _appliedDefaultColumnsCount = -1;

    [Serializable]
    private class ColumnStatesFile
    {
        public List<ColumnState> ColumnStates;
    }

    /// <summary>
    /// Every column is noted before any Start can take some out of the defaults, so a column
    /// removed later (for example by RestrictAdminTraining) can still be hidden.
    /// </summary>
    protected virtual void Awake()
    {
        foreach (ColumnStateWithGameObject state in DefaultTableColumnsStates)
        {
            if (state.Column != null)
            {
                _allColumns.Add(state.Column);
            }
        }
    }

    protected virtual void Start()
    {
        LoadColumnStates();
        ApplyColumnStates();
    }

    /// <summary>
    /// Fills the filters and fetches the current page. Listeners are added on the first call only.
    /// </summary>
    public virtual void Init()
    {
        dataManager = Singleton<DataManager>.Instance;

        if (!isInit)
        {
            if (SearchField != null)
            {
                SearchField.onEndEdit.AddListener((string text) => { SubmitSearch(); });
            }

            if (Pagination != null)
            {
                Pagination.OnPageChange = (int page, int oldPage) => { StartFetchItems(page, oldPage); };
            }

            isInit = true;
        }

        FillFilters();
        StartFetchItems(_currentPage, -1, true);
    }

    /// <summary>
    /// Subclasses fill their filter panels here, through FillFilterContent.
    /// </summary>
    public virtual void FillFilters()
    {
    }

    /// <summary>
    /// The panel writes its choice to Filters under filterKey. It shows what the table applies
    /// now; a key not set yet shows every entry ticked.
    /// </summary>
    protected void FillFilterContent(TableFilter filter, Dictionary<string, string> values, string filterKey)
    {
        if (filter == null)
        {
            return;
        }

        filter.Table = this;
        filter.FilterName = filterKey;

        List<string> selected = (Filters.ContainsKey(filterKey) && Filters[filterKey] != null) ? Filters[filterKey].ToList() : new List<string>() { "ALL" };
        filter.FillFilter(values, new List<string>(), selected);
    }

    /// <summary>
    /// Subclasses clear each filter panel first; this clears the search.
    /// </summary>
    protected virtual void ClearAllFilters()
    {
        searchString = "";
        if (SearchField != null)
        {
            SearchField.text = "";
        }

        FiltersChanged();
    }

    /// <summary>
    /// The query part that the subclass adds for the filters and the search. "All selected"
    /// actions send it so the server can find every matching row.
    /// </summary>
    protected virtual string GetFiltersAPIParameters()
    {
        return "";
    }

    /// <summary>
    /// Called once Filters or the search changed: the list starts again at page 1, and "all
    /// selected", which meant all rows matching the old filters, is dropped.
    /// </summary>
    public void FiltersChanged()
    {
        _currentPage = 1;

        if (areAllSelected)
        {
            UnselectAllItems();
        }
    }

    public void SubmitSearch()
    {
        searchString = SearchField != null ? SearchField.text.Trim() : "";
        FiltersChanged();
        FetchItems();
    }

    /// <summary>
    /// A second click on the sorted column flips the direction; another column starts ascending.
    /// </summary>
    public void SortByColumn(string column)
    {
        SortingAsc = (column == CurrentSortingColumn) ? !SortingAsc : true;
        CurrentSortingColumn = column;
        _currentPage = 1;
        FetchItems();
    }

    /// <summary>
    /// Refetches the current page, even while another fetch runs; the older response is then
    /// dropped.
    /// </summary>
    public virtual void FetchItems()
    {
        StartFetchItems(_currentPage, -1, true);
    }

    /// <summary>
    /// Nothing is fetched before Init. The page is kept within the known page count.
    /// </summary>
    protected virtual void StartFetchItems(int page, int oldPage = -1, bool isForceFetch = false)
    {
        if (!isInit)
        {
            return;
        }

        if (Pagination != null && Pagination.TotalPages > 0)
        {
            page = Mathf.Min(page, Pagination.TotalPages);
        }

        FetchItems(Mathf.Max(1, page), oldPage, isForceFetch);
    }

    /// <summary>
    /// Marks the fetch as running and shows the loading icon; the override sends the request.
    /// </summary>
    protected virtual void FetchItems(int page, int oldPage = -1, bool isForceFetch = false)
    {
        isFetchingItems = true;
        _currentPage = page;

        if (LoadingIcon != null)
        {
            LoadingIcon.SetActive(true);
        }
    }

    /// <summary>
    /// Called after pageItems holds a new page. Selected rows on it take the fresh records, so
    /// actions on the selection read current data.
    /// </summary>
    protected void PostFetchItems()
    {
        isFetchingItems = false;

        bool isSelectionUpdated = false;
        foreach (TableItem item in pageItems)
        {
            if (selectedItems.ContainsKey(item.ID))
            {
                selectedItems[item.ID] = item;
                isSelectionUpdated = true;
            }
        }

        if (isSelectionUpdated)
        {
            OnItemSelectedChange.Invoke(null);
        }
    }

    /// <summary>
    /// Draws every row slot of the page; slots past the items are cleared. Row numbers count on
    /// from the earlier pages, e.g. slot 0 of page 3 at 10 per page is row 21.
    /// </summary>
    protected void RenderItems(int page)
    {
        isFetchingItems = false;
        _currentPage = page;

        if (Pagination != null)
        {
            Pagination.CurrentPage = page;
        }

        // The defaults can shrink after Start (RestrictAdminTraining), so the layout is applied
        // again when they did.
        if (_appliedDefaultColumnsCount != DefaultTableColumnsStates.Count)
        {
            LoadColumnStates();
            ApplyColumnStates();
        }

        for (int i = 0; i < ItemsPerPage; i++)
        {
            TableItem item = (i < pageItems.Count) ? pageItems[i] : null;
            RenderRow(i, (page - 1) * ItemsPerPage + i + 1, item);

            if (item != null && TableColumnSelect != null)
            {
                TableColumnSelect.SetToggleOn(i, IsIDSelected(item.ID));
            }
        }
    }

    /// <summary>
    /// Row-based tables: slot index is a TablePopulateItem pooled from TableContent, filled with
    /// the item and its row number; a null item hides the slot. Column-based tables override this.
    /// </summary>
    protected virtual void RenderRow(int index, int rowId, TableItem item)
    {
        if (item == null)
        {
            if (index < _rows.Count)
            {
                _rows[index].gameObject.SetActive(false);
            }
            return;
        }

        if (index >= _rows.Count)
        {
            _rows.Add(TableContent.PoolFirstChildGameObject(index).GetComponent<TablePopulateItem>());
        }

        TablePopulateItem row = _rows[index];
        row.table = this;
        row.PopulateUI(item, rowId);
        if (row.Toggle != null)
        {
            row.Toggle.SetIsOnWithoutNotify(IsIDSelected(item.ID));
        }
        row.gameObject.SetActive(true);
    }

    public bool IsIDSelected(string ID)
    {
        return areAllSelected ? !selectedItems.ContainsKey(ID) : selectedItems.ContainsKey(ID);
    }

    /// <summary>
    /// Flips the row: it joins the selection, or leaves it; while all are selected the exclusions
    /// change instead.
    /// </summary>
    public void SelectItem(TableItem item)
    {
        if (selectedItems.ContainsKey(item.ID))
        {
            selectedItems.Remove(item.ID);
        }
        else
        {
            selectedItems.Add(item.ID, item);
        }

        OnItemSelectedChange.Invoke(item);
    }

    /// <summary>
    /// From the select column: the row slot takes the given state. A state it already has changes
    /// nothing, so redrawing the toggles does not flip rows.
    /// </summary>
    public void SelectItem(int rowIndex, bool isOn)
    {
        if (rowIndex < 0 || rowIndex >= pageItems.Count)
        {
            return;
        }

        TableItem item = pageItems[rowIndex];
        if (IsIDSelected(item.ID) != isOn)
        {
            SelectItem(item);
        }

        if (TableColumnSelect != null)
        {
            TableColumnSelect.SetToggleOn(rowIndex, isOn);
        }
    }

    /// <summary>
    /// Selects, or unselects, every row matching the filters, on all pages.
    /// </summary>
    public void SelectAllItems(bool isOn)
    {
        areAllSelected = isOn;
        selectedItems.Clear();
        RefreshSelectionDisplay();
        OnItemSelectedChange.Invoke(null);
    }

    public void UnselectAllItems()
    {
        areAllSelected = false;
        selectedItems.Clear();
        RefreshSelectionDisplay();
        OnItemSelectedChange.Invoke(null);
    }

    /// <summary>
    /// Row toggles are set with their events, so a row that reacts to its toggle (the coach rows)
    /// sees the change.
    /// </summary>
    private void RefreshSelectionDisplay()
    {
        for (int i = 0; i < pageItems.Count && i < ItemsPerPage; i++)
        {
            if (TableColumnSelect != null)
            {
                TableColumnSelect.SetToggleOn(i, IsIDSelected(pageItems[i].ID));
            }
        }

        foreach (TablePopulateItem row in _rows)
        {
            if (row.gameObject.activeSelf && row.Toggle != null && row.tableData != null)
            {
                row.Toggle.isOn = IsIDSelected(row.tableData.ID);
            }
        }
    }

    /// <summary>
    /// All selected rows matching the filters count, less the exclusions.
    /// </summary>
    public int CountSelectedItems()
    {
        return areAllSelected ? Mathf.Max(0, totalItems - selectedItems.Count) : selectedItems.Count;
    }

    /// <summary>
    /// The selected rows, or the exclusions while all are selected; the filter query is given only
    /// then.
    /// </summary>
    public Dictionary<string, TableItem> GetSelectedItems(out bool areAllSelected, out string allSelectedFilter)
    {
        areAllSelected = this.areAllSelected;
        allSelectedFilter = this.areAllSelected ? GetFiltersAPIParameters() : "";
        return new Dictionary<string, TableItem>(selectedItems);
    }

    public List<string> GetSelectedIDs(out bool areAllSelected, out string allSelectedFilter)
    {
        return GetSelectedVELVOLIOId(out areAllSelected, out allSelectedFilter);
    }

    public virtual List<string> GetSelectedVELVOLIOId(out bool areAllSelected, out string allSelectedFilters)
    {
        areAllSelected = this.areAllSelected;
        allSelectedFilters = this.areAllSelected ? GetFiltersAPIParameters() : "";
        return selectedItems.Select(e => e.Value.ID).ToList();
    }

    /// <summary>
    /// The applied filters, kept while another dashboard is open so that OrgTableSelector can
    /// restore them.
    /// </summary>
    public FilterData GetFilterData()
    {
        return new FilterData()
        {
            Filters = Filters.ToDictionary(e => e.Key, e => (e.Value ?? new string[0]).ToList())
        };
    }

    /// <summary>
    /// Takes over a view given by OrgTableSelector: filters (by filter key), sort direction,
    /// search and page. With isClearFilters, filters not given go back to their defaults first. An
    /// initialised table refetches; otherwise Init uses the view.
    /// </summary>
    public void SetFilters(Dictionary<string, List<string>> filters, bool sortingAsc, string searchString, int page, bool isClearFilters)
    {
        if (isClearFilters)
        {
            ClearAllFilters();
        }

        if (filters != null)
        {
            foreach (KeyValuePair<string, List<string>> filter in filters)
            {
                Filters[filter.Key] = filter.Value.ToArray();
            }
        }

        SortingAsc = sortingAsc;
        this.searchString = searchString ?? "";
        if (SearchField != null)
        {
            SearchField.text = this.searchString;
        }

        UnselectAllItems();
        _currentPage = Mathf.Max(1, page);

        if (isInit)
        {
            FillFilters();
            StartFetchItems(_currentPage, -1, true);
        }
    }

    /// <summary>
    /// An empty or unreadable date gives "N/A".
    /// </summary>
    protected string FormatExpDate(string date)
    {
        if (string.IsNullOrWhiteSpace(date))
        {
            return "N/A";
        }

        DateTime dateTime = date.TryToDateTime(out bool isParsed);
        return isParsed ? dateTime.ToDateStringPretty("MMM dd, yyyy") : "N/A";
    }

    /// <summary>
    /// Opens the column chooser on the current layout; a submitted layout is saved and applied.
    /// </summary>
    public void ShowPopupManageTableColumns()
    {
        List<ColumnState> columnStates = _columnStates.ConvertAll(c => new ColumnState() { Instance = c.Instance, Name = c.Name, IsActive = c.IsActive });
        PopupManageTableColumns.ShowPopup(columnStates, DefaultTableColumnsStates, (List<ColumnState> newColumnStates) =>
        {
            _columnStates = newColumnStates;
            SaveColumnStates();
            ApplyColumnStates();
        });
    }

    /// <summary>
    /// The saved layout keeps its order for the columns still in the defaults; defaults missing
    /// from it are added after, as the defaults have them.
    /// </summary>
    private void LoadColumnStates()
    {
        List<ColumnState> savedStates = null;
        if (!string.IsNullOrEmpty(manageColumnStatesPath) && File.Exists(manageColumnStatesPath))
        {
            try
            {
                savedStates = JsonUtility.FromJson<ColumnStatesFile>(File.ReadAllText(manageColumnStatesPath)).ColumnStates;
            }
            catch (Exception e)
            {
                Debug.LogWarning("Could not read the column layout: " + e.Message);
            }
        }

        _columnStates = new List<ColumnState>();
        if (savedStates != null)
        {
            foreach (ColumnState saved in savedStates)
            {
                ColumnStateWithGameObject defaultState = DefaultTableColumnsStates.Find(e => e.Instance == saved.Instance);
                if (defaultState != null && !_columnStates.Exists(e => e.Instance == saved.Instance))
                {
                    _columnStates.Add(new ColumnState() { Instance = saved.Instance, Name = GetColumnName(defaultState), IsActive = saved.IsActive });
                }
            }
        }

        foreach (ColumnStateWithGameObject defaultState in DefaultTableColumnsStates)
        {
            if (!_columnStates.Exists(e => e.Instance == defaultState.Instance))
            {
                _columnStates.Add(new ColumnState() { Instance = defaultState.Instance, Name = GetColumnName(defaultState), IsActive = defaultState.IsActive });
            }
        }
    }

    private string GetColumnName(ColumnStateWithGameObject state)
    {
        return state.Column != null ? state.Column.GetName() : state.Name;
    }

    private void SaveColumnStates()
    {
        if (string.IsNullOrEmpty(manageColumnStatesPath))
        {
            return;
        }

        File.WriteAllText(manageColumnStatesPath, JsonUtility.ToJson(new ColumnStatesFile() { ColumnStates = _columnStates }));
    }

    /// <summary>
    /// The managed columns keep the sibling slots they hold and are put into them in layout order;
    /// each is shown or hidden by its state. Columns no longer in the defaults are hidden.
    /// </summary>
    private void ApplyColumnStates()
    {
        _appliedDefaultColumnsCount = DefaultTableColumnsStates.Count;

        foreach (TableColumn column in _allColumns)
        {
            if (!DefaultTableColumnsStates.Exists(e => e.Column == column))
            {
                column.gameObject.SetActive(false);
            }
        }

        List<TableColumn> columns = new List<TableColumn>();
        foreach (ColumnState state in _columnStates)
        {
            ColumnStateWithGameObject defaultState = DefaultTableColumnsStates.Find(e => e.Instance == state.Instance);
            if (defaultState != null && defaultState.Column != null)
            {
                columns.Add(defaultState.Column);
                defaultState.Column.gameObject.SetActive(state.IsActive);
            }
        }

        List<int> slots = columns.Select(e => e.transform.GetSiblingIndex()).OrderBy(e => e).ToList();
        for (int i = 0; i < columns.Count; i++)
        {
            columns[i].transform.SetSiblingIndex(slots[i]);
        }
    }
}
