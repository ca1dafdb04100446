/*
 * Shows the organisation's session modes as two lists (defaults and custom ones), with a details
 * form for the selected mode. Rows are pooled under two containers and rebuilt by RenderList
 * whenever the search text, sort choice or data changes. A row click flows through
 * SessionRow.Select into OnSessionToggle and FillDetails, which fills the form and the training
 * preview. _selectedSessionRow is the shared selection state: ShowNTe, Edit, Delete and the close
 * button all read or reset it. Init must run once before anything else, and ShowNTe and Start both
 * call it, so either order works.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SyleRio.Tooltip;
using ProgramManager;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class SessionList : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] ProgramCreationManager _programCreationManager = null;
    [SerializeField] SessionCreate _sessionCreate = null;
    [SerializeField] SessionTemplate _sessionTemplate = null;
    [SerializeField] TrainingPreview _trainingPreview = null;
    [SerializeField] PopupConfirm _popupConfirm = null;
    [SerializeField] GameObject _noSelection = null;
    [SerializeField] GameObject _form = null;
    [SerializeField] GameObject _loader = null;
    [SerializeField] Button _delete = null;
    [SerializeField] Button _edit = null;
    [SerializeField] Button _close = null;
    [SerializeField] GameObject[] _advancedAdminParams = null;

    [Header("List")]
    [SerializeField] Button _createButton = null;
    [SerializeField] Transform _defaultContainer = null;
    [SerializeField] Transform _customContainer = null;

    [Header("Params")]
    [SerializeField] TMP_Text _title = null;
    [SerializeField] TMP_Text _sessionDescription = null;
    [SerializeField] TMP_Text _sessionType = null;
    [SerializeField] TMP_Text _sessionTypeDescription = null;
    [SerializeField] TMP_Text _trialCount = null;
    [SerializeField] TMP_Text _usedInText = null;
    [SerializeField] DropdownAction _usedInDropdown = null;

    [Header("Details")]
    [SerializeField] Button _detailsButton = null;
    [SerializeField] RectTransform _detailsSessionTypeDescriptionSection = null;
    [SerializeField] RectTransform _detailsScrollRectContent = null;
    [SerializeField] RectTransform _detailsBody = null;
    [SerializeField] RectTransform _detailsArrow = null;
    [SerializeField] VerticalLayoutGroup _detailsVerticalLayoutGroup = null;

    [Header("Theme")]
    [SerializeField] Image _themeImage = null;
    [SerializeField] Sprite _defaultTarget = null;

    [Header("DualTask")]
    [SerializeField] GameObject _dualTaskSection = null;
    [SerializeField] TMP_Text _dualTask = null;

    [Header("Basic Parameters")]
    [SerializeField] TabActionItem _adaptiveTab = null;
    [SerializeField] TabActionItem _fixedTab = null;
    [SerializeField] GameObject _adaptiveView = null;
    [SerializeField] GameObject _fixedView = null;
    [SerializeField] TMP_Text _targets = null;
    [SerializeField] TMP_Text _seconds = null;

    [Header("Advanced Parameters")]
    [SerializeField] TabActionItem _userDefaultTab = null;
    [SerializeField] TabActionItem _numericRangeTab = null;
    [SerializeField] GameObject _userDefaultView = null;
    [SerializeField] GameObject _numericRangeView = null;
    [SerializeField] TMP_Text _indexTime = null;
    [SerializeField] TMP_Text _feedbackTime = null;
    [SerializeField] TMP_Text _startingSpeed = null;

    [Header("Filters")]
    [SerializeField] TMP_Dropdown _sortByDropdown = null;
    [SerializeField] TMP_InputField _search = null;

    bool _hasInitialized;
    int _selectionCounter;
    SessionRow _selectedSessionRow = null;
    HoverStyling _deleteHoverStyling;
    TooltipHoverItem _deleteTooltip;

    Dictionary<string, Sprite> _themeSpriteCache = new Dictionary<string, Sprite>();

    enum BasicParameter
    {
        Adaptive,
        Fixed
    }

    enum AdvancedParameter
    {
        UserDefault,
        NumericRange
    }

    void Awake()
    {
        // The hover styling and tooltip are cached here so FillDetails can switch the delete
        // button's disabled look and message on each selection.
        _deleteHoverStyling = _delete.GetComponent<HoverStyling>();
        _deleteTooltip = _delete.GetComponent<TooltipHoverItem>();
    }

    void OnEnable()
    {
        // On the first enable OnEnable runs before Start, so nothing is built yet; later
        // re-enables refresh the list from current data.
        if (_hasInitialized)
        {
            RenderList();
        }
    }

    void Start()
    {
        Init();
    }

    void ShowNTe(string nteInstance, Action onClose = null)
    {
        // Makes sure the rows exist before they are searched.
        Init();

        // Earlier listeners are dropped so that only the latest onClose runs when the close button
        // is pressed.
        _close.onClick.RemoveAllListeners();
        _close.onClick.AddListener(() =>
        {
            ClearEdit();
            _close.gameObject.SetActive(false);
            onClose?.Invoke();
        });

        // Matching ignores case on both sides, so "Core" finds a row whose instance is "core".
        nteInstance = nteInstance.ToLower();

        if (!string.IsNullOrWhiteSpace(nteInstance))
        {
            // Try find in default list
            var match = _defaultContainer.GetComponentsInChildren<SessionRow>().FirstOrDefault(r => r.NTe.Instance.ToLower() == nteInstance);

            // Try find in custom list
            if (match == null)
            {
                match = _customContainer.GetComponentsInChildren<SessionRow>().FirstOrDefault(r => r.NTe.Instance.ToLower() == nteInstance);
            }

            if (match != null)
            {
                // Invoking the row's button runs the same path as a user click: the row highlights
                // itself, then OnSessionToggle and FillDetails fill the form.
                match.Button.onClick.Invoke();
            }
            else
            {
                ClearEdit();
                Debug.LogWarning($"Could not find session row '{nteInstance}'");
            }
        }
        else
        {
            ClearEdit();
        }
    }

    void Init()
    {
        // Guards against double wiring, since listeners below would otherwise be added twice.
        if (_hasInitialized)
        {
            return;
        }
        _hasInitialized = true;

        // Child 0 of each container is hidden before the first render. Rows that are shown come
        // from PoolFirstChildGameObject and are reactivated one by one.
        _defaultContainer.GetChild(0).gameObject.SetActive(false);
        _customContainer.GetChild(0).gameObject.SetActive(false);

        RenderList();

        _sortByDropdown.RefreshShownValue();

        // Both the sort dropdown and every search keystroke rebuild both lists.
        _sortByDropdown.onValueChanged.AddListener((i) => RenderList());

        _search.onValueChanged.AddListener(s => RenderList());

        _edit.onClick.AddListener(Edit);
        _delete.onClick.AddListener(Delete);
        _detailsButton.onClick.AddListener(ToggleDetails);

        _createButton.onClick.AddListener(() =>
        {
            // The list and the selection tabs are hidden while SessionCreate is open. Passing null
            // opens it for a new mode, and the callback receives the new instance so it can be
            // selected once the list is back.
            gameObject.SetActive(false);
            _programCreationManager.SelectionPageTabs.gameObject.SetActive(false);
            _sessionCreate.Show(_programCreationManager, null, false, (nteInstance) =>
            {
                RenderList();
                gameObject.SetActive(true);
                _programCreationManager.SelectionPageTabs.gameObject.SetActive(true);
                ShowNTe(nteInstance);
            });
        });

        _adaptiveTab.OnSelectEvent = () => ChangeBasicParameter(BasicParameter.Adaptive);
        _fixedTab.OnSelectEvent = () => ChangeBasicParameter(BasicParameter.Fixed);

        _userDefaultTab.OnSelectEvent = () => ChangeAdvancedParameter(AdvancedParameter.UserDefault);
        _numericRangeTab.OnSelectEvent = () => ChangeAdvancedParameter(AdvancedParameter.NumericRange);

        // Advanced admin controls are shown or hidden once, at init, from the current user's flag.
        foreach (var parameter in _advancedAdminParams)
        {
            parameter.SetActive(DataManager.Instance.AllUserInfo.Data.AdvancedAdmin);
        }

        // The row whose instance matches "core" is preselected; if no such row exists, the form is
        // cleared instead.
        ShowNTe("core");
        SetDetailsToggle(false);
    }

    /// <summary>
    /// Filter and re-render list.
    /// </summary>
    public void RenderList()
    {
        // Rows are pooled, so the selection follows its mode to the row that now shows it; a mode
        // no longer listed clears the form.
        string selectedInstance = _selectedSessionRow?.NTe.Instance;
        // Defaults come from the preset data and custom modes from the organisation data. Each
        // call also filters on IsDefault, so an entry lands only in the container that matches its
        // kind.
        RenderNTeList(_programCreationManager.Data.NTePreset.ToList(), _defaultContainer, true);
        RenderNTeList(_programCreationManager.Data.NTe.ToList(), _customContainer, false);
        if (selectedInstance != null)
        {
            _selectedSessionRow = _defaultContainer.GetComponentsInChildren<SessionRow>().Concat(_customContainer.GetComponentsInChildren<SessionRow>()).FirstOrDefault(r => r.NTe.Instance == selectedInstance);
            if (_selectedSessionRow != null)
            {
                _selectedSessionRow.Select();
            }
            else
            {
                ClearEdit();
            }
        }
    }

    void RenderNTeList(List<GetOrgProgramsResponseNTe> list, Transform container, bool isDefault)
    {
        // An entry is dropped when bDeleted is "1", when it is hidden in the builder, or when its
        // IsDefault differs from this container's kind.
        list = list.Where(e => e.bDeleted != "1" && !e.IsHiddenInBuilder && isDefault == e.IsDefault).ToList();

        if (!string.IsNullOrEmpty(_search.text))
        {
            // A case-insensitive substring match on the title. For example, "spe" keeps "Speed
            // Run".
            list = list.Where(e => e.sTitle.ToLower().Contains(_search.text.ToLower())).ToList();
        }

        // Apply sort
        if (isDefault)
        {
            // Default session modes are not applicable to the "Date Modified" and "Date Created" sort fields, so we always sort alphabetically (A-Z)
            list = list.OrderBy(e => e.sTitle).ToList();
        }
        else
        {
            // Dropdown index 0 puts the newest creation date first, 1 the oldest first, 2 titles
            // A-Z and 3 titles Z-A; any other index keeps the filtered order.
            if (_sortByDropdown.value == 0) { list = list.OrderByDescending(e => e.CreatedOn.ToDateTimeAPI()).ToList(); }
            else if (_sortByDropdown.value == 1) { list = list.OrderBy(e => e.CreatedOn.ToDateTimeAPI()).ToList(); }
            else if (_sortByDropdown.value == 2) { list = list.OrderBy(e => e.sTitle).ToList(); }
            else if (_sortByDropdown.value == 3) { list = list.OrderByDescending(e => e.sTitle).ToList(); }
        }

        // Hide not used rows
        for (var i = list.Count; i < container.transform.childCount; i++)
        {
            // Pooled rows past the data count are hidden. With 5 children and 3 entries, children
            // 3 and 4 are hidden; with no entries, every child is hidden.
            container.transform.GetChild(i).gameObject.SetActive(false);
        }

        // Match rows with data
        for (var i = 0; i < list.Count; i++)
        {
            var exerciseRow = container.PoolFirstChildGameObject(i);
            // Each reused row is rebound to its new entry, with OnSessionToggle as the selection
            // callback.
            exerciseRow.GetComponent<SessionRow>().Init(list[i], (sessionRow) =>
            {
                OnSessionToggle(sessionRow);
            });
            exerciseRow.SetActive(true);
        }
    }

    void ToggleDetails()
    {
        // The body's active state is the toggle state, so no separate flag has to be kept in sync.
        SetDetailsToggle(!_detailsBody.gameObject.activeSelf);
    }

    void SetDetailsToggle(bool isExpand)
    {
        _detailsBody.gameObject.SetActive(isExpand);
        // The arrow points to -90 degrees when expanded and to 90 when collapsed.
        _detailsArrow.localEulerAngles = isExpand ? new Vector3(0, 0, -90) : new Vector3(0, 0, 90);

        if (isExpand)
        {
            // The layout is rebuilt first so that sizeDelta below holds the current height and not
            // a stale one.
            Canvas.ForceUpdateCanvases();

            // Scroll to the bottom
            _detailsScrollRectContent.anchoredPosition = new Vector2(0, _detailsSessionTypeDescriptionSection.sizeDelta.y + _detailsVerticalLayoutGroup.spacing);
        }
    }

    /// <summary>
    /// Called by delete button.
    /// </summary>
    public void Delete()
    {
        // The instance is read before the popup opens, so the confirmed delete targets the mode
        // that was selected when Delete was pressed.
        string nteId = _selectedSessionRow.NTe.Instance;

        _popupConfirm.ShowPopup("ARE YOU SURE YOU WANT TO DELETE THIS SESSION MODE?", WarningColor.Yellow, "YES, DELETE IT", "No", false, true, null);
        // Earlier continue listeners are dropped so that confirming deletes only this mode.
        _popupConfirm.OnContinue.RemoveAllListeners();
        _popupConfirm.OnContinue.AddListener(() =>
        {
            // The loader shows and the edit, close and delete buttons are locked while the request
            // runs. The callback unlocks them whether the request succeeded or failed.
            _loader.SetActive(true);
            _edit.interactable = false;
            _close.interactable = false;
            _delete.interactable = false;

            StartCoroutine(DataEditManager.Instance.DeleteProgramsNTe(nteId, (isSuccess, NTeArray) =>
            {
                _loader.SetActive(false);
                _edit.interactable = true;
                _close.interactable = true;
                _delete.interactable = true;
                if (isSuccess)
                {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The session mode has been deleted.", 8f);

                    // Refresh data
                    _programCreationManager.OnSaveNTe(NTeArray, nteId, false, false);
                    RenderList();

                    if (_close.gameObject.activeInHierarchy)
                    {
                        // Pressing close runs its current handler, which hides the button and
                        // calls any onClose given to ShowNTe.
                        _close.onClick.Invoke();
                    }
                }
                else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR);
                }
            }));
        });
    }

    void Edit()
    {
        gameObject.SetActive(false);
        _programCreationManager.SelectionPageTabs.gameObject.SetActive(false);
        // The instance is captured now because ClearEdit, in the callback, nulls the selection
        // before ShowNTe needs it.
        string nteInstance = _selectedSessionRow.NTe.Instance;
        // Passing the selected entry opens SessionCreate on that existing mode. When it closes,
        // the list is rebuilt and the same mode is reselected.
        _sessionCreate.Show(_programCreationManager, _selectedSessionRow.NTe, false, (_) =>
        {
            ClearEdit();
            RenderList();
            gameObject.SetActive(true);
            _programCreationManager.SelectionPageTabs.gameObject.SetActive(true);
            ShowNTe(nteInstance);
        });
    }

    /// <summary>
    /// Fill session details from a <see cref="GetOrgProgramsResponseNTe"/>.
    /// </summary>
    void FillDetails(GetOrgProgramsResponseNTe nte)
    {
        // Each fill bumps the counter; an icon that finishes loading later is applied only if no
        // other fill has happened since.
        _selectionCounter++;

        // Edit is offered only to advanced admins, and only for custom modes.
        _edit.gameObject.SetActive(DataManager.Instance.AllUserInfo.Data.AdvancedAdmin && !nte.IsDefault);
        _close.gameObject.SetActive(true);

        var template = _sessionTemplate.Data.FirstOrDefault(s => s.Instance.ToLower() == nte.NTeTemplate.ToLower());

        _title.text = nte.sTitle;
        _sessionDescription.text = nte.sLDesc;
        _sessionType.text = nte.NTeTemplate.ToUpper();
        // Without a matching template, the type description falls back to the mode's own
        // description; the two then match, and the description line below is hidden.
        _sessionTypeDescription.text = template != null ? template.Description : nte.sLDesc;

        // A mode counts as fixed when its template cannot be adaptive, or when its trial mode text
        // contains "fixed" in any case.
        var isFixed = (template != null && template.CanBeAdaptive == false) || nte.sTrialMode.ToLower().Contains("fixed");
        if (nte.NTeTemplate.ToLower() == "stamina")
        {
            if (isFixed)
            {
                // Fixed stamina modes show 11 plus the target count; for example, iTargets 4 gives
                // "15 Lives".
                _trialCount.text = $"{11 + nte.iTargets} Lives";
            }
            else
            {
                _trialCount.text = $"Lives";
            }
        }
        else
        {
            _trialCount.text = $"{nte.iTrials} Trials";
        }

        // The mode description is hidden when it repeats the session type description.
        _sessionDescription.gameObject.SetActive(_sessionDescription.text != _sessionTypeDescription.text);

        // Exactly one program gives "Program"; zero or several give "Programs".
        string programWord = nte.UsedInNTp.Count == 1 ? "Program" : "Programs";
        _usedInText.text = $"Used in <b>{nte.UsedInNTp.Count}</b> {programWord}";

        // Keyed by program title; programs sharing a title get a numbered suffix after the first.
        var nteUsedInNTps = _programCreationManager.ProgramsByTitle(nte.UsedInNTp);
        _usedInDropdown.Fill(nteUsedInNTps, (_, program) =>
        {
            // Picking a program in the dropdown opens that program's preview.
            _programCreationManager.ShowPreviewProgram(program);
        }, null);

        // The default sprite is set first, so it stays in place while an icon loads or when no
        // theme matches.
        _themeImage.sprite = _defaultTarget;
        if (nte.TargetSetting != null && !string.IsNullOrWhiteSpace(nte.TargetSetting.Instance))
        {
            var theme = DataManager.Instance.AllUserInfo.Data.ExerciseTargetSettingOptions.FirstOrDefault(t => t.Instance == nte.TargetSetting.Instance);
            if (theme != null)
            {
                // Use theme's sprite if has been loaded before
                if (_themeSpriteCache.ContainsKey(theme.MediaURL.Icon))
                {
                    _themeImage.sprite = _themeSpriteCache[theme.MediaURL.Icon];
                }
                else
                {
                    var currentSelectionCounter = _selectionCounter;
                    DataManager.Instance.RunCoroutine(MediaHelper.FetchAndCacheSprite(theme.MediaURL.Icon, "/Themes", "/Media/Themes", (sprite) =>
                    {
                        // The cache is checked again because two fetches of the same icon can both
                        // finish; without the check, Add would find the key already present.
                        if (!_themeSpriteCache.ContainsKey(theme.MediaURL.Icon))
                        {
                            _themeSpriteCache.Add(theme.MediaURL.Icon, sprite);
                        }

                        // If another mode was selected while this icon loaded, the sprite is still
                        // cached but not shown.
                        if (currentSelectionCounter == _selectionCounter)
                        {
                            _themeImage.sprite = sprite;
                        }
                    }));
                }
            }
        }

        DualTask dualTask = null;
        if (!string.IsNullOrWhiteSpace(nte.sDualTask))
        {
            // The dual task is matched by instance, ignoring case. Empty or unknown values leave
            // the section hidden.
            dualTask = DataManager.Instance.AllUserInfo.Data.DualTaskOptions.FirstOrDefault(d => d.Instance.ToLower() == nte.sDualTask.ToLower());
        }
        if (dualTask != null)
        {
            _dualTaskSection.SetActive(true);
            _dualTask.text = $"<size=110%><b>{dualTask.Instance.ToUpper()}</b></size> - {dualTask.sSDesc}";
        }
        else
        {
            _dualTaskSection.SetActive(false);
        }

        // Only the tab that fits the mode is shown and selected; the OnSelectEvent handlers set in
        // Init map each tab to its view.
        if (isFixed)
        {
            _fixedTab.gameObject.SetActive(true);
            _adaptiveTab.gameObject.SetActive(false);
            _fixedTab.Select();
        }
        else
        {
            _fixedTab.gameObject.SetActive(false);
            _adaptiveTab.gameObject.SetActive(true);
            _adaptiveTab.Select();
        }

        _targets.text = nte.iTargets == 1 ?
            $"<color=#FFDB99>1</color> Target" :
            $"<color=#FFDB99>{nte.iTargets}</color> Targets";

        // A value of exactly 1 gets the singular word; any other value is formatted with
        // ToDecimalFormat(0).
        _seconds.text = nte.fTrialDuration == 1 ?
            $"<color=#FFDB99>1</color> Second" :
            $"<color=#FFDB99>{nte.fTrialDuration.ToDecimalFormat(0)}</color> Seconds";

        // The numeric range tab is used only when all three overrides are positive. For example,
        // 0.5, 0.5 and 0 fall back to the user default tab.
        if (nte.fIndexDuration > 0 && nte.fAnswerDuration > 0 && nte.fSpeedOverride > 0)
        {
            _numericRangeTab.gameObject.SetActive(true);
            _userDefaultTab.gameObject.SetActive(false);
            _numericRangeTab.Select();
        }
        else
        {
            _numericRangeTab.gameObject.SetActive(false);
            _userDefaultTab.gameObject.SetActive(true);
            _userDefaultTab.Select();
        }

        _indexTime.text = $"Index Time: <color=#FFDB99>{nte.fIndexDuration.ToDecimalFormat(2)}</color>";
        _feedbackTime.text = $"Feedback Time: <color=#FFDB99>{nte.fAnswerDuration.ToDecimalFormat(2)}</color>";
        _startingSpeed.text = $"Starting Speed: <color=#FFDB99>{nte.fSpeedOverride.ToDecimalFormat(2)}</color>";

        // Delete disable handling
        if (nte.IsDefault || nte.UsedInNTp.Count > 0)
        {
            _delete.interactable = false;
            _deleteHoverStyling.IsDisabled = true;

            // Default modes get the default message even when they are also assigned to programs.
            if (nte.IsDefault)
            {
                _deleteTooltip.Text = "Cannot delete default session modes";
            }
            else if (nte.UsedInNTp.Count > 0)
            {
                _deleteTooltip.Text = "Cannot delete when assigned to programs";
            }
        }
        else
        {
            _delete.interactable = true;
            _deleteHoverStyling.IsDisabled = false;
            _deleteTooltip.Text = "";
        }

        _noSelection.SetActive(false);
        _form.SetActive(true);
        // The upcoming exercise is set before UpdatePreview, so the preview is refreshed after the
        // newly selected mode has been registered.
        DataManager.Instance.SetUpcomingExercise(nte);
        _trainingPreview.UpdatePreview();
    }

    /// <summary>
    /// Clear form UI and state.
    /// </summary>
    void ClearEdit()
    {
        // The row's highlight is removed before the reference is dropped; otherwise a pooled row
        // could stay outlined.
        _selectedSessionRow?.Unselect();
        _selectedSessionRow = null;
        _noSelection.SetActive(true);
        _form.SetActive(false);
    }

    void OnSessionToggle(SessionRow sessionRow)
    {
        // Clicking the already selected row does nothing, so the form is not refilled and the icon
        // load is not restarted.
        if (sessionRow != _selectedSessionRow)
        {
            _selectedSessionRow?.Unselect();
            _selectedSessionRow = sessionRow;
            FillDetails(_selectedSessionRow.NTe);
        }
    }

    void ChangeBasicParameter(BasicParameter parameter)
    {
        // Only one view is active at a time, and the other is always hidden.
        _adaptiveView.SetActive(parameter == BasicParameter.Adaptive);
        _fixedView.SetActive(parameter == BasicParameter.Fixed);
    }

    void ChangeAdvancedParameter(AdvancedParameter parameter)
    {
        _userDefaultView.SetActive(parameter == AdvancedParameter.UserDefault);
        _numericRangeView.SetActive(parameter == AdvancedParameter.NumericRange);
    }
}
