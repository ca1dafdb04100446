/*
 * Turns a time-filter dropdown choice into a date range held in calendarFrom and calendarTo.
 * Options 0 to 3 compute the range directly. Option 4, or the index equal to the original option
 * count, opens the CalendarRange, appends a custom-period option and keeps it selected, labelled
 * with the chosen dates. Calendar date events update one end of the range and relabel. Cancelling
 * returns to the last preset. Start must run before anything else, since it caches the Dropdown
 * and its original option count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class CalendarTimeDropdown : MonoBehaviour {
  public CalendarRange Calendar;
  public Text          DropdownLabel;

  [HideInInspector] public DateTime calendarFrom;
  [HideInInspector] public DateTime calendarTo;

  private                  int              initialAmountOfDropdownOptions;
  [HideInInspector] public Dropdown         TimeFilterDropdown;
  private                  int              selectedItemBeforeCalendar;

  private void Start()
  {
    TimeFilterDropdown = this.GetComponent<Dropdown>();
    TimeFilterDropdown.onValueChanged.AddListener(OnDropdownChange);

    calendarFrom = DateTime.Now;
    calendarTo   = DateTime.Now.AddDays(1);
    Calendar.OnDateChanged.AddListener(OnDateChanged);
    Calendar.OnDateClicked.AddListener(OnDateClicked);
    Calendar.OnCancelSelectDate.AddListener(OnCancelSelectDate);

    // Captured before any custom option is appended; later checks compare against it to tell
    // whether the extra option exists.
    initialAmountOfDropdownOptions = TimeFilterDropdown.options.Count;
    // Applies the dropdown's starting value once so the range matches what is shown.
    OnDropdownChange(TimeFilterDropdown.value);
  }

  private void OnDropdownChange(int option) {
    // The second check matches the appended option's own index, so picking it again also reopens
    // the calendar.
    if (option == 4 || option == initialAmountOfDropdownOptions) {
      // Set default dates
      calendarFrom = DateTime.Today.AddDays(-7);
      calendarTo   = DateTime.Today;
      Calendar.gameObject.SetActive(true);
      Calendar.SetDates(calendarFrom, calendarTo);

      if (TimeFilterDropdown.options.Count == initialAmountOfDropdownOptions) {
        TimeFilterDropdown.AddOptions(
          new List<Dropdown.OptionData> {new Dropdown.OptionData("SELECT CUSTOM TIME PERIOD")});
      }

      // Selects the appended option so the dropdown shows the custom range label.
      TimeFilterDropdown.value = TimeFilterDropdown.options.Count - 1;
      ApplyCalendarDates();

      return;
    }


    // Remove Calendar option
    if (TimeFilterDropdown.options.Count > initialAmountOfDropdownOptions) {
      // Picking a preset drops the single appended custom option.
      TimeFilterDropdown.options.RemoveAt(TimeFilterDropdown.options.Count - 1);
    }

    // An unmatched option leaves both ends at the current time.
    DateTime from = DateTime.Now;
    DateTime to   = DateTime.Now;
    switch (option) {
      case 0: // All time
        from = DateTime.MinValue;
        to   = DateTime.MaxValue;
        break;
      case 1: // This week
        from = DateTime.Today.StartOfWeek(DayOfWeek.Monday);
        to   = DateTime.Today;
        break;
      case 2: // Last 14 days
        // Minus 13 plus today gives 14 days inclusive, e.g. today the 20th yields the 7th to the
        // 20th.
        from = DateTime.Today.AddDays(-13);
        to   = DateTime.Today;
        break;
      case 3: // This month
        from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        to   = DateTime.Today;
        break;
    }

    calendarFrom = from;
    calendarTo   = to;
    // Remembered so OnCancelSelectDate can restore it.
    selectedItemBeforeCalendar = option;
  }

  private void OnDateChanged(int calendarID, DateTime date) {
    // Calendar 0 sets the start; any other ID sets the end.
    if (calendarID == 0) {
      calendarFrom = date; // From
    } else {
      calendarTo = date;   // To
    }

    ApplyCalendarDates();
  }

  private void OnDateClicked(int calendarID, DateTime date) {
    if (calendarID == 0) {
      calendarFrom = date; // From
    } else {
      calendarTo = date;   // To
    }

    ApplyCalendarDates();
  }

  private void OnCancelSelectDate() {
    TimeFilterDropdown.value = selectedItemBeforeCalendar;
  }

  private void ApplyCalendarDates()
  {
    DateTime biggest, smallest;
    // Whichever end is stored where, the earlier date lands in the first half of the label.
    if (DateTime.Compare(calendarFrom, calendarTo) > 0)
    {
      biggest  = calendarTo;
      smallest = calendarFrom;
    }
    else
    {
      biggest  = calendarFrom;
      smallest = calendarTo;
    }

    string format1 = "MMM dd";
    string format2 = "MMM dd";
    // Year suffix only for dates outside the current year, e.g. "MAR 02 - MAR 09" within it, "MAR
    // 02, yy - ..." otherwise.
    if (biggest.Year != DateTime.Now.Year)  { format1 += ", yy";}
    if (smallest.Year != DateTime.Now.Year) { format2 += ", yy";}

    DropdownLabel.text = $"{biggest.ToString(format1).ToUpper()} - {smallest.ToString(format2).ToUpper()}";
    // Copies the label into the last option, which is the appended custom one while the calendar
    // is in use.
    TimeFilterDropdown.options[TimeFilterDropdown.options.Count - 1].text = DropdownLabel.text;
  }
}
