using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One day cell of a CalendarController month. A click selects that day in the calendar's range
/// (CalendarRange.ClickDate); the day number is the cell's label and the month the calendar's
/// CurrentDate. Days outside the allowed span are not clickable.
/// </summary>
public class CalendarDateItem : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private Button _button;
    [SerializeField] private Image _background;
    [SerializeField] private Text _label;
    [SerializeField] private Color _labelColor = Color.white;
    [SerializeField] private Color _labelDisabledColor = new Color(1f, 1f, 1f, 0.3f);

    private void Awake()
    {
        if (_button == null)
        {
            _button = GetComponent<Button>();
        }
        if (_background == null)
        {
            _background = GetComponent<Image>();
        }
        if (_label == null)
        {
            _label = GetComponentInChildren<Text>(true);
        }

        _button.onClick.AddListener(OnClick);
    }

    public void ToggleInteractable(bool isInteractable)
    {
        _button.interactable = isInteractable;
        _label.color = isInteractable ? _labelColor : _labelDisabledColor;
    }

    public void Select(Color color)
    {
        _background.color = color;
    }

    public void Unselect(Color color)
    {
        _background.color = color;
    }

    /// <summary>
    /// The calendar is looked up on click, since cells are cloned before they are placed under it.
    /// </summary>
    private void OnClick()
    {
        CalendarController calendar = GetComponentInParent<CalendarController>();
        if (calendar == null)
        {
            calendar = CalendarController._calendarInstance;
        }

        if (!_button.interactable || calendar == null || calendar.Range == null || !int.TryParse(_label.text, out int day))
        {
            return;
        }

        calendar.Range.ClickDate(calendar.CalendarID, calendar.CurrentDate.Year, calendar.CurrentDate.Month, day, this);
    }
}
