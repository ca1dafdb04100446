/*
 * Edits one trainer record in a popup. ShowPopup casts the given user to OrgAdmin, fills the name,
 * email, toggle, dashboard and license controls from it, and stores it in editingUser, which
 * Submit, UpdateTrainer and SubmitEmail all read later. Submit checks the names, then either asks
 * for confirmation through PopupConfirm or calls UpdateTrainer directly. UpdateTrainer sends the
 * form through DataEditManager.EditTrainer and, on success, reloads the tables and copies the sent
 * values back into editingUser. SubmitEmail makes the same EditTrainer call with the stored values
 * and a new email, so ShowPopup must run before any of these.
 */
using Sentry;
using UnityEngine;
using UnityEngine.UI;

public class PopupEditTrainer : PopupEditUserBase
{
    [Header("Fields")]
    public Toggle IsAbleToAddEndusers;

    [Header("UI")]
    public Button DeleteTrainerButton;

    public PopupConfirm PopupConfirm;

    public TableGroups TableGroups;
    public TableAdmins TableAdmins;

    public ProgramManager.ProgramCreationManager ProgramCreationManager;

    /// <summary>
    /// Null until the end of ShowPopup; the button listeners read it when clicked, not when they
    /// are added.
    /// </summary>
    private OrgAdmin editingUser;

    public override void Awake()
    {
        base.Awake();
    }

    public override void ShowPopup(OrgUser userData)
    {
        base.ShowPopup();
        ResetFields();

        // The cast throws InvalidCastException when userData is not an OrgAdmin.
        OrgAdmin adminData = (OrgAdmin)userData;

        UpdatePasswordButton.onClick.AddListener(() =>
        {
            UpdateUserPassword(editingUser.Instance, editingUser.Email);
        });
        ChangeRoleLicenseBtn.onClick.AddListener(() =>
        {
            PopupChangeRoleLicense.ShowPopup(adminData, () =>
            {
                HidePopup(true);
            });
        });

        //Populate fields
        FirstNameInput.text = adminData.FirstName;
        LastNameInput.text = adminData.LastName;
        EmailInput.text = adminData.Email;
        UserIDInput.text = adminData.Instance;

        IsAbleToAddEndusers.isOn = adminData.IsAbleToAddEndusers;
        IsAbleToDoOpenTraining.isOn = adminData.IsAbleToDoOpenTraining;
        IsEnableLeaderboard.isOn = adminData.IsEnableLeaderboard;
        // A blank DashboardMode offers the user-choice entry in the dropdown. The same flag is
        // kept so that GetDashboardValue in UpdateTrainer maps the chosen index back with the same
        // option list.
        isUserChoiceOptionAvailable = string.IsNullOrWhiteSpace(adminData.DashboardMode);
        FillDashboardModes(isUserChoiceOptionAvailable);
        DashboardMode.value = GetDashboardIndex(userData.DashboardMode, isUserChoiceOptionAvailable);
        RefreshLiteDashboardWarnings();
        // CurStatus "0" means active, the same code UpdateTrainer sends back.
        ManageLicense(adminData.CurStatus == "0", string.Empty, adminData.LicenseExpirationDate.ToDateTimeAPI(false), adminData.LicenseTerminationDate.ToDateTimeAPI(false), adminData.IsAutoRenew, adminData.RenewalDayOfMonth, adminData.ActivateOn);

        // Points the delete button's component at this trainer, so a delete acts on the record
        // being edited.
        DeleteTrainerButton.gameObject.GetComponent<DeleteOrgTrainerData>().TrainerToDelete = adminData;

        // Without advanced admin, open training is forced off and hidden. Because UpdateTrainer
        // sends this toggle's state, saving then writes false.
        if (!Singleton<DataManager>.Instance.AllUserInfo.Data.AdvancedAdmin)
        {
            IsAbleToDoOpenTraining.isOn = false;
            IsAbleToDoOpenTraining.gameObject.SetActive(false);
        }

        if (Singleton<DataManager>.Instance.UseConfigType == DataManager.ConfigType.Offline)
        {
            EmailInput.transform.parent.gameObject.SetActive(false);
        }

        editingUser = adminData;
    }

    /// <summary>
    /// Hides both license groups, then shows only the full-user group for an active license or the
    /// inactive group otherwise.
    /// </summary>
    protected override void ManageLicense(bool isActive, string userPackage, System.DateTime licenseExpirationDate, System.DateTime licenseTerminationDate, bool isAutoRenew, int renewalDayOfMonth, string activateOn)
    {
        LicenseInactiveGroup.SetActive(false);
        LicenseFullUserGroup.SetActive(false);

        if (isActive)
        {
            this.LicenseStatusText.text = "ACTIVE (next renewal on " + licenseExpirationDate.ToDateStringPretty("MMM dd, yyyy") + ")";
            FillLicenseEndOnDropdown(renewalDayOfMonth, NumberOfMonthsForEndDates);
            // Clears the selection before choosing one. With auto-renew, the first end date is
            // picked only when the list has entries; otherwise SelectEndDate looks for the stored
            // termination date.
            LicenseFullUserEndOnDates.value = -1;
            if (isAutoRenew)
            {
                LicenseFullUserAutoRenew.isOn = true;
                if (LicenseFullUserEndOnDates.options.Count > 0)
                {
                    LicenseFullUserEndOnDates.value = 0;
                }
            }
            else
            {
                LicenseFullUserEndOn.isOn = true;
                SelectEndDate(licenseTerminationDate);
            }
            LicenseFullUserGroup.SetActive(true);
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(activateOn))
            {
                // Unlike the other dates, activateOn is parsed with ToDateTimeAPI(true).
                this.LicenseStatusText.text = "INACTIVE (activates on " + activateOn.ToDateTimeAPI(true).ToDateStringPretty("MMM dd, yyyy") + ")";
            }
            else
            {
                this.LicenseStatusText.text = "INACTIVE";
            }
            LicenseInactiveGroup.SetActive(true);
        }
    }

    /// <summary>
    /// Both name checks run before returning, so both empty fields get an error outline in one
    /// pass.
    /// </summary>
    public override void Submit()
    {
        bool showError = false;

        if (FirstNameInput.text.Trim().Length == 0)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter the trainer's first name", 8f);
            FirstNameInput.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            showError = true;
        }

        if (LastNameInput.text.Trim().Length == 0)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter the trainer's last name", 8f);
            LastNameInput.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            showError = true;
        }

        if (showError)
        {
            PostSubmit();
            return;
        }

        // Activation asks first only when the trainer is inactive ("1") and the activate toggle is
        // on. If the license payment type lacks "restriction", the billing notice replaces the
        // default question.
        if (LicenseInactiveActivate.isOn && editingUser.CurStatus == "1")
        {
            //do activate
            string confirmationMessage = "Are you sure you want to activate this trainer?";
            if (!Singleton<DataManager>.Instance.Licenses.Full.PaymentType.Contains("restriction"))
            {
                confirmationMessage = "Please note that one trainer will be added to your billing.";
            }
            PopupConfirm.ShowPopup(confirmationMessage, WarningColor.Yellow, "AGREE", "No", false, true, this, true);
            // Old listeners are removed so that AGREE runs only this save, not one left from an
            // earlier submit.
            PopupConfirm.OnContinue.RemoveAllListeners();
            PopupConfirm.OnContinue.AddListener(() =>
            {
                UpdateTrainer("Trainer has been activated successfully");
            });
            return;
        }

        string additionalMessage = "";
        // For an active trainer, switching from auto-renew to an end date warns about the
        // transfer, and switching from an end date to auto-renew warns about renewal. Any other
        // case saves without asking.
        if (editingUser.CurStatus == "0" && editingUser.IsAutoRenew && LicenseFullUserEndOn.isOn)
        {
            additionalMessage = "Please note this trainer's users and groups will be transferred to you upon expiration.";
        }
        else if (editingUser.CurStatus == "0" && !editingUser.IsAutoRenew && LicenseFullUserAutoRenew.isOn)
        {
            additionalMessage = "Please note that this trainer's license will auto-renew on their next cycle.";
        }

        if (!string.IsNullOrWhiteSpace(additionalMessage))
        {
            PopupConfirm.ShowPopup(additionalMessage, WarningColor.Yellow, "AGREE", "No", false, true, this, true);
            PopupConfirm.OnContinue.RemoveAllListeners();
            PopupConfirm.OnContinue.AddListener(() =>
            {
                UpdateTrainer("Trainer has been updated successfully");
            });
            return;
        }

        UpdateTrainer("Trainer has been updated successfully");

    }

    private void UpdateTrainer(string successMessage)
    {
        // Example: an active trainer stays "0"; an inactive one with the activate toggle on
        // becomes "0"; an inactive one without it stays "1". The email argument is empty here,
        // while SubmitEmail passes the new address.
        string status = editingUser.CurStatus == "0" || LicenseInactiveActivate.isOn ? "0" : "1";  // 0 = Active
        var terminationDate = GetLicenseTerminationDate();
        StartCoroutine(Singleton<DataEditManager>.Instance.EditTrainer(editingUser.Instance, FirstNameInput.text, LastNameInput.text, "", status, LicenseFullUserAutoRenew.isOn, terminationDate, IsAbleToAddEndusers.isOn, IsAbleToDoOpenTraining.isOn, IsEnableLeaderboard.isOn, GetDashboardValue(DashboardMode.value, isUserChoiceOptionAvailable), (success, error) =>
        {
            if (success)
            {
                ProgramCreationManager.IsReloadData = true;
                TableUsers.FetchItems();
                TableGroups.FetchItems();
                TableAdmins.FetchItems();
                // The local record and the table row's AdminData are updated only when this
                // trainer is selected in TableAdmins, using the same values that were sent.
                if(TableAdmins.selectedItems.ContainsKey(editingUser.Instance))
                {
                    editingUser.FirstName = FirstNameInput.text;
                    editingUser.LastName = LastNameInput.text;
                    editingUser.CurStatus = status;
                    editingUser.IsAutoRenew = LicenseFullUserAutoRenew.isOn;
                    editingUser.LicenseTerminationDate = terminationDate;
                    editingUser.IsAbleToAddEndusers = IsAbleToAddEndusers.isOn;
                    editingUser.IsAbleToDoOpenTraining = IsAbleToDoOpenTraining.isOn;
                    editingUser.IsEnableLeaderboard = IsEnableLeaderboard.isOn;
                    editingUser.DashboardMode = GetDashboardValue(DashboardMode.value, isUserChoiceOptionAvailable);
                    ((TableItemAdmin)TableAdmins.selectedItems[editingUser.Instance]).AdminData = editingUser;
                }

                HidePopup(true);
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, successMessage, 8f);
            }
            else
            {
                // Any error containing "license", in any case, is shown as no licenses available.
                if (error.ToLower().Contains("license"))
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "No licenses available", 8f);

                } else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, error, 8f);
                }
            }
            // Runs after both success and failure, to finish the submit state.
            PostSubmit();
        }));
    }

    /// <summary>
    /// Rejects an empty or invalid address, or one equal to the current email after trimming and
    /// lowercasing. It reports the result through callback. The request resends the stored
    /// editingUser values, not the form, so unsaved name or toggle edits are not sent here.
    /// </summary>
    public void SubmitEmail(System.Action<bool> callback)
    {
        bool showError = false;

        if (EmailUpdateInput.text.Trim().Length == 0 || !ValidationUtils.ValidateEmail(EmailUpdateInput.text))
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a valid email", 8f);
            showError = true;
        }

        else if (EmailUpdateInput.text.Trim().ToLower() == editingUser.Email.Trim().ToLower())
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a new email", 8f);
            showError = true;
        }

        if (showError)
        {
            EmailUpdateInput.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            callback(false);
            return;
        }

        StartCoroutine(Singleton<DataEditManager>.Instance.EditTrainer(editingUser.Instance, editingUser.FirstName, editingUser.LastName, EmailUpdateInput.text, editingUser.CurStatus, editingUser.IsAutoRenew, editingUser.LicenseTerminationDate, editingUser.IsAbleToAddEndusers, editingUser.IsAbleToDoOpenTraining, editingUser.IsEnableLeaderboard, editingUser.DashboardMode, (success, error) =>
        {
            if (success)
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Email changed successfully", 8f);
                EmailUpdateInput.GetComponent<CustomOutline>().RemoveColorOverride();
                EmailInput.text = EmailUpdateInput.text;
                EmailUpdateInput.text = "";
                TableAdmins.FetchItems();
                callback(true);
            }
            else
            {
                EmailUpdateInput.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
                // Every failure is reported as an address already in use, whatever the error.
                NotificationsManager.ShowNotification(NotificationType.ERROR, "This email is already in use", 8f);
                callback(false);
            }
        }));
    }

    /// <summary>
    /// Only defers to the base reset.
    /// </summary>
    public override void ResetFields()
    {
        base.ResetFields();
    }
}
