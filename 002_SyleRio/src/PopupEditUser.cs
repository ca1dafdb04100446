/*
 * Drives the popup for editing an existing organisation user: it fills the form from an OrgUser,
 * decides which license controls appear, and sends changes back through
 * DataEditManager.EditEndUser. ShowPopup must run first, because it stores the edited user and the
 * data manager that Submit, SubmitEmail and ManageLicense read later. ManageLicense shows exactly
 * one license group, and Submit reads which toggles are on and which group is visible to work out
 * the new status and package. Activating an inactive user goes through a confirmation popup before
 * the request is sent, and a successful save refreshes the user table.
 */
using System;
using SyleRio.Tooltip;
using SyleRio;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PopupEditUser : PopupEditUserBase
{
    /// <summary>
    /// Shown instead of the plain inactive group when a baseline payment type is configured,
    /// offering activation as baseline or as a full user.
    /// </summary>
    [Header("License Baseline Inactive")]
    public GameObject LicenseBaselineInactiveGroup;
    public Toggle LicenseBaselineInactiveActivateBaseline;
    public Toggle LicenseBaselineInactiveActivateFullUser;

    /// <summary>
    /// Shown for an active user whose package contains "baseline", offering a baseline renewal or
    /// an upgrade to full.
    /// </summary>
    [Header("License Baseline Active")]
    public GameObject LicenseBaselineActiveGroup;
    public Toggle LicenseBaselineActiveRenewBaseline;
    public Toggle LicenseBaselineActiveUpgradeFullUser;

    /// <summary>
    /// Target and duration choices are only sent when the chosen package is "3d_baseline", and
    /// their option texts are parsed as integers.
    /// </summary>
    [Header("Baseline Exercise")]
    public GameObject ExerciseParamSection;
    public Dropdown TargetDropdown;
    public Dropdown DurationDropdown;

    [Header("Other")]
    public ProgramManager.ProgramCreationManager ProgramCreationManager;

    public Button ChangeEmailBtn;

    public TMP_Text LicenseType;
    public GameObject LicenseSection;
    public Button DeleteUserBtn;

    public PopupConfirm PopupConfirmation;

    /// <summary>
    /// Taken from TableUsers on every ShowPopup, so it is null until the popup has been shown once.
    /// </summary>
    private DataManager dataManager;

    /// <summary>
    /// Set in ShowPopup; Submit and SubmitEmail both read and write through this reference.
    /// </summary>
    private OrgUser editingUser;

    public override void Awake()
    {
        base.Awake();
        // Keeps the enabled text colour so ShowPopup can restore it on the change role/license
        // button after a B2B2C user greyed it out.
        defaultDeleteButtonTextColor = DeleteUserBtn.GetComponentInChildren<TextMeshProUGUI>().color;

        // One shared listener on all four baseline toggles keeps the exercise parameter section in
        // sync with whichever toggle changes.
        UnityAction<bool> unityAction = delegate (bool value)
        {
            OnToggleSelect();
        };
        LicenseBaselineInactiveActivateBaseline.onValueChanged.AddListener(unityAction);
        LicenseBaselineInactiveActivateFullUser.onValueChanged.AddListener(unityAction);
        LicenseBaselineActiveRenewBaseline.onValueChanged.AddListener(unityAction);
        LicenseBaselineActiveUpgradeFullUser.onValueChanged.AddListener(unityAction);
    }

    public override void ShowPopup(OrgUser userData)
    {
        // The data manager has to be taken before ManageLicense runs, because its inactive branch
        // reads the baseline payment type from it.
        dataManager = TableUsers.dataManager;
        ShowPopup();
        // Reset happens before the user is assigned and the fields are filled, so no value from
        // the previously edited user remains.
        ResetFields();
        editingUser = userData;

        // The lambda reads the editingUser field at click time rather than capturing userData.
        UpdatePasswordButton.onClick.AddListener(() => UpdateUserPassword(editingUser.Instance, editingUser.Email));

        ChangeRoleLicenseBtn.onClick.AddListener(() => {
            // Passes HidePopup as the callback, so this popup closes after the role/license popup
            // finishes.
            PopupChangeRoleLicense.ShowPopup(userData, () => HidePopup());
        });

        FirstNameInput.text = userData.FirstName;
        LastNameInput.text = userData.LastName;
        EmailInput.text = userData.Email;
        UserIDInput.text = userData.Instance;
        IsAbleToDoOpenTraining.isOn = userData.IsAbleToDoOpenTraining;
        IsEnableLeaderboard.isOn = userData.IsEnableLeaderboard;

        // The "User Choice" option exists only when the user has no stored dashboard mode; with
        // it, option 0 is User Choice, otherwise option 0 is Full.
        isUserChoiceOptionAvailable = string.IsNullOrWhiteSpace(userData.DashboardMode);
        FillDashboardModes(isUserChoiceOptionAvailable);
        // For example, "lite" maps to index 2 when User Choice is present and to 1 when it is not;
        // an unknown mode without User Choice maps to -1.
        DashboardMode.value = GetDashboardIndex(userData.DashboardMode, isUserChoiceOptionAvailable);
        RefreshLiteDashboardWarnings();
        LicenseType.text = "User / " + GetLicenseType(userData);

        // B2B2C users have every license group hidden and no license editing; their status text
        // just says user billing.
        if (userData.IsB2B2C)
        {
            LicenseBaselineActiveGroup.SetActive(false);
            LicenseFullUserGroup.SetActive(false);
            LicenseBaselineInactiveGroup.SetActive(false);
            LicenseInactiveGroup.SetActive(false);
            LicenseStatusText.text = "USER BILLING";
        }
        else
        {
            // A CurStatus of "0" means active; any other value goes through the inactive branch.
            ManageLicense(
                userData.CurStatus == "0", userData.UserPackage,
                userData.LicenseExpirationDate.ToDateTimeAPI(), userData.LicenseTerminationDate.ToDateTimeAPI(),
                userData.IsAutoRenew, userData.RenewalDayOfMonth, userData.ActivateOn
            );
        }

        // When baseline billing is configured, the user's current target and duration are
        // preselected by matching option text, and the last option is used when nothing matches.
        if (!string.IsNullOrWhiteSpace(dataManager.Licenses.Baseline.PaymentType))
        {
            int targetIndex = TargetDropdown.options.FindIndex(o => o.text == userData.Target.ToString());
            TargetDropdown.value = targetIndex >= 0 ? targetIndex : TargetDropdown.options.Count - 1;

            int durationIndex = DurationDropdown.options.FindIndex(o => o.text == userData.TrialDuration.ToString());
            DurationDropdown.value = durationIndex >= 0 ? durationIndex : DurationDropdown.options.Count - 1;
        }

        bool isSuperAdmin = dataManager.UserAuthData.role == "ORG_SUADMIN";
        // Super admins can always edit licenses; an org admin can only do so when the organisation
        // allows adding end users.
        bool isAbleToUpdateOrgUser = isSuperAdmin || (dataManager.UserAuthData.role == "ORG_ADMIN" && dataManager.AllUserInfo.Data.IsAbleToAddEndusers);

        LicenseSection.SetActive(isAbleToUpdateOrgUser);

        DeleteUserBtn.gameObject.GetComponent<DeleteOrgUserData>().UserToDelete = userData;
        // The delete button gets the user it will delete, but only a super admin sees it.
        DeleteUserBtn.gameObject.SetActive(isSuperAdmin);
        ChangeRoleLicenseBtn.gameObject.SetActive(isAbleToUpdateOrgUser);
        ChangeRoleLicenseBtn.interactable = !userData.IsB2B2C;

        CustomOutline t = ChangeRoleLicenseBtn.GetComponent<CustomOutline>();
        t.SetDisabled(userData.IsB2B2C);
        // The tooltip is hoverable only for B2B2C users, that is, only while the button is
        // disabled.
        ChangeRoleLicenseBtn.GetComponent<TooltipHoverItem>().IsHoverable = userData.IsB2B2C;
        ChangeRoleLicenseBtn.GetComponent<HoverStyling>().IsDisabled = userData.IsB2B2C;

        ChangeRoleLicenseBtn.GetComponentInChildren<TextMeshProUGUI>().color = (userData.IsB2B2C) ? t.TransitionColors.disabledColor : defaultDeleteButtonTextColor;

        // Without advanced admin the open-training toggle is forced off and hidden, so Submit
        // always sends false for it.
        if (!DataManager.Instance.AllUserInfo.Data.AdvancedAdmin)
        {
            IsAbleToDoOpenTraining.isOn = false;
            IsAbleToDoOpenTraining.gameObject.SetActive(false);
        }
        if(DataManager.Instance.UseConfigType == DataManager.ConfigType.Offline)
        {
            // In offline configuration the email field's whole parent container is hidden.
            EmailInput.transform.parent.gameObject.SetActive(false);
        }
        // The layout is rebuilt right away because several groups were just shown or hidden.
        LayoutRebuilder.ForceRebuildLayoutImmediate(GetComponent<RectTransform>());
    }

    protected override void ManageLicense(bool isActive, string userPackage, DateTime licenseExpirationDate, DateTime licenseTerminationDate, bool isAutoRenew, int renewalDayOfMonth, string activateOn)
    {
        // Every group is hidden first so that exactly one is active once this method returns.
        LicenseBaselineActiveGroup.SetActive(false);
        LicenseFullUserGroup.SetActive(false);
        LicenseBaselineInactiveGroup.SetActive(false);
        LicenseInactiveGroup.SetActive(false);

        if (isActive)
        {
            // The package check ignores case, so for example "3d_baseline" counts as a baseline
            // package.
            if (userPackage.ToLower().Contains("baseline"))
            {
                LicenseStatusText.text = "ACTIVE";
                LicenseBaselineActiveGroup.SetActive(true);
            }
            else
            {
                LicenseStatusText.text = "ACTIVE (next renewal on " + licenseExpirationDate.ToDateStringPretty("MMM dd, yyyy") + ")";
                FillLicenseEndOnDropdown(renewalDayOfMonth, NumberOfMonthsForEndDates);
                // The selection is cleared before filling: auto-renew then picks the first date if
                // one exists, and end-on picks the date matching the termination date.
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
                    // Also turning on the end-on toggle makes GetLicenseTerminationDate return the
                    // selected date on submit.
                    SelectEndDate(licenseTerminationDate);
                }

                LicenseFullUserGroup.SetActive(true);
            }
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(activateOn))
            {
                // The activation date is shown in the same "MMM dd, yyyy" format as the renewal
                // date.
                LicenseStatusText.text = "INACTIVE (activates on " + activateOn.ToDateTimeAPI(true).ToDateStringPretty("MMM dd, yyyy") + ")";
            }
            else
            {
                LicenseStatusText.text = "INACTIVE";
            }
            // This reads dataManager, so ShowPopup must have set it before calling here.
            if (!string.IsNullOrWhiteSpace(dataManager.Licenses.Baseline.PaymentType))
            {
                LicenseBaselineInactiveGroup.SetActive(true);
            }
            else
            {
                LicenseInactiveGroup.SetActive(true);
            }
        }
    }

    private void ShowUserActivePopup(Action onContinue)
    {
        string message = "Are you sure you want to activate this user?";

        // The default confirmation text is replaced by the billing notice when the full license
        // payment type lacks "restriction" or a baseline toggle is on.
        if (!DataManager.Instance.Licenses.Full.PaymentType.Contains("restriction") || LicenseBaselineInactiveActivateBaseline.isOn || LicenseBaselineActiveRenewBaseline.isOn)
        {
            message = "Please note that one user will be added to your billing.";
        }

        PopupConfirmation.ShowPopup(message, WarningColor.Yellow, "AGREE", "No", showTopClose: false, showCloseBtn: true, this, true);
        // Earlier listeners are removed so that agreeing runs only this submission's continuation.
        PopupConfirmation.OnContinue.RemoveAllListeners();
        PopupConfirmation.OnContinue.AddListener(() => onContinue());
    }

    public override void Submit()
    {
        // This counts as an activation only when the user is currently inactive ("1") and one of
        // the activation toggles is on; only this case gets the confirmation popup and the
        // "activated" message.
        bool isActivatingUser = (LicenseInactiveActivate.isOn || LicenseBaselineInactiveActivateBaseline.isOn || LicenseBaselineInactiveActivateFullUser.isOn) && editingUser.CurStatus == "1";

        string status;
        // The status sent is "0" (active) when the user is already active or is being activated,
        // and "1" otherwise.
        if (editingUser.CurStatus == "0" || LicenseInactiveActivate.isOn || LicenseBaselineInactiveActivateBaseline.isOn || LicenseBaselineInactiveActivateFullUser.isOn)
        {
            status = "0";
        }
        else
        {
            status = "1";
        }

        bool hasFormError = false;

        // Both names are checked before returning, so a user who left both blank sees both errors
        // and both outlines at once.
        if (FirstNameInput.text.Trim().Length == 0)
        {
            FirstNameInput.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter user's first name", 8f);

            hasFormError = true;
        }
        if (LastNameInput.text.Trim().Length == 0)
        {
            LastNameInput.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter user's last name", 8f);

            hasFormError = true;
        }

        if (hasFormError)
        {
            // PostSubmit is called on this early return as well as after every server reply.
            PostSubmit();
            return;
        }

        // The package stays empty when no baseline or full toggle is on and the full user group is
        // hidden, for example for a user left inactive.
        string userPackage = "";
        if (LicenseBaselineInactiveActivateBaseline.isOn || LicenseBaselineActiveRenewBaseline.isOn)
        {
            userPackage = "3d_baseline";
        }
        else if (LicenseBaselineInactiveActivateFullUser.isOn || LicenseBaselineActiveUpgradeFullUser.isOn || LicenseInactiveActivate.isOn || LicenseFullUserGroup.activeInHierarchy)
        {
            userPackage = "full";
        }

        // A baseline package sends the selected option texts as integers, for example an option
        // "3" becomes 3; every other package sends 0 and 0.
        int exerciseTargets = userPackage == "3d_baseline" ? int.Parse(TargetDropdown.options[TargetDropdown.value].text) : 0;
        int exerciseDuration = userPackage == "3d_baseline" ? int.Parse(DurationDropdown.options[DurationDropdown.value].text) : 0;

        // Deferred so it can run either right away or after the user agrees in the confirmation
        // popup.
        Action finishingSubmit = () =>
        {
            // The termination date is read when the continuation runs, not when Submit starts.
            string terminationDate = GetLicenseTerminationDate();
            StartCoroutine(DataEditManager.Instance.EditEndUser(
                editingUser.Instance, FirstNameInput.text, LastNameInput.text, "", status,
                LicenseFullUserAutoRenew.isOn, terminationDate, IsAbleToDoOpenTraining.isOn, IsEnableLeaderboard.isOn,
                GetDashboardValue(DashboardMode.value, isUserChoiceOptionAvailable), userPackage, exerciseTargets, exerciseDuration,
                (isSuccessful, error) => {
                    if (isSuccessful)
                    {
                        // Flags the program creation manager to reload its data after this change.
                        ProgramCreationManager.IsReloadData = true;
                        TableUsers.FetchItems();

                        // When the user is also in the table's selection, the cached OrgUser is
                        // updated in place and given back to its table row, so the selection shows
                        // the new values.
                        if (TableUsers.selectedItems.ContainsKey(editingUser.Instance))
                        {
                            editingUser.FirstName = FirstNameInput.text;
                            editingUser.LastName = LastNameInput.text;
                            editingUser.CurStatus = status;
                            editingUser.IsAutoRenew = LicenseFullUserAutoRenew.isOn;
                            editingUser.LicenseTerminationDate = terminationDate;
                            editingUser.IsAbleToDoOpenTraining = IsAbleToDoOpenTraining.isOn;
                            editingUser.IsEnableLeaderboard = IsEnableLeaderboard.isOn;
                            editingUser.DashboardMode = GetDashboardValue(DashboardMode.value, isUserChoiceOptionAvailable);
                            ((TableItemUser)TableUsers.selectedItems[editingUser.Instance]).UserData = editingUser;
                        }

                        if (isActivatingUser)
                        {
                            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "User has been activated successfully", 8f);
                        }
                        else
                        {
                            NotificationsManager.ShowNotification(NotificationType.SUCCESS, "User has been updated successfully", 8f);
                        }
                        // The popup closes only on success; after an error it stays open with the
                        // entered values.
                        HidePopup();
                    }
                    else if (error.ToLower().Contains("license"))
                    {
                        NotificationsManager.ShowNotification(NotificationType.ERROR, "No licenses available", 8f);
                    }
                    else
                    {
                        NotificationsManager.ShowNotification(NotificationType.ERROR, error, 8f);
                    }
                    PostSubmit();
                })
            );
        };

        if (isActivatingUser)
        {
            ShowUserActivePopup(finishingSubmit);
        }
        else
        {
            finishingSubmit();
        }
    }

    public void SubmitEmail(Action<bool> callback)
    {
        // The checks run in order and stop at the first problem: blank input, invalid format, then
        // an address equal to the current one.
        bool hasFormError = false;

        if (EmailUpdateInput.text.Trim().Length == 0)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a new email", 8f);
            hasFormError = true;
        }
        else if (!ValidationUtils.ValidateEmail(EmailUpdateInput.text))
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a valid email", 8f);
            hasFormError = true;
        }
        else if (EmailUpdateInput.text.Trim().ToLower() == (editingUser.Email ?? "").Trim().ToLower())
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a new email", 8f);
            hasFormError = true;
        }

        if (hasFormError)
        {
            EmailUpdateInput.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
            callback(false);
            return;
        }

        // Every other field is sent with the user's stored values; the package is empty and both
        // exercise numbers are 0.
        StartCoroutine(DataEditManager.Instance.EditEndUser(
            editingUser.Instance, editingUser.FirstName, editingUser.LastName, EmailUpdateInput.text, editingUser.CurStatus, editingUser.IsAutoRenew,
            editingUser.LicenseTerminationDate, editingUser.IsAbleToDoOpenTraining, editingUser.IsEnableLeaderboard, editingUser.DashboardMode, "", 0, 0,
            (isSuccessful, error) => {
                if (isSuccessful)
                {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Email changed successfully", 8f);
                    EmailUpdateInput.GetComponent<CustomOutline>().RemoveColorOverride();
                    // On success the read-only email field shows the new address and the update
                    // field is cleared for the next change.
                    EmailInput.text = EmailUpdateInput.text;
                    EmailUpdateInput.text = "";
                    TableUsers.FetchItems();
                    callback(true);
                }
                else
                {
                    EmailUpdateInput.GetComponent<CustomOutline>().OverrideColor(ErrorColor);
                    // Every failure from the server is reported as the email already being in use.
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "This email is already in use", 8f);
                    callback(false);
                }
            })
        );
    }

    public override void ResetFields()
    {
        base.ResetFields();

        // The four baseline toggles are cleared here, after the base class reset.
        LicenseBaselineActiveRenewBaseline.isOn = false;
        LicenseBaselineActiveUpgradeFullUser.isOn = false;
        LicenseBaselineInactiveActivateBaseline.isOn = false;
        LicenseBaselineInactiveActivateFullUser.isOn = false;
    }

    private void OnToggleSelect()
    {
        // The exercise parameters are shown only while a baseline activation or renewal toggle is
        // on, the same toggles that make Submit choose "3d_baseline".
        ExerciseParamSection.SetActive(LicenseBaselineInactiveActivateBaseline.isOn || LicenseBaselineActiveRenewBaseline.isOn);
    }

    private string GetLicenseType(OrgUser user)
    {
        // A null or blank user type becomes empty and so falls through to "Standard".
        string type = !string.IsNullOrWhiteSpace(user.UserType) ? user.UserType : "";

        // The checks are case-sensitive and "baseline" wins over "external" when the text contains
        // both.
        if (type.Contains("baseline"))
        {
            type = "Baseline";
        }
        else if (type.Contains("external"))
        {
            type = "Remote";
        }
        else
        {
            type = "Standard";
        }

        return type;
    }
}
