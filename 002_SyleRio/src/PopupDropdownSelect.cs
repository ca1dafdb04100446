/*
 * Runs a two-column selection popup: a left column of plain labels and a right dropdown of
 * toggles, where the submit button is enabled only while an active toggle is on. One ShowPopup
 * overload takes plain strings and hides the tab bar. The other takes categorized items, shows the
 * tabs and lets the selected tab, through RefreshList, filter the items into the dropdown. Every
 * dropdown fill registers RefreshUpdateButtonState as its change callback, and that callback also
 * records SelectedListIndex. Submit applies the dropdown and then calls PostSubmit.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PopupDropdownSelect : PopupManager
{
    [Header("Setup")]
    public TextMeshProUGUI HeaderTitle;
    public TextMeshProUGUI TitleLeftSection;
    public TextMeshProUGUI TitleRightSection;
    public DropdownApply Dropdown;
    public Transform ContentLeftSection;
    public GameObject Loader;
    public TabActionManager TabActionManager;

    /// <summary>
    /// Full categorized list from the second ShowPopup overload; RefreshList reads it, so it has to
    /// be set before a tab is selected, as that overload does.
    /// </summary>
    private List<DropdownSelectItem> _itemLeftList;
    private List<DropdownSelectItem> _filteredList;
    /// <summary>
    /// -1 whenever no active toggle is on.
    /// </summary>
    public int SelectedListIndex { get; private set; }
    /// <summary>
    /// Chooses how RefreshUpdateButtonState maps the chosen toggle to SelectedListIndex.
    /// </summary>
    private bool _hasCategory = false;
    public override void Awake()
    {
        base.Awake();
        // Assigned with =, replacing any earlier handler, so each tab selection rebuilds the
        // filtered dropdown.
        TabActionManager.OnSelectEvent = RefreshList;
    }

    public virtual void ShowPopup(string title, string titleLeftSection, string titleRightSection, List<string> itemLeftSection, List<string> itemsDropdown, bool multiple = false, string buttonText = "UPDATE")
    {
        _hasCategory = false;
        HeaderTitle.text = title.ToUpper();
        TitleLeftSection.text = titleLeftSection;
        TitleRightSection.text = titleRightSection;
        SubmitButton.GetComponentInChildren<TextMeshProUGUI>().text = buttonText;
        Dropdown.Multiple = multiple;
        Dropdown.DefaultValue = false;
        Dropdown.FillItems(itemsDropdown, null, RefreshUpdateButtonState);
        // The tab bar is hidden, since plain strings carry no category to filter by.
        TabActionManager.gameObject.SetActive(false);

        PopulateLeftSide(itemLeftSection);
        SetAPILoading(false);

        ShowPopup();

        RefreshUpdateButtonState();
    }

    public virtual void ShowPopup(string title, string titleLeftSection, string titleRightSection, List<string> itemLeftSection, List<DropdownSelectItem> itemsDropdown, bool multiple = false, string buttonText = "UPDATE")
    {
        _hasCategory = true;
        _itemLeftList = itemsDropdown;
        HeaderTitle.text = title.ToUpper();
        TitleLeftSection.text = titleLeftSection;
        TitleRightSection.text = titleRightSection;
        SubmitButton.GetComponentInChildren<TextMeshProUGUI>().text = buttonText;
        Dropdown.Multiple = multiple;
        Dropdown.DefaultValue = false;
        // Selecting the first tab triggers RefreshList, which builds _filteredList before the
        // button state is checked below; the active tab is let go first, so that reselecting it
        // still refills the list.
        TabActionManager.DeselectActiveTab(false);
        if (TabActionManager.Tabs.Length > 0) TabActionManager.Tabs[0].Select();
        TabActionManager.gameObject.SetActive(true);

        PopulateLeftSide(itemLeftSection);
        SetAPILoading(false);

        ShowPopup();

        RefreshUpdateButtonState();
    }

    public override void Submit()
    {
        Dropdown.Apply();
        PostSubmit();
    }

    /// <summary>
    /// Scans the dropdown's children for the first active toggle that is on; finding one enables
    /// submit and records SelectedListIndex, otherwise submit is disabled and the index is -1. In
    /// multiple mode only the first such toggle is recorded.
    /// </summary>
    private void RefreshUpdateButtonState()
    {
        bool isEnabled = false;

        for (int i = 0; i < Dropdown.Content.transform.childCount; i++)
        {
            Toggle dropdownToggle = Dropdown.Content.transform.GetChild(i).GetComponent<Toggle>();

            if (dropdownToggle.isOn && dropdownToggle.gameObject.activeSelf)
            {
                isEnabled = true;
                // Child i holds filtered entry i - 1, since the first child is not a list entry
                // (SelectIndex uses the same offset); e.g. the on toggle at child 3 gives
                // _filteredList[2].ListIndex.
                SelectedListIndex = _hasCategory ? _filteredList[i - 1].ListIndex : Dropdown.SelectedIndex;
                break;
            }
        }

        SubmitButton.interactable = isEnabled;

        if (!isEnabled)
        {
            SelectedListIndex = -1;
        }
    }

    /// <summary>
    /// Child 0 is a hidden template: every child is deactivated, then children from 1 on are reused
    /// for the items, and copies of child 0 are added when they run out. E.g. with the template
    /// plus 2 reused children and 4 items, items 0 and 1 go to children 1 and 2, and items 2 and 3
    /// get new copies.
    /// </summary>
    private void PopulateLeftSide(List<string> items)
    {
        for (int j = 0; j < ContentLeftSection.childCount; j++)
        {
            ContentLeftSection.GetChild(j).gameObject.SetActive(false);
        }

        for (int i = 0; i < items.Count; i++)
        {
            GameObject item;
            if (ContentLeftSection.childCount - 1 > i)
            {
                item = ContentLeftSection.GetChild(i + 1).gameObject;
            }
            else
            {
                item = Instantiate(ContentLeftSection.GetChild(0).gameObject, ContentLeftSection);
            }

            item.GetComponentInChildren<TextMeshProUGUI>().text = items[i];
            item.gameObject.SetActive(true);
        }
    }

    public void SetAPILoading(bool isLoading)
    {
        // Submit stays disabled while loading; the Loader object is optional.
        SubmitButton.interactable = !isLoading;

        if (Loader != null)
        {
            Loader.SetActive(isLoading);
        }
    }

    public override void ResetFields()
    {
        base.ResetFields();
    }

    /// <summary>
    /// Tab 0 keeps "core" items, tab 1 "baseline" items, tab 2 every other category, and any other
    /// index, such as none selected, the whole list. The names refill the dropdown, and submit is
    /// enabled only if the filter kept something.
    /// </summary>
    private void RefreshList()
    {
        int selectedIndex = TabActionManager.GetSelectedIndex();

        if (selectedIndex == 0)
        {
            _filteredList = _itemLeftList.Where(p => p.Category == "core").ToList();
        }
        else if (selectedIndex == 1)
        {
            _filteredList = _itemLeftList.Where(p => p.Category == "baseline").ToList();
        }
        else if (selectedIndex == 2)
        {
            _filteredList = _itemLeftList.Where(p => p.Category != "core" && p.Category != "baseline").ToList();
        }
        else
        {
            _filteredList = _itemLeftList;
        }

        List<string> names = _filteredList.Select(e => e.Name).ToList();
        Dropdown.FillItems(names, null, RefreshUpdateButtonState);

        SubmitButton.interactable = _filteredList.Count > 0;
    }

    /// <summary>
    /// Turns on the toggle for filtered position index, which sits one child further down because
    /// the first child is not an entry.
    /// </summary>
    private void SelectIndex(int index)
    {
        UnityEngine.UI.Toggle toggle = Dropdown.Content.transform.GetChild(index + 1).GetComponent<UnityEngine.UI.Toggle>();

        if (toggle != null)
        {
            toggle.isOn = true;
        }
    }
}
