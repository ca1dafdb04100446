/*
 * Drives the weekly training goal panel. The user picks one of three goal sizes; the choice is
 * sent through DataEditManager and applied at once to the cached UserInfo. RefreshData then
 * redraws the highlighted option, the progress text, meter, description and icon, and the streak
 * state from that UserInfo. Start does nothing without goal-setting access. Once a goal total
 * exists, the main header replaces the initial one. A goal change that moves this week's progress
 * across the goal line also adjusts the streak count and date locally.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace SyleRio.WeeklyGoal
{
    public class WeeklyGoal : MonoBehaviour
    {
        [Header("Setup")]
        [SerializeField] private Toggle _toggle;
        [SerializeField] private GameObject _initialToggleArea;
        [SerializeField] private GameObject _mainToggleArea;
        [SerializeField] private Transform _toggleArrow;


        [Header("Select")]
        [SerializeField] private GameObject _initialGoalHeader;
        [SerializeField] private GameObject _mainGoalHeader;
        [SerializeField] private WeeklyGoalOption _optionDetermined;
        [SerializeField] private WeeklyGoalOption _optionSteady;
        [SerializeField] private WeeklyGoalOption _optionCasual;


        [Header("Progress")]
        [SerializeField] private Sprite[] _progressHeaderIconSprites;
        [SerializeField] private Image _progressHeaderIcon;
        [SerializeField] private TMP_Text _progressHeaderText;
        [SerializeField] private Image _progressMeter;
        [SerializeField] private TMP_Text _progressMeterText;
        [SerializeField] private TMP_Text _progressDescription;

        [Header("Streak")]
        [SerializeField] private TMP_Text _streakHeaderText;
        [SerializeField] private TMP_Text _streakText;
        [SerializeField] private TMP_Text _streakDescription;
        [SerializeField] private GameObject _streakFrozenHeader;
        [SerializeField] private GameObject _streakFrozenBody;

        private UserInfo _userInfo;


        private void Awake()
        {
            // The values 10, 6 and 3 fall into the ranges RefreshData uses, so the chosen option
            // becomes the highlighted one.
            _optionDetermined.Button.onClick.AddListener(delegate { SetGoalTotal(10); });
            _optionSteady.Button.onClick.AddListener(delegate { SetGoalTotal(6); });
            _optionCasual.Button.onClick.AddListener(delegate { SetGoalTotal(3); });
            // The toggle's bool argument is ignored; SetArrowRotation reads _toggle.isOn itself.
            _toggle.onValueChanged.AddListener(delegate { SetArrowRotation(); });
        }


        private void Start()
        {
            // Without goal-setting access, no user data is loaded and the panel keeps its initial
            // layout.
            if (!DataManager.Instance.AllUserInfo.Data.UserPackage.GoalSettingAccess) return;

            _userInfo = DataManager.Instance.AllUserInfo.Data;

            // A total of 0 means no goal has been chosen yet, so the initial header stays.
            if (_userInfo.WeeklyGoalTotal != 0)
            {
                ShowMainHeader();
                RefreshData();
            }
        }


        /// <summary>
        /// Choosing the current value only closes the toggle. Otherwise the server update starts as
        /// a coroutine, and local values change without waiting for it.
        /// </summary>
        private void SetGoalTotal(int newWeeklyGoalTotal)
        {
            if (newWeeklyGoalTotal != _userInfo.WeeklyGoalTotal)
            {
                StartCoroutine(DataEditManager.Instance.SetWeeklyGoalTotal(newWeeklyGoalTotal));
                // Checked before WeeklyGoalTotal is overwritten, so only the first goal ever
                // picked swaps the headers.
                if (_userInfo.WeeklyGoalTotal == 0) ShowMainHeader();

                int oldCurrentStreak = _userInfo.WeeklyGoalCurrent;
                int oldWeeklyGoalStreak = _userInfo.WeeklyGoalStreak;
                int oldTotal = _userInfo.WeeklyGoalTotal;

                _userInfo.WeeklyGoalTotal = newWeeklyGoalTotal;

                // The streak changes only when a previous goal existed and the change moves
                // current progress across the goal line.
                if (oldTotal > 0)
                {
                    // Goal lowered below progress already made. Example: current 5, old total 6,
                    // new total 3 gives 5 ≥ 3 and 5 < 6, so the streak rises by one and its date
                    // becomes today.
                    if (oldCurrentStreak >= newWeeklyGoalTotal && oldCurrentStreak < oldTotal)
                    {
                        _userInfo.WeeklyGoalStreak = oldWeeklyGoalStreak + 1;
                        _userInfo.WeeklyGoalStreakDate = DateTime.Today.ToStringAPI();
                    }
                    else if (oldCurrentStreak < newWeeklyGoalTotal && oldCurrentStreak >= oldTotal)
                    {
                        _userInfo.WeeklyGoalStreak = oldWeeklyGoalStreak - 1;
                        if (oldWeeklyGoalStreak > 0)
                        {
                            // Dates the streak one day before StartOfWeek(Monday) of today when a
                            // streak existed; otherwise the date is cleared.
                            _userInfo.WeeklyGoalStreakDate = DateTime.Today.StartOfWeek(DayOfWeek.Monday).AddDays(-1.0).ToStringAPI();
                        }
                        else
                        {
                            _userInfo.WeeklyGoalStreakDate = "";
                        }
                    }
                }

                RefreshData();
            }

            // Closes the option list whether or not the value changed.
            _toggle.isOn = false;
        }


        /// <summary>
        /// Rebuilds every display from _userInfo. Totals 1–5 highlight casual, 6–9 steady and 10 or
        /// more determined; a total of 0 highlights none.
        /// </summary>
        private void RefreshData()
        {
            _optionCasual.SetActive(false);
            _optionSteady.SetActive(false);
            _optionDetermined.SetActive(false);

            if (_userInfo.WeeklyGoalTotal >= 1 && _userInfo.WeeklyGoalTotal < 6)
                _optionCasual.SetActive(true);
            else if (_userInfo.WeeklyGoalTotal >= 6 && _userInfo.WeeklyGoalTotal < 10)
                _optionSteady.SetActive(true);
            else if (_userInfo.WeeklyGoalTotal >= 10)
                _optionDetermined.SetActive(true);

            string progressString = $"<color=#3266B7>{_userInfo.WeeklyGoalCurrent}</color> / {_userInfo.WeeklyGoalTotal}";
            _progressHeaderText.text = progressString;
            _progressMeterText.text = progressString;
            // The meter fill is progress over goal: 4 of 6 fills about 0.67.
            _progressMeter.fillAmount = (float) _userInfo.WeeklyGoalCurrent / _userInfo.WeeklyGoalTotal;

            // With a total of 6: 0 prompts to start, 1–3 says great start, 4–5 says nearly there,
            // and 6 or more says achieved.
            if (_userInfo.WeeklyGoalCurrent == 0)
                _progressDescription.text = "Get started on your weekly training goal!";
            else if (_userInfo.WeeklyGoalCurrent < _userInfo.WeeklyGoalTotal - 2)
                _progressDescription.text =
                    "Great start!\nKeep training to stay on track and meet this week's goal!";
            else if (_userInfo.WeeklyGoalCurrent < _userInfo.WeeklyGoalTotal)
                _progressDescription.text = "Keep at it!\nYou are nearly at your training goal!";
            else _progressDescription.text = "Great work!\nYou have achieved your weekly goal!";

            // Expects at least three sprites: not started, in progress and achieved.
            if (_userInfo.WeeklyGoalCurrent == 0) _progressHeaderIcon.sprite = _progressHeaderIconSprites[0];
            else if (_userInfo.WeeklyGoalCurrent < _userInfo.WeeklyGoalTotal)
                _progressHeaderIcon.sprite = _progressHeaderIconSprites[1];
            else _progressHeaderIcon.sprite = _progressHeaderIconSprites[2];


            // The streak shows as frozen when it is above 0, this week's goal is not yet met, and
            // the last completion is earlier than the StartOfWeek(Monday) of the date seven days
            // back.
            DateTime lastCompletion = _userInfo.WeeklyGoalStreakDate.ToDateTimeAPI();
            DateTime startOfLastWeek =DateTime.Today.AddDays(-7.0).StartOfWeek(DayOfWeek.Monday);
            bool isStreakFrozen = _userInfo.WeeklyGoalStreak > 0 &&
                                  _userInfo.WeeklyGoalCurrent < _userInfo.WeeklyGoalTotal &&
                                  DateTime.Compare(lastCompletion, startOfLastWeek) < 0;
            


            string streakString = _userInfo.WeeklyGoalStreak.ToString();
            _streakHeaderText.text = streakString;
            _streakText.text = streakString;
            _streakFrozenHeader.SetActive(isStreakFrozen);
            _streakFrozenBody.SetActive(isStreakFrozen);

            // Frozen takes priority over the streak-length messages, which cover 0, 1, 2–4 and 5
            // or more.
            if (isStreakFrozen)
                _streakDescription.text =
                    "Your weekly streak is frozen. Achieve your training goal this week to keep it going!";
            else if (_userInfo.WeeklyGoalStreak == 0)
                _streakDescription.text =
                    "Achieving cognitive benefits requires a consistent training routine. Get started by achieving your weekly goal!";
            else if (_userInfo.WeeklyGoalStreak == 1)
                _streakDescription.text = "Congratulations, you are off to a great start! Keep it up!";
            else if (_userInfo.WeeklyGoalStreak <= 4)
                _streakDescription.text =
                    "Well done on consistently achieving your training goal! Keep pushing yourself!";
            else
                _streakDescription.text =
                    "You are a cognitive superstar! Keep training to maximize improvements and maintain the gains you have already achieved!";
        }

        private void ShowMainHeader()
        {
            _initialGoalHeader.SetActive(false);
            _initialToggleArea.SetActive(false);
            _mainGoalHeader.SetActive(true);
            _mainToggleArea.SetActive(true);
        }


        /// <summary>
        /// Points the arrow at -90° while the list is open and at 90° while it is closed.
        /// </summary>
        private void SetArrowRotation()
        {
            _toggleArrow.localRotation =
                _toggle.isOn ? Quaternion.Euler(0f, 0f, -90f) : Quaternion.Euler(0f, 0f, 90f);
        }
    }
}
