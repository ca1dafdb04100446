/*
 * One collapsible category inside DropdownCategory. RefreshList rebuilds a clickable row for each
 * item in Items by cloning the first child of _content as a template. Expanding and collapsing
 * animates the content's LayoutElement minHeight. A row click goes to Parent.SelectItem and then
 * marks that row checked. SelectItem(int) replays the same click for a given list index.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class DropdownCategorySection : MonoBehaviour {
    /// <summary>
    /// The rows built from Items, in the same order. SelectItem(int) searches this list.
    /// </summary>
    private List<DropdownCategorySectionItem> _itemGOs = new List<DropdownCategorySectionItem>();

    public string Category;
    public List<DropdownSelectItem> Items { get; private set; } = new List<DropdownSelectItem>();
    public DropdownCategory Parent { get; set; }
    public bool IsExpanded { get; private set; }

    [Header("Setup")]
    [SerializeField] private TMP_Text _title;
    [SerializeField] private Button _toggleButton;
    [SerializeField] private Transform _arrow;
    [SerializeField] private RectTransform _content;
    [SerializeField] private HorizontalOrVerticalLayoutGroup _layoutGroup;
    [SerializeField] private LayoutElement _contentLayoutElement;
    public DropdownCategorySectionItem SelectedItem;

    [Header("Settings")]
    [SerializeField] private float _resizeDuration = 0.1f;

    private Coroutine _resizeCoroutine;

    private void Awake() {
        _toggleButton.onClick.AddListener(ToggleSection);
    }

    private void OnEnable() {
        if (!IsExpanded) {
            _contentLayoutElement.minHeight = 0; // Prevent flicker when enabled since layout group has not refreshed yet
        }
    }

    private void ToggleSection() {
        if (IsExpanded) {
            Collapse();
        } else {
            Expand();
        }
    }

    public void Expand() {
        // Runs before IsExpanded is set, so the parent collapses whichever other section is open
        // and not this one.
        Parent.OnChildExpand();
        IsExpanded = true;

        // Color
        _title.color = Parent.SectionExpandColor;

        // Rotate arrow
        _arrow.localRotation = Quaternion.Euler(0, 0, -90f);

        if (_resizeCoroutine != null) StopCoroutine(_resizeCoroutine);
        // Height is capped by the parent's setting. For example, content 350 tall with a cap of
        // 200 opens to 200, while content 120 tall opens to 120.
        float targetHeight = Mathf.Min(_content.sizeDelta.y, Parent.SectionExpandHeight);
        _resizeCoroutine = StartCoroutine(ResizeContent(targetHeight));
    }

    public void Collapse() {
        IsExpanded = false;

        // Color
        _title.color = Parent.SectionCollapseColor;

        // Rotate arrow
        _arrow.localRotation = Quaternion.Euler(0, 0, 90f);

        if (_resizeCoroutine != null) StopCoroutine(_resizeCoroutine);
        _resizeCoroutine = StartCoroutine(ResizeContent(0));
    }

    public void ClearItems() {
        // RefreshList then finds no items and deactivates this section.
        Items = new List<DropdownSelectItem>();
        RefreshList();
    }

    public void RefreshList() {
        // Reset items
        _content.ClearAllChildren(1);
        _itemGOs.Clear();

        Transform itemTemplate = _content.GetChild(0);
        for (int i = 0; i < Items.Count; ++i) {
            DropdownCategorySectionItem item = Instantiate(itemTemplate, _content).GetComponent<DropdownCategorySectionItem>();
            string itemName = Items[i].Name;
            // The name and index are copied into locals so each click handler keeps its own
            // values.
            int listIndex = Items[i].ListIndex;
            // The separator line is turned off only for the last row.
            item.Init(listIndex, itemName, i != Items.Count - 1);
            item.SelectButton.onClick.AddListener(() => {
                // Parent.SelectItem unselects every section first, including this one, so
                // SelectedItem is only assigned after that call.
                Parent.SelectItem(listIndex, itemName);
                SelectedItem = item;
                SelectedItem.SetSelection(true);
            });

            _itemGOs.Add(item);
        }

        SelectedItem = null;
        // An empty section is hidden. If it is later re-enabled while collapsed, OnEnable resets
        // its height.
        gameObject.SetActive(Items.Count != 0);
    }

    public void Unselect() {
        if (SelectedItem != null) {
            SelectedItem.SetSelection(false);
        }
        SelectedItem = null;
    }

    /// <summary>
    /// Same timing as the parent's fade. It starts from the current minHeight and ends exactly on
    /// the target.
    /// </summary>
    private IEnumerator ResizeContent(float targetValue) {
        float currentValue = _contentLayoutElement.minHeight;
        float elapsedTime = 0;

        while (elapsedTime < _resizeDuration) {
            _contentLayoutElement.minHeight = Mathf.Lerp(currentValue, targetValue, elapsedTime / _resizeDuration);
            elapsedTime += Time.unscaledDeltaTime;
            yield return null;
        }
        _contentLayoutElement.minHeight = targetValue;
    }

    public bool SelectItem(int listIndex) {
        for (int i = 0; i < _itemGOs.Count; ++i) {
            if (listIndex == _itemGOs[i].ListIndex) {
                // Invoking the button runs the same path as a user click.
                _itemGOs[i].SelectButton.onClick.Invoke();
                return true;
            }
        }
        return false;
    }

    public void SetLayoutOrder(bool isContentDown) {
        // When content opens upward, the rows are arranged in reverse order.
        _layoutGroup.reverseArrangement = !isContentDown;
    }
}
