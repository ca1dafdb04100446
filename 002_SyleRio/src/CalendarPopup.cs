using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Popup calendar for choosing one date; the chosen date reaches the caller only through the
/// callback given to Init, and the popup destroys itself on confirm.
/// </summary>
public class CalendarPopup : MonoBehaviour
{
    /// <summary>
    /// Displays "Month Year" EX: "February 2023"
    /// </summary>
    [SerializeField] private TextMeshProUGUI _monthYearUI;
    /// <summary>
    /// UI controls the day "01, 02, 03, etc.."
    /// </summary>
    [SerializeField] private Button[] _dayButtons;
    /// <summary>
    /// Finalizes the selected date "date" in Application consists of selecting the correct date buttons which changes the background color of the button, taking the date then can press confirm to finalize the date
    /// </summary>
    [SerializeField] private Button _confirm;
    [SerializeField] private Color _dayTextColor = new Color(1f, 1f, 1f, 0.78431374f);
    [SerializeField] private Color _otherMonthDayTextColor = new Color(1f, 1f, 1f, 0.23529412f);
    [SerializeField] private Color _selectedDayButtonColor = new Color(1f, 0.65882355f, 0f);
    [SerializeField] private Color _selectedDayTextColor = new Color(0f, 0f, 0f, 1f);

    /// <summary>
    /// Set by Init; ConfirmSelection calls it unguarded, so Init must run before the confirm button
    /// can be pressed.
    /// </summary>
    private Action<DateTime> _callback;
    private DateTime _displayDate, _selectedDate;
    private Button _selectedDayButton;
    private HoverStyling _buttonHoverStyling;

    private Color _defaultButtonColorNormal, _defaultButtonColorHighlighted, _defaultButtonColorPressed, _defaultTextColor;

    /// <summary>
    /// Initializes the calendar with an optional starting date.
    /// </summary>
    /// <param name="callback">Callback to receive the date the user selects.</param>
    /// <param name="startingDate">Default date to open the calendar in. Leave out / set to null to choose to open in today's date by default.</param>
    public void Init(Action<DateTime> callback, DateTime? startingDate = null)
    {
        _callback = callback;
        // The confirm button must carry a HoverStyling component, or the IsDisabled assignments
        // below fail.
        _buttonHoverStyling = _confirm.GetComponent<HoverStyling>();

        if (startingDate != null)
        {
            _displayDate = startingDate.Value;
            _selectedDate = startingDate.Value;
            _confirm.interactable = true;
            _buttonHoverStyling.IsDisabled = false;
        }
        else
        {
            _displayDate = DateTime.Now;
            // With no starting date, _selectedDate keeps its previous value, so confirm stays
            // disabled until a day is clicked.
            _confirm.interactable = false;
            _buttonHoverStyling.IsDisabled = true;
        }

        // Defaults are read from the first day button, so all day buttons are assumed to share one
        // style and _dayButtons must not be empty.
        _defaultButtonColorNormal = _dayButtons[0].colors.normalColor;
        _defaultButtonColorHighlighted = _dayButtons[0].colors.highlightedColor;
        _defaultButtonColorPressed = _dayButtons[0].colors.pressedColor;
        _defaultTextColor = _dayButtons[0].GetComponentInChildren<TextMeshProUGUI>().color;

        // Must run after the default colours are captured, because RefreshCalendar resets the
        // previously selected button to them.
        RefreshCalendar();
    }

    /// <summary>
    /// Falls back to opening on today when the string does not pass ValidationUtils.ValidateDate.
    /// </summary>
    public void Init(Action<DateTime> callback, string startingDate)
    {
        if (ValidationUtils.ValidateDate(value: startingDate, dateTime: out DateTime selectedDate))
        {
            Init(callback: callback, startingDate: selectedDate);
        }
        else
        {
            Init(callback: callback);
        }
    }

    /// <summary>
    /// Refreshes the calendar to display days for the currently displaying month.
    /// </summary>
    private void RefreshCalendar()
    {
        // Buttons are reused across months, so the old selection's colours must be cleared before
        // the grid is relabelled.
        if (_selectedDayButton != null)
        {
            ChangeDayColorToUnselected(day: _selectedDayButton, true);
            _selectedDayButton = null;
        }

        _monthYearUI.text = _displayDate.ToString("MMMM yyyy");

        // Steps back to the Sunday that starts the first grid row; for a month whose 1st is a
        // Wednesday (DayOfWeek 3) the grid starts three days earlier.
        DateTime date = new DateTime(_displayDate.Year, _displayDate.Month, 1);
        bool currentMonthWithinDayRange = TryChangeDate(dateType: ChangeDateType.Day, value: -(int)date.DayOfWeek, fallbackDate: DateTime.MinValue, date: ref date);
        int gridPivotIndex = 0;
        bool dayButtonsExhaustedDate = false;

        // Near DateTime.MinValue the step back fails and date becomes MinValue; the negative pivot
        // then leaves that many leading cells blank before it reaches 0.
        if (!currentMonthWithinDayRange)
        {
            gridPivotIndex -= (int)date.DayOfWeek;
        }

        for (int i = 0; i < _dayButtons.Length; i++)
        {
            TextMeshProUGUI dayButtonText = _dayButtons[i].GetComponentInChildren<TextMeshProUGUI>();

            // Listeners are cleared on every refresh, otherwise each month change would stack
            // another handler on the same button.
            _dayButtons[i].onClick.RemoveAllListeners();

            if (gridPivotIndex == 0 && dayButtonsExhaustedDate == false)
            {
                dayButtonText.text = date.Day.ToString();

                if (date.Month != _displayDate.Month)
                {
                    dayButtonText.color = _otherMonthDayTextColor;
                }
                else
                {
                    dayButtonText.color = _dayTextColor;
                }

                // Copies taken per iteration so each listener keeps its own date and index instead
                // of the loop's final values.
                DateTime dateCopy = date;
                int index = i;

                _dayButtons[i].onClick.AddListener(() =>
                {
                    if (_selectedDayButton != null)
                    {
                        // Uses the month of the previous selection so a greyed day from a
                        // neighbouring month goes back to the greyed text colour.
                        ChangeDayColorToUnselected(day: _selectedDayButton, _selectedDate.Month == _displayDate.Month);
                    }

                    _selectedDayButton = _dayButtons[index];
                    ChangeDayColorToSelected(day: _selectedDayButton);
                    _selectedDate = dateCopy;
                    _confirm.interactable = true;
                    _buttonHoverStyling.IsDisabled = false;
                });

                // Full DateTime equality, so a starting date with a time of day never highlights
                // any button.
                if (date == _selectedDate)
                {
                    _selectedDayButton = _dayButtons[i];
                    ChangeDayColorToSelected(day: _dayButtons[i]);
                }

                // At DateTime.MaxValue the step fails; the flag stops further cells being filled,
                // and the remaining buttons keep their old text.
                bool shouldContinue = TryChangeDate(dateType: ChangeDateType.Day, value: 1, fallbackDate: DateTime.MaxValue, date: ref date);
                
                if (!shouldContinue)
                {
                    dayButtonsExhaustedDate = true;
                }
            }
            else
            {
                // Blank cell: it gets no listener, and it advances the pivot until the real dates
                // start.
                dayButtonText.text = "";
                gridPivotIndex += 1;
            }
        }
    }

    /// <summary>
    /// Changes the day button to a color that indicates that it is the selected button.
    /// </summary>
    /// <param name="day">The day button to change color to selected.</param>
    private void ChangeDayColorToSelected(Button day)
    {
        ColorBlock colors = day.colors;
        colors.normalColor = _selectedDayButtonColor;
        colors.highlightedColor = _selectedDayButtonColor;
        colors.pressedColor = _selectedDayButtonColor;

        // ColorBlock is a struct, so the edited copy must be assigned back to take effect.
        day.colors = colors;
        day.GetComponentInChildren<TextMeshProUGUI>().color = _selectedDayTextColor;
    }

    /// <summary>
    /// Changes the day button to a color that indicates that it is not the selected button.
    /// </summary>
    /// <param name="day">The day button to change color to unselected.</param>
    /// <param name="isSameMonth">Is the day button for the same month as the displaying month.</param>
    private void ChangeDayColorToUnselected(Button day, bool isSameMonth = true)
    {
        ColorBlock colors = day.colors;
        colors.normalColor = _defaultButtonColorNormal;
        colors.highlightedColor = _defaultButtonColorHighlighted;
        colors.pressedColor = _defaultButtonColorPressed;

        day.colors = colors;

        if (isSameMonth)
        {
            day.GetComponentInChildren<TextMeshProUGUI>().color = _defaultTextColor;
        }
        else
        {
            day.GetComponentInChildren<TextMeshProUGUI>().color = _otherMonthDayTextColor;
        }
    }

    /// <summary>
    /// Moves the display date one year to the past and refreshes the calendar display.
    /// </summary>
    public void PreviousYear()
    {
        TryChangeDate(dateType: ChangeDateType.Year, value: -1, fallbackDate: DateTime.MinValue, date: ref _displayDate);
        RefreshCalendar();
    }

    /// <summary>
    /// Moves the display date one month to the past and refreshes the calendar display.
    /// </summary>
    public void PreviousMonth()
    {
        TryChangeDate(dateType: ChangeDateType.Month, value: -1, fallbackDate: DateTime.MinValue, date: ref _displayDate);
        RefreshCalendar();
    }

    /// <summary>
    /// Moves the display date one month to the future and refreshes the calendar display.
    /// </summary>
    public void NextMonth()
    {
        TryChangeDate(dateType: ChangeDateType.Month, value: 1, fallbackDate: DateTime.MaxValue, date: ref _displayDate);
        RefreshCalendar();
    }

    /// <summary>
    /// Moves the display date one year to the future and refreshes the calendar display.
    /// </summary>
    public void NextYear()
    {
        TryChangeDate(dateType: ChangeDateType.Year, value: 1, fallbackDate: DateTime.MaxValue, date: ref _displayDate);
        RefreshCalendar();
    }

    /// <summary>
    /// Modifies display date by "dateType". 
    /// Eg.) PreviousMonth --> TryChangeDate(dateType: ChangeDateType.Month, value: -1, fallbackDate: DateTime.MinValue, date: ref _displayDate);
    /// EXPLANATION: <br/>
    /// 1. DateType determines what unit you desire to increment: "day, month, year"<br/>
    /// 2. Value determines how far in said unit you are incrementing<br/>
    /// 3. Fallback date is the date that is returned when the increment fails, this allows devs to set a cap to how far back or how far in the future one can go<br/>
    /// 4. Lastly, date is the DateTime object that you are going to perform the incremental operation<br/>
    /// </summary>
    /// <param name="dateType">DateType</param>
    /// <param name="value">How many days, months, or years to increment from the month</param>
    /// <param name="fallbackDate">The "FALLBACK" MAX/MIN DateTime.Day or DateTime.Month or DateTime.Years incrementation or decrementation</param>
    /// <param name="date">The DateTime object that you want to apply this function to</param>
    private bool TryChangeDate(ChangeDateType dateType, int value, DateTime fallbackDate, ref DateTime date)
    {
        try
        {
            switch (dateType)
            {
                case ChangeDateType.Day:
                    date = date.AddDays(value);
                    break;
                case ChangeDateType.Month:
                    date = date.AddMonths(value);
                    break;
                case ChangeDateType.Year:
                    date = date.AddYears(value);
                    break;
            }
            return true;
        }
        catch (Exception)
        {
            date = fallbackDate;
            return false;
        }
    }

    /// <summary>
    /// Defines the type of change that will be required of the given DateTime.
    /// </summary>
    private enum ChangeDateType
    {
        Day = 0,
        Month = 1,
        Year = 2,
    }

    /// <summary>
    /// Confirms the selected date, calls the callback with selected date and destroys the calendar gameobject.
    /// </summary>
    public void ConfirmSelection()
    {
        // Sends _selectedDate even if the user only browsed other months, since browsing changes
        // only _displayDate.
        _callback(_selectedDate);
        DestroyCalendar();
    }

    /// <summary>
    /// Destroys the calendar gameobject.
    /// </summary>
    public void DestroyCalendar()
    {
        Destroy(gameObject);
    }
}
