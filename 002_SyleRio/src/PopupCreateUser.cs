/*
 * Drives a two-page popup for adding users, either by manual entry or by importing a CSV file, and
 * leaves the actual submission to subclasses. ShowPopup resets every input, returns to page one,
 * then fills the group and program dropdowns from the organization data and applies the
 * organization's defaults. Input listeners registered in Start call ValidateInput on each change,
 * which unlocks the training and permission sections in order and enables Submit only when every
 * visible section passes. Choosing the create or invite method unlocks the next-step controls and
 * decides which personal-info fields are shown, and those visible fields are the ones validation
 * checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public abstract class PopupCreateUser : PopupManager
{

    #region Fields
    [Header("Setup")]
    [SerializeField]
    private TabSelector _tabSelector;
    [SerializeField]
    private TMP_Text _submitText;
    [SerializeField]
    protected TableUsers _tableUsers;
    [SerializeField]
    protected TableGroups _tableGroups;
    [SerializeField]
    protected TableAdmins _tableAdmins;
    [SerializeField]
    protected PopupConfirm _popupConfirm;
    [SerializeField]
    protected GameObject _loaderManualInput;

    [Header("Pages")]
    [SerializeField]
    private CanvasGroup _canvasGroupPage1;
    [SerializeField]
    private CanvasGroup _canvasGroupPage2;
    [SerializeField]
    private float _fadeDuration = 0.1f;
    [SerializeField]
    private StepCircle _stepCirclePage1;
    [SerializeField]
    private StepCircle _stepCirclePage2;
    [SerializeField]
    private Button _prevStepArrow;
    [SerializeField]
    private Button _nextStepArrow;
    [SerializeField]
    private Button _nextStepButton;

    [Header("User Type")]
    [SerializeField]
    private TMP_Text _stepLabelUserType;
    [SerializeField]
    protected GameObject[] _userTypeSection;

    [Header("Method")]
    [SerializeField]
    private TMP_Text _stepLabelMethod;
    [SerializeField]
    protected TabActionManager _methodTabActionManager;
    [SerializeField]
    protected TabActionItem _methodInvite;
    [SerializeField]
    protected TabActionItem _methodCreate;

    [Header("Duration")]
    [SerializeField]
    protected GameObject[] _durationSection;
    [SerializeField]
    private TMP_Text _stepLabelDuration;
    [SerializeField]
    private CanvasGroup _canvasGroupDuration;
    [SerializeField]
    private GameObject _calendarPopupPrefab;

    [SerializeField]
    private GameObject _activateOnSection;
    [SerializeField]
    private GameObject _activateOnCalendarIcon;
    [SerializeField]
    private TMP_Text _activateOnDateLabel;
    [SerializeField]
    private Button _activateOnCalendar;
    [SerializeField]
    private Button _activateOnClear;

    [SerializeField]
    private GameObject _expirationAutoRenew;
    [SerializeField]
    private GameObject _expirationMonths;
    [SerializeField]
    private GameObject _expirationCalendarIcon;
    [SerializeField]
    protected TMP_InputField _expirationInput;
    [SerializeField]
    private Button _expirationMonthsButton;
    [SerializeField]
    private Button _expirationClear;

    [Header("Personal Info")]
    [SerializeField]
    private TMP_Text _stepLabelPersonalInfo;
    [SerializeField]
    protected TMP_InputField _firstNameInput;
    [SerializeField]
    protected TMP_InputField _lastNameInput;
    [SerializeField]
    protected TMP_InputField _emailInput;
    [SerializeField]
    private TMP_Text _emailPlaceholder;
    [SerializeField]
    protected TMP_InputField _passwordInput;

    [Header("Training Info")]
    [SerializeField]
    private GameObject _trainingSection;
    [SerializeField]
    private TMP_Text _stepLabelTrainingInfo;
    [SerializeField]
    private CanvasGroup _canvasGroupTrainingInfo;
    [SerializeField]
    protected TMP_Dropdown _groupDropdown;
    [SerializeField]
    protected DropdownCategory _programDropdown;
    [SerializeField]
    private Button _defaultProgramGuidedProgram;
    [SerializeField]
    private GameObject _defaultProgramGuidedProgramCheckmark;

    [Header("Permissions")]
    [SerializeField]
    private TMP_Text _stepLabelPermissions;
    [SerializeField]
    private CanvasGroup _canvasGroupPermissions;
    [SerializeField]
    protected TMP_Dropdown _dashboardDropdown;
    [SerializeField]
    protected GameObject _openTrainingSection;
    [SerializeField]
    protected ToggleSwitch _isAbleToDoOpenTraining;
    [SerializeField]
    protected GameObject _openTrainingLiteDashboardWarnings;
    [SerializeField]
    protected GameObject _leaderboardSection;
    [SerializeField]
    protected ToggleSwitch _leaderboardToggle;
    [SerializeField]
    protected GameObject _leaderboardLiteDashboardWarnings;

    [Header("Import File")]
    [SerializeField]
    private Button _importFileBtn;
    [SerializeField]
    protected TextMeshProUGUI _filenameLabel;
    [SerializeField]
    protected Button _submitUploadedFileBtn;
    [SerializeField]
    private TextMeshProUGUI _downloadTemplateText;
    [SerializeField]
    protected GameObject _loaderUploadInput;

    [Header("Credentials Popup")]
    [SerializeField]
    protected GameObject _credentialsPopup;
    [SerializeField]
    protected TMP_InputField _credUserId;
    [SerializeField]
    protected TMP_InputField _credPassword;
    [SerializeField]
    protected TMP_InputField _credDownloadLink;

    /// <summary>
    /// Holds the full path chosen in the file dialog, not the file's contents; it is empty until a
    /// file is picked.
    /// </summary>
    protected string _uploadedFileString;
    protected DataManager _dataManager;
    /// <summary>
    /// Sorted by name in ShowPopup, so an index in this array matches the same option index in
    /// _groupDropdown.
    /// </summary>
    protected OrgInfoGroup[] _orderedGroupList;
    /// <summary>
    /// Sorted by title; each dropdown item's ListIndex points back into this array.
    /// </summary>
    protected OrgInfoProgram[] _orderedProgramList;
    protected bool _isRestrictionOrg;
    protected bool _isLocalOrg;
    /// <summary>
    /// Null means the user activates on sign-up; otherwise it is a date strictly after today, as
    /// enforced by SetActivateOnDate.
    /// </summary>
    protected DateTime? _activateOnDate;
    /// <summary>
    /// Set when the "Guided Program" pseudo-entry is chosen instead of a real program, which
    /// IsTrainingInfoValid accepts in place of a selected index.
    /// </summary>
    protected bool _isGuidedProgramSelected;


    // Private Variables
    private int _currentPage = -1;
    protected string _mediaUrl = "https://media-storage.example";
    #endregion

    #region Unity Callback

    public override void Start()
    {
        base.Start();
        // In offline configuration the media location comes from the loaded user info instead of
        // the default value.
        if (Singleton<DataManager>.Instance.UseConfigType == DataManager.ConfigType.Offline)
        {
            _mediaUrl = Singleton<DataManager>.Instance.AllUserInfo.Data.IsolatedMediaURL;
        }

        _importFileBtn.onClick.AddListener(UploadFileHandler);
        _submitUploadedFileBtn.onClick.AddListener(SubmitUploadedFile);

        // Lets the tab selector hide or restore the page arrows and step circles whenever the
        // header tab changes.
        _tabSelector.OnSwitchPage = TogglePageElements;

        SetupInputEvents();
        SetupPageButtons();
    }

    public override void ShowPopup()
    {
        base.ShowPopup();

        // Refresh Input
        ResetFields();

        // Reset Head
        _tabSelector.SwitchPage(0);
        // The non-animated branch of the SetPage coroutine never yields, so StartCoroutine runs it
        // to completion here, before the data refresh below.
        StartCoroutine(SetPage(0, false));

        // Refresh Data
        _dataManager = _tableUsers.dataManager;
        // Cached for subclasses; the organization counts as restricted when its payment type
        // contains "restriction".
        _isRestrictionOrg = _dataManager.Licenses.Full.PaymentType.Contains("restriction");
        _isLocalOrg = _dataManager.OrganizationInfo.OrgDetails.IsLocal;
        SubmitButton.interactable = true;
        _loaderManualInput.SetActive(false);
        _loaderUploadInput.SetActive(false);
        ToggleSections();

        // Fill Group List (This will be sorted)
        _groupDropdown.options.Clear();
        // Falls back to the first, alphabetically smallest, group when no group matches the
        // organization's default.
        int defaultGroupDropdownIndex = 0;
        // Stays -1 when the organization's default program is not in the list, which forces the
        // Guided Program fallback below.
        int defaultProgramDropdownIndex = -1;
        _orderedGroupList = _dataManager.OrganizationInfo.OrgGroups.OrderBy(e => e.GroupName).ToArray();
        foreach (OrgInfoGroup g in _orderedGroupList)
        {
            _groupDropdown.options.Add(new TMP_Dropdown.OptionData(g.GroupName));
            // Records the position of the default group among the sorted options; if several
            // matched, the last one would win.
            if (g.Instance == _dataManager.OrganizationInfo.OrgDetails.DefaultGroupId)
                defaultGroupDropdownIndex = _groupDropdown.options.Count - 1;
        }

        // Fill Program List
        _programDropdown.ClearItems();
        _orderedProgramList = _dataManager.OrganizationInfo.OrgPrograms.OrderBy(e => e.sTitle).ToArray();
        List<DropdownSelectItem> programList = new List<DropdownSelectItem>();
        for (int i = 0; i < _orderedProgramList.Length; i++)
        {
            // ListIndex is the position in the sorted array, so subclasses can map a dropdown
            // selection back to _orderedProgramList.
            programList.Add(new DropdownSelectItem()
            {
                ListIndex = i,
                Name = _orderedProgramList[i].sTitle,
                Category = _orderedProgramList[i].Category,
            });
            if (_orderedProgramList[i].Instance == _dataManager.OrganizationInfo.OrgDetails.DefaultNTpInstance)
                defaultProgramDropdownIndex = i;
        }
        _programDropdown.SetItems(programList);
        // Guided Program is preselected when the organization prefers it or when its default
        // program could not be found.
        if (_dataManager.OrganizationInfo.OrgDetails.IsGuidedProgram || defaultProgramDropdownIndex == -1)
        {
            // Setup Guided Program for default
            _programDropdown.SelectItem(-1, "Guided Program", false);
            _isGuidedProgramSelected = true;
            _defaultProgramGuidedProgramCheckmark.SetActive(true);
        }
        else
        {
            // Default to org's setting
            _programDropdown.SelectItem(defaultProgramDropdownIndex);
        }

        _groupDropdown.value = defaultGroupDropdownIndex;
        _leaderboardToggle.SetValue(_dataManager.OrganizationInfo.OrgDetails.IsOptInLeaderboard);
        _dashboardDropdown.value = GetDashboardIndex(_dataManager.OrganizationInfo.OrgDetails.DefaultDashboardOption);
        // Only advanced admins see the open-training option; for everyone else it is hidden and
        // forced off so it cannot be submitted on.
        if (_dataManager.AllUserInfo.Data.AdvancedAdmin == false)
        {
            _openTrainingSection.SetActive(false);
            _isAbleToDoOpenTraining.SetValue(false);
        }
        else
        {
            _isAbleToDoOpenTraining.SetValue(_dataManager.OrganizationInfo.OrgDetails.DefaultOpenTrainingOption);
        }

        // Runs after the dashboard and both toggles have been set, so the warnings reflect the
        // defaults just applied.
        RefreshLiteDashboardWarnings();

        // Offline Overrides
        if (_dataManager.UseConfigType == DataManager.ConfigType.Offline)
        {
            // Offline mode supports only direct creation: the invite tab is hidden and create is
            // preselected.
            _methodInvite.gameObject.SetActive(false);
            _methodCreate.Select();

            // Hides the whole email row; because IsPersonalInfoValid skips inactive inputs, the
            // email no longer blocks submission.
            _emailInput.transform.parent.gameObject.SetActive(false);
            _downloadTemplateText.text = "1. Download the .xlxs template below.";
        }

        // Submit state follows the freshly reset fields once page 1 is shown.
        ValidateInput();
    }
    #endregion

    #region Callback Functions
    /// <summary>
    /// Registers every input listener once, from Start; subclasses can override to add more but
    /// should call this base version to keep validation wired.
    /// </summary>
    protected virtual void SetupInputEvents()
    {
        // Method
        _methodTabActionManager.OnSelectEvent = () =>
        {
            OnToggleSelect();
            UpdateStepLabels();
        };

        // Activate On Date
        _activateOnCalendar.onClick.AddListener(ShowCalendar);
        // Calling with no date clears the activation date back to "Upon Sign-Up".
        _activateOnClear.onClick.AddListener(() => SetActivateOnDate());

        // Expiration
        _expirationMonthsButton.onClick.AddListener(() => ToggleExpirationInput(true));
        _expirationClear.onClick.AddListener(() => ToggleExpirationInput(false));
        _expirationInput.onEndEdit.AddListener((string text) =>
        {
            // Blank, non-numeric, zero or negative entries collapse the field back to auto-renew,
            // for example "0" or "abc"; values above 99 are capped, so "150" becomes "99" without
            // triggering the value-changed listeners.
            if (!int.TryParse(text, out int months) || months <= 0)
            {
                ToggleExpirationInput(false);
            }
            else if (months > 99)
            {
                _expirationInput.SetTextWithoutNotify("99");
            }
        });

        // Personal Info
        _firstNameInput.onValueChanged.AddListener((string text) =>
        {
            // The outline marks a missing name, and each edit revalidates the whole form.
            _firstNameInput.GetComponent<Outline>().enabled = string.IsNullOrWhiteSpace(text);
            ValidateInput();
        });
        _lastNameInput.onValueChanged.AddListener((string text) =>
        {
            _lastNameInput.GetComponent<Outline>().enabled = string.IsNullOrWhiteSpace(text);
            ValidateInput();
        });
        _emailInput.onValueChanged.AddListener((string text) =>
        {
            // Email is optional when creating, so a blank field is flagged only for invite; any
            // non-blank text must pass ValidateEmail for either method.
            _emailInput.GetComponent<Outline>().enabled =
                (!_methodCreate.IsSelected || !string.IsNullOrWhiteSpace(text))
                && !ValidationUtils.ValidateEmail(text);
            ValidateInput();
        });
        _passwordInput.onValueChanged.AddListener((string text) =>
        {
            _passwordInput.GetComponent<Outline>().enabled = !ValidationUtils.ValidatePassword(text);
            ValidateInput();
        });

        // Training
        _defaultProgramGuidedProgram.onClick.AddListener(() =>
        {
            // Setup Guided Program for default
            _programDropdown.SelectItem(-1, "Guided Program", false);
            _isGuidedProgramSelected = true;
            _defaultProgramGuidedProgramCheckmark.SetActive(true);
        });
        // Picking a real program cancels the Guided Program choice and its checkmark.
        _programDropdown.OnItemSelect = () =>
        {
            _isGuidedProgramSelected = false;
            _defaultProgramGuidedProgramCheckmark.SetActive(false);
            ValidateInput();
        };
        _groupDropdown.onValueChanged.AddListener(_ => ValidateInput());

        // Permissions
        _dashboardDropdown.onValueChanged.AddListener(_ =>
        {
            RefreshLiteDashboardWarnings();
            ValidateInput();
        });
        // The toggles only affect the lite-dashboard warnings, not validity, so they do not
        // revalidate.
        _isAbleToDoOpenTraining.OnToggle = _ => RefreshLiteDashboardWarnings();
        _leaderboardToggle.OnToggle = _ => RefreshLiteDashboardWarnings();
    }
    #endregion

    #region Private Functions
    /// <summary>
    /// Called on every page switch. Email and password outlines are cleared only when the field is
    /// empty, so non-empty invalid text keeps its warning across pages.
    /// </summary>
    private void ClearInputOutlines()
    {
        _firstNameInput.GetComponent<Outline>().enabled = false;
        _lastNameInput.GetComponent<Outline>().enabled = false;
        if (string.IsNullOrWhiteSpace(_emailInput.text))
        {
            // Methods can toggle this active state
            _emailInput.GetComponent<Outline>().enabled = false;
        }
        if (string.IsNullOrWhiteSpace(_passwordInput.text))
        {
            // Methods can toggle this active state
            _passwordInput.GetComponent<Outline>().enabled = false;
        }
    }

    /// <summary>
    /// Both the forward arrow and the next-step button go to page two and the back arrow to page
    /// one; these use the animated path.
    /// </summary>
    private void SetupPageButtons()
    {
        _prevStepArrow.onClick.AddListener(() =>
        {
            SetPage(0);
        });
        _nextStepArrow.onClick.AddListener(() =>
        {
            SetPage(1);
        });
        _nextStepButton.onClick.AddListener(() =>
        {
            SetPage(1);
        });

        _stepCirclePage1.Init(0);
        _stepCirclePage2.Init(1);
    }

    /// <summary>
    /// Hook for subclasses to show or hide sections for the current org; the base only renumbers
    /// the step labels.
    /// </summary>
    protected virtual void ToggleSections()
    {
        UpdateStepLabels();
    }

    /// <summary>
    /// Does nothing until one of the two methods is selected. Create shows the activation date,
    /// name and password fields, while invite hides them and asks for email only; either choice
    /// unlocks the next-step controls and the duration section.
    /// </summary>
    protected virtual void OnToggleSelect()
    {
        if (_methodCreate.IsSelected || _methodInvite.IsSelected)
        {
            bool isCreateMethod = _methodCreate.IsSelected;
            _activateOnSection.SetActive(isCreateMethod);
            _firstNameInput.transform.parent.gameObject.SetActive(isCreateMethod);
            _lastNameInput.transform.parent.gameObject.SetActive(isCreateMethod);
            _passwordInput.transform.parent.gameObject.SetActive(isCreateMethod);
            _submitText.text = isCreateMethod ? "Create" : "Invite";

            _nextStepArrow.interactable = true;
            _nextStepButton.interactable = true;
            _nextStepButton.GetComponent<HoverStyling>().IsDisabled = false;
            _canvasGroupDuration.SetState(true);

            _emailPlaceholder.text = isCreateMethod ? "Enter user's e-mail (optional)" : "Enter user's e-mail";
        }
    }

    /// <summary>
    /// Numbers the visible steps consecutively by subtracting one for each hidden section above.
    /// Example: with the user-type section hidden and the rest shown, the labels read 1, 1, 2, 3,
    /// 4, 5, so user type and method both show 1.
    /// </summary>
    protected void UpdateStepLabels()
    {
        int stepLabel = 0;
        _stepLabelUserType.text = $"{1 + stepLabel}";
        stepLabel -= _userTypeSection.IsActiveSelf() ? 0 : 1;
        _stepLabelMethod.text = $"{2 + stepLabel}";
        _stepLabelDuration.text = $"{3 + stepLabel}";
        // Hiding the duration section shifts only the steps after it, since the duration label was
        // already written.
        stepLabel -= _durationSection.IsActiveSelf() ? 0 : 1;
        _stepLabelPersonalInfo.text = $"{4 + stepLabel}";
        stepLabel -= _trainingSection.activeSelf ? 0 : 1;
        _stepLabelTrainingInfo.text = $"{5 + stepLabel}";
        _stepLabelPermissions.text = $"{6 + stepLabel}";
    }

    /// <summary>
    /// Gates sections in order: failed personal info dims both training and permissions, failed
    /// training info dims only permissions, and Submit is enabled only when all three checks pass.
    /// </summary>
    protected void ValidateInput()
    {
        // Validate Personal Info
        if (!IsPersonalInfoValid())
        {
            _canvasGroupTrainingInfo.SetState(false);
            _canvasGroupPermissions.SetState(false);

            // Disable Submit
            SubmitButton.interactable = false;
            SubmitButton.GetComponent<HoverStyling>().IsDisabled = true;
            return;
        }

        // Display Training Info
        _canvasGroupTrainingInfo.SetState(true);

        // Validate Training Info
        if (!IsTrainingInfoValid())
        {
            _canvasGroupPermissions.SetState(false);

            // Disable Submit
            SubmitButton.interactable = false;
            SubmitButton.GetComponent<HoverStyling>().IsDisabled = true;
            return;
        }

        // Display Permission Info
        _canvasGroupPermissions.SetState(true);

        // Validate Permission Info
        if (!IsPermissionInfoValid())
        {
            // Disable Submit
            SubmitButton.interactable = false;
            SubmitButton.GetComponent<HoverStyling>().IsDisabled = true;
            return;
        }

        // Validate Overall
        SubmitButton.interactable = true;
        SubmitButton.GetComponent<HoverStyling>().IsDisabled = false;
    }

    /// <summary>
    /// Checks only inputs active in the hierarchy, so fields hidden by the chosen method, by
    /// offline mode or by an inactive page are skipped.
    /// </summary>
    protected virtual bool IsPersonalInfoValid()
    {
        // Check first name
        if (_firstNameInput.gameObject.activeInHierarchy
            && string.IsNullOrWhiteSpace(_firstNameInput.text))
            return false;

        // Check last name
        if (_lastNameInput.gameObject.activeInHierarchy
            && string.IsNullOrWhiteSpace(_lastNameInput.text))
            return false;

        // Check email
        if (_emailInput.gameObject.activeInHierarchy
            && (!_methodCreate.IsSelected || !string.IsNullOrWhiteSpace(_emailInput.text))
            && !ValidationUtils.ValidateEmail(_emailInput.text))
            return false;

        // Check password
        if (_passwordInput.gameObject.activeInHierarchy
            && !ValidationUtils.ValidatePassword(_passwordInput.text))
            return false;

        // Check conditions passed
        return true;
    }

    /// <summary>
    /// A program is valid when a real item is selected or Guided Program is chosen; a negative
    /// group value fails.
    /// </summary>
    protected virtual bool IsTrainingInfoValid()
    {
        // Check program dropdown
        if (_programDropdown.gameObject.activeInHierarchy
            && _programDropdown.SelectedIndex < 0
            && !_isGuidedProgramSelected)
            return false;

        // Check group dropdown
        if (_groupDropdown.gameObject.activeInHierarchy
            && _groupDropdown.value < 0)
            return false;

        // Check conditions passed
        return true;
    }

    /// <summary>
    /// Fails only when the dashboard dropdown is visible and has a negative value; index 0 is still
    /// accepted.
    /// </summary>
    protected virtual bool IsPermissionInfoValid()
    {
        // Check dashboard dropdown
        if (_dashboardDropdown.gameObject.activeInHierarchy
            && _dashboardDropdown.value < 0)
            return false;

        // Check conditions passed
        return true;
    }

    /// <summary>
    /// Returns to the state with no method chosen: next-step controls and the duration section are
    /// locked until OnToggleSelect runs, the activation date is cleared and expiration shows
    /// auto-renew.
    /// </summary>
    public override void ResetFields()
    {
        base.ResetFields();

        _methodTabActionManager.DeselectActiveTab(true);

        // Set Default Values
        _activateOnSection.SetActive(true);
        SetActivateOnDate();
        ToggleExpirationInput(false);
        _nextStepArrow.interactable = false;
        _nextStepButton.interactable = false;
        _nextStepButton.GetComponent<HoverStyling>().IsDisabled = true;
        _canvasGroupDuration.SetState(false);

        _firstNameInput.text = "";
        _lastNameInput.text = "";
        _emailInput.text = "";
        _passwordInput.text = "";

        // Forgets any previously picked import file, so a reopened popup starts without one.
        _filenameLabel.text = "";
        _uploadedFileString = "";
    }

    private void UploadFileHandler()
    {
        string csvPath = FileHelper.GetFileFromUser("Open Template", "CSV Files", new string[] { "csv" });
        if (csvPath != null)
        {
            //get file name from path
            string[] fileNameFromPath = csvPath.Replace("\\\\", "\\").Split('\\', '/');
            _filenameLabel.text = fileNameFromPath[fileNameFromPath.Length - 1];
            _uploadedFileString = csvPath;
        }
    }

    /// <summary>
    /// Implemented by subclasses to send the file at _uploadedFileString.
    /// </summary>
    protected abstract void SubmitUploadedFile();
    /// <summary>
    /// Must be started as a coroutine; after half a second it opens the given path, reports success
    /// and closes the popup.
    /// </summary>
    protected IEnumerator OpenCSV(string path)
    {
        yield return new WaitForSeconds(.5f);
        OpenURL.OpenStatic(path);
        NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Users were added successfully", 8);
        HidePopup(true);
    }

    public void CopyCredentials()
    {
        // Joins the three credential fields with CRLF line breaks so they paste as separate lines.
        ClipboardHelper.CopyToClipboard($"" +
            $"User ID: {_credUserId.text}\r\n" +
            $"Password: {_credPassword.text}\r\n" +
            $"Download Link: {_credDownloadLink.text}"
        );
        NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The login information has been copied to your clipboard", 8);
    }

    #region Calendar Functions
    /// <summary>
    /// Creates a new calendar under the parent canvas on each click, opened on the current
    /// activation date or today. The chosen date goes through SetActivateOnDate, so past dates and
    /// today are rejected.
    /// </summary>
    private void ShowCalendar()
    {
        CalendarPopup calendarPopup = Instantiate(_calendarPopupPrefab, GetComponentInParent<Canvas>().transform).GetComponent<CalendarPopup>();
        calendarPopup.Init((DateTime date) =>
        {
            SetActivateOnDate(date);
        }, _activateOnDate ?? DateTime.Today);
    }

    private void SetActivateOnDate(DateTime? date = null)
    {
        // Only dates later than today are kept. Because the comparison is against midnight today,
        // picking today itself compares equal and falls back to "Upon Sign-Up".
        if (date != null && DateTime.Compare((DateTime)date, DateTime.Today) > 0)
        {
            _activateOnDate = date;
            _activateOnDateLabel.text = ((DateTime)_activateOnDate).ToDateStringPretty();
            _activateOnCalendarIcon.gameObject.SetActive(false);
            _activateOnClear.gameObject.SetActive(true);
        }
        else
        {
            _activateOnDate = null;
            _activateOnDateLabel.text = "Upon Sign-Up";
            _activateOnCalendarIcon.gameObject.SetActive(true);
            _activateOnClear.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Switches between the months entry, which gets focus, and the auto-renew display; switching
    /// off also clears the typed month count.
    /// </summary>
    private void ToggleExpirationInput(bool isActive)
    {
        if (isActive)
        {
            _expirationClear.gameObject.SetActive(true);
            _expirationMonths.SetActive(true);
            _expirationCalendarIcon.SetActive(false);
            _expirationAutoRenew.SetActive(false);
            _expirationInput.Select();
        }
        else
        {
            _expirationClear.gameObject.SetActive(false);
            _expirationMonths.SetActive(false);
            _expirationCalendarIcon.SetActive(true);
            _expirationAutoRenew.SetActive(true);
            _expirationInput.text = "";
        }
    }
    #endregion

    #region Dashboard Section
    /// <summary>
    /// Maps dropdown index to the dashboard value: 1 is "standard", 2 is "lite", and anything else,
    /// including 0, gives an empty string.
    /// </summary>
    protected string GetDashboardValue(int index)
    {
        return index switch
        {
            1 => "standard",
            2 => "lite",
            _ => "",
        };
    }

    /// <summary>
    /// Inverse of GetDashboardValue, case-insensitive and null-tolerant: "Lite" gives 2, while null
    /// or an unknown mode gives 0.
    /// </summary>
    protected int GetDashboardIndex(string mode)
    {
        return mode?.ToLower() switch
        {
            "standard" => 1,
            "lite" => 2,
            _ => 0,
        };
    }
    #endregion

    #region Popup Pages
    /// <summary>
    /// Wrapper for button listeners that runs the animated transition.
    /// </summary>
    private void SetPage(int pageIndex)
    {
        StartCoroutine(SetPage(pageIndex, true));
    }
    /// <summary>
    /// Ignores requests for the page already shown. _currentPage is updated before the fade, so
    /// repeated clicks during the animation do not restart it.
    /// </summary>
    private IEnumerator SetPage(int pageIndex, bool isPlayAnimation)
    {
        if (_currentPage != pageIndex)
        {
            ClearInputOutlines();
            CanvasGroup prevCanvasGroup, nextCanvasGroup;
            if (pageIndex == 0)
            {
                _stepCirclePage1.SetActive(true);
                _stepCirclePage2.SetActive(false);
                prevCanvasGroup = _canvasGroupPage2;
                nextCanvasGroup = _canvasGroupPage1;
            }
            else
            {
                _stepCirclePage1.SetActive(false);
                _stepCirclePage2.SetActive(true);
                prevCanvasGroup = _canvasGroupPage1;
                nextCanvasGroup = _canvasGroupPage2;
            }

            _currentPage = pageIndex;

            if (isPlayAnimation)
            {
                nextCanvasGroup.alpha = 0f;
                float elapsedTime = 0f;
                // Fades out over half of _fadeDuration and fades in over the other half, for
                // example 0.05 s each with the default 0.1 s. Unscaled time keeps the fade running
                // even when the time scale is zero.
                while (elapsedTime < _fadeDuration / 2f)
                {
                    prevCanvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsedTime / (_fadeDuration / 2f));
                    elapsedTime += Time.unscaledDeltaTime;
                    yield return null;
                }
                prevCanvasGroup.alpha = 0f;
                prevCanvasGroup.gameObject.SetActive(false);
                nextCanvasGroup.gameObject.SetActive(true);
                _prevStepArrow.gameObject.SetActive(pageIndex > 0);
                _nextStepArrow.gameObject.SetActive(pageIndex < 1);

                // Revalidates once the new page is active, because the validators skip inputs that
                // are not active in the hierarchy.
                ValidateInput();

                elapsedTime = 0f;
                while (elapsedTime < _fadeDuration / 2f)
                {
                    nextCanvasGroup.alpha = Mathf.Lerp(0f, 1f, elapsedTime / (_fadeDuration / 2f));
                    elapsedTime += Time.unscaledDeltaTime;
                    yield return null;
                }
                nextCanvasGroup.alpha = 1f;
            }
            else
            {
                prevCanvasGroup.gameObject.SetActive(false);
                nextCanvasGroup.gameObject.SetActive(true);
                _prevStepArrow.gameObject.SetActive(pageIndex > 0);
                _nextStepArrow.gameObject.SetActive(pageIndex < 1);
                prevCanvasGroup.alpha = 0f;
                nextCanvasGroup.alpha = 1f;
            }
        }
    }

    /// <summary>
    /// On any header tab other than the first, the arrows and both step circles are hidden. On the
    /// first tab, the arrows reappear according to the current page.
    /// </summary>
    private void TogglePageElements(int tabIndex)
    {
        bool isFirstPage = tabIndex == 0;
        _prevStepArrow.gameObject.SetActive(isFirstPage && _currentPage > 0);
        _nextStepArrow.gameObject.SetActive(isFirstPage && _currentPage < 1);
        _stepCirclePage1.gameObject.SetActive(isFirstPage);
        _stepCirclePage2.gameObject.SetActive(isFirstPage);
    }
    #endregion

    /// <summary>
    /// A warning appears beside open training or the leaderboard only when the lite dashboard is
    /// chosen and that option is switched on.
    /// </summary>
    private void RefreshLiteDashboardWarnings()
    {
        bool isLiteDashboard = GetDashboardValue(_dashboardDropdown.value) == "lite";
        _openTrainingLiteDashboardWarnings.SetActive(isLiteDashboard && _isAbleToDoOpenTraining.IsOn);
        _leaderboardLiteDashboardWarnings.SetActive(isLiteDashboard && _leaderboardToggle.IsOn);
    }
    #endregion
}
