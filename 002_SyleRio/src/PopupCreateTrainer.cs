/*
 * Adds trainers with the ORG_ADMIN role, either one at a time (create an account or send an
 * invite) or in bulk from an uploaded CSV file, by extending the general user-creation popup. Both
 * paths follow the same order: validate the input, ask for confirmation or check licences with
 * HelperPopupUserLicense, then start an API coroutine whose callback hides the loader, notifies,
 * refreshes tables and re-enables input. The shared _popupConfirm has its OnContinue listeners
 * cleared before each use, so a handler left by one path cannot fire from another popup. Each
 * success marks _programCreationManager for reloading.
 */
using UnityEngine;
using System;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System.Text;
using ProgramManager;

public class PopupCreateTrainer : PopupCreateUser
{
    [Header("Program Manager")]
    [SerializeField]
    private ProgramCreationManager _programCreationManager = null;

    [Header("Permissions")]
    [SerializeField]
    private ToggleSwitch _isAbleToAddEndusers = null;

    [Header("Import File")]
    [SerializeField]
    private Button _downloadInviteButton = null;


    public override void Start()
    {
        base.Start();

        // New trainers default to being allowed to add end users; the admin can switch this off
        // before submitting.
        _isAbleToAddEndusers.SetValue(true);

        // The template link is built from the inherited _mediaUrl, so it depends on that base
        // field being set before this listener runs.
        _downloadInviteButton.onClick.AddListener(() => { OpenURL.OpenStatic(_mediaUrl + "/UploadTemplates/InviteTrainerTemplate.xlsx"); });
    }



    protected override void ToggleSections()
    {
        // The open training section is shown only when the current user is an advanced admin and
        // the organisation does not restrict admin training; the base toggling then runs after
        // this.
        _openTrainingSection.SetActive(Singleton<DataManager>.Instance.AllUserInfo.Data.AdvancedAdmin && !Singleton<DataManager>.Instance.OrganizationInfo.OrgDetails.IsRestrictAdminTraining);

        base.ToggleSections();
    }

    protected override void SubmitUploadedFile()
    {
        if (string.IsNullOrWhiteSpace(_uploadedFileString))
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please select a valid CSV file", 8f);

            return;
        }

        // Disabled until the upload attempt ends; every early return and the final response
        // callback set it back to interactable.
        _submitUploadedFileBtn.interactable = false;

        // The callback reports success, the failing line number and text, the number of users and
        // their licence types; those types feed the licence check below.
        ValidationUtils.ValidateImportUserCSV(_uploadedFileString, false, (isSuccess, lineNb, line, amtUsers, userTypes) => {
            if (!isSuccess)
            {
                // A negative line number means validation failed without a specific line, so the
                // button is re-enabled but no popup is shown.
                if (lineNb >= 0)
                {
                    string popupMessage = "There are error(s) with the file:\n\n" +
                        "Line " + lineNb + ":\n" +
                        "<color=#ff5050>" + line + "</color>\n\n" +
                        "Common errors are:\n" +
                        "1.There is a typo in the email or status\n" +
                        "2.It was not saved in CSV (comma delimited) format";

                    _popupConfirm.ShowPopup(popupMessage, WarningColor.Red, "OK", "No", true, true, this);

                    // Clears listeners after showing the popup, so pressing OK on this error
                    // message runs no continue handler left from an earlier Submit.
                    _popupConfirm.OnContinue.RemoveAllListeners();
                }

                _submitUploadedFileBtn.interactable = true;

                return;
            }

            System.Action<ImportUsersResponse> onGetResponse = (response) => {
                if (response.Result == "Fail")
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, response.Message, 8f);
                }
                else
                {
                    // Set only when the server does not return "Fail", so program data is marked
                    // for reload only after an import the server accepted.
                    _programCreationManager.IsReloadData = true;

                    // Clearing the stored file path means a second submit without picking a new
                    // file hits the "valid CSV" check at the top.
                    _uploadedFileString = null;
                    _filenameLabel.text = "";
                    if (response.Data.Type == "InviteUsers")
                    {
                        if (response.Data.NbOfUsersNotAdded > 0)
                        {
                            // Reports a partial count, e.g. with amtUsers 10 and NbOfUsersNotAdded
                            // 3 the message is "7/10 trainers were invited successfully".
                            NotificationsManager.ShowNotification(NotificationType.SUCCESS, $"{amtUsers - response.Data.NbOfUsersNotAdded}/{amtUsers} trainers were invited successfully", 8f);
                        }
                        else
                        {
                            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Trainer(s) have been sent a confirmation email", 8f);
                        }
                        _tableAdmins.FetchItems();

                        HidePopup();
                    }
                    else
                    {
                        NotificationsManager.ShowNotification(NotificationType.ERROR, "Something went wrong. Could not add trainer(s)", 8f);
                    }
                }

                // Runs on both failure and success, so the loader and button are always reset once
                // a response arrives.
                _loaderUploadInput.SetActive(false);
                _submitUploadedFileBtn.interactable = true;
            };

            byte[] myData;

            try
            {
                // Reading can throw when another program holds the file, which the catch reports
                // as a locked-file message.
                myData = FileHelper.GetBytesFromPath(_uploadedFileString);
            }
            catch (Exception _)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Unable to open the file, make sure it isn't currently open in any other program", 8f);

                _submitUploadedFileBtn.interactable = true;
                return;
            }

            if (myData.Length == 0)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Please select a valid CSV file", 8f);

                _submitUploadedFileBtn.interactable = true;
                return;
            }

            // The raw bytes are decoded as UTF-8 and sent as the Content field of a JSON body, not
            // as a file upload.
            PostImportUsers csvRequest = new() { Content = Encoding.UTF8.GetString(myData, 0, myData.Length) };

            _loaderUploadInput.SetActive(true);

            // The POST starts only if the licence check lets the user continue; cancelling runs
            // the second callback, which resets the loader and button.
            HelperPopupUserLicense.CheckForRemainingUserLicense(_popupConfirm, userTypes, () =>
            {
                StartCoroutine(APIUtils.POST_API_Call(_dataManager, "admin/ImportUsers&inviteTrainers=true", JsonUtility.ToJson(csvRequest), null, onGetResponse));
            },
            () => {
                _loaderUploadInput.SetActive(false);
                _submitUploadedFileBtn.interactable = true;
            });
        });
    }

    public override void Submit()
    {
        bool isMethodInvite = _methodInvite.IsSelected;
        bool isMethodCreate = _methodCreate.IsSelected;
        // When parsing fails, monthsUntilExpiration stays 0 and is sent as is.
        int.TryParse(_expirationInput.text.Trim(), out var monthsUntilExpiration);


        if (!isMethodCreate && !isMethodInvite)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please select whether you would like to create or invite the trainer", 8f);

            PostSubmit();
            return;
        }

        // The local flag is the negation of the field, so when _isRestrictionOrg is false the
        // billing wording and the "AGREE" label are used.
        bool isRestrictionOrg = !_isRestrictionOrg;
        string agreeText = "";
        string declineText = isRestrictionOrg ? "AGREE" : "Continue";

        if (isMethodCreate)
        {
            if (isRestrictionOrg)
            {
                agreeText =
                    "Please note that one trainer will be added to your billing and you must send them their login information and link to download the application";
            }
            else
            {
                agreeText =
                    "Please note that you must send them their login information and link to download the application";
            }
        }
        else if (isMethodInvite)
        {
            if (isRestrictionOrg)
            {
                agreeText =
                    "Please note that the trainer will receive an email to sign up and when they do, one user will be added to your billing.";
            }
            else
            {
                agreeText = "Please note that the trainer will receive an email to sign up.";
            }
        }


        _popupConfirm.ShowPopup(agreeText, WarningColor.Yellow, declineText, "No", false, true, this);

        // Clearing first keeps repeated Submit calls from stacking handlers, which would otherwise
        // create or invite the trainer more than once.
        _popupConfirm.OnContinue.RemoveAllListeners();
        _popupConfirm.OnContinue.AddListener(() => {
            _loaderManualInput.SetActive(true);

            string program = "";
            // With a guided program selected, program stays an empty string and the server gets
            // the guided flag instead.
            if (!_isGuidedProgramSelected)
            {
                program = _orderedProgramList[_programDropdown.SelectedIndex].Instance;
            }

            string group = _orderedGroupList[_groupDropdown.value].Instance;

            System.Collections.Generic.List<UserLicenseType> licenseTypes = new System.Collections.Generic.List<UserLicenseType>();
            // This uses the field directly, not the negated local: Admin licences when
            // _isRestrictionOrg is true, Full licences otherwise.
            if (_isRestrictionOrg)
            {
                licenseTypes.Add(UserLicenseType.Admin);
            }
            else
            {
                licenseTypes.Add(UserLicenseType.Full);
            }

            HelperPopupUserLicense.CheckForRemainingUserLicense(_popupConfirm, licenseTypes, () =>
            {
                // Set before the create or invite request is sent, so the reload flag is raised
                // even if the request later fails.
                _programCreationManager.IsReloadData = true;

                if (isMethodCreate)
                {
                    // With no activation date chosen, an empty string is sent.
                    StartCoroutine(Singleton<DataEditManager>.Instance.CreateUser(_activateOnDate != null ? ((DateTime)_activateOnDate).ToStringAPI() : "", monthsUntilExpiration, "",
                    _firstNameInput.text, _lastNameInput.text, _emailInput.text, _passwordInput.text, program, _isGuidedProgramSelected,
                    _dataManager.AllUserInfo.Data.Instance, group, "ORG_ADMIN", GetDashboardValue(_dashboardDropdown.value), _isAbleToAddEndusers.IsOn,
                    _isAbleToDoOpenTraining.IsOn, _leaderboardToggle.IsOn, false, 0, 0, (response) =>
                    {
                        _loaderManualInput.SetActive(false);

                        if (response.Result == "Success")
                        {
                            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Trainer was added successfully", 8f);

                            _tableUsers.FetchItems();
                            _tableGroups.FetchItems();
                            _tableAdmins.FetchItems();

                            // The password shown comes from the input field, while the user id and
                            // download link come from the response.
                            _credentialsPopup.SetActive(true);
                            _credUserId.text = response.Data.UserId;
                            _credPassword.text = _passwordInput.text;
                            _credDownloadLink.text = response.Data.DownloadUrl;
                        }
                        else
                        {
                            NotificationsManager.ShowNotification(NotificationType.ERROR, response.Message, 8f);
                        }

                        // PostSubmit runs on both success and failure so the form returns to its
                        // idle state either way.
                        PostSubmit();
                    }));
                }
                else if (isMethodInvite)
                {
                    StartCoroutine(Singleton<DataEditManager>.Instance.InviteUser(monthsUntilExpiration, "", _emailInput.text, program, _isGuidedProgramSelected,
                        _dataManager.AllUserInfo.Data.Instance, group, "ORG_ADMIN", GetDashboardValue(_dashboardDropdown.value), _isAbleToAddEndusers.IsOn,
                        _isAbleToDoOpenTraining.IsOn, _leaderboardToggle.IsOn, false, 0, 0, (value) =>
                    {
                        _loaderManualInput.SetActive(false);

                        if (value.Result == "Success")
                        {
                            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Trainer was added successfully", 8f);

                            _tableUsers.FetchItems();
                            _tableGroups.FetchItems();
                            _tableAdmins.FetchItems();

                            // Unlike create, a successful invite closes the popup right away,
                            // since there are no credentials to show.
                            HidePopup();
                        }
                        else
                        {
                            NotificationsManager.ShowNotification(NotificationType.ERROR, value.Message, 8f);
                        }

                        PostSubmit();
                    }, (error) =>
                    {
                        // The error path only logs the error and resets the loader; the user gets
                        // no notification.
                        Debug.LogError("Error invite trainer: " + error);
                        _loaderManualInput.SetActive(false);
                        PostSubmit();
                    }));
                }
            },
            () => {
                // Cancelling the licence check resets the form without sending any request.
                _loaderManualInput.SetActive(false);
                PostSubmit();
            });
        });
    }
}
