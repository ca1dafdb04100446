/*
 * Draws one day tile of a month calendar that marks days with recorded sessions and lets the user
 * pick one. SetDate builds on the base date setup: it gathers that day's sessions, blanks tiles
 * outside the shown month and restores the selected or plain state. Hover swaps the date for a
 * session label or a count icon, and exit puts it back. A click selects the only session or asks
 * the owning calendar to offer a choice. SetBackground decides the resting colour, with today
 * taking priority over session colours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class IndividualStatsCalendarItem : CalendarV2Item
{
    [Header("Setup")]
    [SerializeField] private Image _background;
    [SerializeField] private Image _checkmark;
    [SerializeField] private TMP_Text _onlySessionText;
    [SerializeField] private IndividualStatsCalendar _individualStatsCalendar;

    [Header("Colors")]
    [SerializeField] private Color _outOfMonthDateTextColor;
    [SerializeField] private Color _noSessionsDateTextColor;
    [SerializeField] private Color _hasSessionsDateTextColor;

    [SerializeField] private Color _noSessionBackgroundColor;
    [SerializeField] private Color _normalBackgroundColor;
    [SerializeField] private Color _hoverBackgroundColor;
    [SerializeField] private Color _selectedBackgroundColor;
    [SerializeField] private Color _todayBackgroundColor;
    
    [Header("Session Icons Sprites")]
    [SerializeField] private Image _sessionsIcon;
    [SerializeField] private Sprite _sprite2Session;
    [SerializeField] private Sprite _sprite3Session;
    [SerializeField] private Sprite _sprite4Session;
    
    /// <summary>
    /// Deferred query over the shared session data, so each Count() or First() runs it again
    /// against the current list.
    /// </summary>
    public IEnumerable<SessionData> Sessions;
    bool _isHoveringSelected;

    public override void SetDate(DateTime date)
    {
        base.SetDate(date);

        // Days outside the displayed month are blanked and get an empty session list, so a click
        // on them does nothing.
        if (_calendar.monthOffsetDateTime.Month != date.Month)
        {
            Sessions = Enumerable.Empty<SessionData>();
            _background.gameObject.SetActive(false);
            _dateText.gameObject.SetActive(false);
            return;
        }

        Sessions = Singleton<DataManager>.Instance.SessionsData.Sessions
            .Where(e => e.DateRunLocal.DayOfYear == date.DayOfYear && e.DateRunLocal.Year == date.Year);

        _background.gameObject.SetActive(true);
        _dateText.gameObject.SetActive(Sessions.Count() > 0);

        _dateText.color = _hasSessionsDateTextColor;
        
        // select
        if (_individualStatsCalendar.SelectedDate.DayOfYear == date.DayOfYear
            && _individualStatsCalendar.SelectedDate.Year == date.Year)
        {
            SelectDate();
        }
        else
        {
            UnselectDate();
        }
        
        // Runs after the selection check, so even the selected tile starts with the today, normal
        // or no-session colour; the selected colour comes only on click or pointer exit.
        SetBackground();
    }

    public void OnPointerEnter()
    {
        // A selected tile hides its checkmark while hovered and remembers that, so OnPointerExit
        // can restore it.
        if (_checkmark.gameObject.activeSelf)
        {
            _isHoveringSelected = true;
            _checkmark.gameObject.SetActive(false);
        }
        
        var sessionsCount = Sessions.Count();
        
        if (sessionsCount > 0)
        {
            _background.color = _hoverBackgroundColor;

            if (sessionsCount == 1)
            {
                _dateText.gameObject.SetActive(false);
                // SessionNumber is shown plus one: 0 displays "S-1".
                _onlySessionText.text = "S-" + (Sessions.First().SessionNumber + 1);
                _onlySessionText.gameObject.SetActive(true);
            }
            else
            {
                _sessionsIcon.gameObject.SetActive(true);

                if (sessionsCount == 2)
                {
                    _sessionsIcon.sprite = _sprite2Session;
                }
                else if (sessionsCount == 3)
                {
                    _sessionsIcon.sprite = _sprite3Session;
                }
                else
                {
                    // Four or more sessions all share this icon.
                    _sessionsIcon.sprite = _sprite4Session;
                }
            }
        }
    }

    public void OnPointerExit()
    {
        // Either flag means the tile was selected, so the checkmark and selected colour come back
        // instead of the date.
        if (_isHoveringSelected || _checkmark.gameObject.activeSelf)
        {
            _dateText.gameObject.SetActive(false);
            _checkmark.gameObject.SetActive(true);

            _onlySessionText.gameObject.SetActive(false);
            _sessionsIcon.gameObject.SetActive(false);
            _background.color = _selectedBackgroundColor;
            _isHoveringSelected = false;
        }
        else
        {
            var sessionsCount = Sessions.Count();
            
            if (sessionsCount > 0)
            {
                SetBackground();

                if (sessionsCount == 1)
                {
                    _dateText.gameObject.SetActive(true);
                    _onlySessionText.gameObject.SetActive(false);
                }
                else
                {
                    _sessionsIcon.gameObject.SetActive(false);
                }
            }
        }
    }

    public void OnPointerClick()
    {
        var sessionsCount = Sessions.Count();
        
        // One session is selected straight away, several hand the choice to the calendar, and none
        // does nothing.
        if (sessionsCount == 1)
        {
            _background.color = _selectedBackgroundColor;
            
            SessionData selectedSession = Sessions.First();

            SelectDate();
            _individualStatsCalendar.Select(this, Date, selectedSession);
        }
        else if (sessionsCount > 1)
        {
            _individualStatsCalendar.ShowSessionSelect(this, Sessions);
        }
    }

    public void SelectDate()
    {
        _checkmark.gameObject.SetActive(true);
        _dateText.gameObject.SetActive(false);
        _onlySessionText.gameObject.SetActive(false);
    }

    public void UnselectDate()
    {
        SetBackground();
        _checkmark.gameObject.SetActive(false);
        _dateText.gameObject.SetActive(Sessions.Count() > 0);
    }
    
    void SetBackground()
    {
        // Today's colour wins over the session colours; both day of year and year are compared
        // against the local clock.
        if (Date.DayOfYear == DateTime.Now.DayOfYear) // TODAY
        {
            if (Date.Year == DateTime.Now.Year)
            {
                _background.color = _todayBackgroundColor;
                return;
            }
        }
        if (Sessions.Count() > 0)
        {
            _background.color = _normalBackgroundColor;
        }
        else
        {
            _background.color = _noSessionBackgroundColor;
        }
    }

    public void ShowTile(bool show)
    {
        _background.gameObject.SetActive(show);
    }
}
