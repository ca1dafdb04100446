/*
 * Drives one dropdown filter panel for a table: it builds a toggle row for each key/label pair,
 * keeps a pending selection apart from the applied one, and writes the applied keys into the
 * table's Filters under FilterName. FillFilter must run first, since it sets the lists that the
 * other methods read. Toggle clicks go to ToggleFilter, which edits the pending list and handles
 * the special "ALL" key. ApplyFilters then publishes that list and can start a fetch. Opening the
 * panel copies the applied list back over the pending one, and RechecksToggles redraws every
 * toggle from the pending list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using TMPro;
using UnityEngine;

public class TableFilter : MonoBehaviour
{
    public Transform Content;
    public Table Table;
    public RectTransform Arrow;
    public Button Clear;
    public string FilterName;

    /// <summary>
    /// Key-to-label pairs the rows were built from; child i of Content (counting from 1) shows
    /// entry i-1, and RechecksToggles relies on that.
    /// </summary>
    private Dictionary<string, string> filledFilters;
    /// <summary>
    /// Keys that ClearFilter restores and that ApplyFilters compares against to decide whether
    /// Clear is shown.
    /// </summary>
    private List<string> defaultFilters;
    private List<string> appliedFilters;
    /// <summary>
    /// Pending keys edited by toggle clicks; only ApplyFilters sends them to the table.
    /// </summary>
    private List<string> selectedFilters;
    /// <summary>
    /// Toggle of the row labelled "ALL", or null when there is no such row.
    /// </summary>
    private Toggle filterAllToggle;
    private Button applyButton;

    private void Awake()
    {
        applyButton = GetComponentInChildren<Button>();
    }

    public void FillFilter(Dictionary<string, string> filters, List<string> defaultContent, List<string> selected)
    {
        // Awake only runs once the object is first activated, so the button is looked up again
        // when FillFilter is called on a panel that is still inactive.
        if (applyButton == null)
        {
            applyButton = GetComponentInChildren<Button>();
        }
        appliedFilters = new List<string>(selected);
        selectedFilters = new List<string>(selected);
        defaultFilters = new List<string>(defaultContent);
        filledFilters = filters;

        // Every row is hidden first, including the template at index 0; only the rows used below
        // are shown again, so the template stays hidden.
        foreach (Transform child in Content)
        {
            child.gameObject.SetActive(false);
        }

        bool hasAllFilter = false;
        for (int i = 1; i <= filters.Count; i++)
        {
            GameObject filter;
            // Child 0 is a template, so entry i-1 goes into child i, and the template is cloned
            // when rows run out. Example: three entries and two children reuse child 1 and clone
            // twice.
            if (i < Content.childCount)
            {
                filter = Content.GetChild(i).gameObject;
            }
            else
            {
                filter = Instantiate(Content.GetChild(0).gameObject, Content);
            }

            KeyValuePair<string, string> item = filters.ElementAt(i - 1);

            filter.GetComponentInChildren<TMP_Text>(true).text = item.Value;
            
            Toggle toggle = filter.GetComponentInChildren<Toggle>(true);
            // Listeners are removed before isOn is set so that this change from code does not call
            // ToggleFilter.
            toggle.onValueChanged.RemoveAllListeners();
            toggle.isOn = appliedFilters.Contains("ALL") || appliedFilters.Contains(item.Key);
            // item is declared inside the loop, so each listener keeps its own key.
            toggle.onValueChanged.AddListener((value) =>
            {
                ToggleFilter(item.Key, value, true);
            });

            // When "ALL" was applied, every other row is on and its key is added to both lists, so
            // the lists name each option explicitly.
            if (item.Value == "ALL")
            {
                filterAllToggle = toggle;
                hasAllFilter = true;
            }
            else if (toggle.isOn && !selectedFilters.Contains(item.Key))
            {
                selectedFilters.Add(item.Key);
                appliedFilters.Add(item.Key);
            }

            // Once the row labelled "ALL" is reached, its key and each later key join the
            // defaults; with "ALL" listed first, every key becomes a default.
            if (hasAllFilter && !defaultFilters.Contains(item.Key))
            {
                defaultFilters.Add(item.Key);
            }

            filter.SetActive(true);
        }

        if (Content.childCount > filters.Count + 1)
        {
            for (int i = filters.Count + 1; i < Content.childCount; i++)
            {
                // Destroy takes effect at the end of the frame, so childCount does not shrink
                // during this loop.
                Destroy(Content.GetChild(i).gameObject);
            }
        }
    }

    public void ToggleFilter(string filter, bool toggle, bool isRecheckToggles)
    {
        // isRecheckToggles redraws the rows when the "ALL" rules change more than the clicked row.
        if (toggle)
        {
            if (!selectedFilters.Contains(filter))
            {
                selectedFilters.Add(filter);
            }
        }
        else
        {
            if (selectedFilters.Contains(filter))
            {
                selectedFilters.Remove(filter);
            }
        }

        // Click ALL filters case
        if (filter == "ALL")
        {
            // Unticking "ALL" empties the selection; ticking it replaces the selection with a copy
            // of the defaults.
            if (!toggle)
            {
                selectedFilters.Clear();

                if (isRecheckToggles)
                {
                    RechecksToggles();
                }
            }
            else
            {
                selectedFilters = new List<string>(defaultFilters);
                
                if (isRecheckToggles)
                {
                    RechecksToggles();
                }
            }
        }
        // Call individual filters case && filter ALL exists 
        // Remove checkbox ALL from filter -- if it does exist inside selectedFilters
        else if ((filter != "ALL" && !toggle) && filterAllToggle != null && selectedFilters.Contains("ALL"))
        {
            // Unticking any other key drops "ALL", so the "ALL" row turns off when the rows are
            // redrawn.
            selectedFilters.Remove("ALL");
            if (isRecheckToggles)
            {
                RechecksToggles();
            }
        }

        UpdateApplyButton();
    }

    private void UpdateApplyButton()
    {
        // While nothing is selected, Apply is usable only if the "ALL" toggle itself is on.
        applyButton.interactable = (selectedFilters.Count > 0 || (filterAllToggle != null && filterAllToggle.isOn));
    }

    public void ApplyFilters(bool fromCode = false)
    {
        appliedFilters = selectedFilters;

        // The table receives a new array, so later edits to this list do not reach Table.Filters.
        Table.Filters[FilterName] = appliedFilters.ToArray();

        Table.FiltersChanged();

        // fromCode skips the fetch and leaves the panel open; ClearFilter uses it this way.
        if (!fromCode)
        {
            Table.FetchItems();
            ToggleFilterPanel(false);
        }

        // SequenceEqual also checks order, so the same keys in a different order still show Clear.
        Clear.gameObject.SetActive(!appliedFilters.SequenceEqual(defaultFilters));
    }

    public void ToggleFilterPanel(bool toggle)
    {
        gameObject.AssignBlocker(toggle, ToggleFilterPanel);
        gameObject.SetActive(toggle);
        if (toggle)
        {
            // Opening the panel discards any picks that were never applied.
            ResetSelectedFilters();
        }

        // The arrow turns half a turn on every call, whatever the value of toggle.
        Arrow.Rotate(0, 0, 180);
    }

    public void SwitchToggleFilterPanel()
    {
        ToggleFilterPanel(!gameObject.activeSelf);
    }

    public void ClearFilter()
    {
        // There is nothing to restore before FillFilter has run.
        if(defaultFilters == null)
        {
            return;
        }

        selectedFilters = new List<string>(defaultFilters);

        ApplyFilters(true);
        RechecksToggles();
    }

    public void ClearAndFetch()
    {
        ClearFilter();
        Table.FetchItems();
    }

    public void SelectNone()
    {
        // Only the list is cleared; the toggles and the Apply button are not redrawn here.
        selectedFilters.Clear();
    }

    private void ResetSelectedFilters()
    {
        selectedFilters = new List<string>(appliedFilters);
        RechecksToggles();
    }

    public void RechecksToggles()
    {
        // Each row's listener is rebound after isOn is set, for the same reason as in FillFilter;
        // key is copied to a local so each closure keeps its own value.
        for (int i = 1; i < Content.childCount; i++)
        {
            var child = Content.GetChild(i);
            Toggle toggle = child.gameObject.GetComponentInChildren<Toggle>(true);
            toggle.onValueChanged.RemoveAllListeners();
            string key = filledFilters.ElementAt(i - 1).Key;
            toggle.isOn = selectedFilters.Contains(filledFilters.ElementAt(i - 1).Key);
            toggle.onValueChanged.AddListener((value) =>
            {
                ToggleFilter(key, value, true);
            });
        }
        UpdateApplyButton();
    }
}
