using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Month grid whose cells are this object's children, reused between months and extended on demand.
/// </summary>
public class CalendarV2 : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _monthLabel;
    [SerializeField] private Transform _dayItem;
    [SerializeField] private Button _arrowRightBtn;
    [SerializeField] private bool _disableFutureMonths;

    public int monthOffset;
    public DateTime monthOffsetDateTime;
    public List<CalendarV2Item> ItemList;

    void Start()
    {
        ItemList = new List<CalendarV2Item>();
        monthOffset = 0;
        ChangeMonth(0);
    }

    /// <summary>
    /// Changes the displayed month relative to the current month when the Calendar starts
    /// </summary>
    /// <param name="offset">The increment or decrement of the current month, +3 will keep incrementing the month by three each call to this method, -3 will negatively offset the month by three each call to this method</param>
    public void ChangeMonth(int offset)
    {
        // The offset accumulates, so ChangeMonth(0) redraws the current view.
        monthOffset += offset;
        // Based on the time of each call, so the view follows the clock if the app stays open past
        // a month boundary.
        monthOffsetDateTime = DateTime.Now.AddMonths(monthOffset);

        RefreshMonthLabel();
        DrawGrid();
    }

    /// <summary>
    /// Refreshes the month label on the calendar by way of a DateTime object  to enable returning the <see cref="DateTime.Year"/> and <see cref="DateTime.Month"/>
    /// </summary>
    private void RefreshMonthLabel()
    {
        _monthLabel.text = monthOffsetDateTime.ToString("MMMM yyyy");

        if (_disableFutureMonths)
        {
            // With future months disabled, the forward arrow is off only while the view shows the
            // current month.
            _arrowRightBtn.interactable = monthOffsetDateTime.Year != DateTime.Now.Year || monthOffsetDateTime.Month != DateTime.Now.Month;
        }
    }

    private void DrawGrid()
    {
        ItemList.Clear();
        DateTime selectedMonth = monthOffsetDateTime;
        int daysInMonth = DateTime.DaysInMonth(selectedMonth.Year, selectedMonth.Month);
        DateTime firstDateInMonth = new DateTime(selectedMonth.Year, selectedMonth.Month, 1);

        // Pads back to Sunday and forward to Saturday so the grid always holds whole weeks, 28 to
        // 42 cells.
        while (firstDateInMonth.DayOfWeek != DayOfWeek.Sunday)
        {
            firstDateInMonth = firstDateInMonth.AddDays(-1);
        }

        DateTime lastDateInMonth = new DateTime(selectedMonth.Year, selectedMonth.Month, daysInMonth);
        while (lastDateInMonth.DayOfWeek != DayOfWeek.Saturday)
        {
            lastDateInMonth = lastDateInMonth.AddDays(1);
        }

        int gridPivotIndex = 0;
        while (firstDateInMonth.Date <= lastDateInMonth.Date)
        {
            GameObject dayGrid;
            // Reuses an existing child at this index, instantiating only when the grid needs more
            // cells than exist.
            if (transform.childCount >= gridPivotIndex + 1)
            {
                dayGrid = transform.GetChild(gridPivotIndex).gameObject;
            }
            else
            {
                dayGrid = Instantiate(_dayItem, transform).gameObject;
            }

            CalendarV2Item item = dayGrid.GetComponent<CalendarV2Item>();
            item.SetDate(firstDateInMonth);
            dayGrid.gameObject.SetActive(true);
            ItemList.Add(item);
            firstDateInMonth = firstDateInMonth.AddDays(1);
            gridPivotIndex += 1;
        }

        // Hides surplus cells left from a longer month instead of destroying them.
        for (int i = gridPivotIndex; i < transform.childCount; i++)
        {
            transform.GetChild(i).gameObject.SetActive(false);
        }
    }
}
