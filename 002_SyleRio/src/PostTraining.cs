/*
 * Drives the post-session popup. Step 0 shows the training results. The following steps walk
 * through the post-session questionnaire items of each program phase, then those of the chosen
 * exercise. Moving past the last step submits everything. RenderStepNavigator sets _totalSteps,
 * and GetStepEAD maps a step number to its questionnaire item; SetStep, SetupButtons and
 * SaveStepInfo use both, and answers are stored per step in _stepAnswers. Init must come first,
 * since it stores the results data, prepares the recorded data, wires the buttons and opens step
 * 0. SaveEAD writes the phase answers and the optional comment, submits them, then either
 * refreshes the dashboard or offers a retry or a cached logout.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class PostTraining : TrainingPopup
{
    [Header("Setup"), SerializeField]
    private Button _detailedStatsButton;

    [SerializeField]
    private HoverStyling _detailedStatsButtonStyling;

    [SerializeField]
    private LayoutElement _buttonFill;

    [SerializeField]
    private GameObject _trainingResults;

    [SerializeField]
    private PopupHandleFailedSessionSubmit _failedSessionSubmitPopup;

    [SerializeField]
    private GameObject _loadingIcon;

    [Header("Comment"), SerializeField]
    private PopupComment _commentPopup;

    [SerializeField]
    private GameObject _commentSection;

    [SerializeField]
    private Button _commentButton;

    [SerializeField]
    private GameObject _commentAdd;

    [SerializeField]
    private GameObject _commentEdit;

    [SerializeField]
    private TMP_Text _commentPreview;

    /// <summary>
    /// Text returned by the comment popup. An empty or whitespace-only value counts as no comment,
    /// both for the add/edit toggle and when SaveEAD decides whether to save it.
    /// </summary>
    private string _sessionComment = "";

    private TrainingResultsData _trainingResultsData;

    /// <summary>
    /// Null until the first TrainingResults callback; afterwards it is passed back into
    /// TrainingResults whenever step 0 is rendered again.
    /// </summary>
    private PostSessionData _postSessionDataCache;

    /// <summary>
    /// Width the filler takes when it stands in for the hidden detailed-stats button. Init sets it
    /// to the larger of the next-page button's minimum and preferred widths.
    /// </summary>
    private float _buttonWidth;
    public void Init(TrainingResultsData data)
    {
        base.Init();
        _trainingResultsData = data;
        _canvasGroupTitle.alpha = 0f;
        _canvasGroupContent.alpha = 0f;
        _recordedDataManager.SaveOpenTraining(_dataManager.TrainingSceneType == TrainingSceneType.OpenTraining, _dataManager.ChosenDualTask);
        _recordedDataManager.FormatCapturedData();
        _buttonWidth = Math.Max(_nextPageButton.GetComponent<LayoutElement>().minWidth, _nextPageButton.GetComponent<LayoutElement>().preferredWidth);
        // Opening detailed stats first stores the current step's answers, then sets the dashboard
        // page to return to, and submits through SaveEAD.
        _detailedStatsButton.onClick.AddListener(delegate
        {
            SaveStepInfo(_currentStep);
            _dataManager.PreviousEnduserDashPage = EnduserDashboardPage.IndividualStats;
            SaveEAD();
        });
        _commentButton.onClick.AddListener(delegate
        {
            // The popup opens with the current comment and its callback replaces it. A blank
            // result shows the add control; anything else shows the edit control with a preview.
            _commentPopup.ShowPopup(_sessionComment, delegate (string comment)
            {
                _sessionComment = comment;
                if (string.IsNullOrWhiteSpace(_sessionComment))
                {
                    _commentAdd.SetActive(true);
                    _commentEdit.SetActive(false);
                }
                else
                {
                    _commentPreview.text = _sessionComment;
                    _commentAdd.SetActive(false);
                    _commentEdit.SetActive(true);
                }
            });
        });
        SetStep(0);
    }
    /// <summary>
    /// Jumps only when the current step's input passes IsEADInputValid: to the first unfinished
    /// step with mandatory questions, or to the last step when none remains.
    /// </summary>
    protected override void ClickSkipButton()
    {
        base.ClickSkipButton();
        if (IsEADInputValid())
        {
            int nextMandatoryStep = GetNextMandatoryStep();
            if (nextMandatoryStep != -1)
            {
                SetStep(nextMandatoryStep);
            }
            else
            {
                SetStep(_totalSteps - 1);
            }
        }
    }
    /// <summary>
    /// Scans steps 1 to _totalSteps - 2, skipping the current one, and returns the first whose item
    /// has mandatory questions and whose stored answer count differs from its question count, or -1
    /// if none. With _totalSteps = 5, steps 1, 2 and 3 are checked; step 0 and the last step are
    /// not.
    /// </summary>
    protected override int GetNextMandatoryStep()
    {
        int result = -1;
        for (int i = 1; i < _totalSteps - 1; i++)
        {
            if (i != _currentStep)
            {
                EADItem stepEAD = GetStepEAD(i);
                if (HasMandatoryQuestions(stepEAD) && _stepAnswers[i].Count != GetEADItemQuestionCount(stepEAD))
                {
                    return i;
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Does nothing when no question widgets exist, as on the results step. For a questionnaire
    /// step it stores each non-blank answer in that step's dictionary, keyed by the widget's
    /// Instance, replacing an earlier answer to the same question; blank answers add no entry.
    /// </summary>
    protected override void SaveStepInfo(int step)
    {
        if (_questionWidgets == null || _questionWidgets.Count <= 0)
        {
            return;
        }
        base.SaveStepInfo(step);
        if (step > 0 && step <= _totalSteps - 1)
        {
            for (int i = 0; i < _questionWidgets.Count; i++)
            {
                string answer = _questionWidgets[i].GetAnswer();
                if (!string.IsNullOrWhiteSpace(answer))
                {
                    _stepAnswers[step][_questionWidgets[i].Instance] = answer;
                }
            }
        }
    }
    /// <summary>
    /// Step 0 renders the results and steps 1 to _totalSteps - 1 render a questionnaire item. Any
    /// larger step submits through SaveEAD instead of rendering.
    /// </summary>
    protected override void SetStep(int step)
    {
        base.SetStep(step);
        bool flag = true;
        // A negative step only clamps _currentStep to 0; nothing is rendered.
        if (step < 0)
        {
            _currentStep = 0;
            return;
        }
        if (step == 0)
        {
            ResetItems();
            RenderTrainingResults();
            _headerText.text = "Post Session";
            // LoadPostStep is not called here; the TrainingResults callback calls it once
            // post-session data arrives.
            flag = false;
        }
        else if (step < _totalSteps)
        {
            ResetItems();
            EADItem stepEAD = GetStepEAD(step);
            _descriptionUI.text = stepEAD.Desc.GetCurrentLangText();
            RenderEADQuestionnaire(stepEAD);
            RenderHeaderTitle(stepEAD);
        }
        else
        {
            SaveEAD();
            flag = false;
        }
        if (flag)
        {
            LoadPostStep();
        }
    }
    /// <summary>
    /// Picks one of four layouts: results only (_totalSteps is 1), the results page ahead of a
    /// questionnaire, the last step, and any middle step. The detailed-stats button appears only on
    /// a final page, and only when the user package grants individual stats access, the end-user
    /// dashboard is in standard mode and the selected data has targets.
    /// </summary>
    protected override void SetupButtons(int step)
    {
        base.SetupButtons(step);
        int nextMandatoryStep = GetNextMandatoryStep();
        bool flag = _dataManager.GetDashboardMode(DashboardPage.Enduser) == DashboardMode.Mode.Standard;
        _skipButtonText.text = ((nextMandatoryStep == -1) ? "Skip to Submission" : "Skip Optional Questions");
        if (_totalSteps == 1)
        {
            _commentSection.SetActive(true);
            _skipButton.gameObject.SetActive(false);
            _nextPageArrowBtn.gameObject.SetActive(false);
            if (_dataManager.AllUserInfo.Data.UserPackage.IndividualStatsAccess && flag && _dataManager.CurrentSelectedData.iTargets > 0)
            {
                _detailedStatsButton.gameObject.SetActive(true);
                _buttonFill.gameObject.SetActive(false);
            }
            else
            {
                // Without the stats button, the filler takes a fixed width matching the next-page
                // button instead of stretching.
                _detailedStatsButton.gameObject.SetActive(false);
                _buttonFill.gameObject.SetActive(true);
                _buttonFill.flexibleWidth = 0f;
                _buttonFill.preferredWidth = _buttonWidth;
            }
            _nextPageButtonText.text = "Return to Dashboard";
        }
        else if (step == 0)
        {
            _commentSection.SetActive(true);
            // The skip button is hidden only when the very next step is mandatory and unfinished.
            // On step 0, a next mandatory step of 1 hides it, while 3 or -1 shows it.
            _skipButton.gameObject.SetActive(nextMandatoryStep > step + 1 || nextMandatoryStep == -1);
            _nextPageArrowBtn.gameObject.SetActive(true);
            _detailedStatsButton.gameObject.SetActive(false);
            _buttonFill.gameObject.SetActive(false);
            _nextPageButtonText.text = "Continue to the Questionnaire";
        }
        else if (step >= _totalSteps - 1)
        {
            _commentSection.SetActive(false);
            _skipButton.gameObject.SetActive(false);
            _nextPageArrowBtn.gameObject.SetActive(false);
            if (_dataManager.AllUserInfo.Data.UserPackage.IndividualStatsAccess && flag && _dataManager.CurrentSelectedData.iTargets > 0)
            {
                _detailedStatsButton.gameObject.SetActive(true);
                _buttonFill.gameObject.SetActive(true);
                // Here the filler stretches (flexible width 1) beside the stats button instead of
                // taking a fixed width.
                _buttonFill.flexibleWidth = 1f;
                _buttonFill.preferredWidth = 0f;
            }
            else
            {
                _detailedStatsButton.gameObject.SetActive(false);
                _buttonFill.gameObject.SetActive(false);
            }
            _nextPageButtonText.text = "Return to Dashboard";
        }
        else
        {
            _commentSection.SetActive(false);
            _skipButton.gameObject.SetActive(nextMandatoryStep > step + 1 || nextMandatoryStep == -1);
            _nextPageArrowBtn.gameObject.SetActive(true);
            _detailedStatsButton.gameObject.SetActive(false);
            _buttonFill.gameObject.SetActive(true);
            _buttonFill.flexibleWidth = 1f;
            _buttonFill.preferredWidth = 0f;
            _nextPageButtonText.text = "Next";
        }
    }
    /// <summary>
    /// Maps a step number to a post item by counting through the phases' Postitems in order, then
    /// the chosen exercise's. With phases of 2 and 3 items, step 1 gives index 0 of the first
    /// phase, and step 4 gives index 4 - 2 - 1 = 1 of the second. Returns an empty EADItem when the
    /// step lies past all phase items and the chosen exercise has no post items.
    /// </summary>
    protected override EADItem GetStepEAD(int step)
    {
        int num = 0;
        foreach (NextEADInfo programPhaseEAD in _dataManager.ProgramPhaseEADs)
        {
            if (programPhaseEAD.Data.Postitems != null)
            {
                int num2 = num;
                num += programPhaseEAD.Data.Postitems.Length;
                if (step <= num)
                {
                    return programPhaseEAD.Data.Postitems[step - num2 - 1];
                }
            }
        }
        if (_dataManager.ChosenExerciseEAD?.Postitems != null)
        {
            return _dataManager.ChosenExerciseEAD.Postitems[step - num - 1];
        }
        return new EADItem();
    }
    /// <summary>
    /// Counts one step for the results page. Only in the Training scene type does it add every
    /// phase post item and the chosen exercise's post items, so other scene types get a single
    /// step. The base class then draws the navigator.
    /// </summary>
    protected override void RenderStepNavigator()
    {
        ClearStepNavigator();
        _totalSteps = 0;
        _totalSteps++;
        if (Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.Training)
        {
            foreach (NextEADInfo programPhaseEAD in _dataManager.ProgramPhaseEADs)
            {
                if (programPhaseEAD.Data.Postitems != null)
                {
                    _totalSteps += programPhaseEAD.Data.Postitems.Length;
                }
            }
            if (_dataManager.ChosenExerciseEAD?.Postitems != null)
            {
                _totalSteps += _dataManager.ChosenExerciseEAD.Postitems.Length;
            }
        }
        base.RenderStepNavigator();
    }
    private void RenderTrainingResults()
    {
        _loadingIcon.SetActive(true);
        _descriptionUI.text = "";
        // The results prefab is created under the question container. Its callback hides the
        // loader, caches the post-session data and only then loads the step.
        GameObject obj = UnityEngine.Object.Instantiate(_trainingResults, _eadQuestionContainer);
        obj.GetComponent<TrainingResults>().Init(_trainingResultsData, _postSessionDataCache, delegate (PostSessionData postSessionData)
        {
            _loadingIcon.SetActive(false);
            _postSessionDataCache = postSessionData;
            LoadPostStep();
        });
    }
    public override void ReturnToDashboard()
    {
        base.ReturnToDashboard();
    }
    /// <summary>
    /// Locks the navigation and stats buttons and shows the loader while the submit is pending;
    /// they are unlocked again only if it fails.
    /// </summary>
    protected override void SaveEAD()
    {
        DateTime nextSessionTimestamp = DateTime.Now;
        string empty = "";
        int iTrialNumber = 0;
        string nteinstance = _dataManager.SelectedNTeInstance;
        _previousPageArrowBtn.interactable = false;
        _detailedStatsButton.interactable = false;
        _detailedStatsButtonStyling.IsDisabled = true;
        _nextPageButton.interactable = false;
        _nextPageButtonStyling.IsDisabled = true;
        _nextPageArrowBtn.interactable = false;
        _loadingIcon.SetActive(true);
        if (Singleton<DataManager>.Instance.TrainingSceneType == TrainingSceneType.Training)
        {
            // Answer sequence numbers continue across phases and match step numbers: with phases
            // of 2 and 3 items, the second phase's answers start at 3.
            int iSequenceStart = 1;
            foreach (NextEADInfo programPhaseEAD in _dataManager.ProgramPhaseEADs)
            {
                if (programPhaseEAD.Data.Postitems != null)
                {
                    _recordedDataManager.SaveEADResults(false, programPhaseEAD.Data.Instance, programPhaseEAD.Data.Title.GetCurrentLangText(), nextSessionTimestamp, empty, iTrialNumber, nteinstance, _dataManager.TrainingSceneType == TrainingSceneType.OpenTraining);
                    List<EADAnswer> formattedEADAnswers = GetFormattedEADAnswers(programPhaseEAD.Data.Postitems, iSequenceStart);
                    _recordedDataManager.SaveEADAnswers(formattedEADAnswers.ToArray());
                    iSequenceStart += programPhaseEAD.Data.Postitems.Length;
                }
            }
        }
        if (!string.IsNullOrWhiteSpace(_sessionComment))
        {
            _recordedDataManager.SaveSessionComment(_sessionComment);
        }
        // On success the weekly goal count rises by one. The streak grows only on the submit that
        // makes the count exactly equal to the total. Dashboard data is then reloaded, with
        // ReturnToDashboard as its callback.
        _recordedDataManager.SubmitRecordedData(delegate (bool isSuccessful)
        {
            if (isSuccessful)
            {
                UserInfo data = Singleton<DataManager>.Instance.AllUserInfo.Data;
                data.WeeklyGoalCurrent++;
                if (data.WeeklyGoalCurrent == data.WeeklyGoalTotal)
                {
                    data.WeeklyGoalStreak++;
                    data.WeeklyGoalStreakDate = DateTime.Today.ToStringAPI();
                }
                StartCoroutine(_dataManager.GetEnduserDashboardData(ReturnToDashboard));
            }
            else
            {
                // On failure the controls are unlocked and the failure popup offers two paths.
                // Retry runs this whole method again. Caching stores the session, then resets the
                // dashboard pages, clears admin data, logs out and opens the login scene at normal
                // time scale.
                _previousPageArrowBtn.interactable = true;
                _detailedStatsButton.interactable = true;
                _detailedStatsButtonStyling.IsDisabled = false;
                _nextPageButton.interactable = true;
                _nextPageButtonStyling.IsDisabled = false;
                _nextPageArrowBtn.interactable = true;
                _loadingIcon.SetActive(false);
                _failedSessionSubmitPopup.ResubmitSession = SaveEAD;
                _failedSessionSubmitPopup.CacheSession = delegate
                {
                    _recordedDataManager.CacheSession(delegate
                    {
                        Singleton<DataManager>.Instance.PreviousOrgDashPage = OrgDashboardPage.Home;
                        Singleton<DataManager>.Instance.PreviousEnduserDashPage = EnduserDashboardPage.Home;
                        Singleton<DataManager>.Instance.AdminUserAuthData = null;
                        Singleton<DataManager>.Instance.AdminUserInfo = null;
                        Singleton<DataManager>.Instance.Logout(false);
                        Time.timeScale = 1f;
                        SceneManager.LoadScene("LoginScene");
                    });
                };
                _failedSessionSubmitPopup.ShowPopup();
            }
        });
    }
}
