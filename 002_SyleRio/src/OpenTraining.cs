/*
 * Builds the open-training setup screen and writes the chosen session into DataManager before
 * loading the training scene. Exercise toggles come from the session template, the user's custom
 * exercises and an in-code standalone assessment. Dual task toggles are laid out two per row.
 * Choosing an exercise or a dual task runs OnSessionChange, which merges input definitions from
 * the exercise, the dual task (or the custom dual task defaults) and the organization. From that
 * merge it rebuilds the target, duration and advanced inputs, then refreshes CurrentSelectedData
 * and the preview. SelectedExercise and _selectedDualTask track what is selected now, while
 * _userSelectedDualTask and _isUserSelectedCustomDualTask remember the user's last dual task click
 * so it can be restored when the exercise changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Reflection;

public class OpenTraining : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] Button _buttonStart;
    [SerializeField] TargetSettingSelector _targetSettingSelector;
    [SerializeField] TrainingPreview _trainingPreview;
    [SerializeField] PopupConfirm _popupConfirm;

    [Header("Exercise")]
    [SerializeField] SessionTemplate _sessionTemplate;
    [SerializeField] Transform _exerciseContainer;
    [SerializeField] GameObject _exerciseItem;
    [SerializeField] ToggleHoverStyling _standaloneAssessment;
    [HideInInspector] public NTe SelectedExercise;

    [Header("Dual Task")]
    [SerializeField] ToggleGroup _dualTaskToggleGroup;
    [SerializeField] Transform _dualTaskContainer;
    [SerializeField] GameObject _dualTaskDoubleItemRow;
    [SerializeField] ToggleHoverStyling _dualTaskCustomToggle;
    [SerializeField] TMP_Text _dualTaskCustomLabel;
    [SerializeField] TMP_InputField _dualTaskCustomInputField;
    /// <summary>
    /// Dual task whose toggle is currently on; stays null while the custom dual task is chosen.
    /// </summary>
    DualTask _selectedDualTask;
    /// <summary>
    /// Dual task the user last clicked. OnSessionChange uses it to switch that option back on when
    /// a newly selected exercise doesn't exclude it.
    /// </summary>
    DualTask _userSelectedDualTask;
    bool _isUserSelectedCustomDualTask;

    [Header("Target and Duration")]
    [SerializeField] CanvasGroup _targetCanvasGroup;
    [SerializeField] LabelInputField _targetInputfield;
    [SerializeField] LabelInputField _durationInputfield;

    [Header("Advanced Params")]
    [SerializeField] ExerciseInputField _exerciseInputField;
    [SerializeField] Button _buttonAdvancedParams;
    [SerializeField] PopupOpenTrainingAdvancedParams _popupAdvancedParameters;
    public float DefaultIndexTime = 2.5f;
    public float DefaultFeedbackTime = 3f;
    /// <summary>
    /// Rebuilt by LoadDualTaskParams on every session change, keyed by parameter name;
    /// ApplyTrainingSceneProperties reads values back from it through TryGetDualTaskParameters.
    /// </summary>
    [HideInInspector] public Dictionary<string, OpenTrainingParameter> DualTaskSelectedParameters = new();
    /// <summary>
    /// Maps each dual task Instance to its toggle; Add throws if two dual task options share an
    /// Instance.
    /// </summary>
    Dictionary<string, ToggleHoverStyling> _dualTaskOptions = new();
    List<OpenTrainingCustomInput> _customDualTaskProperties = new();
    /// <summary>
    /// Last target and duration values picked in the radio inputs, kept as strings so they survive
    /// switching between exercises.
    /// </summary>
    string _userSelectedTargets = "4";
    string _userSelectedDuration = "8";
    /// <summary>
    /// False only for the standalone assessment, whose target input is hidden;
    /// ApplyTrainingSceneProperties then ignores the target field.
    /// </summary>
    bool _isTargetInputVisible = true;
    /// <summary>
    /// Ensures only the first exercise added, in whatever list, is selected automatically at
    /// startup.
    /// </summary>
    bool _isFirstExerciseAdded = false;

    /// <summary>
    /// Since &amp;&amp; binds tighter than ||, this is true for a non-END_USER role in an advanced
    /// organization, for an advanced admin user, or when admin user info exists and is flagged
    /// advanced admin.
    /// </summary>
    bool _hasAccessToAdvancedParams
    {
        get =>
            (Singleton<DataManager>.Instance.UserAuthData.role != "END_USER"
                && Singleton<DataManager>.Instance.AllUserInfo.Data.OrgIsAdvanced)
            || Singleton<DataManager>.Instance.AllUserInfo.Data.AdvancedAdmin
            || Singleton<DataManager>.Instance.AdminUserInfo != null && Singleton<DataManager>.Instance.AdminUserInfo.Data.AdvancedAdmin;
    }

    /// <summary>
    /// Pairs a merged input definition with the UI field built for it. LabelInputField stays null
    /// when no field was created, and TryGetDualTaskParameters then falls back to the definition's
    /// Default.
    /// </summary>
    public class OpenTrainingParameter
    {
        public LabelInputField LabelInputField;
        public OpenTrainingCustomInput OpenTrainingCustomInput;
    }

    /// <summary>
    /// Input kinds matched against lowercased Type strings by GetPropertyInputType; None covers any
    /// unrecognised type.
    /// </summary>
    public enum InputType
    {
        None,
        List,
        Select,
        RangeInt,
        NumberInt,
        NumberFloat
    }

    /// <summary>
    /// Exercises are added first, so the first exercise's selection handler runs while
    /// _dualTaskOptions is still empty; ShowDualTasks then fills the dual task grid.
    /// </summary>
    void Start()
    {
        ShowExercises();
        ShowDualTasks();
        _targetSettingSelector.Init(OnSessionChange);

        _buttonStart.onClick.AddListener(() => StartExercise(false));

        // Users without advanced access never get a listener, and the button is hidden.
        if (_hasAccessToAdvancedParams)
        {
            _buttonAdvancedParams.onClick.AddListener(() =>
            {
                // With no dual task selected there are no dual task parameters, so only the left
                // side of the popup is shown.
                if (_selectedDualTask == null)
                    _popupAdvancedParameters.RightSide.SetActive(false);
                _popupAdvancedParameters.ShowPopup();
            });
        }
        else
            _buttonAdvancedParams.gameObject.SetActive(false);
    }

    #region Exercise
    void ShowExercises()
    {
        // Template min and max values are cast to int, truncating any fraction; template entries
        // with no matching default exercise are skipped inside AddExercise.
        foreach (SessionTemplateData sessionTemplateData in _sessionTemplate.Data)
            AddExercise(sessionTemplateData.Instance, (int)sessionTemplateData.TargetMin, (int)sessionTemplateData.TargetMax, (int)sessionTemplateData.DurationMin, (int)sessionTemplateData.DurationMax);

        // Custom exercises keep their own OpenTrainingJSON instead of the generated target and
        // duration ranges.
        foreach (NTe customExercise in Singleton<DataManager>.Instance.OpenTrainingInfo.Data.CustomExercises)
            AddExercise(customExercise);

        // Added after all listed exercises, so the assessment is auto-selected only when neither
        // list produced an exercise.
        SetupStandaloneAssessment();

        // Clones have already been made from the prototype item, so hiding it here removes only
        // the template from view.
        _exerciseItem.SetActive(false);
    }

    void SetupStandaloneAssessment()
    {
        // Defined in code with 0 targets and 20 trials. Its empty NTeTemplate makes
        // ApplyTrainingSceneProperties fall back to the Instance name, and its empty
        // OpenTrainingJSON leaves target and duration ranges to the dual task and the
        // organization. Custom, Optic Flow and Distraction dual tasks are excluded.
        NTe standaloneAssessment = new()
        {
            sTrialMode = "FixedOverride",
            iTargets = 0,
            iTrials = 20,
            fSpeedOverride = 1f,
            Instance = "Standalone Assessment",
            NTeTemplate = "",
            sPlayMode = "Full",
            bHighlight = false,
            bCanAdjustSpeed = false,
            iCorePlusTrial = 0,
            fCorePlusDuration = 0f,
            BlueTargets = "",
            ExcludeDualTask = "Custom,Optic Flow,Distraction",
            OpenTrainingJSON = new()
        };

        _standaloneAssessment.Value = "Standalone Assessment";
        _standaloneAssessment.OnValueChanged = isOn =>
        {
            // Deselection events are ignored, so SelectedExercise only changes when a toggle turns
            // on.
            if (!isOn)
                return;
            SelectedExercise = standaloneAssessment;
            // Exclusions are applied before OnSessionChange so excluded dual tasks are off when it
            // checks the selection. They are applied again afterwards because the non-assessment
            // branch makes the custom toggle interactable unconditionally, which would otherwise
            // undo an exclusion of Custom.
            ToggleDualTaskOptions();
            OnSessionChange();
            ToggleDualTaskOptions();
        };
        if (!_isFirstExerciseAdded)
        {
            _standaloneAssessment.isOn = true;
            _isFirstExerciseAdded = true;
            // The event is raised explicitly, in addition to setting isOn, so the assessment
            // selection logic runs during startup.
            _standaloneAssessment.onValueChanged.Invoke(true);
        }
    }

    /// <summary>
    /// Creates one exercise toggle from the prototype item. The toggle's Value is the exercise
    /// Instance, and its label and tooltip come from the title and short description.
    /// </summary>
    void AddExercise(NTe exercise)
    {
        ToggleHoverStyling toggle = Instantiate(_exerciseItem, _exerciseContainer).GetComponent<ToggleHoverStyling>();
        toggle.Value = exercise.Instance;
        toggle.Label = exercise.sTitle;
        toggle.Tooltip = exercise.sSDesc;

        toggle.OnValueChanged = isOn =>
        {
            if (!isOn)
                return;
            SelectedExercise = exercise;
            ToggleDualTaskOptions();
            OnSessionChange();
            ToggleDualTaskOptions();
        };

        // Only the very first toggle created gets selected, and its onValueChanged is raised
        // directly so SelectedExercise is set during Start.
        if (!_isFirstExerciseAdded)
        {
            toggle.isOn = true;
            _isFirstExerciseAdded = true;
            toggle.onValueChanged.Invoke(true);
        }
    }

    /// <summary>
    /// Looks up a default exercise by Instance, ignoring case, and gives it target and duration
    /// range inputs. For example, TargetMin 1 and TargetMax 4 give iTargets choices 1..4 with a
    /// default of "4"; each range defaults to its maximum.
    /// </summary>
    void AddExercise(string instance, int minTarget = 1, int maxTarget = 4, int minDuration = 6, int maxDuration = 8)
    {
        NTe exercise = Singleton<DataManager>.Instance.OpenTrainingInfo.Data.DefaultExercises.FirstOrDefault(e => e.Instance.ToLower() == instance.ToLower());
        // Template names without a matching default exercise produce no toggle.
        if (exercise == null)
            return;

        NTe exerciseCopy = exercise;
        exerciseCopy.OpenTrainingJSON = new()
        {
            new()
            {
                Name = "iTargets",
                Type = "rangeint",
                Min = minTarget,
                Max = maxTarget,
                Default = maxTarget.ToString()
            },
            new()
            {
                Name = "fTrialDuration",
                Type = "rangeint",
                Min = minDuration,
                Max = maxDuration,
                Default = maxDuration.ToString()
            }
        };
        AddExercise(exercise);
    }
    #endregion

    #region Dual Task
    /// <summary>
    /// isAddNewRow flips on every call, so options fill rows left then right: three options give
    /// rows [A, B] and [C, empty].
    /// </summary>
    void ShowDualTasks()
    {
        bool isAddNewRow = true;
        foreach (DualTask dualTask in Singleton<DataManager>.Instance.AllUserInfo.Data.DualTaskOptions)
            AddDualTask(dualTask, ref isAddNewRow);

        // The row prototype is hidden only after all rows have been cloned from it.
        _dualTaskDoubleItemRow.SetActive(false);

        // When turned off, the custom label keeps its "Description:" suffix if text was already
        // typed. When turned on, it focuses the description field and clears _selectedDualTask,
        // since the custom option has no entry in _dualTaskOptions.
        _dualTaskCustomToggle.OnValueChanged = (isOn) =>
        {
            if (!isOn)
                _dualTaskCustomLabel.text = string.IsNullOrWhiteSpace(_dualTaskCustomInputField.text) ? "+Custom" : "+Custom <size=18>- Description:</size>";
            else
            {
                _dualTaskCustomLabel.text = "+Custom <size=18>- Description:</size>";
                _dualTaskCustomInputField.Select();
                _selectedDualTask = null;
            }
        };
        // Records a click on the custom option as the user's choice, replacing any remembered
        // standard dual task.
        _dualTaskCustomToggle.OnClick = (isOn, value) =>
        {
            _userSelectedDualTask = null;
            _isUserSelectedCustomDualTask = isOn;
            OnSessionChange();
        };
        // The caret image stops catching raycasts, so clicks over the text area reach the toggle.
        _dualTaskCustomToggle.GetComponentInChildren<TMP_SelectionCaret>().raycastTarget = false;

        // Fallback duration (6–8, default 8) and target (1–4, default 4) ranges that
        // FillExistingInput uses while the custom dual task is on.
        _customDualTaskProperties.Add(new()
        {
            Name = "fTrialDuration",
            Type = "rangeint",
            Default = "8",
            Min = 6,
            Max = 8
        });
        _customDualTaskProperties.Add(new()
        {
            Name = "iTargets",
            Type = "rangeint",
            Default = "4",
            Min = 1,
            Max = 4
        });
    }

    /// <summary>
    /// Either starts a new row, with its second slot hidden and the spacer shown, or fills the
    /// second slot of the last row in the container. The second case relies on the last child being
    /// the row created by the previous call.
    /// </summary>
    void AddDualTask(DualTask dualTask, ref bool isAddNewRow)
    {
        ToggleHoverStyling toggle;
        if (isAddNewRow)
        {
            DualTaskRow dualTaskRow = Instantiate(_dualTaskDoubleItemRow, _dualTaskContainer).GetComponent<DualTaskRow>();
            toggle = dualTaskRow.FirstToggle;
            dualTaskRow.SecondToggle.gameObject.SetActive(false);
            dualTaskRow.Spacing.SetActive(true);
        }
        else
        {
            DualTaskRow dualTaskRow = _dualTaskContainer.GetChild(_dualTaskContainer.childCount - 1).GetComponent<DualTaskRow>();
            toggle = dualTaskRow.SecondToggle.GetComponent<ToggleHoverStyling>();
            dualTaskRow.SecondToggle.gameObject.SetActive(true);
            dualTaskRow.Spacing.SetActive(false);
        }
        isAddNewRow = !isAddNewRow;

        toggle.Value = dualTask.Instance;
        toggle.Label = dualTask.sTitle;
        toggle.Tooltip = dualTask.sSDesc;

        // An off event clears _selectedDualTask only when no toggle in the group is on, so the
        // previously selected toggle turning off doesn't erase a newer selection.
        toggle.OnValueChanged = (isOn) =>
        {
            if (isOn)
                _selectedDualTask = dualTask;
            else if (!toggle.group.AnyTogglesOn())
                _selectedDualTask = null;
        };
        // Clicking remembers this dual task as the user's choice, or forgets it when the click
        // turns it off, and cancels any remembered custom choice.
        toggle.OnClick = (isOn, value) =>
        {
            _userSelectedDualTask = isOn ? dualTask : null;
            _isUserSelectedCustomDualTask = false;
            OnSessionChange();
        };

        _dualTaskOptions.Add(dualTask.Instance, toggle);
    }
    #endregion

    void OnSessionChange()
    {
        // ExcludeDualTask is split on commas without trimming, so each entry must match a dual
        // task Instance or "Custom" exactly.
        string[] excludedDualTasks = SelectedExercise.ExcludeDualTask.Split(',');

        // The standalone assessment hides the advanced button and the target input, forbids
        // switching dual tasks off, and turns on the first non-excluded option found when nothing
        // is on yet.
        if (SelectedExercise.Instance == "Standalone Assessment")
        {
            _buttonAdvancedParams.gameObject.SetActive(false);
            _targetCanvasGroup.alpha = 0f;
            _targetCanvasGroup.blocksRaycasts = false;
            _isTargetInputVisible = false;
            _dualTaskToggleGroup.allowSwitchOff = false;
            if (_selectedDualTask == null && !_dualTaskCustomToggle.isOn)
                foreach (KeyValuePair<string, ToggleHoverStyling> dualTaskOption in _dualTaskOptions)
                    if (!excludedDualTasks.Contains(dualTaskOption.Key))
                    {
                        dualTaskOption.Value.isOn = true;
                        break;
                    }
        }
        else
        {
            // Other exercises restore the advanced button according to access and rebuild the
            // target radio input, feeding back the user's previous target choice.
            _buttonAdvancedParams.gameObject.SetActive(_hasAccessToAdvancedParams);
            _targetCanvasGroup.alpha = 1f;
            _targetCanvasGroup.blocksRaycasts = true;
            _isTargetInputVisible = true;
            _dualTaskToggleGroup.allowSwitchOff = true;
            _dualTaskCustomToggle.SetInteractable(true);
            FillExistingInput("iTargets", _targetInputfield, _userSelectedTargets, (_, value) => _userSelectedTargets = value);
        }
        // load user previous dual task selection if allowed
        if (_userSelectedDualTask != null && !excludedDualTasks.Contains(_userSelectedDualTask.Instance))
        {
            var dualTask = _dualTaskOptions.FirstOrDefault(d => d.Key == _userSelectedDualTask.Instance);
            if (dualTask.Value != null)
                dualTask.Value.isOn = true;
        }
        else if (_isUserSelectedCustomDualTask && !_dualTaskCustomToggle.isOn && !excludedDualTasks.Contains("Custom"))
            _dualTaskCustomToggle.isOn = true;
        else if (_userSelectedDualTask == null)
        {
            var dualTask = _dualTaskOptions.FirstOrDefault(d => d.Value.isOn);
            if (dualTask.Value != null)
                dualTask.Value.isOn = false;
        }

        // Duration is rebuilt for every exercise, unlike the target input, because the duration
        // input is never hidden.
        FillExistingInput("fTrialDuration", _durationInputfield, _userSelectedDuration, (_, value) => _userSelectedDuration = value);
        LoadDualTaskParams();
        // Refreshed on every change so the preview reads current values; advanced popup values are
        // applied only when the session actually starts.
        ApplyTrainingSceneProperties();
        _trainingPreview.UpdatePreview();
    }

    public void StartExercise(bool isUseAdvancedParams)
    {
        // Any open advanced popup is hidden before warnings are shown.
        _popupAdvancedParameters.HidePopup(true);

        string warningMessage = GetStartSessionWarningMessage();
        if (!string.IsNullOrWhiteSpace(warningMessage))
        {
            // Listeners are cleared before adding, so repeated start attempts don't queue several
            // scene loads on one confirmation.
            _popupConfirm.ShowPopup(warningMessage, WarningColor.Yellow, "YES", "No");
            _popupConfirm.OnContinue.RemoveAllListeners();
            _popupConfirm.OnContinue.AddListener(() =>
            {
                Screen.fullScreen = true;
                GoToTrainingScene(isUseAdvancedParams);
            });
        }
        else
            GoToTrainingScene(isUseAdvancedParams);
    }

    /// <summary>
    /// Only the first matching warning is returned, checked in this order: no initial baseline
    /// outside core sessions, a dual task with fewer than 15 sessions, then three open trainings in
    /// a row. An empty string means the session starts without confirmation.
    /// </summary>
    string GetStartSessionWarningMessage()
    {
        string warningMessage = "";

        // NTeTemplate is compared case-insensitively; the standalone assessment's empty template
        // also counts as not core.
        if (SelectedExercise.NTeTemplate.ToLower() != "core"
                && Singleton<DataManager>.Instance.AllUserStats.Data.fInitialBaseline == 0)
            warningMessage = "It is recommended to clear 3 core sessions before doing a different type of session. Are you sure you want to proceed?";
        else if ((_selectedDualTask != null || _dualTaskCustomToggle.isOn)
                && Singleton<DataManager>.Instance.SessionsData.Sessions.Length < 15)
            warningMessage = "It is recommended to clear at least 15 sessions before doing a dual task session. Are you sure you want to proceed?";
        else if (Is3PreviousSessionsOpenSessions())
            warningMessage = "It is recommended to follow your assigned program rather than doing consecutive open training sessions. Are you sure you want to proceed?";

        return warningMessage;
    }

    bool Is3PreviousSessionsOpenSessions()
    {
        SessionData[] sessions = Singleton<DataManager>.Instance.SessionsData.Sessions;

        // Checks the last three entries of the sessions array with index-from-end; fewer than
        // three sessions never trigger the warning.
        return sessions.Length >= 3
            && sessions[^3].bOpenTraining && sessions[^2].bOpenTraining && sessions[^1].bOpenTraining;
    }

    /// <summary>
    /// Called with false on every session change and with the caller's flag when starting. Without
    /// advanced params, index and answer durations use the public defaults and the speed override
    /// is 0.
    /// </summary>
    void ApplyTrainingSceneProperties(bool isUseAdvancedParams = false)
    {
        // Shows an error and writes nothing when no exercise is selected.
        if (SelectedExercise == null)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8f);
            return;
        }

        Singleton<DataManager>.Instance.SetUpcomingExercise(SelectedExercise);
        Singleton<DataManager>.Instance.CurrentSelectedData.NTeTemplate = !string.IsNullOrWhiteSpace(SelectedExercise.NTeTemplate) ? SelectedExercise.NTeTemplate : SelectedExercise.Instance;

        int target;
        // The typed target is used only when the target input is visible and parses as an integer;
        // otherwise the exercise's own iTargets applies, which is 0 for the standalone assessment.
        Singleton<DataManager>.Instance.CurrentSelectedData.iTargets = _isTargetInputVisible && int.TryParse(_targetInputfield.GetValue(), out target) ? target : SelectedExercise.iTargets;
        int duration;
        Singleton<DataManager>.Instance.CurrentSelectedData.fTrialDuration = int.TryParse(_durationInputfield.GetValue(), out duration) ? duration : SelectedExercise.fTrialDuration;

        Singleton<DataManager>.Instance.CurrentSelectedData.fIndexDuration = isUseAdvancedParams ? (float)_popupAdvancedParameters.IndexTime.GetValueDouble() : DefaultIndexTime;
        Singleton<DataManager>.Instance.CurrentSelectedData.fAnswerDuration = isUseAdvancedParams ? (float)_popupAdvancedParameters.FeedbackTime.GetValueDouble() : DefaultFeedbackTime;
        Singleton<DataManager>.Instance.CurrentSelectedData.fSpeedOverride = isUseAdvancedParams ? (float)_popupAdvancedParameters.StartingSpeed.GetValueDouble() : 0;

        if (_selectedDualTask != null)
        {
            foreach (OpenTrainingCustomInput parameter in _selectedDualTask.OpenTrainingJSON)
            {
                // Targets and duration were already set above from their own inputs, so dual task
                // entries with those names are skipped.
                if (parameter.Name == "iTargets" || parameter.Name == "fTrialDuration")
                    continue;

                // Dual task parameter names are matched by reflection against public fields of
                // CurrentSelectedData; names with no such field are ignored.
                FieldInfo field = Singleton<DataManager>.Instance.CurrentSelectedData.GetType().GetField(parameter.Name);
                if (field == null)
                    continue;

                // Convert.ChangeType parses the stored string into the field's type, e.g. "3" into
                // an int field; text that doesn't parse to that type raises an exception.
                if (TryGetDualTaskParameters(parameter.Name, out string value))
                    field.SetValue(Singleton<DataManager>.Instance.CurrentSelectedData, Convert.ChangeType(value, field.FieldType));
            }
        }

        // Skin and background are copied independently, each only when the selector shows that
        // section.
        if (_targetSettingSelector.SelectedTheme != null)
        {
            if (_targetSettingSelector.IsShowTargetSkin)
                Singleton<DataManager>.Instance.CurrentSelectedData.TargetSetting = _targetSettingSelector.SelectedTheme.Instance;

            if (_targetSettingSelector.IsShowBackground)
            {
                Singleton<DataManager>.Instance.CurrentSelectedData.BackgroundURL = _targetSettingSelector.SelectedTheme.BackgroundURL.Url;
                Singleton<DataManager>.Instance.CurrentSelectedData.BackgroundBlurURL = _targetSettingSelector.SelectedTheme.BackgroundURL.Blur;
                Singleton<DataManager>.Instance.CurrentSelectedData.BackgroundOpacity = _targetSettingSelector.SelectedTheme.BackgroundURL.Opacity;
            }
        }
    }

    /// <summary>
    /// Returns the UI field's current value when one was created, otherwise the merged Default. A
    /// name with no entry returns false with an empty value.
    /// </summary>
    bool TryGetDualTaskParameters(string propertyName, out string value)
    {
        value = "";
        if (DualTaskSelectedParameters.ContainsKey(propertyName))
        {
            if (DualTaskSelectedParameters[propertyName].LabelInputField != null)
                value = DualTaskSelectedParameters[propertyName].LabelInputField.GetValue();
            else
                value = DualTaskSelectedParameters[propertyName].OpenTrainingCustomInput.Default;
            return true;
        }
        return false;
    }

    void GoToTrainingScene(bool isUseAdvancedParams)
    {
        Singleton<DataManager>.Instance.TrainingSceneType = TrainingSceneType.OpenTraining;
        ApplyTrainingSceneProperties(isUseAdvancedParams);
        // A standard dual task takes precedence. The custom option only counts when its
        // description isn't blank, and it becomes a new DualTask whose Instance is the typed text.
        if (_selectedDualTask != null)
            Singleton<DataManager>.Instance.ChosenDualTask = _selectedDualTask;
        else if (_dualTaskCustomToggle.isOn && !string.IsNullOrWhiteSpace(_dualTaskCustomInputField.text))
            Singleton<DataManager>.Instance.ChosenDualTask = new() { Instance = _dualTaskCustomInputField.text };

        Singleton<DataManager>.Instance.PreviousEnduserDashPage = EnduserDashboardPage.Home;
        SceneManager.LoadScene("Scenes/TrainingScene");
    }

    void LoadDualTaskParams()
    {
        // Clears old entries and UI so that each exercise or dual task change starts from an empty
        // parameter set.
        DualTaskSelectedParameters.Clear();
        _popupAdvancedParameters.CustomInputContainer.ClearAllChildren();

        if (_selectedDualTask == null)
        {
            _popupAdvancedParameters.RightSide.SetActive(false);
            return;
        }

        bool isAtleastOneCreateInput = false;
        foreach (OpenTrainingCustomInput parameter in _selectedDualTask.OpenTrainingJSON)
        {
            // An IsDisableThemes entry whose default is "true" hides the themes section and gets
            // no input. Every other entry turns the section back on, so the last entry processed
            // decides its final state.
            if (parameter.Name == "IsDisableThemes")
            {
                string value = parameter.Default?.ToLower();
                if (value == "true")
                {
                    _targetSettingSelector.ToggleThemesSection(false);
                    continue;
                }
            }
            _targetSettingSelector.ToggleThemesSection(true);

            if (TryCreateInput(parameter.Name, _popupAdvancedParameters.CustomInputContainer))
                isAtleastOneCreateInput = true;
        }
        // Hover handlers are attached after all inputs exist so the new children pick them up.
        Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(_popupAdvancedParameters.RightSide.transform);

        _popupAdvancedParameters.RightSide.SetActive(isAtleastOneCreateInput);
    }

    /// <summary>
    /// Takes the first non-blank Type in the raw list passed in, not the overwrite-filtered list
    /// that GetCombinedProperties uses.
    /// </summary>
    InputType GetPropertyInputType(List<OpenTrainingCustomInput> inputs)
    {
        string value = "";
        foreach (OpenTrainingCustomInput input in inputs)
        {
            if (!string.IsNullOrWhiteSpace(input.Type))
            {
                value = input.Type.ToLower();
                break;
            }
        }
        switch (value)
        {
            case "list":
                return InputType.List;
            case "select":
                return InputType.Select;
            case "rangeint":
                return InputType.RangeInt;
            case "numberint":
                return InputType.NumberInt;
            case "numberfloat":
                return InputType.NumberFloat;
            default:
                return InputType.None;
        }
    }

    /// <summary>
    /// Excluded dual tasks are switched off and made non-interactable; all others are made
    /// interactable again. The custom option follows the same rule under the key "Custom".
    /// </summary>
    void ToggleDualTaskOptions()
    {
        string[] excludedDualTasks = SelectedExercise.ExcludeDualTask.Split(',');
        foreach (var dualTaskOption in _dualTaskOptions)
        {
            if (excludedDualTasks.Contains(dualTaskOption.Key))
            {
                if (dualTaskOption.Value.isOn)
                    dualTaskOption.Value.isOn = false;
                dualTaskOption.Value.SetInteractable(false);
            }
            else
                dualTaskOption.Value.SetInteractable(true);
        }

        if (excludedDualTasks.Contains("Custom"))
        {
            if (_dualTaskCustomToggle.isOn)
                _dualTaskCustomToggle.isOn = false;
            _dualTaskCustomToggle.SetInteractable(false);
        }
        else
            _dualTaskCustomToggle.SetInteractable(true);
    }

    /// <summary>
    /// Gathers definitions for one property from the exercise, then the selected dual task (or the
    /// custom dual task fallback when custom is on), then the organization. It builds a radio input
    /// from the merged range and stores the user's pick through onClick. With no definitions found,
    /// the field is left untouched.
    /// </summary>
    void FillExistingInput(string propName, LabelInputField labelInputField, string initialValue = "", Action<bool, string> onClick = null)
    {
        List<OpenTrainingCustomInput> customInputs = new();

        var existing = SelectedExercise.OpenTrainingJSON.FirstOrDefault(p => p.Name == propName);
        if (existing != null)
            customInputs.Add(existing);

        if (_selectedDualTask != null)
        {
            var dual = _selectedDualTask.OpenTrainingJSON.FirstOrDefault(p => p.Name == propName);
            if (dual != null)
                customInputs.Add(dual);
        }
        else if (_dualTaskCustomToggle.isOn)
        {
            var customDual = _customDualTaskProperties.FirstOrDefault(p => p.Name == propName);
            if (customDual != null)
                customInputs.Add(customDual);
        }

        if (Singleton<DataManager>.Instance.OpenTrainingInfo.Data.Organization != null)
        {
            var org = Singleton<DataManager>.Instance.OpenTrainingInfo.Data.Organization.FirstOrDefault(p => p.Name == propName);
            if (org != null)
                customInputs.Add(org);
        }

        if (customInputs.Count == 0)
            return;

        OpenTrainingCustomInput combinedProperties = GetCombinedProperties(customInputs);
        CreateInputRadioInt(combinedProperties, labelInputField, initialValue, onClick);
    }

    /// <summary>
    /// Merges the exercise and dual task definitions and registers the result in
    /// DualTaskSelectedParameters before any early exit, so hidden parameters still supply their
    /// Default. Returns true only when a visible, recognised input was built. Add throws if the
    /// same name is processed twice.
    /// </summary>
    bool TryCreateInput(string propName, Transform container)
    {
        List<OpenTrainingCustomInput> customInputs = new();

        var existing = SelectedExercise.OpenTrainingJSON.FirstOrDefault(p => p.Name == propName);
        if (existing != null)
            customInputs.Add(existing);

        if (_selectedDualTask != null)
        {
            var dual = _selectedDualTask.OpenTrainingJSON.FirstOrDefault(p => p.Name == propName);
            if (dual != null)
                customInputs.Add(dual);
        }

        if (customInputs.Count == 0)
            return false;

        OpenTrainingCustomInput combinedProperties = GetCombinedProperties(customInputs);
        DualTaskSelectedParameters.Add(combinedProperties.Name, new() { OpenTrainingCustomInput = combinedProperties });

        if (combinedProperties.IsHidden)
            return false;

        // The prefab is chosen by matching the InputType enum names of InputFieldTypes,
        // lowercased, against the merged Type; an unknown type creates no input.
        InputFieldTypeData inputFieldType = _exerciseInputField.InputFieldTypes.FirstOrDefault(i => i.InputType.ToString().ToLower() == combinedProperties.Type.ToLower());
        if (inputFieldType == null)
            return false;

        LabelInputField labelInputField = Instantiate(inputFieldType.LabelInputFieldPrefab, container).GetComponent<LabelInputField>();
        switch (GetPropertyInputType(customInputs))
        {
            case InputType.List:
                CreateInputDropdown(combinedProperties, labelInputField);
                break;
            case InputType.Select:
                CreateInputRadioString(combinedProperties, labelInputField);
                break;
            case InputType.RangeInt:
                CreateInputRadioInt(combinedProperties, labelInputField);
                break;
            case InputType.NumberInt:
                CreateInputNumber(combinedProperties, labelInputField, NumberType.Integer);
                break;
            case InputType.NumberFloat:
                CreateInputNumber(combinedProperties, labelInputField, NumberType.Numeric);
                break;
            // For an unrecognised type the instantiated field remains in the container, and the
            // entry keeps a null LabelInputField, so its Default is used.
            default:
                return false;
        }

        // The label and tooltip come from ExerciseInputField data for this name; otherwise the raw
        // parameter name is shown.
        ExerciseInputFieldData exerciseInputFieldData = _exerciseInputField.Data.FirstOrDefault(i => i.Instance == combinedProperties.Name);
        if (exerciseInputFieldData != null)
        {
            labelInputField.SetLabel(exerciseInputFieldData.Title);
            labelInputField.SetTooltip(exerciseInputFieldData.Info);
        }
        else
            labelInputField.SetLabel(combinedProperties.Name);
        DualTaskSelectedParameters[combinedProperties.Name].LabelInputField = labelInputField;
        return true;
    }

    void CreateInputDropdown(OpenTrainingCustomInput customInput, LabelInputField labelInputField)
    {
        InputFieldDropdown inputFieldDropdown = labelInputField.GetComponentInChildren<InputFieldDropdown>();
        // A blank current value on the fresh field falls back to the merged Default when
        // generating the options.
        string value = labelInputField.GetValue();
        if (string.IsNullOrWhiteSpace(value))
            value = customInput.Default;
        inputFieldDropdown.GenerateOptions(customInput.Options, value);
    }

    void CreateInputRadioString(OpenTrainingCustomInput customInput, LabelInputField labelInputField)
    {
        InputFieldRadioString inputFieldRadioString = labelInputField.GetComponentInChildren<InputFieldRadioString>();
        string value = labelInputField.GetValue();
        if (string.IsNullOrWhiteSpace(value))
            value = customInput.Default;
        inputFieldRadioString.GenerateOptions(customInput.Options, value);
    }

    void CreateInputRadioInt(OpenTrainingCustomInput customInput, LabelInputField labelInputField, string initialValue = "", Action<bool, string> onClick = null)
    {
        InputFieldRadioInt inputFieldRadioInt = labelInputField.GetComponentInChildren<InputFieldRadioInt>();
        // The selected value is chosen in this order: the caller's initialValue, then the field's
        // current value, then the merged Default. Min and Max are truncated to int.
        if (string.IsNullOrWhiteSpace(initialValue))
            initialValue = labelInputField.GetValue();
        if (string.IsNullOrWhiteSpace(initialValue))
            initialValue = customInput.Default;
        inputFieldRadioInt.GenerateOptions((int)customInput.Min, (int)customInput.Max, initialValue, onClick);
    }

    void CreateInputNumber(OpenTrainingCustomInput customInput, LabelInputField labelInputField, NumberType numberType)
    {
        InputFieldNumber inputFieldNumber = labelInputField.GetComponentInChildren<InputFieldNumber>();
        inputFieldNumber.SetNumberType(numberType);
        // Integers step by 1 and floats by 0.25; the value always starts at the merged Default.
        inputFieldNumber.SetStep(numberType == NumberType.Integer ? 1 : 0.25f);
        inputFieldNumber.SetMin(customInput.Min);
        inputFieldNumber.SetMax(customInput.Max);
        inputFieldNumber.SetValue(customInput.Default);
    }

    /// <summary>
    /// When any source is marked IsOverwrite, only those sources are merged. Name, Type and Default
    /// come from the first non-blank source, IsHidden is true if any source is hidden, Min is the
    /// smallest positive Min, Max is the largest positive Max, and Options is a de-duplicated
    /// union. For example, an exercise range of 1..4 (default "4") and an organization range of
    /// 2..6 (default "3") merge to 1..6 with default "4"; if only the organization is an overwrite,
    /// the result is 2..6 with default "3".
    /// </summary>
    OpenTrainingCustomInput GetCombinedProperties(List<OpenTrainingCustomInput> customInputs)
    {
        // prioritise overwrite property
        var overwrites = customInputs.Where(c => c.IsOverwrite).ToList();
        if (overwrites.Count > 0)
            customInputs = overwrites;

        return new()
        {
            Name = TryGetName(customInputs, out var name) ? name : "",
            Type = TryGetType(customInputs, out var type) ? type : "",
            IsHidden = TryGetIsHidden(customInputs, out var isHidden) ? isHidden : false,
            Default = TryGetDefault(customInputs, out var @default) ? @default : "",
            Min = TryGetMin(customInputs, out var min) ? min : 0f,
            Max = TryGetMax(customInputs, out var max) ? max : 0f,
            Options = TryGetOptions(customInputs, out var options) ? options : null
        };
    }

    bool TryGetName(List<OpenTrainingCustomInput> customInputs, out string value)
    {
        value = "";
        foreach (var customInput in customInputs)
        {
            if (customInput != null && !string.IsNullOrWhiteSpace(customInput.Name))
            {
                value = customInput.Name;
                return true;
            }
        }
        return false;
    }

    bool TryGetType(List<OpenTrainingCustomInput> customInputs, out string value)
    {
        value = "";
        foreach (var customInput in customInputs)
        {
            if (customInput != null && !string.IsNullOrWhiteSpace(customInput.Type))
            {
                value = customInput.Type;
                return true;
            }
        }
        return false;
    }

    bool TryGetIsHidden(List<OpenTrainingCustomInput> customInputs, out bool value)
    {
        value = false;
        foreach (var customInput in customInputs)
        {
            if (customInput != null && customInput.IsHidden)
            {
                value = customInput.IsHidden;
                return true;
            }
        }
        return false;
    }

    bool TryGetDefault(List<OpenTrainingCustomInput> customInputs, out string value)
    {
        value = "";
        foreach (var customInput in customInputs)
        {
            if (customInput != null && !string.IsNullOrWhiteSpace(customInput.Default))
            {
                value = customInput.Default;
                return true;
            }
        }
        return false;
    }

    bool TryGetMin(List<OpenTrainingCustomInput> customInputs, out float value)
    {
        List<float> allMin = new();
        foreach (var customInput in customInputs)
        {
            // A Min of 0 or less counts as unset; if no source sets one, the result is 0.
            if (customInput != null && customInput.Min > 0)
                allMin.Add(customInput.Min);
        }

        if (allMin.Count > 0)
        {
            value = allMin.Min();
            return true;
        }

        value = 0;
        return false;
    }

    bool TryGetMax(List<OpenTrainingCustomInput> customInputs, out float value)
    {
        List<float> allMax = new();
        foreach (var customInput in customInputs)
        {
            // A Max of 0 or less counts as unset, so a merged range may have a Max of 0.
            if (customInput != null && customInput.Max > 0)
                allMax.Add(customInput.Max);
        }

        if (allMax.Count > 0)
        {
            value = allMax.Max();
            return true;
        }

        value = 0;
        return false;
    }

    bool TryGetOptions(List<OpenTrainingCustomInput> customInputs, out string[] value)
    {
        List<string> allOptions = new();
        foreach (var customInput in customInputs)
        {
            if (customInput != null && customInput.Options != null)
            {
                foreach (string option in customInput.Options)
                {
                    // Null, empty and repeated options are dropped, keeping first-seen order
                    // across all sources.
                    if (!string.IsNullOrEmpty(option) && !allOptions.Contains(option))
                        allOptions.Add(option);
                }
            }
        }

        if (allOptions.Count > 0)
        {
            value = allOptions.ToArray();
            return true;
        }

        value = null;
        return false;
    }
}
