/*
 * Runs the page for creating or editing a training session. Show fills the form with defaults or
 * from an existing session. Changes to session type, dual task or theme feed
 * OnSessionPropertyChange, which recomputes input limits and publishes a preview exercise. Save
 * validates the title, sends the form through DataEditManager and closes the page with the saved
 * instance. Choosing a session type rebuilds the dual-task options, dropping those the matching
 * preset excludes and trying to keep the user's earlier pick. Init must run before Show assigns
 * dropdown values, because those assignments rely on its listeners.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace ProgramManager
{
    public class SessionCreate : MonoBehaviour
    {
        [Header("Setup")]
        [SerializeField] private SessionTemplate _sessionTemplate;
        [SerializeField] private TargetSettingSelector _targetSettingSelector;
        [SerializeField] private TrainingPreview _trainingPreview;

        [SerializeField] private TMPro.TMP_InputField _titleField;
        [SerializeField] private TMPro.TMP_InputField _descriptionField;
        [SerializeField] private TMPro.TMP_Dropdown _sessionTypeDropdown;
        [SerializeField] private TMPro.TMP_Text _sessionTypeDescription;
        [SerializeField] private TMPro.TMP_Dropdown _dualTaskDropdown;
        [SerializeField] private TMPro.TMP_Text _dualTaskDescription;
        [SerializeField] private GameObject _loader;

        [Header("Basic Parameters")]
        [SerializeField] private TabActionItem _adaptiveTab;
        [SerializeField] private TabActionItem _fixedTab;
        [SerializeField] private GameObject _adaptiveView;
        [SerializeField] private GameObject _fixedView;
        [SerializeField] private InputFieldNumber _targetsInput;
        [SerializeField] private InputFieldNumber _secondsInput;
        [SerializeField] private Sprite _fullTabSprite;
        [SerializeField] private Sprite _lastTabSprite;

        [Header("Advanced Parameters")]
        [SerializeField] private PopupCreateSessionAdvancedSettings _popupAdvancedSettings;

        [Header("Buttons")]
        [SerializeField] private CanvasGroup _pageCanvasGroup;
        [SerializeField] private Button _advancedSettingsButton;
        [SerializeField] private Button _backButton;
        [SerializeField] private Button _closeButton;
        [SerializeField] private Button _saveButton;

        private bool _hasInitialized;
        /// <summary>
        /// True while the advanced timings are the defaults; Show resets it, and the
        /// advanced-settings popup reports it back.
        /// </summary>
        private bool _isUserDefault = true;

        /// <summary>
        /// Remembers the dual-task pick by instance name so FillDualTaskOptions can reselect it
        /// after a type change. It can hold a pick the current type excludes.
        /// </summary>
        private string _userSelectedDualTaskInstance = "";
        /// <summary>
        /// Defaults for the advanced timings, used when creating and when an edited session has a
        /// zero index duration.
        /// </summary>
        private float _indexTimeDefault = 2.50f;
        private float _feedbackTimeDefault = 3.0f;
        private float _startingSpeedDefault = 1.0f;

        private System.Action<string> _onClose = null;
        /// <summary>
        /// The dual-task dropdown listener goes through this event so FillDualTaskOptions can
        /// detach OnDualTaskOptionsChanged while it sets the value in code.
        /// </summary>
        private event Action<int> _onDualTaskOptionsChangedEvent;

        //for editing if non null
        private GetOrgProgramsResponseNTe _nte = null;

        /// <summary>
        /// Exercise published to DataManager for the live preview; rebuilt on every property
        /// change.
        /// </summary>
        private NTe _previewNTe;
        private ProgramCreationManager _programCreationManager;
        private bool _isFromProgramBuilder;

        private SessionTemplateData _selectedSessionTemplate;
        private DualTask _selectedDualTask;

        /// <summary>
        /// Advanced timings shown in the advanced popup; Save sends them only in fixed mode.
        /// </summary>
        private float _indexTime;
        private float _feedbackTime;
        private float _startingSpeed;

        private void Start()
        {
            Init();
        }

        private void Init()
        {
            // Both Start and Show call Init, and Show can run first on an inactive page. The guard
            // stops listeners from being added twice.
            if (_hasInitialized) return;

            _hasInitialized = true;

            //create target setting selector
            _targetSettingSelector.Init(OnSessionPropertyChange);

            //setup back and close
            _backButton.onClick.AddListener(() =>
            {
                ClosePage("");
            });

            _closeButton.onClick.AddListener(() =>
            {
                ClosePage("");
            });

            //setup save
            _saveButton.onClick.AddListener(Save);

            //setup session type
            _sessionTypeDropdown.options.Clear();

            foreach (SessionTemplateData data in _sessionTemplate.Data)
            {
                // Option order follows _sessionTemplate.Data, so a dropdown index indexes that
                // array directly; titles are shown in upper case.
                _sessionTypeDropdown.options.Add(new TMP_Dropdown.OptionData(data.Title.ToUpper()));
            }

            //null handler
            _sessionTypeDropdown.value = -1;

            _sessionTypeDropdown.onValueChanged.AddListener(delegate (int index) {
                // The dual-task list is rebuilt for the new type before limits and preview are
                // refreshed.
                _selectedSessionTemplate = _sessionTemplate.Data[index];

                FillDualTaskOptions();
                OnSessionPropertyChange();
            });

            //default session type
            if (_sessionTypeDropdown.options.Count > 0)
            {
                // Gives OnSessionPropertyChange a template to read before the user picks one.
                _selectedSessionTemplate = _sessionTemplate.Data[0];
            }

            _dualTaskDropdown.value = -1;

            _dualTaskDropdown.onValueChanged.AddListener(delegate (int index)
            {
                _onDualTaskOptionsChangedEvent?.Invoke(index);
            });

            _onDualTaskOptionsChangedEvent += OnDualTaskOptionsChanged;

            //setup basic params
            _adaptiveTab.OnSelectEvent = () => { ChangeBasicParameter(BasicParameter.Adaptive); };
            _fixedTab.OnSelectEvent = () => { ChangeBasicParameter(BasicParameter.Fixed); };

            //setup advanced params
            _advancedSettingsButton.onClick.AddListener(() =>
            {
                // The popup starts from the current values and writes back whatever the user
                // confirms. Only Save uses them afterwards.
                _popupAdvancedSettings.ShowPopup(_isUserDefault, _indexTime, _feedbackTime, _startingSpeed, (isDefault, index, feedback, start) =>
                {
                    _isUserDefault = isDefault;
                    _indexTime = index;
                    _feedbackTime = feedback;
                    _startingSpeed = start;
                });
            });
        }

        private void FillDualTaskOptions()
        {
            // Matching is done in lower case, since the remembered pick may come from an earlier
            // session type.
            string selectedInstance = _userSelectedDualTaskInstance.ToLower();
            NTe thatNTE = GetNTeTemplate();

            string[] excludedInstanceList = new string[0];
            // No preset for the session type means nothing is excluded.
            if (thatNTE != null && !string.IsNullOrWhiteSpace(thatNTE.ExcludeDualTask))
            {
                // Exclusions are a comma-separated list of dual-task instance names, matched
                // case-insensitively.
                excludedInstanceList = thatNTE.ExcludeDualTask.ToLower().Split(',');
            }

            // Option 0, the no-dual-task entry, is kept and every later option is rebuilt.
            _dualTaskDropdown.options.RemoveRange(1, _dualTaskDropdown.options.Count - 1);
            int currIndex = 0;
            int currNewIndex = 0;
            bool isFound = false;

            foreach (DualTask sp in Singleton<DataManager>.Instance.AllUserInfo.Data.DualTaskOptions)
            {
                if (!excludedInstanceList.Contains(sp.Instance.ToLower()))
                {
                    // Counts kept options after entry 0. With options A, B, C, B excluded and C
                    // remembered, the list becomes none, A, C and currIndex ends at 2.
                    currNewIndex++;
                    _dualTaskDropdown.options.Add(new TMP_Dropdown.OptionData(sp.Instance));

                    if (selectedInstance == sp.Instance.ToLower())
                    {
                        currIndex = currNewIndex;
                        isFound = true;
                    }
                }
            }

            // The remembered pick is still offered, so the handler is detached; selecting it in
            // code then does not rerun OnDualTaskOptionsChanged. The type listener refreshes the
            // page right after.
            if(isFound)
            {
                _onDualTaskOptionsChangedEvent -= OnDualTaskOptionsChanged; ;
            }

            _dualTaskDropdown.value = currIndex;

            if(isFound)
            {
                _onDualTaskOptionsChangedEvent += OnDualTaskOptionsChanged; ;
            }
            else
            {
                // Setting value 0 may have passed through the handler and cleared the pick.
                // Restoring the remembered instance lets a later type that allows it select it
                // again.
                _userSelectedDualTaskInstance = selectedInstance;
            }
        }

        private void OnDualTaskOptionsChanged(int index)
        {
            // Index 0 is the no-dual-task entry. Other indexes map back to a dual task by option
            // text, which holds its instance name.
            if (index > 0)
            {
                _selectedDualTask = Singleton<DataManager>.Instance.AllUserInfo.Data.DualTaskOptions.FirstOrDefault(d => d.Instance.ToLower() == _dualTaskDropdown.options[index].text.ToLower());
                _userSelectedDualTaskInstance = _selectedDualTask.Instance;
            }
            else
            {
                _selectedDualTask = null;
                _userSelectedDualTaskInstance = "";
            }

            OnSessionPropertyChange();
        }

        public void Show(ProgramCreationManager programCreationManager, GetOrgProgramsResponseNTe nte, bool isFromProgramBuilder, System.Action<string> onClose)
        {
            this.gameObject.SetActive(true);
            // Init runs before any value is assigned so the dropdown listeners fire on the
            // assignments below.
            Init();

            _onClose = onClose;
            _isFromProgramBuilder = isFromProgramBuilder;
            _programCreationManager = programCreationManager;
            _nte = nte;

            if (_nte == null)
            {
                //create
                _titleField.text = "";
                _descriptionField.text = "";

                //defaults
                _sessionTypeDropdown.value = 0;
                _dualTaskDropdown.value = 0;

                _adaptiveTab.Select();
                // Create defaults are adaptive mode, 4 targets, 8 seconds, no theme and the
                // default timings.
                _targetsInput.SetValue(4);
                _secondsInput.SetValue(8);

                _targetSettingSelector.SelectTheme(null);

                _isUserDefault = true;
                _indexTime = _indexTimeDefault;
                _feedbackTime = _feedbackTimeDefault;
                _startingSpeed = _startingSpeedDefault;

                _previewNTe = GetDefaultNTeTemplate();
            }
            else
            {
                //edit
                _titleField.text = _nte.sTitle;
                _descriptionField.text = nte.sLDesc;

                bool found = false;
                // The session type is matched by template instance, case-insensitively, falling
                // back to the first type.
                for (int i = 0; i < _sessionTemplate.Data.Length; i++)
                {
                    if (_sessionTemplate.Data[i].Instance.ToLower() == nte.NTeTemplate.ToLower())
                    {
                        // Assigning the type first rebuilds the dual-task options before the dual
                        // task is chosen below.
                        _sessionTypeDropdown.value = i;
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    _sessionTypeDropdown.value = 0;
                }

                bool found2 = false;
                for (int i = 0; i < Singleton<DataManager>.Instance.AllUserInfo.Data.DualTaskOptions.Count; i++)
                {
                    if (Singleton<DataManager>.Instance.AllUserInfo.Data.DualTaskOptions[i].Instance.ToLower() == nte.sDualTask.ToLower())
                    {
                        // The +1 skips the leading no-dual-task entry.
                        _dualTaskDropdown.value = i+1;
                        found2 = true;
                        break;
                    }
                }

                if (!found2)
                {
                    _dualTaskDropdown.value = 0;
                }

                _targetsInput.SetValue(nte.iTargets);
                _secondsInput.SetValue(nte.fTrialDuration);

                _targetSettingSelector.SelectTheme(nte.TargetSetting);

                // Save writes zero timings for adaptive sessions, so a zero index duration is read
                // as a request for the defaults.
                if(nte.fIndexDuration == 0)
                {
                    _isUserDefault = true;
                    _indexTime = _indexTimeDefault;
                    _feedbackTime = _feedbackTimeDefault;
                    _startingSpeed = _startingSpeedDefault;
                }
                else
                {
                    _isUserDefault = false;
                    _indexTime = nte.fIndexDuration;
                    _feedbackTime = nte.fAnswerDuration;
                    _startingSpeed = nte.fSpeedOverride;
                }

                _previewNTe = nte;
            }

            // One refresh at the end brings limits and preview in line with everything loaded
            // above.
            OnSessionPropertyChange();
        }

        private void OnSessionPropertyChange()
        {
            // A template that cannot be adaptive hides the adaptive tab, switches the fixed tab to
            // its full-width sprite and forces fixed mode.
            _adaptiveTab.gameObject.SetActive(_selectedSessionTemplate.CanBeAdaptive);
            
            _fixedTab.GetComponent<Image>().sprite = _adaptiveTab.gameObject.activeSelf ? _lastTabSprite : _fullTabSprite;
            if(!_selectedSessionTemplate.CanBeAdaptive)
            {
                _fixedTab.Select();
            }

            _sessionTypeDescription.text = _selectedSessionTemplate.Description;
            _dualTaskDescription.text = (_selectedDualTask != null) ? _selectedDualTask.sSDesc : "There will be no dual tasks during the session.";

            // Limits come from the template first. A dual task with iTargets or fTrialDuration
            // entries then replaces the matching limits.
            _targetsInput.SetMin(_selectedSessionTemplate.TargetMin);
            _targetsInput.SetMax(_selectedSessionTemplate.TargetMax);

            _secondsInput.SetMin(_selectedSessionTemplate.DurationMin);
            _secondsInput.SetMax(_selectedSessionTemplate.DurationMax);

            if (_selectedDualTask != null)
            {
                OpenTrainingCustomInput targetInputs = _selectedDualTask.OpenTrainingJSON.FirstOrDefault(p => p.Name == "iTargets");
                if (targetInputs != null)
                {
                    _targetsInput.SetMin(targetInputs.Min);
                    _targetsInput.SetMax(targetInputs.Max);
                }

                OpenTrainingCustomInput targetDurations = _selectedDualTask.OpenTrainingJSON.FirstOrDefault(p => p.Name == "fTrialDuration");
                if (targetDurations != null)
                {
                    _secondsInput.SetMin(targetDurations.Min);
                    _secondsInput.SetMax(targetDurations.Max);
                }

                OpenTrainingCustomInput specificTheme = _selectedDualTask.OpenTrainingJSON.FirstOrDefault(p => p.Name == "IsDisableThemes");
                // Themes are hidden only when the dual task has an IsDisableThemes entry whose
                // default is "true" in any letter case.
                bool isDisableThemes = specificTheme == null ? false : specificTheme.Default?.ToLower() == "true";

                _targetSettingSelector.ToggleThemesSection(!isDisableThemes);
            }
            else
            {
                _targetSettingSelector.ToggleThemesSection(true);
            }

            //preview nte
            NTe nTe = GetNTeTemplate();

            // The preview starts from the preset matching the session type, or a generic default,
            // then takes the current dual task and theme.
            if (nTe != null)
            {
                _previewNTe = nTe;
            }
            else
            {
                _previewNTe = GetDefaultNTeTemplate();
            }

            _previewNTe.sDualTask = _dualTaskDropdown.value > 0 ? _dualTaskDropdown.options[_dualTaskDropdown.value].text : "";
            if (_targetSettingSelector.SelectedTheme != null)
            {
                _previewNTe.TargetSetting = new ThemeSetting()
                {
                    Instance = _targetSettingSelector.SelectedTheme.Instance,
                    IsShowTargetSkin = _targetSettingSelector.IsShowTargetSkin,
                    IsShowBackground = _targetSettingSelector.IsShowBackground
                };
            }
            else
            {
                _previewNTe.TargetSetting = new ThemeSetting();
            }

            Singleton<DataManager>.Instance.SetUpcomingExercise(_previewNTe);
            _trainingPreview.UpdatePreview();
        }

        private void Save()
        {
            // Passed to ProgramsNTe with the form data; it is empty when creating.
            string previousInstance = _nte == null ? "" : _nte.Instance;

            string title = _titleField.text;
           // Allowed are letters, digits, underscores, whitespace, hyphens and !'@#$%^&*()_+. For
           // example, "Warm-up 1" passes while "a.b" is rejected for its dot.
           if (title.Length == 0 || !Regex.Match(title, @"^[\w\-\s!'@#$%^&*()_+]+$", RegexOptions.IgnoreCase).Success)
           {
               NotificationsManager.ShowNotification(NotificationType.ERROR, "The name should not be empty or contain any symbol.", 8f);
               return;
           }

           // The page stays locked behind the loader until the request answers; the callback
           // unlocks it on both outcomes.
           _loader.SetActive(true);
           _pageCanvasGroup.interactable = false;

           // Mode is read from whichever basic-parameter view is active. Adaptive sessions send
           // zero timings, which Show later reads as defaults.
           OrgProgramsNTe sendData = new OrgProgramsNTe()
           {
               NTeTemplate = _sessionTypeDropdown.options[_sessionTypeDropdown.value].text,
               IsGuided = _adaptiveView.activeSelf,
               sDualTask = _dualTaskDropdown.value > 0 ? _dualTaskDropdown.options[_dualTaskDropdown.value].text : "",
               name = title,
               description = _descriptionField.text,
               iTargets = int.Parse(_targetsInput.Answer.text),
               fTrialDuration = int.Parse(_secondsInput.Answer.text),
               fIndexDuration = _adaptiveView.activeSelf ? 0 : _indexTime,
               fAnswerDuration = _adaptiveView.activeSelf ? 0 : _feedbackTime,
               fSpeedOverride = _adaptiveView.activeSelf ? 0 : _startingSpeed
           };

            // With no theme selected, TargetSetting is left unset.
            if (_targetSettingSelector.SelectedTheme != null)
            {
                sendData.TargetSetting = new ThemeSetting()
                {
                    Instance = _targetSettingSelector.SelectedTheme.Instance,
                    IsShowTargetSkin = _targetSettingSelector.IsShowTargetSkin,
                    IsShowBackground = _targetSettingSelector.IsShowBackground
                };
            }

            StartCoroutine(Singleton<DataEditManager>.Instance.ProgramsNTe(sendData, previousInstance, (success, latestNTe, allNtes, error) =>
            {
                _loader.SetActive(false);
                _pageCanvasGroup.interactable = true;

                // On failure the page stays open with the user's input so the save can be retried.
                if (success)
                {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The session has been saved.", 8f);

                    _programCreationManager.OnSaveNTe(allNtes, latestNTe, true, _isFromProgramBuilder);
                    ClosePage(latestNTe);
                }
                else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, error, 8f);
                }
            }));
        }

        /// <summary>
        /// Exactly one of the two views is active, and Save reads the mode from _adaptiveView.
        /// </summary>
        private void ChangeBasicParameter(BasicParameter parameter)
        {
            _adaptiveView.SetActive(parameter == BasicParameter.Adaptive);
            _fixedView.SetActive(parameter == BasicParameter.Fixed);
        }

        /// <summary>
        /// Back and close report an empty instance, while a successful save reports the saved one.
        /// </summary>
        private void ClosePage(string nteInstance)
        {
            this.gameObject.SetActive(false);
            _onClose?.Invoke(nteInstance);
        }

        /// <summary>
        /// Fallback preview used when no preset matches the session type.
        /// </summary>
        private NTe GetDefaultNTeTemplate()
        {
            NTe nTe = new NTe();
            nTe.sPlayMode = "Full";
            nTe.iObjects = 8;
            nTe.fInitial_Speed = 1.0f;

            return nTe;
        }

        /// <summary>
        /// Matches the selected option's text against preset instances case-insensitively and
        /// returns null when none match. It needs Show to have set _programCreationManager.
        /// </summary>
        private NTe GetNTeTemplate()
        {
            //get session type
            string sessionType = _sessionTypeDropdown.options[_sessionTypeDropdown.value].text.ToLower();

            return _programCreationManager.Data.NTePreset.FirstOrDefault(e => e.Instance.ToLower() == sessionType);
        }

        private enum BasicParameter
        {
            Adaptive,
            Fixed
        }
    }
}
