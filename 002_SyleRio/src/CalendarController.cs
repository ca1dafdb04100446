/*
 * Builds a 42-cell month grid at Start and redraws it whenever the shown month or year changes.
 * Each day cell is enabled only when it is not in the future and, if limited, not before the first
 * session date. Selection state is read from and written to a shared CalendarRange under this
 * calendar's ID.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;

public class CalendarController : MonoBehaviour
{
    public GameObject CalendarPanel;
    public Text YearNumText;

    //Calendar Item
    public GameObject Item;

    //List
    public List<GameObject> DateItems = new List<GameObject>();

    /// <summary>
    /// Left at construction time unless the session limit replaces it in Start.
    /// </summary>
    private DateTime lowerDateLimit = DateTime.Now;

    //Number of day cells in the Calendar
    const int TotalDateNum = 42;

    //Current Date
    public DateTime CurrentDate;

    /// <summary>
    /// Set in Start, so the last calendar started is the one stored here.
    /// </summary>
    public static CalendarController _calendarInstance;

    public int CalendarID;

    public CalendarRange Range;

    private Text target;

    public bool LimitAtSessionDates;

    private DataManager dataManager;

    private void Start()
    {
        _calendarInstance = this;
        // The scene's Item is the first cell, and 41 clones are laid out from its position.
        Vector3 firstLocalPosi = Item.transform.localPosition;

        //Add DateItem
        DateItems.Clear();
        DateItems.Add(Item);

        // Generate Item
        for (int i = 1; i < TotalDateNum; i++)
        {
            GameObject date = Instantiate(Item);
            date.name = "Item" + (i + 1).ToString();
            date.transform.SetParent(Item.transform.parent);

            // Reset Default
            date.transform.localScale = Vector3.one;
            date.transform.localRotation = Quaternion.identity;

            //Set Position
            date.transform.localPosition = new Vector3((i % 7) * (31) + firstLocalPosi.x, firstLocalPosi.y - (i / 7) * 25, firstLocalPosi.z);

            //Add Item to List
            DateItems.Add(date);
        }

        CurrentDate = DateTime.Now;

        if (LimitAtSessionDates)
        {
            dataManager = Singleton<DataManager>.Instance;
            if (dataManager != null && dataManager.SessionsData.Sessions != null && dataManager.SessionsData.Sessions.Length > 0)
            {
                SessionData firstSession = dataManager.SessionsData.Sessions[0];
                // The first session's date, with its time part removed, becomes the earliest
                // selectable day.
                lowerDateLimit = firstSession.dDateRun.ToDateTimeAPI(true).Date;
            }
        }

        CreateCalendar();
    }

    private void CreateCalendar()
    {
        // Moves back to the 1st of the month; the 17th becomes the 1st after subtracting 16 days.
        DateTime firstDayData = CurrentDate.AddDays(-(CurrentDate.Day - 1));
        // Leading empty cells: a month starting on Wednesday leaves cells 0 to 2 hidden and puts
        // "1" in cell 3.
        int days = GetDays(firstDayData.DayOfWeek);
        int index = 0;

        //Update Calendar
        for (int i = 0; i < TotalDateNum; i++)
        {
            Text label = DateItems[i].GetComponentInChildren<Text>();

            // Hidden by default; cells before the first day or past the month's end stay hidden.
            DateItems[i].SetActive(false);
            if (i >= days)
            {
                DateTime thatDay = firstDayData.AddDays(index);
                if (thatDay.Month == firstDayData.Month)
                {
                    DateItems[i].SetActive(true);

                    CalendarDateItem item = DateItems[i].GetComponent<CalendarDateItem>();

                    bool daySelectable = true;
                    if (LimitAtSessionDates)
                    {
                        // Days are compared at midnight, so today is still selectable even though
                        // it is later than midnight.
                        daySelectable = DateTime.Compare(thatDay, DateTime.Now) <= 0 && DateTime.Compare(thatDay, lowerDateLimit) >= 0;
                    }
                    else
                    {
                        daySelectable = DateTime.Compare(thatDay, DateTime.Now) <= 0;
                    }

                    item.ToggleInteractable(daySelectable);

                    // Check if day is selected
                    if (Range.IsDaySelected(CalendarID, thatDay.Year, thatDay.Month, thatDay.Day))
                    {
                        item.Select(Range.SelectedColor);
                        // The selected cell is reported back to the range so it can be found
                        // later.
                        Range.SetSelectedItem(CalendarID, item);
                    }
                    else
                    {
                        item.Unselect(Range.UnselectedColor);
                    }

                    label.text = (index + 1).ToString();
                    index++;
                }
            }
        }

        // The month name follows the current culture, for example a header like "March 2024".
        YearNumText.text = CurrentDate.ToString("MMMM yyyy");
    }

    /// <summary>
    /// Obtains the column offset of a week day
    /// </summary>
    private int GetDays(DayOfWeek day)
    {
        // Sunday is column 0, so weeks in this grid start on Sunday.
        switch (day)
        {
            case DayOfWeek.Monday:
                {
                    return 1;
                }
            case DayOfWeek.Tuesday:
                {
                    return 2;
                }
            case DayOfWeek.Wednesday:
                {
                    return 3;
                }
            case DayOfWeek.Thursday:
                {
                    return 4;
                }
            case DayOfWeek.Friday:
                {
                    return 5;
                }
            case DayOfWeek.Saturday:
                {
                    return 6;
                }
            case DayOfWeek.Sunday:
                {
                    return 0;
                }
        }
        return 0;
    }

    public void YearPrev()
    {
        CurrentDate = CurrentDate.AddYears(-1);
        CreateCalendar();
    }

    public void YearNext()
    {
        CurrentDate = CurrentDate.AddYears(1);
        CreateCalendar();
    }

    public void MonthPrev()
    {
        // AddMonths clamps the day, so Jan 31 becomes Feb 28 or 29; only the month matters for the
        // grid.
        CurrentDate = CurrentDate.AddMonths(-1);
        CreateCalendar();
    }

    public void MonthNext()
    {
        CurrentDate = CurrentDate.AddMonths(1);
        CreateCalendar();
    }

    public void ShowCalendar(Text target)
    {
        CalendarPanel.SetActive(true);
        this.target = target;
        // Opens the panel 120 units below the mouse position.
        CalendarPanel.transform.position = Input.mousePosition - new Vector3(0, 120, 0);
    }

    public void OnDateItemClick(string day)
    {
        // Only closes the panel; the day argument is not used.
        CalendarPanel.SetActive(false);
    }
}
