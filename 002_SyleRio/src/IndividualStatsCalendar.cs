/*
 * Tracks which calendar day and session the user picked for individual stats, writing the 1-based
 * session number into an input field. Select handles days with one session; ShowSessionSelect
 * opens a tooltip list for days with several, and ClickSelectSession completes that choice from
 * the clicked entry's name. Every item in Calendar.ItemList is cast to
 * IndividualStatsCalendarItem, so the grid must contain only that type.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class IndividualStatsCalendar : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] protected TMP_InputField _input;
    [SerializeField] protected GameObject _selectSessionTooltip;
    [SerializeField] public CalendarV2 Calendar;

    [HideInInspector] public DateTime SelectedDate;

    private IndividualStatsCalendarItem _selectedItem;
    private SessionData _selectedSession;
    /// <summary>
    /// Set by ShowSessionSelect and read by ClickSelectSession, so the tooltip must be shown before
    /// an entry is clicked.
    /// </summary>
    private IndividualStatsCalendarItem _tmpSelectedItem;
    private IEnumerable<SessionData> _tmpSelectedSessions;

    private void OnEnable()
    {
        _selectSessionTooltip.SetActive(false);
    }

    public void Select(IndividualStatsCalendarItem item, DateTime date, SessionData session)
    {
        // After the grid is redrawn for another month, only the session is remembered; its cell is
        // searched for by local run date so it can be unhighlighted.
        if (_selectedItem == null && _selectedSession != null)
        {
            var findSelectedItem = Calendar.ItemList.FirstOrDefault(e => e.Date.DayOfYear == _selectedSession.DateRunLocal.DayOfYear &&
                e.Date.Year == _selectedSession.DateRunLocal.Year);
            _selectedItem = findSelectedItem != null ? (IndividualStatsCalendarItem)findSelectedItem : null;
        }

        if (_selectedItem != null)
        {
            if (item != null)
            {
                foreach (CalendarV2Item i in Calendar.ItemList)
                {
                    // Clears highlight from cells outside the clicked item's month, which the grid
                    // shows before and after the month.
                    if (i.Date.Month != item.Date.Month)
                    {
                        ((IndividualStatsCalendarItem)i).UnselectDate();
                    }
                }
            }

            _selectedItem.UnselectDate();
        }

        _selectedItem = item;
        SelectedDate = date;
        _selectedSession = session;
        // Session numbers are stored 0-based and shown 1-based; session must not be null here.
        _input.text = (session.SessionNumber + 1).ToString();
    }

    public void ShowSessionSelect(IndividualStatsCalendarItem item, IEnumerable<SessionData> sessions)
    {
        _selectSessionTooltip.SetActive(true);
        _tmpSelectedItem = item;
        _tmpSelectedSessions = sessions;

        // The tooltip's first three children are fixed; child 3 is both the template and the first
        // list slot, so list entry n sits at child n + 3.
        Transform template = _selectSessionTooltip.transform.GetChild(3);
        int listIndex = 0;

        foreach (SessionData session in sessions)
        {
            Transform listItem;
            if (_selectSessionTooltip.transform.childCount >= listIndex + 4)
            {
                listItem = _selectSessionTooltip.transform.GetChild(listIndex + 3);
            }
            else
            {
                listItem = Instantiate(template, _selectSessionTooltip.transform);
            }

            // The name encodes the 1-based session number that ClickSelectSession parses back.
            listItem.name = "Item-" + (session.SessionNumber + 1).ToString();
            listItem.GetChild(0).GetComponent<TMP_Text>().text = "S-" + (session.SessionNumber + 1).ToString();
            listItem.gameObject.SetActive(true);
            listIndex += 1;
        }

        // Hides slots left from a longer earlier list.
        for (int i = listIndex + 3; i < _selectSessionTooltip.transform.childCount; i++)
        {
            _selectSessionTooltip.transform.GetChild(i).gameObject.SetActive(false);
        }

        var position = item.GetComponent<RectTransform>().position;
        _selectSessionTooltip.GetComponent<RectTransform>().position = position;
    }

    public void ClickSelectSession(Button button)
    {
        // A name that does not parse as a number just closes the tooltip without changing the
        // selection.
        if (int.TryParse(button.gameObject.name.Replace("Item-", ""), out int number))
        {
            if (_selectedItem != null)
            {
                _selectedItem.UnselectDate();
            }

            _input.text = number.ToString();
            _selectedItem = _tmpSelectedItem;
            SelectedDate = _tmpSelectedItem.Date;
            // Converts back to 0-based; First throws if the item has no session with that number.
            _selectedSession = _tmpSelectedItem.Sessions.First(e => e.SessionNumber == number - 1);
            _selectedItem.SelectDate();
        }

        _selectSessionTooltip.SetActive(false);
    }

    public void UnselectDate()
    {
        if (this._selectedItem != null)
        {
            this._selectedItem.UnselectDate();
            this._selectedItem = null;
            this._selectedSession = null;
            // MinValue marks that no date is selected.
            this.SelectedDate = DateTime.MinValue;
        }
    }
}
