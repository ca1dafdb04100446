/*
 * Drives a date-filter dropdown for a session graph. Preset options compute a from/to range and
 * call Graph.FilterPointsByDate. The calendar option opens the Calendar and appends one label
 * option that later shows the custom range. CalendarRange feeds dates back through OnDateChanged,
 * and LastSelectedValue lets it revert the dropdown on cancel. When DeactivateEmptySessionsFilters
 * is set, clicking the dropdown disables preset toggles whose range holds no session; this depends
 * on Start having fetched the DataManager.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;

public class DropdownCalendarManager : MonoBehaviour, IPointerClickHandler
{
    public GameObject Calendar;
    public Text DropdownLabel;
    public PopulateGraphSession Graph;
    public bool DeactivateEmptySessionsFilters;
    /// <summary>
    /// Dropdown index that opens the calendar instead of applying a preset range.
    /// </summary>
    public int CalendarOpenItem = 4;
    public CalendarRange CalendarRange;

    private DateTime from, to;
    private DataManager dataManager;
    /// <summary>
    /// Option count captured in Start; because the custom label is appended at the end, this is
    /// also that label's index.
    /// </summary>
    private int initialAmountOfDropdownOptions;

    [HideInInspector]
    public Dropdown Dropdown;
    [HideInInspector]
    public int LastSelectedValue;

    // Use this for initialization
    void Start()
    {
        // Fallback range used by ApplyCalendarDates when the input text cannot be parsed and no
        // date has been received yet.
        this.from = DateTime.Now;
        this.to = DateTime.Now.AddDays(1);
        this.Dropdown = this.GetComponent<Dropdown>();
        this.initialAmountOfDropdownOptions = this.Dropdown.options.Count;

        if (this.DeactivateEmptySessionsFilters)
        {
            // Only fetched when the filter flag is set; OnPointerClick returns before using it
            // otherwise.
            this.dataManager = Singleton<DataManager>.Instance;
        }
    }

    // When the dropdown is clicked, enables only the filter items whose date range contains at least one session
    public void OnPointerClick(PointerEventData eventData)
    {
        if (!this.DeactivateEmptySessionsFilters)
        {
            return;
        }

        var canvas = GetComponentInChildren<Canvas>();

        // The canvas is looked up among the dropdown's children and may be absent, in which case
        // no toggles are changed.
        if (!canvas) return;

        /// Gets all toggle UI Elements in the hierarchy of a singular GameObject
        Toggle[] toggles = canvas.GetComponentsInChildren<Toggle>(true);
        // Starts at 1, so the first toggle is never changed.
        for (int index = 1; index < toggles.Length; index++)
        {
            // Without any session data, no toggle is disabled.
            if (this.dataManager.SessionsData.Sessions == null ||
                this.dataManager.SessionsData.Sessions.Length == 0)
            {
                toggles[index].interactable = true;
            }
            else
            {
                /// 2. Flag Week To Date as enabled (or grayed out "disabled")
                if (index == 2)
                {
                    toggles[index].interactable = IsAnySessionInDateRange(
                    from: DateTime.Today.StartOfWeek(DayOfWeek.Monday),
                    to: DateTime.Now);
                }
                /// 3. Flag Last 14 Days as enabled (or grayed out "disabled")
                else if (index == 3)
                {
                    toggles[index].interactable = IsAnySessionInDateRange(
                    from: DateTime.Today.AddDays(-13),
                    to: DateTime.Now);
                }
                /// 4. Flag Last 30 Days as enabled (or grayed out "disabled")
                else if (index == 4)
                {
                    toggles[index].interactable = IsAnySessionInDateRange(
                    from: DateTime.Today.AddDays(-29),
                    to: DateTime.Now);
                }
            }
        }
    }

    /// <summary>
    /// Flags "true" any given full or partial date range with a session
    /// </summary>
    /// <param name="from"></param>
    /// <param name="to"></param>
    private bool IsAnySessionInDateRange(DateTime from, DateTime to)
    {
        foreach (SessionData session in this.dataManager.SessionsData.Sessions)
        {
            DateTime dateRun = session.dDateRun.ToDateTimeAPI(true);

            // Both ends are inclusive, so a session run exactly at from or to counts as inside the
            // range.
            if (DateTime.Compare(from, dateRun) <= 0 && DateTime.Compare(to, dateRun) >= 0)
            {
                return true;
            }
        }

        return false;
    }


    // Filters
    /// 0. All Sessions
    /// 1. Week To Date (from Monday)
    /// 2. Last 14 Days
    /// 3. Last 30 Days
    /// 4. Custom Time Period (opens the calendar)
    /// 5. [Dynamic Addition] Selected Date
    public void OnDropdownValueChanged()
    {
        int index = Dropdown.value;
        // Picking the appended custom label also lands in the else branch and reopens the calendar
        // instead of being treated as a preset.
        if (index != this.CalendarOpenItem && index != this.initialAmountOfDropdownOptions)
        {
            if (Dropdown.options.Count > this.initialAmountOfDropdownOptions)
            {
                // Leaving the custom range drops its appended label option so the option list
                // returns to its initial size.
                Dropdown.options.RemoveAt(Dropdown.options.Count - 1);
            }

            // Indices that match no case below, other than the calendar item, keep from and to
            // equal to now.
            DateTime from = DateTime.Now;
            DateTime to = DateTime.Now;

            switch (index)
            {
                case 0:
                    // MinValue to MaxValue applies no date limit.
                    from = DateTime.MinValue;
                    to = DateTime.MaxValue;
                    break;
                case 1:
                    from = DateTime.Today.Date.StartOfWeek(DayOfWeek.Monday);
                    to = DateTime.Today;
                    break;
                case 2:
                    // AddDays(-13) plus today gives a 14-day window; -29 likewise gives 30 days.
                    from = DateTime.Today.AddDays(-13);
                    to = DateTime.Today;
                    break;
                case 3:
                    from = DateTime.Today.AddDays(-29);
                    to = DateTime.Today;
                    break;
            }

            // Only preset choices are remembered, so cancelling the calendar returns to the last
            // preset.
            this.LastSelectedValue = index;
            this.Graph.FilterPointsByDate(from: from, to: to);
        }
        else
        {
            Calendar.SetActive(true);
            if (this.Dropdown.options.Count == this.initialAmountOfDropdownOptions)
            {
                // The label is appended once; later calendar openings reuse it.
                Dropdown.AddOptions(new List<Dropdown.OptionData> { new Dropdown.OptionData("SELECT CUSTOM TIME PERIOD") });
            }
            // Shows the appended label as the current choice; it equals
            // initialAmountOfDropdownOptions, so if this raises the change handler again it stays
            // in this branch.
            Dropdown.value = Dropdown.options.Count - 1;
        }
    }

    public void OnDateChanged(int calendarID, DateTime date)
    {
        if (calendarID == 0)
        {
            // Any calendarID other than 0 is stored as the end date.
            this.from = date;
        }
        else
        {
            this.to = date;
        }

        this.ApplyCalendarDates();
    }

    private void ApplyCalendarDates()
    {
        /**
         * same as from and to, but ensure no accidental swap and no dependence for sorted inputs
         */
        string inputFrom = this.CalendarRange.InputFrom.text;
        string inputTo = this.CalendarRange.InputTo.text;

        DateTime date1 = this.from;
        DateTime date2 = this.to;

        // If the first parse succeeds and the second fails, date1 keeps the parsed value while
        // date2 keeps this.to.
        try
        {
            date1 = DateTime.ParseExact(inputFrom, "MM/dd/yyyy", CultureInfo.CurrentCulture);
            date2 = DateTime.ParseExact(inputTo, "MM/dd/yyyy", CultureInfo.CurrentCulture);
        }
        catch (FormatException)
        {
            Debug.LogError($"{inputFrom} / {inputTo} is not in the correct format.");

        }

        DateTime from;
        DateTime to;

        // Orders the two dates so a user who picks the later date first still gets a valid from-to
        // range.
        if (DateTime.Compare(date1, date2) > 0)
        {
            from = date2;
            to = date1;
        }
        else
        {
            from = date1;
            to = date2;
        }

        string format1 = "MMM dd";
        string format2 = "MMM dd";

        // Adds a two-digit year only for an end whose year differs from the current year, so
        // ranges within the current year stay short.
        if (from.Year != DateTime.Now.Year) format1 += ", yy";
        if (to.Year != DateTime.Now.Year) format2 += ", yy";

        DropdownLabel.text = (from.ToString(format: format1).ToUpper() + " - " +
            to.ToString(format: format2)).ToUpper();

        this.Graph.FilterPointsByDate(from: from, to: to);

        // Writes the range text into the appended last option, which OnDropdownValueChanged added
        // when the calendar opened.
        Dropdown.options[Dropdown.options.Count - 1].text = DropdownLabel.text;
    }
}
