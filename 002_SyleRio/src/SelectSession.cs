/*
 * Drives a session picker dropdown that either shows the latest session or a session number the
 * user types, loads that session's stats through IndividualStats, and mirrors the choice in the
 * calendar and the dropdown label. Awake derives the upper bound from the last stored session.
 * Start loads the latest session unless a number was already chosen. Each selection path ends in
 * CloseDropdown, which rebuilds the label, input and button state from _selectedSession. Typing
 * only previews the matching calendar date; stats load on confirm or submit.
 */
using ChartAndGraph;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class SelectSession : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] IndividualStats _individualStats;
    [SerializeField] Button _dropdown;
    [SerializeField] GameObject _content;
    [SerializeField] RectTransform _dropdownArrow;
    [SerializeField] TMP_Text _dropdownText;
    [SerializeField] IndividualStatsCalendar _individualStatsCalendar;
    [SerializeField] GameObject _contentShadow;
    [SerializeField] Color _normalColor;
    [SerializeField] Color _highlightColor;

    [Header("Latest Session")]
    [SerializeField] TextMeshProUGUI _latestSessionPlaceholder;

    [Header("Choose Session")]
    [SerializeField] Button _chooseSessionButton;
    [SerializeField] TextMeshProUGUI _chooseSessionText;
    [SerializeField] Image _chooseSessionSelect;
    [SerializeField] TMP_InputField _chooseSessionInput;

    private bool _isShowingContent;
    /// <summary>
    /// 0 means latest-session mode; any other value is a 1-based session number chosen by the user.
    /// </summary>
    private int _selectedSession;
    /// <summary>
    /// Highest 1-based session number: one more than the last stored SessionNumber, or 0 when there
    /// are no sessions.
    /// </summary>
    private int _maxSession;
    /// <summary>
    /// Set by SelectSessionNumber, so a selection made before Start is not replaced by the latest
    /// session.
    /// </summary>
    private bool _hasLoadedOnce;

    void Awake()
    {
        _dropdown.onClick.AddListener(OnDropdownClick);
        _chooseSessionButton.onClick.AddListener(OnConfirmClick);
        _chooseSessionInput.onSelect.AddListener((value) =>
        {
            OnInputSelect();
        });
        _chooseSessionInput.onValueChanged.AddListener((value) =>
        {
            OnInputSelect();
        });
        _chooseSessionInput.onSubmit.AddListener((value) => 
        {
            OnConfirmClick();
        });
        if (Singleton<DataManager>.Instance.SessionsData.Sessions.Length == 0)
        {
            _maxSession = 0;
        }
        else
        {
            // Takes the last array entry rather than searching for a maximum. Stored numbers are
            // 0-based, so a last SessionNumber of 9 gives 10 and the placeholder reads "From 1 to
            // 10".
            _maxSession = Singleton<DataManager>.Instance.SessionsData.Sessions[Singleton<DataManager>.Instance.SessionsData.Sessions.Length - 1].SessionNumber + 1;
        }
        _latestSessionPlaceholder.text = string.Format("From 1 to {0}", _maxSession);
    }

    void Start()
    {
        if (!_hasLoadedOnce)
        {
            OnLatestSelect();
            _hasLoadedOnce = true;
        }
    }

    void OnDropdownClick()
    {
        // Show content
        if (_isShowingContent == false)
        {
            _isShowingContent = true;
            _content.SetActive(true);
            _dropdownArrow.localRotation = Quaternion.Euler(0f, 0f, 180f);
            _contentShadow.SetActive(true);
        }
        // Hide content
        else
        {
            CloseDropdown();
        }
    }

    public void OnLatestSelect()
    {
        _individualStatsCalendar.UnselectDate();
        _selectedSession = 0;
        _individualStats.GetSessionStats(_maxSession);
        CloseDropdown();
    }

    void OnInputSelect()
    {
        _chooseSessionButton.interactable = true;
        if (int.TryParse(_chooseSessionInput.text, out var sessionValue))
        {
            // Typed numbers are 1-based, so an input of 3 matches SessionNumber 2.
            var session = Singleton<DataManager>.Instance.SessionsData.Sessions.FirstOrDefault((e) => { return e.SessionNumber == sessionValue - 1; });
            if (session != null)
            {
                // Matches on the year and day of year of the session's local run date. When no
                // calendar cell matches, Select still receives the session, with a null item.
                var calendarDate = _individualStatsCalendar.Calendar.ItemList.FirstOrDefault(e => e.Date.DayOfYear == session.DateRunLocal.DayOfYear && e.Date.Year == session.DateRunLocal.Year);
                var item = calendarDate != null ? (IndividualStatsCalendarItem)calendarDate : null;
                _individualStatsCalendar.Select(item, session.DateRunLocal, session);
                if (item != null)
                {
                    item.SelectDate();
                }
            }
        }
    }

    void OnConfirmClick()
    {
        // If not a valid integer, do nothing
        if (!Int32.TryParse(_chooseSessionInput.text, out int value))
        {
            return;
        }

        SelectSessionNumber(value);
    }

    public void SelectSessionNumber(int sessionNumber)
    {
        _hasLoadedOnce = true;
        // Clamps into 1.._maxSession. With a maximum of 10, an input of 0 becomes 1 and 15 becomes
        // 10, so confirming never falls back to latest mode.
        _selectedSession = Mathf.Clamp(sessionNumber, 1, _maxSession);
        _individualStats.GetSessionStats(_selectedSession);
        CloseDropdown();
    }

    void CloseDropdown()
    {
        _isShowingContent = false;
        if (_selectedSession == 0)
        {
            // Assigning the text raises onValueChanged, which runs OnInputSelect and re-enables
            // the button, so disabling the button has to come after this line.
            _chooseSessionInput.text = "";
            _chooseSessionText.color = _normalColor;
            _chooseSessionButton.interactable = false;
            _dropdownText.text = string.Format("Showing last session (session # {0})", _maxSession); ;
        }
        else
        {
            // Writing the number back also runs OnInputSelect, which highlights that session's
            // calendar date.
            _chooseSessionInput.text = _selectedSession.ToString();
            _chooseSessionText.color = _highlightColor;
            _chooseSessionButton.interactable = true;
            _dropdownText.text = string.Format("Showing session # {0}", _selectedSession);
        }
        _dropdownArrow.localRotation = Quaternion.Euler(0f, 0f, 0f);
        _content.SetActive(false);
        _contentShadow.SetActive(false);
    }
}
