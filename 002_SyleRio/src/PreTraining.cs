/*
 * Drives the pre-training popup that stands between the user and the exercise. Start builds the
 * exercise list from the first session group's aNTe array. A non-guided assessment then starts the
 * first exercise at once; otherwise the stepper opens at step 0. SetStep maps each index to a
 * guided-program question page (only when the offset is 4), the exercise selection page, or a
 * non-"DT" pre-item of the program-phase EADs followed by the chosen exercise's EAD. SaveStepInfo
 * collects answers per step in _stepAnswers, GetNextMandatoryStep decides where Skip lands, and
 * when the steps run out SaveEAD writes the results before StartExercise runs. Items of type "DT"
 * are left out of the step count and instead feed the dual-task radio group, whose choice waits in
 * the _dualTask fields until SaveEAD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SyleRio.Onboarding;

/// <summary>
/// Used with the Training Scene. This is a popup that demos exercises to the user leading up to training. This popup prevents the user from continuing to training until all required steps are completed. Basically, making the user go through a EAD survey. 
/// </summary>
public class PreTraining : TrainingPopup
{
    [Header("Setup")]
    [SerializeField] private GameObject _exercise;
    /// <summary>
    /// Confirmation popup that ReturnToDashboard shows before leaving.
    /// </summary>
    [SerializeField] private PopupConfirm _popupConfirm;
    [SerializeField] protected GameObject _preTrainingExerciseSelect;
    [SerializeField] protected GameObject _preTrainingAdaptiveQuestionnairePurpose;
    [SerializeField] protected GameObject _preTrainingAdaptiveQuestionnaireBirthYear;
    [SerializeField] protected GameObject _preTrainingAdaptiveQuestionnaireGender;
    [SerializeField] protected GameObject _preTrainingAdaptiveQuestionnaireCognition;

    /// <summary>
    /// Dual-task choice from the exercise page: the first DT item's sub-item instance, the selected
    /// radio index (0 is the leading None entry) and the chosen answer text. SaveEAD adds these as
    /// an extra answer, and the index is passed back to preselect the same entry on re-render.
    /// </summary>
    private string _dualTaskInstance;
    private int _dualTaskSequence;
    private string _dualTaskAnswer;

    /// <summary>
    /// Number of guided-program question pages placed before the exercise page. It is 0 normally
    /// and 4 for guided assessments, so the exercise page moves to step 4 and every later index
    /// shifts by 4.
    /// </summary>
    private int _guidedProgramQuestionnaireStepOffset = 0;
    private string _nteAnswerKey = "NTe";

    /// <summary>
    /// Built in Start in the same order as aNTe, so a radio index here is also a valid aNTe index
    /// for SelectExercise.
    /// </summary>
    public List<PreTrainingNTeItem> ExercisesAvailableList;

    private void Start()
    {
        Init();

        // Generate UUID for the session
        _dataManager.CurrentSessionID = Guid.NewGuid().ToString();

        // Let's assemble the list of exercises to present
        ExercisesAvailableList = new List<PreTrainingNTeItem>();
        // A null aNTe leaves the list empty; CurrentSessionGroup must hold at least one group, or
        // the [0] indexer throws.
        if (_dataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe != null)
        {
            for (int i = 0; i < _dataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe.Length; i++)
            {
                var item = _dataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe[i];

                // Targets and duration come from the data manager for each item; the speed output
                // is not kept.
                _dataManager.GetNTeTargetDurationSpeed(item, out int targets, out float duration, out float speed);
                ExercisesAvailableList.Add(new PreTrainingNTeItem(item.Instance, item.sTitle, item.sLDesc, item.vurl, targets, duration));
            }
        }

        // Check if we have a guided program and show pre questionnaire
        if (_dataManager.NextSessionInfo.Data.CurrentProgramInfo.IsAssessment && _dataManager.NextSessionInfo.Data.CurrentProgramInfo.IsGuidedProgram)
        {
            // Guided assessments get four questionnaire pages ahead of the exercise page and a new
            // UserInfo record for those pages to fill.
            _guidedProgramQuestionnaireStepOffset = 4;
            _recordedDataManager.UserInfo = new RecordedDataManager.UserInfoData();
        }
        // Run induction sequence if this is an induction
        else if (_dataManager.NextSessionInfo.Data.CurrentProgramInfo.IsAssessment)
        {
            // Non-guided assessments show no stepper: the first exercise is selected and started
            // at once, and returning here also skips the dual-task check below.
            SelectExercise(0);
            StartExercise();
            return;
        }

        // Pre-training stepper
        SetStep(0);

        // Show dual-task onboarding
        bool showDualTask = false;

        // showDualTask becomes true if any program-phase EAD or the chosen exercise EAD has a "dt"
        // pre-item; the helper only ever sets it and never clears it.
        foreach (NextEADInfo e in _dataManager.ProgramPhaseEADs)
        {
            if (e.Data.Preitems != null)
            {
                eadHasDualTask(e.Data, ref showDualTask);
            }
        }
        eadHasDualTask(_dataManager.ChosenExerciseEAD, ref showDualTask);
        if (showDualTask)
        {
            // Fires the start-session event sequence with mode dualtask, at most once per Start.
            EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.StartSession) { Parameters = new Dictionary<string, object> { {"mode", "dualtask"} } });
        }
    }

    protected override void ClickSkipButton()
    {
        base.ClickSkipButton();

        // Invalid input on the current page blocks skipping entirely.
        if (!IsEADInputValid())
        {
            return;
        }

        // Example: if step 3 is the first page with unanswered mandatory questions, Skip from step
        // 1 jumps to 3; with none left, the answers are saved and training starts.
        int nextMandatoryStep = GetNextMandatoryStep();

        // If this is the last step, start the training
        if (nextMandatoryStep == -1)
        {
            SaveEAD();
            StartExercise();
            return;
        }

        SetStep(nextMandatoryStep);
    }

    protected override int GetNextMandatoryStep()
    {
        int next = -1;

        // Scans from step 1 upward, ignoring step 0 and the current page. It returns the first
        // page that has mandatory questions and whose stored answer count differs from its
        // question count; otherwise it returns -1. The count works because SaveStepInfo keys
        // answers by widget Instance, giving one entry per answered question.
        for (int i = 1; i < _totalSteps; i++)
        {
            if (i != _currentStep)
            {
                var stepEAD = GetStepEAD(i);
                // Check if this page has one or more mandatory question and if all mandatory question are answered
                if (HasMandatoryQuestions(stepEAD) && _stepAnswers[i].Count != GetEADItemQuestionCount(stepEAD))
                {
                    return i;
                }
            }
        }

        return next;
    }

    protected override void SaveStepInfo(int step)
    {
        // Pages without question widgets, such as exercise selection or the guided pages, record
        // nothing, and the base save is skipped as well.
        if (_questionWidgets == null || _questionWidgets.Count <= 0)
        {
            return;
        }

        base.SaveStepInfo(step);

        if (step >= 0 && step < _totalSteps)
        {
            for (int j = 0; j < _questionWidgets.Count; j++)
            {
                string answer = _questionWidgets[j].GetAnswer();
                // Blank answers are not written, so clearing a field leaves any earlier answer for
                // that instance in the dictionary.
                if (!string.IsNullOrWhiteSpace(answer))
                {
                    _stepAnswers[step][_questionWidgets[j].Instance] = answer;
                }
            }
        }
    }

    protected override void SetStep(int step)
    {
        base.SetStep(step);

        // Example with offset 4 and _totalSteps 6: steps 0-3 are guided questions, 4 is exercise
        // selection, 5-9 are EAD pages and 10 starts the exercise. loadPostStep is cleared only on
        // that last branch because the popup is closing.
        bool loadPostStep = true;
        // Welcome page, previous step and go back to dashboard
        if (step < 0) 
        {
            // ReturnToDashboard only opens a confirmation, so the index is pinned to 0 in case the
            // user stays.
            ReturnToDashboard();
            _currentStep = 0;
        }
        // Guided program questionnaire steps
        else if (step < _guidedProgramQuestionnaireStepOffset)
        {
            ResetItems();
            RenderGuidedProgramQuestionnaire(step);
            _headerText.text = "Tell Us About Yourself";
        }
        // Exercise selection step
        else if (step == _guidedProgramQuestionnaireStepOffset)
        {
            // If this is an induction, skip exercise selection!
            if (_dataManager.NextSessionInfo.Data.CurrentProgramInfo.IsAssessment)
            {
                // Assessments leave here before LoadPostStep runs.
                SelectExercise(0);
                StartExercise();
                return;
            }

            ResetItems();
            // Pre-Training exercise selection step
            RenderExercises();
            _headerText.text = "Your Exercise";
        }
        // EAD questionnaire steps
        else if (step < _totalSteps + _guidedProgramQuestionnaireStepOffset)
        {
            ResetItems();
            // Only items of type "QA" get question widgets; other types show just their
            // description and header.
            EADItem stepEAD = GetStepEAD(step);
            _descriptionUI.text = stepEAD.Desc.GetCurrentLangText();
            // Questionnaire rendering
            if (stepEAD.Type == "QA")
            {
                RenderEADQuestionnaire(stepEAD);
            }

            RenderHeaderTitle(stepEAD);
        }
        // No more steps, start the exercise
        else
        {
            SaveEAD();
            StartExercise();
            loadPostStep = false;
        }

        if (loadPostStep)
        {
            LoadPostStep();
        }
    }

    protected override void SetupButtons(int step)
    {
        base.SetupButtons(step);

        // Skip is shown only when there is more than one step, the page is not the last, and Skip
        // would move further than Next: the next mandatory step lies beyond step + 1, or none
        // remains. Example: on step 2 with mandatory step 3 next, Skip stays hidden because Next
        // reaches step 3 anyway.
        int nextMandatoryStep = GetNextMandatoryStep();

        // Show skip button when there's stuff to skip and we're not on the last page!
        _skipButton.gameObject.SetActive(_totalSteps > 1 && step < _totalSteps - 1 && (nextMandatoryStep > (step + 1) || nextMandatoryStep == -1));
        // The label tells whether Skip ends the questionnaire (-1) or only jumps to the next
        // mandatory page.
        _skipButtonText.text = nextMandatoryStep == -1 ? "Skip to Exercise" : "Skip Optional Questions";

        // Next page button setup
        if (step == _totalSteps + _guidedProgramQuestionnaireStepOffset - 1 || _totalSteps + _guidedProgramQuestionnaireStepOffset == 1)
        {
            // On the last index (_totalSteps + offset - 1), or when the popup has one step
            // overall, Next becomes Start and the arrow is hidden.
            _nextPageButtonText.text = "Start";
            _nextPageArrowBtn.gameObject.SetActive(false);
        }
        else
        {
            // First step will be Pre-Training Exercise, and nothing more
            if (step == 0 && _guidedProgramQuestionnaireStepOffset == 0)
            {
                _nextPageButtonText.text = "Continue to the Questionnaire";
            }
            else
            {
                _nextPageButtonText.text = "Next";
            }

            _nextPageArrowBtn.gameObject.SetActive(true);
        }

        // The back arrow appears from the second step on, and only when more than one step exists;
        // the spacer follows Skip's visibility.
        _previousPageArrowBtn.gameObject.SetActive(_currentStep > 0 && _totalSteps + _guidedProgramQuestionnaireStepOffset > 1);
        _buttonSpacing.SetActive(_skipButton.gameObject.activeInHierarchy);
    }

    protected override EADItem GetStepEAD(int step)
    {
        // Steps are 1-based into the combined non-DT pre-items: the phase EADs in ProgramPhaseEADs
        // order, then the chosen exercise EAD. Example: phases with 2 and 3 such items give steps
        // 1-2 to the first and 3-5 to the second (3 - 2 - 1 = element 0), and step 6 maps to
        // element 0 of the exercise EAD. Step 0 would index -1.
        int headerCount = 0;
        foreach (NextEADInfo e in _dataManager.ProgramPhaseEADs)
        {
            if (e.Data.Preitems != null)
            {
                int begin = headerCount;
                headerCount += e.Data.Preitems.Where(item => item.Type != "DT").Count();
                if (step <= headerCount)
                {
                    return e.Data.Preitems.Where(item => item.Type != "DT").ElementAt(step - begin - 1);
                }
            }
        }

        if (_dataManager.ChosenExerciseEAD?.Preitems != null)
        {
            return _dataManager.ChosenExerciseEAD.Preitems.Where(e => e.Type != "DT").ElementAt(step - headerCount - 1);
        }

        // When no EAD matches, a blank EADItem is returned instead of null.
        return new EADItem();
    }

    protected override void RenderStepNavigator()
    {
        ClearStepNavigator();

        // The count is rebuilt from zero, so SelectExercise can call this again after
        // ChosenExerciseEAD changes. It holds one exercise page (when aNTe exists and this is not
        // an assessment) plus each non-DT pre-item, but not the guided offset.
        _totalSteps = 0;

        // Add for the pre-training exercise selection step, only if we need to present exercises
        // to select from. Do not add for inductions!
        if (_dataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe != null && !_dataManager.NextSessionInfo.Data.CurrentProgramInfo.IsAssessment)
        {
            _totalSteps++;
        }

        foreach (NextEADInfo e in _dataManager.ProgramPhaseEADs)
        {
            if (e.Data.Preitems != null)
            {
                _totalSteps += e.Data.Preitems.Where(item => item.Type != "DT").Count();
            }
        }

        if (_dataManager.ChosenExerciseEAD?.Preitems != null) 
        {
            _totalSteps += _dataManager.ChosenExerciseEAD.Preitems.Where(e => e.Type != "DT").Count();
        }

        base.RenderStepNavigator();
    }

    /// <summary>
    /// Closes the popup and starts the NTe scene.
    /// </summary>
    private void StartExercise()
    {
        _exercise.gameObject.SetActive(true);
        ClosePopup();
    }

    /// <summary>
    /// Given a step ID, renders the respective guided program questionnaire
    /// </summary>
    private void RenderGuidedProgramQuestionnaire(int step)
    {
        // Render question display information
        if (step == 0)
        {
            // Each of steps 0-3 instantiates its own prefab under the question container. A value
            // already recorded in this session's UserInfo wins over the stored AllUserInfo value,
            // so going back keeps what was entered; any other step renders nothing.
            GameObject go = Instantiate(_preTrainingAdaptiveQuestionnairePurpose, _eadQuestionContainer);
            PreTrainingGuidedQuestionnaire eadQuestionnaire = go.GetComponent<PreTrainingGuidedQuestionnaire>();
            // If we've already recorded anything, use it
            if (!string.IsNullOrWhiteSpace(_recordedDataManager.UserInfo.Purpose)) {
                eadQuestionnaire.SetValue(_recordedDataManager.UserInfo.Purpose, _recordedDataManager);
            }
            else
            {
                eadQuestionnaire.SetValue(_dataManager.AllUserInfo.Data.Purpose, _recordedDataManager);
            }
        }
        else if (step == 1)
        {
            GameObject go = Instantiate(_preTrainingAdaptiveQuestionnaireBirthYear, _eadQuestionContainer);
            PreTrainingGuidedQuestionnaire eadQuestionnaire = go.GetComponent<PreTrainingGuidedQuestionnaire>();
            // If we've already recorded anything, use it
            if (!string.IsNullOrWhiteSpace(_recordedDataManager.UserInfo.DOB))
            {
                eadQuestionnaire.SetValue(_recordedDataManager.UserInfo.DOB, _recordedDataManager);
            }
            else
            {
                eadQuestionnaire.SetValue(_dataManager.AllUserInfo.Data.DOB, _recordedDataManager);
            }
        }
        else if (step == 2)
        {
            GameObject go = Instantiate(_preTrainingAdaptiveQuestionnaireGender, _eadQuestionContainer);
            PreTrainingGuidedQuestionnaire eadQuestionnaire = go.GetComponent<PreTrainingGuidedQuestionnaire>();
            // If we've already recorded anything, use it
            if (!string.IsNullOrWhiteSpace(_recordedDataManager.UserInfo.Gender))
            {
                eadQuestionnaire.SetValue(_recordedDataManager.UserInfo.Gender, _recordedDataManager);
            }
            else
            {
                eadQuestionnaire.SetValue(_dataManager.AllUserInfo.Data.Gender, _recordedDataManager);
            }
        }
        else if (step == 3)
        {
            GameObject go = Instantiate(_preTrainingAdaptiveQuestionnaireCognition, _eadQuestionContainer);
            PreTrainingGuidedQuestionnaire eadQuestionnaire = go.GetComponent<PreTrainingGuidedQuestionnaire>();
            // If we've already recorded anything, use it
            if (!string.IsNullOrWhiteSpace(_recordedDataManager.UserInfo.Cognition))
            {
                eadQuestionnaire.SetValue(_recordedDataManager.UserInfo.Cognition, _recordedDataManager);
            }
            else
            {
                eadQuestionnaire.SetValue(_dataManager.AllUserInfo.Data.Cognition, _recordedDataManager);
            }
        }
    }

    /// <summary>
    /// Renders the exercises options and the exercise selection radio button group.
    /// </summary>
    private void RenderExercises()
    {
        _descriptionUI.text = "";

        // Set up the next page button deactivaion/activation according to whether an exercise has been selected
        if (_dataManager.SelectedNTeInstance == null)
        {
            // With no exercise chosen, Skip and Next start disabled until the radio callback
            // selects one.
            _skipButton.interactable = false;
            _nextPageButton.interactable = false;
            _nextPageButtonStyling.IsDisabled = true;
            _nextPageArrowBtn.interactable = false;
        }
        // The dual-task source is the first "DT" pre-item across the program-phase EADs; if there
        // is none, the callback below looks in the chosen exercise's EAD instead.
        EADItem dualTaskEAD = null;
        foreach (NextEADInfo e in _dataManager.ProgramPhaseEADs)
        {
            if (e.Data.Preitems != null)
            {
                dualTaskEAD = e.Data.Preitems.FirstOrDefault(item => item.Type == "DT");
                if (dualTaskEAD != null) 
                {
                    break; 
                }
            }
        }

        // Select first exercise by default
        if (_dataManager.SelectedNTeInstance == null || !ExercisesAvailableList.Any(x => x.Instance == _dataManager.SelectedNTeInstance))
        {
            // A missing or stale selection falls back to the first exercise, or to null when the
            // list is empty.
            _dataManager.SelectedNTeInstance = ExercisesAvailableList.Count > 0 ? ExercisesAvailableList[0].Instance : null;
        }
        GameObject go = Instantiate(_preTrainingExerciseSelect, _eadQuestionContainer);
        PreTrainingExerciseSelect eadSelectRadioGroup = go.GetComponent<PreTrainingExerciseSelect>();
        // Init invokes this callback straight away for a single exercise, and through the
        // preselected toggle when there are several. SelectExercise therefore runs during
        // rendering and re-enables the buttons.
        eadSelectRadioGroup.Init(ExercisesAvailableList, _dataManager.SelectedNTeInstance, dualTaskEAD, (int itemID, bool isOn) =>
        {
            if (isOn)
            {
                // itemID is an index into ExercisesAvailableList, which follows aNTe order.
                SelectExercise(itemID);
                if (dualTaskEAD == null)
                {
                    if (_dataManager.ChosenExerciseEAD?.Preitems != null)
                    {
                        dualTaskEAD = Array.Find(_dataManager.ChosenExerciseEAD.Preitems, e => e.Type == "DT");
                    }
                }
                // The dual-task group lists the answer template items of the first DT item's first
                // sub-item. Its callback records the instance, index and answer text, and
                // _dualTaskSequence preselects the previous choice.
                eadSelectRadioGroup.PopulateDualTaskItems(dualTaskEAD == null ? null : dualTaskEAD.Items[0].Items[0].AnswerTemplateKey.Items, (int idx) =>
                {
                    _dualTaskInstance = dualTaskEAD == null ? null : dualTaskEAD.Items[0].Items[0].Instance;
                    _dualTaskSequence = idx;
                    // Index 0 is the None entry that PopulateDualTaskItems prepends, so radio
                    // index i maps to template item i - 1, and None stores an empty answer.
                    _dualTaskAnswer = idx == 0 ? "" : dualTaskEAD.Items[0].Items[0].AnswerTemplateKey.Items[idx - 1].Text.GetCurrentLangText();
                }, _dualTaskSequence);
            }
            else
            {
                // Deselecting hides the dual-task column, clears SelectedNTeInstance and disables
                // navigation until another exercise is picked.
                eadSelectRadioGroup.PopulateDualTaskItems(null, null, 0);
                _nextPageButton.interactable = false;
                _nextPageButtonStyling.IsDisabled = true;
                _nextPageArrowBtn.interactable = false;
                _skipButton.interactable = false;
                _dataManager.SelectedNTeInstance = null;
            }
        });
    }

    private void SelectExercise(int itemID)
    {
        // Indexes at or past the end of aNTe log a warning and change nothing.
        if (itemID >= _dataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe.Length)
        {
            Debug.LogWarning("Trying to access non-existant NTe.");
            return;
        }

        NTe optionChosen = _dataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe[itemID];

        // An exercise without an EAD id clears ChosenExerciseEAD; otherwise that EAD is looked up
        // in ExerciseEADs by the id.
        if (string.IsNullOrWhiteSpace(optionChosen.sEADId))
        {
            _dataManager.ChosenExerciseEAD = null;
        }
        else
        {
            _dataManager.ChosenExerciseEAD = _dataManager.ExerciseEADs[optionChosen.sEADId].Data;
        }

        // The step count depends on ChosenExerciseEAD, so the navigator is rebuilt after that
        // field changes and before navigation is re-enabled.
        RenderStepNavigator();

        _dataManager.SetUpcomingExercise(optionChosen);
        _nextPageButton.interactable = true;
        _nextPageButtonStyling.IsDisabled = false;
        _nextPageArrowBtn.interactable = true;
        _skipButton.interactable = true;
    }

    /// <summary>
    /// Show popup to confirm return to dashboard. AKA: Back button.
    /// </summary>
    public override void ReturnToDashboard()
    {
        _popupConfirm.ShowPopup(
            "Are you sure you want to cancel? Your answers will not be saved.",
            WarningColor.Yellow,
            "YES",
            "No",
            false,
            true,
            null,
            true);

        // Define events on popup
        _popupConfirm.OnContinue.RemoveAllListeners();
        // Clearing listeners first keeps a single handler however often Back is pressed; the base
        // return runs only through OnContinue.
        _popupConfirm.OnContinue.AddListener(() => {
            base.ReturnToDashboard();
        });
    }

    protected override void SaveEAD()
    {
        // One timestamp, NTe instance and open-training flag are shared by every record written
        // here.
        DateTime time = DateTime.Now;
        string errorLog = "";
        int errorCode = 0;
        string nTeInstance = _dataManager.SelectedNTeInstance;
        // Starting offset passed to GetFormattedEADAnswers for each EAD. It begins at 1 and grows
        // by each EAD's full pre-item count, DT items included, so phases with 3 and 4 pre-items
        // get 1 and 4.
        int nextAdIndex = 1;
        foreach (NextEADInfo e in _dataManager.ProgramPhaseEADs)
        {
            if (e.Data.Preitems != null)
            {
                _recordedDataManager.SaveEADResults(false, e.Data.Instance, e.Data.Title.GetCurrentLangText(), time, errorLog, errorCode, nTeInstance, _dataManager.TrainingSceneType == TrainingSceneType.OpenTraining);
                List<EADAnswer> eadAnswers = GetFormattedEADAnswers(e.Data.Preitems, nextAdIndex);
                // The dual-task answer is appended only to an EAD that contains a DT item.
                AddDualTaskAnswer(e.Data.Preitems, ref eadAnswers);
                _recordedDataManager.SaveEADAnswers(eadAnswers.ToArray());
                nextAdIndex += e.Data.Preitems.Length;
            }
        }

        if (_dataManager.ChosenExerciseEAD?.Instance != null)
        {
            // The chosen exercise EAD gets a result record (first argument true), but no answers
            // are saved for it here.
            _recordedDataManager.SaveEADResults(true, _dataManager.ChosenExerciseEAD.Instance, _dataManager.ChosenExerciseEAD.Title.GetCurrentLangText(), time, errorLog, errorCode, nTeInstance, _dataManager.TrainingSceneType == TrainingSceneType.OpenTraining);
        }
    }

    private void AddDualTaskAnswer(EADItem[] ead, ref List<EADAnswer> answers)
    {
        // Adds the stored dual-task answer, and sets ChosenDualTask's Instance from the answer
        // text, which is empty when None was chosen.
        if (ead?.FirstOrDefault(e => e.Type == "DT") != null)
        {
            answers.Add(new EADAnswer { Instance = _dualTaskInstance, Answer = _dualTaskAnswer.ToString() });
            _dataManager.ChosenDualTask = new DualTask { Instance = _dualTaskAnswer.ToString() };
        }
    }

    private void eadHasDualTask(EAD eadInfo, ref bool hasDualTask)
    {
        if (eadInfo != null && eadInfo.Preitems != null && eadInfo.Preitems.Length > 0)
        {
            for (int i = 0; i < eadInfo.Preitems.Length; i++)
            {
                // Type is compared in lower case, so "DT" and "dt" both count.
                if (eadInfo.Preitems[i].Type.ToLower() == "dt")
                {
                    hasDualTask = true;
                }
            }
        }
    }

    /// <summary>
    /// Display data for one exercise option: Instance is matched against SelectedNTeInstance, and
    /// Targets and Seconds fill the info circles in PreTrainingExerciseSelect.
    /// </summary>
    public class PreTrainingNTeItem
    {
        public string Instance;
        public string Name;
        public string Description;
        public string MediaURL;
        public int Targets;
        public float Seconds;

        public PreTrainingNTeItem(string instance, string name, string description, string medialUrl = "", int targets = 0, float duration = 0)
        {
            Instance = instance;
            Name = name;
            Description = description;
            MediaURL = medialUrl;
            Targets = targets;
            Seconds = duration;
        }
    }
}
