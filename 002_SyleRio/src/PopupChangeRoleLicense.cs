/*
 * Lets a user's license type be changed. ShowPopup rebuilds one toggle for each license type the
 * organization's license data allows, with Admin (trainer) toggles in their own section. It then
 * infers the user's current license from role and user type and switches that toggle on. Each
 * toggle's callback records the selection and restyles both section headers. Submit closes at once
 * if nothing changed; otherwise it asks for confirmation, checks remaining licenses, sends the
 * role and package derived from the selection, and refreshes tables and availability.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PopupChangeRoleLicense : PopupManager
{
    [Header("Setup")]
    [SerializeField]
    private GameObject _togglePrefab;
    [SerializeField]
    private ToggleGroup _toggleGroup;
    [SerializeField]
    private PopupConfirm _popupConfirm;
    [SerializeField]
    private GameObject _loader;
    [SerializeField]
    private TableUsers _tableUsers;
    [SerializeField]
    private TableGroups _tableGroups;
    [SerializeField]
    private TableAdmins _tableAdmins;

    [Header("HeaderStyle")]
    [SerializeField]
    private Color _headeBackgroundColorSelected;
    [SerializeField]
    private Color _headeTextColorSelected;
    [SerializeField]
    private Color _headeBackgroundColorUnselected;
    [SerializeField]
    private Color _headeTextColorUnselected;

    [Header("User")]
    [SerializeField]
    private Image _userHeaderBackground;
    [SerializeField]
    private GameObject _userHeaderCheckmark;
    [SerializeField]
    private TMP_Text _userHeaderText;
    [SerializeField]
    private Transform _userLicenseContainer;

    [Header("Trainer")]
    [SerializeField]
    private GameObject _trainerSection;
    [SerializeField]
    private Image _trainerHeaderBackground;
    [SerializeField]
    private GameObject _trainerHeaderCheckmark;
    [SerializeField]
    private TMP_Text _trainerHeaderText;
    [SerializeField]
    private Transform _trainerLicenseContainer;

    /// <summary>
    /// Taken from the user's Instance in ShowPopup and sent with the change request in Submit.
    /// </summary>
    private string userId;
    /// <summary>
    /// The license inferred when the popup opened; Submit compares it with _selectedLicense to
    /// decide whether any request is needed.
    /// </summary>
    private UserLicenseType _initialLicense;
    private UserLicenseType _selectedLicense;
    private Action _onSubmit;

    /// <summary>
    /// Maps each license type to its toggle; FillLicenses rebuilds it on every show and ShowPopup
    /// indexes it to switch the current license on.
    /// </summary>
    private Dictionary<UserLicenseType, RoleLicenseToggle> licenses = new Dictionary<UserLicenseType, RoleLicenseToggle>();

    /// <summary>
    /// The dictionary and both containers are cleared first because toggles are rebuilt from
    /// scratch each time; Add would throw on a duplicate key and old toggles would remain on
    /// screen.
    /// </summary>
    private void FillLicenses(OrgUser user)
    {
        var d = DataManager.Instance;

        licenses.Clear();
        _userLicenseContainer.ClearAllChildren();
        _trainerLicenseContainer.ClearAllChildren();

        // Add licenses.
        if (d.Licenses.Full.PaymentType.Contains("restriction"))
        {
            // Under a restriction payment type, a toggle appears only when a limit is set (Total >
            // 0) or the pool reports Availability; Total 0 with Availability shows "unlimited".
            if (d.Licenses.Enduser.Total > 0 || d.Licenses.Enduser.Availability)
            {
                // Mathf.Max keeps the label from going negative, e.g. Quantity -2 shows "0 left".
                var count = d.Licenses.Enduser.Total > 0 ? $"{Mathf.Max(0, d.Licenses.Enduser.Quantity)} left" : "unlimited";
                var license = Instantiate(_togglePrefab, _userLicenseContainer).GetComponent<RoleLicenseToggle>();
                license.Init("Standard", count, "Users have full training capabilities, but count towards the organization plan limits.", _toggleGroup, () => OnLicenseSelect(UserLicenseType.Enduser, true));
                licenses.Add(UserLicenseType.Enduser, license);
            }
            // Admin licenses are offered only to super admins and go into the trainer container.
            if (d.IsSuperAdmin() && (d.Licenses.Admin.Total > 0 || d.Licenses.Admin.Availability))
            {
                var count = d.Licenses.Admin.Total > 0 ? $"{Mathf.Max(0, d.Licenses.Admin.Quantity)} left" : "unlimited";
                var license = Instantiate(_togglePrefab, _trainerLicenseContainer).GetComponent<RoleLicenseToggle>();
                license.Init("Standard", count, "Users have full training capabilities, but count towards the organization plan limits.", _toggleGroup, () => OnLicenseSelect(UserLicenseType.Admin, false));
                licenses.Add(UserLicenseType.Admin, license);
            }
        }
        else
        {
            // Without restriction the Full pool is used: pay-as-you-go shows "unlimited",
            // otherwise the Full quantity, and the same label is reused for the Admin toggle.
            var count = d.Licenses.Full.PaymentType == "pay-as-you-go" ? "unlimited" : $"{Mathf.Max(0, d.Licenses.Full.Quantity)} left";
            var license = Instantiate(_togglePrefab, _userLicenseContainer).GetComponent<RoleLicenseToggle>();
            license.Init("Standard", count, "Users have full training capabilities, but count towards the organization plan limits.", _toggleGroup, () => OnLicenseSelect(UserLicenseType.Enduser, true));
            licenses.Add(UserLicenseType.Enduser, license);
            if (d.IsSuperAdmin())
            {
                license = Instantiate(_togglePrefab, _trainerLicenseContainer).GetComponent<RoleLicenseToggle>();
                license.Init("Standard", count, "Users have full training capabilities, but count towards the organization plan limits.", _toggleGroup, () => OnLicenseSelect(UserLicenseType.Admin, false));
                licenses.Add(UserLicenseType.Admin, license);
            }
        }
        // A Remote toggle appears whenever the External pool has a non-blank payment type.
        if (!string.IsNullOrWhiteSpace(d.Licenses.External.PaymentType))
        {
            var count = $"{Mathf.Max(0, d.Licenses.External.Quantity)} left";
            var license = Instantiate(_togglePrefab, _userLicenseContainer).GetComponent<RoleLicenseToggle>();
            license.Init("Remote", count, "Remote users have full training capabilities and don’t count against organization plan limits.", _toggleGroup, () => OnLicenseSelect(UserLicenseType.External, true));
            licenses.Add(UserLicenseType.External, license);
        }
        // Baseline is offered only when the Baseline pool has a payment type and the user's own
        // type already contains "baseline".
        if (!string.IsNullOrWhiteSpace(d.Licenses.Baseline.PaymentType) && !string.IsNullOrWhiteSpace(user.UserType) && user.UserType.Contains("baseline"))
        {
            var count = $"{Mathf.Max(0, d.Licenses.Baseline.Quantity)} left";
            var license = Instantiate(_togglePrefab, _userLicenseContainer).GetComponent<RoleLicenseToggle>();
            license.Init("Baseline", count, "Baseline users will only be able to complete their initial baseline.", _toggleGroup, () => OnLicenseSelect(UserLicenseType.Baseline, true));
            licenses.Add(UserLicenseType.Baseline, license);
        }

        // Toggle trainer header.
        _trainerSection.SetActive(_trainerLicenseContainer.childCount > 0);
    }

    public void ShowPopup(OrgUser user, Action onSubmit)
    {
        base.ShowPopup();

        // FillLicenses must run before the lookup at the end, which reads the freshly built
        // dictionary.
        FillLicenses(user);

        userId = user.Instance;
        _onSubmit = onSubmit;

        // Decipher user instance license.
        if (user.Role == "ORG_ADMIN")
        {
            // The role is checked first, so an ORG_ADMIN maps to Admin whatever the user type
            // contains.
            _initialLicense = UserLicenseType.Admin;
        }
        else if (user.UserType.Contains("full"))
        {
            _initialLicense = UserLicenseType.Enduser;
        }
        else if (user.UserType.Contains("baseline"))
        {
            _initialLicense = UserLicenseType.Baseline;
        }
        else if (user.UserType.Contains("external"))
        {
            _initialLicense = UserLicenseType.External;
        }
        else
        {
            // With no recognised type no toggle is switched on and _initialLicense keeps its
            // earlier value.
            Debug.LogError("Missing license");
            return;
        }

        // Select user instance license.
        licenses[_initialLicense].IsOn = true;
    }

    /// <summary>
    /// Switching the initial toggle on in ShowPopup runs OnLicenseSelect, so _selectedLicense
    /// equals _initialLicense unless another toggle was picked; an unchanged choice just hides the
    /// popup.
    /// </summary>
    public override void Submit()
    {
        if (_initialLicense == _selectedLicense)
        {
            HidePopup(true);
            return;
        }

        _popupConfirm.ShowPopup("Are you sure you want to change the user's license?", WarningColor.Yellow, "YES", "No", false, true, this, true);
        // The confirm popup is shared, so earlier listeners are removed before adding this one to
        // stop old submits firing again.
        _popupConfirm.OnContinue.RemoveAllListeners();
        _popupConfirm.OnContinue.AddListener(() =>
        {
            // The loader stays visible through the license check and the request, and is hidden on
            // each completion path below.
            _loader.SetActive(true);

            var licensesToAssign = new List<UserLicenseType> { _selectedLicense };
            // The first callback runs when licenses remain; the second hides the loader and calls
            // PostSubmit instead of sending a request.
            HelperPopupUserLicense.CheckForRemainingUserLicense(_popupConfirm, licensesToAssign, () =>
            {
                // Role and package both come from the selected license, e.g. External gives
                // END_USER with "external", Admin gives ORG_ADMIN with an empty package.
                StartCoroutine(DataEditManager.Instance.ChangeRoleAndLicense(userId, GetRoleFromLicense(_selectedLicense), GetUserPackageFromLicense(_selectedLicense), (isSuccess) =>
                {
                    if (isSuccess)
                    {
                        // All three tables are refetched and availability reloaded so rows and
                        // remaining counts reflect the change.
                        _tableUsers.FetchItems();
                        _tableGroups.FetchItems();
                        _tableAdmins.FetchItems();
                        DataManager.Instance.GetUserLicensesAvailability(null);
                        NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The user's license has been changed.", 8);
                    }
                    else
                    {
                        NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8);
                    }
                    _loader.SetActive(false);
                    HidePopup(true);
                    // _onSubmit runs after both success and failure.
                    _onSubmit?.Invoke();
                }));
            },
            () =>
            {
                _loader.SetActive(false);
                PostSubmit();
            });
        });
    }

    /// <summary>
    /// isEnduser tells which section owns the toggle: true highlights the user header, false the
    /// trainer header, so exactly one header is styled selected.
    /// </summary>
    private void OnLicenseSelect(UserLicenseType licenseType, bool isEnduser)
    {
        _selectedLicense = licenseType;

        SetHeaderStyle(_userHeaderBackground, _userHeaderCheckmark, _userHeaderText, isEnduser);
        SetHeaderStyle(_trainerHeaderBackground, _trainerHeaderCheckmark, _trainerHeaderText, !isEnduser);
    }

    private void SetHeaderStyle(Image background, GameObject checkmark, TMP_Text text, bool isSelected)
    {
        background.color = isSelected ? _headeBackgroundColorSelected : _headeBackgroundColorUnselected;
        checkmark.SetActive(isSelected);
        text.color = isSelected ? _headeTextColorSelected : _headeTextColorUnselected;
    }

    /// <summary>
    /// Only Admin maps to ORG_ADMIN; every other license type is END_USER.
    /// </summary>
    private string GetRoleFromLicense(UserLicenseType license)
    {
        if (license == UserLicenseType.Admin)
        {
            return "ORG_ADMIN";
        }
        return "END_USER";
    }

    /// <summary>
    /// Enduser and Admin fall through to the empty package.
    /// </summary>
    private string GetUserPackageFromLicense(UserLicenseType license)
    {
        switch (license)
        {
            case UserLicenseType.External:
                return "external";
            case UserLicenseType.Baseline:
                return "3d_baseline";
            default:
                return "";
        }
    }
}
