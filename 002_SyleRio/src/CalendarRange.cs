/*
 * Holds the two ends of a date range for a pair of calendars identified by ID 0 (from) and 1 (to),
 * mirrors them into two text inputs, and reports them outward. ClickDate tracks the highlighted
 * day and date for each calendar. UpdateDates pushes both dates to the DropdownCalendarManager and
 * listeners. Disabling the object without a prior UpdateDates counts as a cancel.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CalendarRange : MonoBehaviour {
    [Serializable]
    public class DateChangedEvent : UnityEvent<int, DateTime> {
    }

    public Color SelectedColor;
    public Color UnselectedColor;
    public DropdownCalendarManager CalendarManager;
    public DateChangedEvent OnDateChanged;
    public DateChangedEvent OnDateClicked;
    public UnityEvent OnCancelSelectDate;
    public InputField InputFrom;
    public InputField InputTo;

    /// <summary>
    /// Indexed by calendarID, so every calendarID passed in must be 0 or 1; any other value throws.
    /// </summary>
    private CalendarDateItem[] selectedDayItems;
    public DateTime[] selectedDayDates;
    private bool hasSelectedDates = false;

    public CalendarRange() {
        this.OnDateChanged = new DateChangedEvent();
        this.OnDateClicked = new DateChangedEvent();
        this.OnCancelSelectDate = new UnityEvent();
        this.selectedDayItems = new CalendarDateItem[2];
        this.selectedDayDates = new DateTime[2];

        // The default range runs from one month ago to now and keeps the current time of day,
        // which is why IsDaySelected compares only year, month and day.
        this.selectedDayDates[0] = DateTime.Now.AddMonths(-1);
        this.selectedDayDates[1] = DateTime.Now;
    }

    private void Awake() {
        UpdateInputFields();
    }

    private void OnEnable() {
        // Re-arms the cancel check each time the calendar opens, so OnDisable treats closing
        // without applying as a cancel.
        this.hasSelectedDates = false;
        this.UpdateInputFields();
    }

    private void OnDisable() {
        if (!this.hasSelectedDates) {
            this.OnCancelSelectDate.Invoke();
            if (this.CalendarManager != null) {
                // Restores the dropdown to the filter chosen before the calendar opened.
                this.CalendarManager.Dropdown.value = this.CalendarManager.LastSelectedValue;
            }
        }
    }

    public void SetDates(DateTime from, DateTime to) {
        this.selectedDayDates[0] = from;
        this.selectedDayDates[1] = to;
        this.UpdateInputFields();
    }

    private void UpdateInputFields() {
        if (this.InputFrom == null || this.InputTo == null) {
            return;
        }

        // Writes the same "MM/dd/yyyy" pattern that DropdownCalendarManager.ApplyCalendarDates
        // parses back with ParseExact.
        this.InputFrom.text = this.selectedDayDates[0].ToString("MM/dd/yyyy");
        this.InputTo.text = this.selectedDayDates[1].ToString("MM/dd/yyyy");
    }

    public void ClickDate(int calendarID, int year, int month, int day, CalendarDateItem dayItem) {
        if (this.selectedDayItems[calendarID] != null) {
            this.selectedDayItems[calendarID].Unselect(this.UnselectedColor);
        }

        this.selectedDayItems[calendarID] = dayItem;
        this.selectedDayItems[calendarID].Select(this.SelectedColor);
        this.selectedDayDates[calendarID] = new DateTime(year, month, day);

        this.UpdateInputFields();

        this.OnDateClicked.Invoke(calendarID, selectedDayDates[calendarID]);
    }

    public void UpdateDates() {
        if (this.CalendarManager != null) {
            // Each call makes the manager re-read both input fields and refilter the graph, so the
            // graph is filtered twice.
            this.CalendarManager.OnDateChanged(0, selectedDayDates[0]);
            this.CalendarManager.OnDateChanged(1, selectedDayDates[1]);
        }

        this.OnDateChanged.Invoke(0, selectedDayDates[0]);
        this.OnDateChanged.Invoke(1, selectedDayDates[1]);
        this.hasSelectedDates = true;
    }

    public void SetSelectedItem(int calendarID, CalendarDateItem dayItem) {
        this.selectedDayItems[calendarID] = dayItem;
    }

    public bool IsDaySelected(int calendarID, int year, int month, int day) {
        DateTime selected = this.selectedDayDates[calendarID];
        return selected.Year == year && selected.Month == month && selected.Day == day;
    }
}
