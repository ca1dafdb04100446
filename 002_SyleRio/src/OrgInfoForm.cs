/*
 * Edits organization-wide settings: the name, target setting, default group, default program or
 * guided program, dashboard mode, open-training default and leaderboard opt-in. Each time the
 * component is enabled, ResetFields fills the controls from DataManager's OrganizationInfo and
 * AllUserInfo. It keeps sorted copies of the programs and groups so that dropdown indexes map back
 * to instances. SubmitForm validates the name, turns the control values back into instances and
 * strings, and sends them through DataEditManager.EditOrgInformation. On success it writes the
 * same values into the cached organization details. _isGuidedProgramSelected is shared by the
 * guided-program button, the program dropdown, ResetFields and SubmitForm.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class OrgInfoForm : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private PopulateOrganizationDashboard _populateOrgDashboard;
    [SerializeField] private Button _submitButton;
    [SerializeField] private GameObject _loaderIcon;
    [SerializeField] private LayoutElement _buttonPadding;

    [Header("Org Settings")]
    [SerializeField] private TMP_InputField _inputName;
    [SerializeField] private GameObject _targetSettingSection;
    [SerializeField] private TMP_Dropdown _targetSettingDropdown;
    [SerializeField] private Sprite TargetSettingDefaultIcon;

    [Header("New User Settings")]
    [SerializeField] private TMP_Dropdown _defaultGroup;
    [SerializeField] private TMP_Dropdown _defaultDashboardOption;
    [SerializeField] private ToggleSwitch _defaultOpenTrainingOption;
    [SerializeField] protected GameObject _openTrainingLiteDashboardWarnings;
    [SerializeField] private ToggleSwitch _isOptInLeaderboard;
    [SerializeField] protected GameObject _leaderboardLiteDashboardWarnings;

    [Header("Default Program")]
    [SerializeField] private DropdownCategory _defaultProgram;
    [SerializeField] private Button _defaultProgramGuidedProgram;
    [SerializeField] private GameObject _defaultProgramGuidedProgramCheckmark;

    private DataManager _dataManager;

    /// <summary>
    /// Sorted by title; each dropdown item's ListIndex is its position here, and SubmitForm relies
    /// on that mapping.
    /// </summary>
    private OrgInfoProgram[] _listPrograms;
    /// <summary>
    /// Sorted by name; each option index of _defaultGroup equals the group's position here.
    /// </summary>
    private OrgInfoGroup[] _listGroups;

    /// <summary>
    /// True when "Guided Program" is chosen instead of a listed program, in which case an empty
    /// program instance is sent.
    /// </summary>
    private bool _isGuidedProgramSelected;

    private void Awake()
    {
        _dataManager = DataManager.Instance;

        _inputName.onEndEdit.AddListener((_) =>
        {
            // The outline marks a name of 3 or fewer characters after trimming. Example: " Abc "
            // trims to 3 characters and is outlined, matching SubmitForm's rule.
            _inputName.GetComponent<Outline>().enabled = _inputName.text.Trim().Length <= 3;
        });

        _defaultDashboardOption.onValueChanged.AddListener((_) => RefreshLiteDashboardWarnings());
        // OnToggle is assigned rather than added to, so this replaces any earlier handler on the
        // toggle.
        _defaultOpenTrainingOption.OnToggle = (_) => RefreshLiteDashboardWarnings();
        _isOptInLeaderboard.OnToggle = (_) => RefreshLiteDashboardWarnings();

        _defaultProgramGuidedProgram.onClick.AddListener(() =>
        {
            // Index -1 shows the "Guided Program" label without selecting any listed program.
            _defaultProgram.SelectItem(-1, "Guided Program", false);
            _isGuidedProgramSelected = true;
            _defaultProgramGuidedProgramCheckmark.SetActive(true);
        });

        // Picking a real program clears the guided choice and its checkmark.
        _defaultProgram.OnItemSelect = () =>
        {
            _isGuidedProgramSelected = false;
            _defaultProgramGuidedProgramCheckmark.SetActive(false);
        };
    }

    /// <summary>
    /// Fields are rebuilt from cached data on every enable, so edits that were not saved are
    /// discarded.
    /// </summary>
    private void OnEnable() => ResetFields();

    private void ResetFields()
    {
        // The loader and button are reset in case the form was disabled while a submit was still
        // pending.
        _loaderIcon.SetActive(false);
        _submitButton.interactable = true;

        _inputName.text = _dataManager.OrganizationInfo.OrgDetails.OrgName;

        // Default Program
        int programId = -1;
        _defaultProgram.ClearItems();

        _listPrograms = _dataManager.OrganizationInfo.OrgPrograms.OrderBy(e => e.sTitle).ToArray();

        List<DropdownSelectItem> listItems = new List<DropdownSelectItem>();
        for (int i = 0; i < _listPrograms.Length; i++)
        {
            listItems.Add(new DropdownSelectItem() { ListIndex = i, Name = _listPrograms[i].sTitle, Category = _listPrograms[i].Category });

            // programId is the sorted position of the organization's default program and stays -1
            // when none matches.
            if (_listPrograms[i].Instance == _dataManager.OrganizationInfo.OrgDetails.DefaultNTpInstance)
                programId = i;
        }
        _defaultProgram.SetItems(listItems);

        // The form falls back to Guided Program when the organization uses it or its default
        // program is not in the list.
        if (_dataManager.OrganizationInfo.OrgDetails.IsGuidedProgram || programId == -1)
        {
            _defaultProgram.SelectItem(-1, "Guided Program", false);
            _isGuidedProgramSelected = true;
            _defaultProgramGuidedProgramCheckmark.SetActive(true);
        }
        else
        {
            _defaultProgram.SelectItem(programId);
        }

        // Default Group
        _listGroups = _dataManager.OrganizationInfo.OrgGroups.OrderBy(e => e.GroupName).ToArray();
        // If no group matches DefaultGroupId, the dropdown value is left as it was before the
        // options were rebuilt.
        _defaultGroup.options.Clear();

        foreach (OrgInfoGroup grp in _listGroups)
        {
            _defaultGroup.options.Add(new (grp.GroupName));
            if (_dataManager.OrganizationInfo.OrgDetails.DefaultGroupId == grp.Instance)
                _defaultGroup.value = _defaultGroup.options.Count - 1;
        }

        // Target Setting
        if (_dataManager.AllUserInfo.Data.UserTargetSettingOptions.Count > 0)
        {
            _targetSettingDropdown.options.Clear();
            _targetSettingDropdown.options.Add(new TMP_Dropdown.OptionData("Default", TargetSettingDefaultIcon));

            // If value is default
            int defaultIndexAdjustmentResult = _targetSettingDropdown.options.Count;
            int selectedID = 0;

            for (int i = 0; i < _dataManager.AllUserInfo.Data.UserTargetSettingOptions.Count; i++)
            {
                if (_dataManager.AllUserInfo.Data.UserTargetSettingOptions[i].Instance == _dataManager.AllUserInfo.Data.OrgTargetSetting)
                {
                    selectedID = i + defaultIndexAdjustmentResult;
                }

                _targetSettingDropdown.options.Add(new TMP_Dropdown.OptionData(_dataManager.AllUserInfo.Data.UserTargetSettingOptions[i].sTitle.GetCurrentLangText(), null));

                if (!string.IsNullOrWhiteSpace(_dataManager.AllUserInfo.Data.UserTargetSettingOptions[i].sIcon))
                {
                    // The index is copied into a local inside the loop because the for variable is
                    // shared across iterations, and the icon callbacks run later.
                    int index = i + defaultIndexAdjustmentResult;

                    // Icons are fetched asynchronously, so the options are shown first and their
                    // images are filled in as each sprite arrives.
                    Singleton<DataManager>.Instance.RunCoroutine(MediaHelper.FetchAndCacheSprite(_dataManager.AllUserInfo.Data.UserTargetSettingOptions[i].sIcon, "/Themes", "/Media/Themes", delegate (Sprite sprite)
                   {
                       _targetSettingDropdown.options[index].image = sprite;

                       // Refresh the shown value because we are adding the icon onto the existing value.
                       if (_targetSettingDropdown.value == index)
                       {
                           _targetSettingDropdown.RefreshShownValue();
                       }
                   }));
                }
            }
            // The value is set after all options exist, so selectedID is a valid index.
            _targetSettingDropdown.value = selectedID;

            _targetSettingSection.SetActive(true);
        }
        else
        {
            _targetSettingSection.SetActive(false);
        }

        _defaultDashboardOption.value = GetDashboardIndex(_dataManager.OrganizationInfo.OrgDetails.DefaultDashboardOption);

        _defaultOpenTrainingOption.SetValue(_dataManager.OrganizationInfo.OrgDetails.DefaultOpenTrainingOption);
        _isOptInLeaderboard.SetValue(_dataManager.OrganizationInfo.OrgDetails.IsOptInLeaderboard);
        RefreshLiteDashboardWarnings();

        // The open-training row is shown only for advanced organizations.
        _defaultOpenTrainingOption.transform.parent.gameObject.SetActive(_dataManager.AllUserInfo.Data.OrgIsAdvanced);

        // Each hidden section adds 60 to the padding above the button. Example: both hidden gives
        // 120, one hidden gives 60, and none hidden hides the padding.
        float heightOfTheAdvancedSections = 0;
        if (!_targetSettingSection.activeSelf)
        {
            heightOfTheAdvancedSections += 60;
        }
        if (!_defaultOpenTrainingOption.transform.parent.gameObject.activeSelf)
        {
            heightOfTheAdvancedSections += 60;
        }
        if (heightOfTheAdvancedSections > 0)
        {
            _buttonPadding.preferredHeight = heightOfTheAdvancedSections;
            _buttonPadding.gameObject.SetActive(true);
        }
        else
        {
            _buttonPadding.gameObject.SetActive(false);
        }

        // The name outline is cleared after a reset.
        _inputName.GetComponent<Outline>().enabled = false;
    }

    public void SubmitForm()
    {
        // Validation
        bool isAnyInvalid = false;
        // Org name
        if (_inputName.text.Trim().Length <= 3)
        {
            _inputName.GetComponent<Outline>().enabled = true;
            NotificationsManager.ShowNotification(NotificationType.ERROR, "The organization name should contain more than 3 characters");
            isAnyInvalid = true;
        }

        if (isAnyInvalid)
        {
            return;
        }

        //Get target setting
        string initialTargetSetting = _dataManager.AllUserInfo.Data.OrgTargetSetting;
        // An empty string means the "Default" option.
        string newTargetSetting = GetTargetSettingInstance(_targetSettingDropdown.value);
        string target_setting_out = "";
        // The setting is sent only when it changed. Unchanged sends "", and a change to Default
        // sends "default". Example: switching from an instance to Default sends "default".
        if (initialTargetSetting != newTargetSetting)
        {
            if (newTargetSetting == "")
            {
                target_setting_out = "default";
            }
            else
            {
                target_setting_out = newTargetSetting;
            }
        }
        _inputName.GetComponent<Outline>().enabled = false;

        string dashboardMode = GetDashboardValue(_defaultDashboardOption.value);
        // This requires at least one group, since the dropdown value indexes _listGroups directly.
        OrgInfoGroup group = _listGroups[_defaultGroup.value];

        string defaultProgramId = "";
        if (!_isGuidedProgramSelected)
        {
            // SelectedIndex maps back through _listPrograms because each item's ListIndex was its
            // array position.
            defaultProgramId = _listPrograms[_defaultProgram.SelectedIndex].Instance;
        }

        // The button stays disabled until the callback runs, and the callback re-enables it
        // whether the request succeeded or failed.
        _submitButton.interactable = false;
        _loaderIcon.SetActive(true);

        // General API tasks
        StartCoroutine(DataEditManager.Instance.EditOrgInformation(
            _inputName.text,
            target_setting_out,
            group.Instance,
            defaultProgramId,
            _isGuidedProgramSelected,
            dashboardMode,
            _defaultOpenTrainingOption.IsOn,
            _isOptInLeaderboard.IsOn,
            (bool succeed) =>
            {
                _submitButton.interactable = true;
                _loaderIcon.SetActive(false);

                if (succeed)
                {
                    // Update values locally
                    _dataManager.OrganizationInfo.OrgDetails.OrgName = _inputName.text;
                    _dataManager.OrganizationInfo.OrgDetails.DefaultGroupId = group.Instance;
                    _dataManager.OrganizationInfo.OrgDetails.DefaultGroupName = group.GroupName;
                    _dataManager.OrganizationInfo.OrgDetails.DefaultNTpInstance = defaultProgramId;
                    _dataManager.OrganizationInfo.OrgDetails.IsGuidedProgram = _isGuidedProgramSelected;
                    _dataManager.OrganizationInfo.OrgDetails.DefaultDashboardOption = dashboardMode;
                    _dataManager.OrganizationInfo.OrgDetails.DefaultOpenTrainingOption = _defaultOpenTrainingOption.IsOn;
                    _dataManager.OrganizationInfo.OrgDetails.IsOptInLeaderboard = _isOptInLeaderboard.IsOn;
                    // Stores the instance, or "" for Default, rather than target_setting_out, so
                    // that the next comparison in SubmitForm matches ResetFields.
                    _dataManager.AllUserInfo.Data.OrgTargetSetting = newTargetSetting;

                    // The dashboard's organization-name labels are updated in place, without a
                    // reload.
                    foreach (TextMeshProUGUI orgName in _populateOrgDashboard.Menu_OrgNames)
                    {
                        orgName.text = _inputName.text;
                    }

                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Your organization's preferences have been updated");
                }
            }
        ));
    }

    /// <summary>
    /// Index 0 is "Default" and returns "". Other indexes drop the offset. Example: index 3 reads
    /// option 2.
    /// </summary>
    private string GetTargetSettingInstance(int index)
    {
        if (index <= 0)
        {
            return "";
        }

        return _dataManager.AllUserInfo.Data.UserTargetSettingOptions[index - 1].Instance;
    }

    /// <summary>
    /// Index 1 returns "standard" and 2 returns "lite"; 0 or any other index returns an empty
    /// string.
    /// </summary>
    private string GetDashboardValue(int index)
    {
        switch (index)
        {
            default:
                return "";
            case 1: return "standard";
            case 2: return "lite";
        }
    }

    /// <summary>
    /// The inverse of GetDashboardValue, compared case-insensitively. Null or unknown modes map to
    /// index 0.
    /// </summary>
    private int GetDashboardIndex(string mode)
    {
        if (mode == null)
            return 0;

        switch (mode.ToLower())
        {
            default:
                return 0;
            case "standard": return 1;
            case "lite": return 2;
        }
    }

    /// <summary>
    /// A warning shows only when the lite dashboard is chosen and its matching toggle is on.
    /// </summary>
    private void RefreshLiteDashboardWarnings()
    {
        bool isLite = GetDashboardValue(_defaultDashboardOption.value) == "lite";
        _openTrainingLiteDashboardWarnings.SetActive(isLite && _defaultOpenTrainingOption.IsOn);
        _leaderboardLiteDashboardWarnings.SetActive(isLite && _isOptInLeaderboard.IsOn);
    }
}
