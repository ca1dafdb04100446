/*
 * Extends the generic user-creation popup for end users. It adds user-type tabs (full,
 * remote/external and baseline) driven by the organization's licenses, a trainer picker built from
 * active admins, baseline exercise settings and links to download import templates. ShowPopup
 * reads the license flags and fills the trainer list, and ToggleSections and OnToggleSelect then
 * show or hide sections from those flags and the selected tab. Submit and SubmitUploadedFile both
 * confirm with the admin and check remaining licenses through HelperPopupUserLicense before
 * calling the server. On success they refresh the user tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SyleRio.Tooltip;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using ProgramManager;

public class PopupCreateEnduser : PopupCreateUser
{
    /// <summary>
    /// Its IsReloadData flag is set each time a manual submit passes the license check or an import
    /// succeeds.
    /// </summary>
    [Header("Program Manager")]
    [SerializeField]
    private ProgramCreationManager _programCreationManager;
    
    /// <summary>
    /// Tab group whose selection drives OnToggleSelect and the step labels, through the
    /// OnSelectEvent assigned in SetupInputEvents.
    /// </summary>
    [Header("User Type")] [SerializeField]
    private TabActionManager _userTypeTabActionManager;
    [SerializeField]
    private TabActionItem _userTypeFull;
    [SerializeField]
    private TabActionItem _userTypeExternal;
    /// <summary>
    /// Baseline tab. It is shown only when the baseline license has a payment type, and selecting
    /// it sends the baseline package, exercise target and duration.
    /// </summary>
    [SerializeField]
    private TabActionItem _userTypeBaseline;

    [Header("Training Info")]
    [SerializeField]
    private GameObject _exerciseParamSection;
    [SerializeField]
    private TMP_Dropdown _targetDropdown;
    [SerializeField]
    private TMP_Dropdown _durationDropdown;
    [SerializeField]
    private GameObject _trainerSection;
    [SerializeField]
    private TMP_Dropdown _trainerDropdown;
    [Header("Import File")]
    [SerializeField]
    private GameObject _downloadRegularGroup;
    [SerializeField]
    private GameObject _downloadPackageGroup;
    [SerializeField]
    private GameObject _inviteTemplateRegularSection;
    [SerializeField]
    private GameObject _inviteTemplatePackageSection;
    [SerializeField] protected Button _downloadInviteRegularButton;
    [SerializeField] protected Button _downloadCreateRegularButton;
    [SerializeField] protected Button _downloadInvitePackageButton;
    [SerializeField] protected Button _downloadCreatePackageButton;


    /// <summary>
    /// Active admins sorted by first name. Entry i matches trainer dropdown option i, and Submit
    /// relies on that to map the selected value back to an admin Instance.
    /// </summary>
    private OrgInfoAdmin[] _orderedAdminList;
    /// <summary>
    /// Refreshed on each ShowPopup from whether the External license has a non-blank payment type.
    /// It controls the remote user tab.
    /// </summary>
    private bool _hasExternal;
    /// <summary>
    /// Refreshed on each ShowPopup from the Baseline license payment type. It picks the template
    /// set, shows the baseline tab and exercise section, and is passed to CSV validation.
    /// </summary>
    private bool _hasBaseline;

    /// <summary>
    /// Each template button opens a file under the media URL's UploadTemplates folder. The regular
    /// and package variants match the non-baseline and baseline download groups chosen in
    /// ShowPopup.
    /// </summary>
    public override void Start()
    {
        base.Start();

        _downloadInviteRegularButton.onClick.AddListener(() =>
        {
            OpenURL.OpenStatic(_mediaUrl + "/UploadTemplates/InviteUserTemplate.xlsx");
        });

        _downloadCreateRegularButton.onClick.AddListener(() =>
        {
            OpenURL.OpenStatic(_mediaUrl + "/UploadTemplates/CreateUserTemplate.xlsx");
        });

        _downloadInvitePackageButton.onClick.AddListener(() =>
        {
            OpenURL.OpenStatic(_mediaUrl + "/UploadTemplates/InviteUserPackageTemplate.xlsx");
        });

        _downloadCreatePackageButton.onClick.AddListener(() =>
        {
            OpenURL.OpenStatic(_mediaUrl + "/UploadTemplates/CreateUserPackageTemplate.xlsx");
        });
    }

    public override void ShowPopup()
    {
        // The license flags are refreshed before base.ShowPopup, so the overrides here that read
        // them (ToggleSections and OnToggleSelect) see this opening's values if the base call
        // reaches them.
        _hasExternal = !string.IsNullOrWhiteSpace(Singleton<DataManager>.Instance.Licenses.External.PaymentType);
        _hasBaseline = !string.IsNullOrWhiteSpace(Singleton<DataManager>.Instance.Licenses.Baseline.PaymentType);

        base.ShowPopup();

        int defaultSelected = 0;
        // The options are cleared first because the list is rebuilt on every opening; without
        // this, admins would repeat.
        _trainerDropdown.options.Clear();
        // Only admins with status "0" are listed, sorted by first name.
        _orderedAdminList = _dataManager.OrganizationInfo.OrgAdmins
            .Where(e => e.CurStatus == "0")
            .OrderBy(e => e.FirstName)
            .ToArray();

        foreach (OrgInfoAdmin orgAdmin in _orderedAdminList)
        {
            _trainerDropdown.options.Add(new TMP_Dropdown.OptionData(orgAdmin.FirstName + " " + orgAdmin.LastName));
            // Preselects the signed-in user's own entry. With admins Ann, Bob (the current user)
            // and Cara the default is index 1. If the current user is not listed, index 0 stays
            // selected.
            if (orgAdmin.Instance == _dataManager.AllUserInfo.Data.Instance)
            {
                defaultSelected = _trainerDropdown.options.Count - 1;
            }
        }

        _trainerDropdown.value = defaultSelected;
        
        // Baseline organizations get the package templates and others get the regular ones, so
        // exactly one group is visible.
        _downloadPackageGroup.SetActive(_hasBaseline);
        _downloadRegularGroup.SetActive(!_hasBaseline);
        
        // In offline mode both invite template sections are hidden, while the create templates
        // keep their state.
        if (_dataManager.UseConfigType == DataManager.ConfigType.Offline)
        {
            _inviteTemplateRegularSection.SetActive(false);
            _inviteTemplatePackageSection.SetActive(false);
        }

        // With a remote license the external tab is relabelled and given a tooltip. Without one it
        // is hidden here and again in ToggleSections.
        if (_hasExternal)
        {
            _userTypeExternal.GetComponentInChildren<TMP_Text>().text = "Remote User";
            _userTypeExternal.GetComponentInChildren<TooltipHoverItem>().Text =
                "Remote users have full training capabilities and don’t count against organization plan limits.";
        }
        else
        {
            _userTypeExternal.gameObject.SetActive(false);
        }
    }

    protected override void SetupInputEvents()
    {
        base.SetupInputEvents();
        // Changing the trainer re-runs validation, which includes the trainer check in
        // IsTrainingInfoValid.
        _trainerDropdown.onValueChanged.AddListener(_ => ValidateInput());

        // Assigning rather than adding replaces any earlier handler on the tab group.
        // OnToggleSelect runs before the step labels are updated.
        _userTypeTabActionManager.OnSelectEvent = () =>
        {
            OnToggleSelect();

            UpdateStepLabels();
        };
    }

    protected override void ToggleSections()
    {
        _userTypeBaseline.gameObject.SetActive(_hasBaseline);
        _userTypeExternal.gameObject.SetActive(_hasExternal);
        // The type tabs follow the license flags, and the whole type section hides when neither
        // extra tab is active, leaving full as the only type. The trainer section depends on the
        // admin license total, and open training is offered only to advanced admins.
        _userTypeSection.SetActive(_userTypeBaseline.gameObject.activeSelf || _userTypeExternal.gameObject.activeSelf);

        // in case the org has exactly 1 admin account 
        _trainerSection.SetActive(!(_dataManager.Licenses.Admin.Total == 1));
        // in case of advanced admin
        _openTrainingSection.SetActive(Singleton<DataManager>.Instance.AllUserInfo.Data.AdvancedAdmin);
        
        base.ToggleSections();
    }

    protected override void OnToggleSelect()
    {
        base.OnToggleSelect();

        // The invite method is hidden only for a local organization with the full type selected.
        // Those users get a default password, so the password field also hides in that case;
        // otherwise it shows only for the create method.
        _methodInvite.gameObject.SetActive(!_isLocalOrg || !_userTypeFull.IsSelected);
        _passwordInput.transform.parent.gameObject.SetActive(_methodCreate.IsSelected
                                                             && (!_isLocalOrg || !_userTypeFull.IsSelected));

        // handle training session UI if license type a baseline is available
        if (_hasBaseline)
        {
            // Baseline users get exercise target and duration instead of the program, open
            // training, leaderboard and duration sections. None of these are touched when there is
            // no baseline license.
            _exerciseParamSection.SetActive(_userTypeBaseline.IsSelected);
            _programDropdown.transform.parent.gameObject.SetActive(_userTypeFull.IsSelected || _userTypeExternal.IsSelected);
            _openTrainingSection.SetActive(_dataManager.AllUserInfo.Data.AdvancedAdmin && !_userTypeBaseline.IsSelected);
            _leaderboardSection.SetActive(!_userTypeBaseline.IsSelected);
            _durationSection.SetActive(!_userTypeBaseline.IsSelected);
        }
    }

    public override void ResetFields()
    {
        base.ResetFields();

        // Full is reselected after the base reset, so each new entry starts from the default type.
        _userTypeFull.Select();
    }

    protected override void SubmitUploadedFile()
    {
        // _uploadedFileString holds the chosen file's path. It is cleared after a successful
        // import, so a second submit without picking a new file stops here.
        if (string.IsNullOrWhiteSpace(_uploadedFileString))
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please select a valid CSV file", 8);
            return;
        }

        // The button stays disabled until one of the exits below re-enables it. This blocks
        // duplicate imports while validation and the request run.
        _submitUploadedFileBtn.interactable = false;
        // Validation takes the baseline flag into account. It reports success, the failing line
        // number and text, the user count and the license types found.
        ValidationUtils.ValidateImportUserCSV(_uploadedFileString, _hasBaseline, (isSuccess, lineNb, line, amtUsers, userTypes) =>
        {
            if (!isSuccess)
            {
                // A negative line number means no single line failed, so only the button is
                // restored and no popup is shown.
                if (lineNb >= 0)
                {
                    string message = $"There are error(s) with the file:\n\n" +
                                     $"Line {lineNb}:\n" +
                                     $"<color=#ff5050>{line}</color>\n\n" +
                                     $"Common errors are:\n" +
                                     $"1.There is a typo in the email or status\n" +
                                     $"2.It was not saved in CSV (comma delimited) format";

                    _popupConfirm.ShowPopup(message, WarningColor.Red, "OK", "No", true, true, this);
                    // Listeners are cleared so that a continue handler from an earlier use of the
                    // shared popup does not run when this error is dismissed.
                    _popupConfirm.OnContinue.RemoveAllListeners();
                }
                _submitUploadedFileBtn.interactable = true;
                
                return;
            }

            byte[] bytesFile;
            try
            {
                // Reading can throw, for example when another program holds the file open. That
                // path restores the button.
                bytesFile = FileHelper.GetBytesFromPath(_uploadedFileString);
            }
            catch (Exception)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Unable to open the file, make sure it isn't currently open in any other program", 8);
                _submitUploadedFileBtn.interactable = true;
                return;
            }
            // An empty file carries no content, so it is rejected the same way as a missing one.
            if (bytesFile.Length == 0)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Please select a valid CSV file", 8);
                _submitUploadedFileBtn.interactable = true;
                return;
            }
            PostImportUsers data = new PostImportUsers
            {
                Content = Encoding.UTF8.GetString(bytesFile, 0, bytesFile.Length)
            };

            // Response handler. Whatever the result, it hides the upload loader and restores the
            // button at the end.
            Action<ImportUsersResponse> onResponse = response =>
            {
                if (response.Result == "Fail")
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, response.Message, 8);
                }
                else
                {
                    // On success the file selection and label are cleared and the program manager
                    // is flagged to reload.
                    _programCreationManager.IsReloadData = true;
                    _uploadedFileString = null;
                    _filenameLabel.text = "";
                    if (response.Data.Type == "CreateUsers")
                    {
                        // One output line per created user plus a header, so two users give three
                        // lines. Fields are joined with commas in the header's order.
                        string[] lines = new string[response.Data.CSVOutput.Length + 1];
                        lines[0] = "First Name,Last Name,User ID,Password,Download Link";
                        for (int i = 0; i < response.Data.CSVOutput.Length; i++)
                        {
                            ImportUsersCSV user = response.Data.CSVOutput[i];
                            lines[i + 1] = user.FirstName + "," + user.LastName + "," + user.UserId + "," + user.Password + "," + user.DownloadUrl;
                        }

                        string message = $"Your users have been created.\nDownload, save, and share the login and download information with them.";
                        _popupConfirm.ShowPopup(message, WarningColor.Hidden, "DOWNLOAD", "No", true, true, this);
                        _popupConfirm.OnContinue.RemoveAllListeners();
                        // The CSV is written to disk and opened only if the admin chooses
                        // DOWNLOAD.
                        _popupConfirm.OnContinue.AddListener(() =>
                        {
                            string path = CSVWriter.WriteCSV("CreatedUsers.csv", lines);
                            StartCoroutine(OpenCSV(path));
                        });

                        _tableUsers.FetchItems();
                        _tableGroups.FetchItems();
                        _tableAdmins.FetchItems();
                    }
                    else if (response.Data.Type == "InviteUsers")
                    {
                        // A partial invite reports invited over total. With 5 users in the file
                        // and 2 not added, this reads 3/5.
                        if (response.Data.NbOfUsersNotAdded > 0)
                        {
                            NotificationsManager.ShowNotification(NotificationType.SUCCESS, string.Format("{0}/{1} users were invited successfully", amtUsers - response.Data.NbOfUsersNotAdded, amtUsers), 8);
                        }
                        else
                        {
                            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "User(s) have been sent a confirmation email", 8);
                        }

                        _tableUsers.FetchItems();
                        HidePopup(true);
                    }
                }

                _loaderUploadInput.SetActive(false);
                _submitUploadedFileBtn.interactable = true;
            };

            // The loader shows before the license check. The response handler and the cancel
            // callback each hide it.
            _loaderUploadInput.SetActive(true);

            // The POST to admin/ImportUsers starts only from the first callback. The second
            // callback restores the UI when the license check does not go ahead.
            HelperPopupUserLicense.CheckForRemainingUserLicense(
                _popupConfirm,
                userTypes,
                () =>
                {
                    StartCoroutine(
                        APIUtils.POST_API_Call(
                            _dataManager, "admin/ImportUsers", JsonUtility.ToJson(data), null, onResponse
                        )
                    );
                },
                () =>
                {
                    _loaderUploadInput.SetActive(false);
                    _submitUploadedFileBtn.interactable = true;
                }
            );
        });
    }

    public override void Submit()
    {
        // The tab and method states are captured now, so later callbacks use the choices made at
        // submit time.
        bool isMethodInvite = _methodInvite.IsSelected;
        bool isMethodCreate = _methodCreate.IsSelected;
        bool isUserTypeFull = _userTypeFull.IsSelected;
        bool isUserTypeExternal = _userTypeExternal.IsSelected;
        bool isUserTypeBaseline = _userTypeBaseline.IsSelected;

        string activateOn = "";
        int monthsUntilExpiration = 0;

        // Baseline users send no activation date and zero months. For others, a blank or
        // non-numeric expiration also gives 0, because TryParse fails.
        if (!isUserTypeBaseline)
        {
            activateOn = _activateOnDate.HasValue ? _activateOnDate.Value.ToStringAPI() : "";
            int.TryParse(_expirationInput.text.Trim(), out monthsUntilExpiration);
        }

        // True unless a restricted organization is adding a full user. It picks the billing
        // wording and the AGREE label. If neither method is selected, the message stays empty.
        bool isNotARestrictedOrganisation = !_isRestrictionOrg || isUserTypeBaseline || isUserTypeExternal;
        string message = "";
        string continueText = isNotARestrictedOrganisation ? "AGREE" : "Continue";
        if (isMethodCreate)
        {
            if (isNotARestrictedOrganisation)
            {
                message = $"Please note that one user will be added to your billing and you must send them their login information and link to download the application.";
            }
            else
            {
                message = $"Please note that you must send them their login information and link to download the application.";
            }
        }
        else if (isMethodInvite)
        {
            if (isNotARestrictedOrganisation)
            {
                message = $"Please note that the user will receive an email to sign up and when they do, one user will be added to your billing.";
            }
            else
            {
                message = $"Please note that the user will receive an email to sign up.";
            }
        }

        _popupConfirm.ShowPopup(message, WarningColor.Yellow, continueText, "No", false, true, this);
        _popupConfirm.OnContinue.RemoveAllListeners();
        // All the work runs after the admin confirms. The listener list is cleared first, so only
        // this handler runs.
        _popupConfirm.OnContinue.AddListener(() =>
        {
            _loaderManualInput.SetActive(true);
            string program = "";
            // The program is left empty when a guided program is chosen, and the guided flag is
            // sent instead.
            if (!_isGuidedProgramSelected) program = _orderedProgramList[_programDropdown.SelectedIndex].Instance;
            // Dropdown values index the ordered lists directly, so each list and its options must
            // have been built in the same order.
            string trainer = _orderedAdminList[_trainerDropdown.value].Instance;
            string group = _orderedGroupList[_groupDropdown.value].Instance;
            string userPackage = _hasBaseline && isUserTypeBaseline ? "3d_baseline" : "";
            // Exactly one license type is requested, in this order of precedence: baseline, then
            // external, then Enduser for restricted organizations, else Full.
            List<UserLicenseType> userTypes = new List<UserLicenseType>();
            if (_hasBaseline && isUserTypeBaseline)
            {
                userTypes.Add(UserLicenseType.Baseline);
            }
            else if (isUserTypeExternal)
            {
                userTypes.Add(UserLicenseType.External);
            }
            else if (_isRestrictionOrg)
            {
                userTypes.Add(UserLicenseType.Enduser);
            }
            else
            {
                userTypes.Add(UserLicenseType.Full);
            }

            // Target and duration come from the option labels, which must parse as integers, or
            // int.Parse throws. Non-baseline users send 0.
            int exerciseTargets = _hasBaseline && isUserTypeBaseline ? int.Parse(_targetDropdown.options[_targetDropdown.value].text) : 0;
            int exerciseDuration = _hasBaseline && isUserTypeBaseline ? int.Parse(_durationDropdown.options[_durationDropdown.value].text) : 0;

            HelperPopupUserLicense.CheckForRemainingUserLicense(
                _popupConfirm,
                userTypes,
                () =>
                {
                    // Set as soon as the license check passes, before the request result is known.
                    _programCreationManager.IsReloadData = true;
                    if (isMethodCreate)
                    {
                        // use default password for local organisation
                        bool isLocalUser = _isLocalOrg && isUserTypeFull;
                        // A full user in a local organization gets the fixed default password and
                        // skips the credentials popup. All other users get the typed password.
                        string password = isLocalUser ? "Password123" : _passwordInput.text;

                        StartCoroutine(
                            Singleton<DataEditManager>.Instance.CreateUser(
                                activateOn,
                                monthsUntilExpiration,
                                userPackage,
                                _firstNameInput.text,
                                _lastNameInput.text,
                                _emailInput.text,
                                password,
                                program,
                                _isGuidedProgramSelected,
                                trainer,
                                group,
                                "END_USER",
                                GetDashboardValue(_dashboardDropdown.value),
                                false,
                                _isAbleToDoOpenTraining.IsOn,
                                _leaderboardToggle.IsOn,
                                isUserTypeExternal,
                                exerciseTargets,
                                exerciseDuration,
                                response =>
                                {
                                    _loaderManualInput.SetActive(false);

                                    if (response.Result == "Success")
                                    {
                                        NotificationsManager.ShowNotification(NotificationType.SUCCESS, "User was added successfully", 8);

                                        _tableUsers.FetchItems();
                                        _tableGroups.FetchItems();
                                        _tableAdmins.FetchItems();

                                        // The credentials popup shows the server's user ID and
                                        // download link with the typed password. For local users
                                        // the form simply closes.
                                        if (!isLocalUser)
                                        {
                                            _credentialsPopup.SetActive(true);
                                            _credUserId.text = response.Data.UserId;
                                            _credPassword.text = _passwordInput.text;
                                            _credDownloadLink.text = response.Data.DownloadUrl;
                                        }
                                        else
                                        {
                                            HidePopup(true);
                                        }
                                    }
                                    else
                                    {
                                        NotificationsManager.ShowNotification(NotificationType.ERROR, response.Message, 8);
                                    }

                                    // PostSubmit runs on both success and failure.
                                    PostSubmit();
                                }));
                    }
                    else if (isMethodInvite)
                    {
                        // Invite sends no activation date, names or password, unlike CreateUser.
                        StartCoroutine(
                            Singleton<DataEditManager>.Instance.InviteUser(
                                monthsUntilExpiration,
                                userPackage,
                                _emailInput.text,
                                program,
                                _isGuidedProgramSelected,
                                trainer,
                                group,
                                "END_USER",
                                GetDashboardValue(_dashboardDropdown.value),
                                false,
                                _isAbleToDoOpenTraining.IsOn,
                                _leaderboardToggle.IsOn,
                                isUserTypeExternal,
                                exerciseTargets,
                                exerciseDuration,
                                response =>
                                {
                                    _loaderManualInput.SetActive(false);

                                    if (response.Result == "Success")
                                    {
                                        NotificationsManager.ShowNotification(NotificationType.SUCCESS, "User was added successfully", 8);

                                        _tableUsers.FetchItems();
                                        HidePopup(true);
                                    }
                                    else
                                    {
                                        NotificationsManager.ShowNotification(NotificationType.ERROR, response.Message, 8);
                                    }

                                    PostSubmit();
                                },
                                (value) =>
                                {
                                    Debug.LogError("Error invite user: " + value);
                                    // The error callback logs the error and hides the loader;
                                    // APIUtils has already notified the admin.
                                    _loaderManualInput.SetActive(false);
                                    PostSubmit();
                                }));
                    }
                },
                () =>
                {
                    // Declined license check: the loader hides and PostSubmit runs, as on the
                    // request paths.
                    _loaderManualInput.SetActive(false);
                    PostSubmit();
                }
            );
        });
    }

    protected override bool IsTrainingInfoValid()
    {
        // The trainer is required only while its dropdown is visible, and a negative value means
        // nothing is selected. The base checks apply after this.
        if (_trainerDropdown.gameObject.activeInHierarchy && _trainerDropdown.value < 0)
        {
            return false;
        }

        return base.IsTrainingInfoValid();
    }
}
