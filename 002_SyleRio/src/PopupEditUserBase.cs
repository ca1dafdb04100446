/*
 * Holds the form fields and helpers shared by the user edit popups: dashboard mode options and
 * their mapping to stored values, the full user end-date dropdown, and the termination date read
 * from it. ShowPopup and ManageLicense are empty virtual hooks for subclasses. The dashboard
 * option list, the index-to-value mapping and the value-to-index mapping all depend on
 * isUserChoiceOptionAvailable, so all three must be given the same flag for the indexes to line
 * up. Toggle and dropdown listeners added in Awake keep the end-date dropdown state and the lite
 * dashboard warnings current.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PopupEditUserBase : PopupManager
{
    public Color ErrorColor = Color.red;
    public InputField FirstNameInput;
    public InputField LastNameInput;
    public InputField EmailInput;
    public InputField EmailUpdateInput;
    public InputField UserIDInput;
    public Toggle IsAbleToDoOpenTraining;
    public GameObject _openTrainingLiteDashboardWarnings;
    public Toggle IsEnableLeaderboard;
    public GameObject _leaderboardLiteDashboardWarnings;
    public TMP_Dropdown DashboardMode;

    public Button UpdatePasswordButton;
    public Button ChangeRoleLicenseBtn;

    public PopupChangeRoleLicense PopupChangeRoleLicense;
    public PopupChangeUserPassword PopupChangeUserPassword;

    public TableUsers TableUsers;

    [Header("License")]
    public TextMeshProUGUI LicenseStatusText;
    [Header("License Inactive")]
    public GameObject LicenseInactiveGroup;
    public Toggle LicenseInactiveActivate;

    [Header("License Full User")]
    public GameObject LicenseFullUserGroup;
    public Toggle LicenseFullUserAutoRenew;
    public Toggle LicenseFullUserEndOn;
    public Dropdown LicenseFullUserEndOnDates;

    /// <summary>
    /// The end-date list covers this many months ahead, plus the current month when its renewal day
    /// has not passed yet.
    /// </summary>
    public int NumberOfMonthsForEndDates = 24;

    /// <summary>
    /// Not set here; a subclass assigns it in Awake.
    /// </summary>
    protected Color defaultDeleteButtonTextColor;
    /// <summary>
    /// Set while showing a user and read again on submit, so the dropdown index is turned back into
    /// the same value it was filled from.
    /// </summary>
    protected bool isUserChoiceOptionAvailable = false;

    public override void Awake()
    {
        base.Awake();

        // Either renewal toggle changing updates whether the end-date dropdown can be used.
        LicenseFullUserAutoRenew.onValueChanged.AddListener(x => OnRenewToggle());
        LicenseFullUserEndOn.onValueChanged.AddListener(x => OnRenewToggle());
        DashboardMode.onValueChanged.AddListener(_ => RefreshLiteDashboardWarnings());
        IsAbleToDoOpenTraining.onValueChanged.AddListener(_ => RefreshLiteDashboardWarnings());
        IsEnableLeaderboard.onValueChanged.AddListener(_ => RefreshLiteDashboardWarnings());
    }

    public void UpdateUserPassword(string instance, string email)
    {
        PopupChangeUserPassword.ShowPopup(instance, !string.IsNullOrWhiteSpace(email));
    }

    public virtual void ShowPopup(OrgUser data)
    {
    }

    protected virtual void ManageLicense(bool isActive, string userPackage, DateTime licenseExpirationDate, DateTime licenseTerminationDate, bool isAutoRenew, int renewalDayOfMonth, string activateOn)
    {
    }

    protected void FillLicenseEndOnDropdown(int renewalDayOfMonth, int numberOfMonthsToAdd)
    {
        LicenseFullUserEndOnDates.ClearOptions();

        List<string> list = new List<string>();
        int beginDateIndex = 0;
        DateTime today = DateTime.Now;
        today = today.ToUniversalTime();
        // The UTC day of the month is compared with the renewal day, while the listed dates are
        // built from DateTime.Today.
        if (today.Day >= renewalDayOfMonth)
        {
            // Only show next month if we already passed the renewal day of this month
            beginDateIndex = 1;
        }

        // With 24 months and renewal day 15: on day 20 the list covers offsets 1 to 24 (24 dates),
        // and on day 10 it covers 0 to 24 (25 dates).
        for (int i = beginDateIndex; i < numberOfMonthsToAdd + 1; i++)
        {
            list.Add(DateTime.Today.GetDateFromTargetDay(renewalDayOfMonth, i).ToDateStringPretty("MMM dd, yyyy"));
        }
        LicenseFullUserEndOnDates.AddOptions(list);
    }

    protected void SelectEndDate(DateTime dateToFind)
    {
        // A default date, meaning no termination date is known, selects the first option.
        if (dateToFind == default(DateTime))
        {
            LicenseFullUserEndOnDates.value = 0;
            return;
        }

        // Dates one day either side are accepted as well, so a termination date stored a day off
        // still matches an option.
        string datePlusOne = dateToFind.AddDays(-1).ToDateStringPretty("MMM dd, yyyy");
        string dateMinusOne = dateToFind.ToDateStringPretty("MMM dd, yyyy");
        string dateMinusTwo = dateToFind.AddDays(1).ToDateStringPretty("MMM dd, yyyy");

        // The first option matching any of the three strings wins; when none matches, the current
        // selection stays.
        for (int i = 0; i < LicenseFullUserEndOnDates.options.Count; i++)
        {
            if (LicenseFullUserEndOnDates.options[i].text == dateMinusOne || LicenseFullUserEndOnDates.options[i].text == datePlusOne || LicenseFullUserEndOnDates.options[i].text == dateMinusTwo)
            {
                LicenseFullUserEndOnDates.value = i;
                break;
            }
        }
    }

    private void OnRenewToggle()
    {
        CanvasGroup m = LicenseFullUserEndOnDates.GetComponent<CanvasGroup>();
        // The end-date dropdown is dimmed to half opacity and stops taking input unless the end-on
        // toggle is on.
        m.alpha = LicenseFullUserEndOn.isOn ? 1 : .5f;
        m.interactable = LicenseFullUserEndOn.isOn;
        m.blocksRaycasts = LicenseFullUserEndOn.isOn;
        LicenseFullUserEndOnDates.GetComponent<CustomOutline>().enabled = LicenseFullUserEndOn.isOn;
    }

    protected string GetLicenseTerminationDate()
    {
        string result = "";

        // A date is returned only while the end-on toggle is visible in the hierarchy and on, so
        // auto-renew or a hidden full user group gives an empty string.
        if (LicenseFullUserEndOn.gameObject.activeInHierarchy && LicenseFullUserEndOn.isOn)
        {
            // The displayed "MMM dd, yyyy" text is parsed back and turned into the API date
            // string.
            result = LicenseFullUserEndOnDates.options[LicenseFullUserEndOnDates.value].text.ToDateTimeAPI(true).ToStringAPI();
        }

        return result;
    }

    public override void ResetFields()
    {
        base.ResetFields();

        FirstNameInput.text = "";
        FirstNameInput.GetComponent<CustomOutline>().RemoveColorOverride();
        LastNameInput.text = "";
        LastNameInput.GetComponent<CustomOutline>().RemoveColorOverride();
        EmailUpdateInput.GetComponent<CustomOutline>().RemoveColorOverride();
        EmailUpdateInput.text = "";
        EmailInput.text = "";
        UserIDInput.text = "";
        LicenseFullUserAutoRenew.isOn = false;
        LicenseFullUserEndOn.isOn = false;
        LicenseInactiveActivate.isOn = false;
    }

    protected string GetDashboardValue(int index, bool isUserChoiceOptionAvailable)
    {
        // With User Choice, index 0 (User Choice) and any out-of-range index give an empty value;
        // without it, 0 is "standard" and 1 is "lite".
        if (isUserChoiceOptionAvailable)
        {
            switch (index)
            {
                case 1:
                    return "standard";

                case 2:
                    return "lite";

                default:
                    return "";
            }
        }
        else
        {
            switch (index)
            {
                case 0:
                    return "standard";

                case 1:
                    return "lite";

                default:
                    return "";
            }
        }
    }

    protected void FillDashboardModes(bool isUserChoiceOptionAvailable)
    {
        // The option order here must match GetDashboardValue and GetDashboardIndex: optional User
        // Choice, then Full ("standard"), then Lite.
        DashboardMode.ClearOptions();
        if (isUserChoiceOptionAvailable)
        {
            DashboardMode.options.Add(new TMP_Dropdown.OptionData("User Choice"));
        }
        DashboardMode.options.Add(new TMP_Dropdown.OptionData("Full"));
        DashboardMode.options.Add(new TMP_Dropdown.OptionData("Lite"));
    }

    protected int GetDashboardIndex(string mode, bool isUserChoiceOptionAvailable)
    {
        // A null mode gives 0 in both layouts, which is User Choice when it is present and Full
        // otherwise.
        if (mode == null)
        {
            return 0;
        }

        // The mode is compared in lower case, so "Lite" and "lite" give the same index.
        if (isUserChoiceOptionAvailable)
        {
            switch (mode.ToLower())
            {
                case "standard":
                    return 1;

                case "lite":
                    return 2;

                default:
                    return 0;
            }
        }
        else
        {
            switch (mode.ToLower())
            {
                case "standard":
                    return 0;

                case "lite":
                    return 1;

                default:
                    // An unknown mode without User Choice gives -1, which matches no option.
                    return -1;
            }
        }
    }

    protected void RefreshLiteDashboardWarnings()
    {
        // Each warning shows only when Lite is selected and its own feature toggle is on.
        bool isSelectedDashboardLite = GetDashboardValue(DashboardMode.value, isUserChoiceOptionAvailable) == "lite";
        _openTrainingLiteDashboardWarnings.SetActive(isSelectedDashboardLite && IsAbleToDoOpenTraining.isOn);
        _leaderboardLiteDashboardWarnings.SetActive(isSelectedDashboardLite && IsEnableLeaderboard.isOn);
    }
}
