using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Page controls under a Table: previous and next, the "page / pages" label, and a jump to any
/// page through PopupPageNavigation. A page change is handed to the table through OnPageChange
/// (new page, old page); CurrentPage follows once the table has drawn that page.
/// </summary>
public class TablePagination : MonoBehaviour
{
    [Header("Setup")]
    public Button PreviousButton;
    public Button NextButton;
    public Button PageButton;
    public TMP_Text PageText;
    public PopupPageNavigation PopupPageNavigation;

    public Action<int, int> OnPageChange;

    private int _currentPage = 1;
    private int _totalPages;

    /// <summary>
    /// A table with no rows reports 0 pages; it still shows as page 1 of 1.
    /// </summary>
    public int TotalPages
    {
        get { return _totalPages; }
        set
        {
            _totalPages = value;
            Render();
        }
    }

    public int CurrentPage
    {
        get { return _currentPage; }
        set
        {
            _currentPage = value;
            Render();
        }
    }

    private void Awake()
    {
        if (PreviousButton != null)
        {
            PreviousButton.onClick.AddListener(() => { GoToPage(_currentPage - 1); });
        }

        if (NextButton != null)
        {
            NextButton.onClick.AddListener(() => { GoToPage(_currentPage + 1); });
        }

        if (PageButton != null && PopupPageNavigation != null)
        {
            PageButton.onClick.AddListener(() => { PopupPageNavigation.ShowPopup(1, Mathf.Max(1, _totalPages), _currentPage, GoToPage); });
        }
    }

    /// <summary>
    /// Pages outside 1 to TotalPages, and the page already shown, are ignored.
    /// </summary>
    public void GoToPage(int page)
    {
        if (page < 1 || page > Mathf.Max(1, _totalPages) || page == _currentPage)
        {
            return;
        }

        OnPageChange?.Invoke(page, _currentPage);
    }

    private void Render()
    {
        int totalPages = Mathf.Max(1, _totalPages);

        if (PageText != null)
        {
            PageText.text = _currentPage + " / " + totalPages;
        }

        if (PreviousButton != null)
        {
            PreviousButton.interactable = _currentPage > 1;
        }

        if (NextButton != null)
        {
            NextButton.interactable = _currentPage < totalPages;
        }
    }
}
