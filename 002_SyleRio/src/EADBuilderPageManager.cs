/*
 * Keeps a row of page tabs index-aligned with the builder's EADItems list. Init creates one tab
 * per item, or a single new page when there are none. AddPage, OnPageDelete and OnPageMove change
 * both lists together and then call RefreshIndexes so each tab learns its position. Selecting a
 * page recolors the old and new tabs and points the section editor at that index. After layout
 * changes, a coroutine waits for the end of the frame before measuring the container, then
 * switches between a full view with an add button and a compact view with hold-to-scroll arrows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ProgramManager;

public class EADBuilderPageManager : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private EADBuilderSection _eadBuilderSection;
    [SerializeField] private GameObject _eadBuilderPageGO;
    [SerializeField] private Button _addPage;
    [SerializeField] private ScrollRect _scrollRect;
    [SerializeField] private Transform _pageContainer;
    [SerializeField] private float _scrollSpeed = 20;
    [SerializeField] private PopupCreateEditEADItem _popupCreateEditEADItem;
    [Header("Compact View")]
    [SerializeField] private ButtonHold _compactViewLeftArrow;
    [SerializeField] private ButtonHold _compactViewRightArrow;
    [SerializeField] private Button _compactViewAddPage;
    [SerializeField] private GameObject _shadowLeft;
    [SerializeField] private GameObject _shadowRight;

    private List<EADBuilderPage> _eadBuilderPages = new List<EADBuilderPage>();
    private EADBuilder _eadBuilder;
    /// <summary>
    /// Cached so the coroutines reuse one wait object instead of allocating one per call.
    /// </summary>
    private WaitForEndOfFrame _waitForEndOfFrame = new WaitForEndOfFrame();
    private RectTransform _rootTransform;
    private HorizontalLayoutGroup _horizontalLayoutGroup;
    private float _currentScreenHeight;
    private float _addPageButtonWidth;
    private RectTransform _rectTransform;
    private RectTransform _pagecontainerRectTransform;
    /// <summary>
    /// Index of the highlighted tab. OnPageSelect uncolors the tab at this index first, so it must
    /// point at an existing tab.
    /// </summary>
    private int _selectedIndex;

    void Start()
    {
        _rootTransform = transform.root.GetComponent<RectTransform>();
        _currentScreenHeight = _rootTransform.sizeDelta.y;

        _addPage.onClick.AddListener(AddPage);
        _compactViewAddPage.onClick.AddListener(AddPage);
        _compactViewLeftArrow.OnPointerHoldEvent.AddListener(() => ScrollContent(-_scrollSpeed));
        _compactViewRightArrow.OnPointerHoldEvent.AddListener(() => ScrollContent(_scrollSpeed));
    }

    public void Init(EADBuilder eadBuilder)
    {
        _addPageButtonWidth = _addPage.GetComponent<RectTransform>().sizeDelta.x;
        _rectTransform = GetComponent<RectTransform>();
        _pagecontainerRectTransform = _pageContainer.GetComponent<RectTransform>();
        _horizontalLayoutGroup = GetComponent<HorizontalLayoutGroup>();
        _eadBuilder = eadBuilder;
        _eadBuilderPages = new List<EADBuilderPage>();
        _selectedIndex = 0;
        // Removes tabs left by a previous Init before rebuilding.
        _pageContainer.ClearAllChildren(0, true);
        if (_eadBuilder.EADItems.Count > 0)
        {
            for (int i = 0; i < _eadBuilder.EADItems.Count; i++)
            {
                _eadBuilderPages.Add(Instantiate(_eadBuilderPageGO, _pageContainer).GetComponent<EADBuilderPage>());
                _eadBuilderPages[i].Init(_popupCreateEditEADItem, i, i == 0,
                    i == _eadBuilder.EADItems.Count - 1,
                    _eadBuilder.EADItems[i].Title.GetCurrentLangText(),
                    OnPageSelect, OnPageEdit, OnPageDelete, OnPageMove);
            }
            // _selectedIndex was reset to 0 above, so this uncolors and then recolors the same
            // first tab.
            OnPageSelect(0);
            PointerCursor.Instance.AssignHoverEventsToChildren(transform);
        }
        else
        {
            // AddPage also appends an empty EADItem, so the editor opens with at least one page.
            AddPage();
        }
        StartCoroutine(UpdateScrollViewDelay());
    }

    private void AddPage()
    {
        int index = _eadBuilderPages.Count;
        _eadBuilderPages.Add(Instantiate(_eadBuilderPageGO, _pageContainer).GetComponent<EADBuilderPage>());
        // The new tab is last, so isEnd is true, and isStart is true only when it is the first
        // tab. RefreshIndexes below re-enables the right arrow on the tab that used to be last.
        _eadBuilderPages[index].Init(_popupCreateEditEADItem, index, index == 0, true, "", OnPageSelect, OnPageEdit, OnPageDelete, OnPageMove);
        // The item must exist before OnPageSelect, which indexes EADItems at the new index.
        _eadBuilder.EADItems.Add(new EADItem());
        OnPageSelect(index);
        RefreshIndexes();
        // Once the layout has grown, a scrollbar value of 1 scrolls to the right end, where the
        // new tab is.
        StartCoroutine(UpdateScrollViewDelay(() => { _scrollRect.horizontalScrollbar.value = 1; }));
        PointerCursor.Instance.AssignHoverEventsToChildren(transform);
    }

    private void UpdateScrollView()
    {
        // Turns compact mode on when the tabs plus the add button exceed the manager's width minus
        // its right padding. For example, a 300-wide container plus an 80-wide button gives 380,
        // which is more than 400 - 40 = 360, so the view is compact.
        bool isCompact = _pagecontainerRectTransform.sizeDelta.x + _addPageButtonWidth > _rectTransform.sizeDelta.x - _horizontalLayoutGroup.padding.right;

        _addPage.gameObject.SetActive(!isCompact);
        _compactViewLeftArrow.gameObject.SetActive(isCompact);
        _compactViewRightArrow.gameObject.SetActive(isCompact);
        _compactViewAddPage.gameObject.SetActive(isCompact);
        _shadowLeft.SetActive(isCompact);
        _shadowRight.gameObject.SetActive(isCompact);
    }

    private IEnumerator UpdateScrollViewDelay(Action callback = null)
    {
        // Waiting lets the layout group resize the container before it is measured. The callback
        // then runs one more frame later.
        yield return _waitForEndOfFrame;
        UpdateScrollView();
        yield return _waitForEndOfFrame;
        callback?.Invoke();
    }

    private void OnPageSelect(int index)
    {
        _eadBuilderPages[_selectedIndex].SetColors(false);
        _selectedIndex = index;
        _eadBuilderPages[_selectedIndex].SetColors(true);
        // A page with no sub-items receives one empty sub-item before the section editor is
        // initialised on it.
        if (_eadBuilder.EADItems[index].Items.Count == 0)
        {
            _eadBuilder.EADItems[index].Items.Add(new EADSubItem());
        }
        _eadBuilderSection.Init(_eadBuilder, index, _eadBuilder.PopupConfirm);
    }

    private void OnPageEdit(int index, string name)
    {
        _eadBuilder.EADItems[index].Title.en = name;
    }

    /// <summary>
    /// Adjusts _selectedIndex after removal. Deleting a tab before the selected one shifts the
    /// selection down by one. Deleting the only tab adds a fresh page. Deleting the selected tab
    /// selects whichever tab takes its place, or the new last tab. For example, with 3 tabs and tab
    /// 2 selected, deleting tab 2 leaves 2 tabs, so 2 &lt;= 2 and the selection moves to 1.
    /// </summary>
    private void OnPageDelete(int index)
    {
        Destroy(_eadBuilderPages[index].gameObject);
        _eadBuilderPages.RemoveAt(index);
        _eadBuilder.EADItems.RemoveAt(index);

        if (index < _selectedIndex)
        {
            _selectedIndex--;
            // The same page stays selected and only its index shifts, so the section is re-pointed
            // rather than reinitialised.
            _eadBuilderSection.RefreshIndex(_selectedIndex);
        }
        else if (_eadBuilderPages.Count == 0)
        {
            AddPage();
        }
        else if (index == _selectedIndex)
        {
            if (_eadBuilderPages.Count <= _selectedIndex)
            {
                _selectedIndex--;
            }
            OnPageSelect(_selectedIndex);
        }
        StartCoroutine(UpdateScrollViewDelay());
        RefreshIndexes();
    }

    private void OnPageMove(int oldIndex, int newIndex)
    {
        // SetSiblingIndex reorders the tab in the layout, and the same MoveItem call is then
        // applied to both lists so they stay aligned.
        _eadBuilderPages[oldIndex].transform.SetSiblingIndex(newIndex);

        _eadBuilderPages.MoveItem(oldIndex, newIndex);

        _eadBuilder.EADItems.MoveItem(oldIndex, newIndex);

        // Tabs only request one-step moves, so apart from the moved tab only the tab at newIndex
        // changes position, landing on oldIndex.
        if (_selectedIndex == oldIndex)
        {
            _selectedIndex = newIndex;
        }
        else if (_selectedIndex == newIndex)
        {
            _selectedIndex = oldIndex;
        }
        // The section edits the selected page by index, so it follows the page.
        _eadBuilderSection.RefreshIndex(_selectedIndex);
        RefreshIndexes();
    }

    private void RefreshIndexes()
    {
        for (int i = 0; i < _eadBuilderPages.Count; i++)
        {
            _eadBuilderPages[i].RefreshIndex(i, i == 0, i == _eadBuilderPages.Count - 1);
        }
    }

    private void ScrollContent(float amount)
    {
        // Converts a pixel step into scrollbar units. Speed 20 on a 1000-wide container moves the
        // scrollbar by 0.02, clamped to the range 0 to 1.
        float difference = amount / _pagecontainerRectTransform.sizeDelta.x;
        _scrollRect.horizontalScrollbar.value = Mathf.Clamp(_scrollRect.horizontalScrollbar.value + difference, 0, 1);
    }
}
