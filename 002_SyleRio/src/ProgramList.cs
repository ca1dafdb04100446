/*
 * Shows an organization's programs as a table of pooled rows, filtered by a title search and an
 * archive toggle and sorted by clickable column headers, next to a collapsible
 * educational-information panel. RefreshProgramList(data) stores the array in _data; search edits,
 * header clicks and the archive toggle reuse it through the parameterless overload, which filters,
 * calls SortPrograms and then SetPrograms. Rows receive the delegates that Init stored, as they
 * are at the moment SetPrograms runs. The panel's expanded or collapsed state is kept in a text
 * file and applied either instantly or by a coroutine chain that hides the list, tweens widths,
 * padding and button position, fades the panel content and then fades the list back in. A "used
 * by" popup lists a program's users and can open the organization page filtered to that program.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ProgramList : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private Button _createProgramButton;
    [SerializeField] private Transform _programRowContainer;
    [SerializeField] private TMP_InputField _programSearch;
    [SerializeField] private ToggleHoverStyling _archiveToggle;

    [Header("Header")]
    [SerializeField] private TableHeader _tableHeaderTitle;
    [SerializeField] private TableHeader _tableHeaderUser;
    [SerializeField] private TableHeader _tableHeaderType;
    [SerializeField] private GameObject _usedByHeader;
    [SerializeField] private GameObject _restoreHeader;
    [SerializeField] private GameObject _editHeader;

    [Header("Used By Popup")]
    [SerializeField] private RectTransform _usedByPopup;
    [SerializeField] private Transform _usedByPopupListContainer;
    [SerializeField] private Button _goToOrgPageButton;
    [SerializeField] private TabSelector PagesTabSelector;
    [SerializeField] private OrgTableSelector OrgTableSelector;
    [SerializeField] private float _usedByPopupPosXOffset = 20f;

    [Header("Educational Information")]
    [SerializeField] private PlayUIAnimation _arrowAnimation;
    [SerializeField] private Button _educationalInfoHeader;
    [SerializeField] private RectTransform _educationalInfoBodyTransform;
    [SerializeField] private RectTransform _createProgramButtonTransform;
    [SerializeField] private VerticalLayoutGroup _programVerticalLayoutGroup;
    [SerializeField] private CanvasGroup _educationalInfoBodyCanvasGroup;
    [SerializeField] private CanvasGroup _educationalInfoShadowCanvasGroups;
    [SerializeField] private CanvasGroup _programViewportCanvasGroup;
    [SerializeField] private GameObject _programViewport;
    [SerializeField] private ScrollRect _programScrollRect;
    [SerializeField] private float _educationalInfoExpandDuration = 0.2f;
    [SerializeField] private float _educationalInfoFadeDuration = 0.05f;

    /// <summary>
    /// Row callbacks stored by Init and passed to every ProgramRow built in SetPrograms; they stay
    /// null until Init runs.
    /// </summary>
    private Action<GetOrgProgramsResponseNTP> _showDetailsProgram;
    private Action<GetOrgProgramsResponseNTP> _editProgram;
    private Action<GetOrgProgramsResponseNTP> _restoreProgram;
    /// <summary>
    /// Assigned in LoadEducationalInfoState and reused by SetEducationalState each time it saves.
    /// </summary>
    private string _educationalInfoStatePath;
    private bool _isEducationalInformationExpanded;
    private RectTransform _rectTransform;
    /// <summary>
    /// True from the start of AnimateExpansion until its last step; OnDisable checks it so an
    /// interrupted tween is snapped to its target state instead of leaving the list hidden.
    /// </summary>
    private bool _isExpanding;
    /// <summary>
    /// Starts as NameAsc, the enum's first member, so the first refresh sorts by title ascending.
    /// </summary>
    private Sorting _currentSorting;
    /// <summary>
    /// Last unfiltered array given to RefreshProgramList; search, sort and archive changes filter
    /// it again.
    /// </summary>
    private GetOrgProgramsResponseNTP[] _data;
    private float _educationalInfoBodyWidthFull;
    private float _educationalInfoBodyWidthCompact;
    private float _createProgramPosXFull;
    private float _createProgramPosXCompact;
    private int _programRightPaddingFull;
    private int _programRightPaddingCompact;
    private string _goToOrgPageProgramId = "";
    private Coroutine _educationalInformationCoroutine;
    /// <summary>
    /// Set by OnUsedByClick when any listed user has the END_USER role; GoToOrgPage uses it to
    /// choose which org page to open.
    /// </summary>
    private bool _isGoToEnduserOrgPage;
    /// <summary>
    /// Popup-close callback from the row; CloseUsedByPopup invokes it, so it must be non-null while
    /// the popup is open.
    /// </summary>
    private Action _onPopupCloseCallback;

    /// <summary>
    /// Each header toggles between its own pair of values; SortPrograms maps the value to an
    /// ordering and an arrow.
    /// </summary>
    private enum Sorting
    {
        NameAsc,
        NameDesc,
        UsersAsc,
        UsersDesc,
        TypeAsc,
        TypeDesc,
    }

    /// <summary>
    /// Header button plus the arrow that SortPrograms shows and rotates by ±90 degrees on z to mark
    /// the direction.
    /// </summary>
    [System.Serializable]
    private struct TableHeader
    {
        public Button Button;
        public RectTransform Arrow;
    }

    /// <summary>
    /// Takes the panel's full width from the header's width and treats the create button's X and
    /// the list's right padding, as found here, as the collapsed values. Example: header width 300,
    /// button X 800, padding 20 give an expanded button X of 500 and an expanded padding of 320.
    /// </summary>
    void Start()
    {
        _educationalInfoBodyWidthFull = _educationalInfoHeader.GetComponent<RectTransform>().sizeDelta.x;
        _educationalInfoBodyWidthCompact = 0;
        _createProgramPosXFull = _createProgramButtonTransform.anchoredPosition.x;
        _createProgramPosXCompact = _createProgramPosXFull - _educationalInfoBodyWidthFull;
        _programRightPaddingFull = (int)_programVerticalLayoutGroup.padding.right;
        _programRightPaddingCompact = _programRightPaddingFull + (int)_educationalInfoBodyWidthFull;
        _rectTransform = GetComponent<RectTransform>();

        // Must come after the values above and _rectTransform are set, because it applies the
        // layout immediately.
        LoadEducationalInfoState();
        _educationalInfoHeader.onClick.AddListener(ToggleEducationalInformation);
        _tableHeaderTitle.Button.onClick.AddListener(SortByTitle);
        _tableHeaderUser.Button.onClick.AddListener(SortByUsers);
        _tableHeaderType.Button.onClick.AddListener(SortByType);
        _goToOrgPageButton.onClick.AddListener(GoToOrgPage);
        _archiveToggle.onValueChanged.AddListener(ToggleArchive);
        _programSearch.onValueChanged.AddListener(s => RefreshProgramList());
        // Hide the first child of each container so nothing shows before real data; SetPrograms
        // and OnUsedByClick activate the children they fill.
        _programRowContainer.GetChild(0).gameObject.SetActive(false);
        _usedByPopupListContainer.GetChild(0).gameObject.SetActive(false);
        // The edit column, create button and archive toggle are shown only for advanced admins.
        _editHeader.SetActive(DataManager.Instance.AllUserInfo.Data.AdvancedAdmin);
        _createProgramButton.gameObject.SetActive(DataManager.Instance.AllUserInfo.Data.AdvancedAdmin);
        _archiveToggle.gameObject.SetActive(DataManager.Instance.AllUserInfo.Data.AdvancedAdmin);
    }

    void OnEnable()
    {
        _educationalInfoHeader.gameObject.SetActive(true);
    }

    /// <summary>
    /// The panel header is visible only while this list is enabled.
    /// </summary>
    void OnDisable()
    {
        _educationalInfoHeader.gameObject.SetActive(false);
        if (_isExpanding)
        {
            ExpandEducationalInformation(_isEducationalInformationExpanded, false);
        }
    }

    /// <summary>
    /// The create action is wrapped in a listener here; the other three callbacks are stored and
    /// reach rows on the next SetPrograms.
    /// </summary>
    public void Init(Action createProgram, Action<GetOrgProgramsResponseNTP> showDetailsProgram, Action<GetOrgProgramsResponseNTP> editProgram, Action<GetOrgProgramsResponseNTP> restoreProgram)
    {
        _createProgramButton.onClick.AddListener(() => createProgram());
        _showDetailsProgram = showDetailsProgram;
        _editProgram = editProgram;
        _restoreProgram = restoreProgram;
    }

    /// <summary>
    /// Reruns filtering and sorting on the stored data, so RefreshProgramList(data) has to have run
    /// before any search, sort or archive event arrives.
    /// </summary>
    private void RefreshProgramList()
    {
        RefreshProgramList(_data);
    }

    /// <summary>
    /// Filtering runs in a fixed order: a case-insensitive substring match on the title, then the
    /// archive toggle keeps only deleted programs when on or only non-deleted ones when off, then
    /// sorting. Example: the search "MATH" keeps "Basic Math".
    /// </summary>
    public void RefreshProgramList(GetOrgProgramsResponseNTP[] data)
    {
        _data = data;
        var filteredPrograms = _data.ToList();
        if (!string.IsNullOrEmpty(_programSearch.text))
        {
            filteredPrograms = filteredPrograms.Where(p => p.sTitle.ToLower().Contains(_programSearch.text.ToLower())).ToList();
        }
        if (_archiveToggle.isOn)
        {
            filteredPrograms = filteredPrograms.Where(p => p.bDeleted).ToList();
        }
        else
        {
            filteredPrograms = filteredPrograms.Where(p => !p.bDeleted).ToList();
        }

        filteredPrograms = SortPrograms(filteredPrograms, _currentSorting);
        SetPrograms(filteredPrograms);
    }

    /// <summary>
    /// All three arrows are hidden first so only the active column shows one. The branch reads
    /// _currentSorting, which every caller also passes in. Title and type ascending rotate the
    /// arrow to +90 degrees, while users ascending rotates it to -90.
    /// </summary>
    private List<GetOrgProgramsResponseNTP> SortPrograms(List<GetOrgProgramsResponseNTP> programs, Sorting sorting)
    {
        _tableHeaderTitle.Arrow.gameObject.SetActive(false);
        _tableHeaderUser.Arrow.gameObject.SetActive(false);
        _tableHeaderType.Arrow.gameObject.SetActive(false);
        if (_currentSorting == Sorting.NameAsc)
        {
            programs = programs.OrderBy(p => p.sTitle).ToList();
            _tableHeaderTitle.Arrow.gameObject.SetActive(true);
            _tableHeaderTitle.Arrow.localEulerAngles = new Vector3(0, 0, 90);
        }
        else if (_currentSorting == Sorting.NameDesc)
        {
            programs = programs.OrderByDescending(p => p.sTitle).ToList();
            _tableHeaderTitle.Arrow.gameObject.SetActive(true);
            _tableHeaderTitle.Arrow.localEulerAngles = new Vector3(0, 0, -90);
        }
        else if (_currentSorting == Sorting.UsersAsc)
        {
            // Orders by the number of users of each program, not by their names.
            programs = programs.OrderBy(p => p.UsedByUsers.Count).ToList();
            _tableHeaderUser.Arrow.gameObject.SetActive(true);
            _tableHeaderUser.Arrow.localEulerAngles = new Vector3(0, 0, -90);
        }
        else if (_currentSorting == Sorting.UsersDesc)
        {
            programs = programs.OrderByDescending(p => p.UsedByUsers.Count).ToList();
            _tableHeaderUser.Arrow.gameObject.SetActive(true);
            _tableHeaderUser.Arrow.localEulerAngles = new Vector3(0, 0, 90);
        }
        else if (_currentSorting == Sorting.TypeAsc)
        {
            programs = programs.OrderBy(p => p.Category).ToList();
            _tableHeaderType.Arrow.gameObject.SetActive(true);
            _tableHeaderType.Arrow.localEulerAngles = new Vector3(0, 0, 90);
        }
        else if (_currentSorting == Sorting.TypeDesc)
        {
            programs = programs.OrderByDescending(p => p.Category).ToList();
            _tableHeaderType.Arrow.gameObject.SetActive(true);
            _tableHeaderType.Arrow.localEulerAngles = new Vector3(0, 0, -90);
        }

        return programs;
    }

    /// <summary>
    /// Rows left over from a longer earlier list are hidden first. Example: 5 rows shown before and
    /// 3 programs now means children 3 and above are deactivated and children 0 to 2 are refilled.
    /// Each row gets a 1-based number.
    /// </summary>
    public void SetPrograms(List<GetOrgProgramsResponseNTP> programs)
    {
        for (int i = programs.Count; i < _programRowContainer.childCount; i++)
        {
            _programRowContainer.GetChild(i).gameObject.SetActive(false);
        }
        for (int i = 0; i < programs.Count; i++)
        {
            var program = programs[i];
            var programRow = _programRowContainer.PoolFirstChildGameObject(i);
            programRow.GetComponent<ProgramRow>().Init(i + 1, program, _showDetailsProgram, _editProgram, _restoreProgram, OnUsedByClick);
            programRow.SetActive(true);
        }
    }

    /// <summary>
    /// Only the exact text "expand" or "collapse" is accepted; it is applied without animation and
    /// is not written back.
    /// </summary>
    private void LoadEducationalInfoState()
    {
        _educationalInfoStatePath = Application.persistentDataPath + "/EducationalInfoState.txt";

        if (System.IO.File.Exists(_educationalInfoStatePath))
        {
            var state = System.IO.File.ReadAllText(_educationalInfoStatePath);
            if (state == "expand" || state == "collapse")
            {
                SetEducationalState(state == "expand", false, false);
                return;
            }
        }

        // A missing file or any other content falls back to expanded with no animation; the
        // default save then writes that state to the file.
        SetEducationalState(true, false);
    }

    /// <summary>
    /// Stores the flag, applies the layout, then persists it unless told not to.
    /// </summary>
    private void SetEducationalState(bool isExpand, bool isAnimate = true, bool save = true)
    {
        _isEducationalInformationExpanded = isExpand;
        ExpandEducationalInformation(_isEducationalInformationExpanded, isAnimate);

        if (save)
        {
            System.IO.File.WriteAllText(_educationalInfoStatePath , isExpand ? "expand" : "collapse");
        }
    }

    /// <summary>
    /// Flips the state, then animates and saves through SetEducationalState.
    /// </summary>
    private void ToggleEducationalInformation()
    {
        _isEducationalInformationExpanded = !_isEducationalInformationExpanded;
        SetEducationalState(_isEducationalInformationExpanded);
    }

    /// <summary>
    /// Works out the targets, stops any running tween so two coroutines never drive the same
    /// values, then either starts a new tween or snaps. The snap path also turns the list viewport
    /// and scrolling back on, because a stopped tween may have left them off.
    /// </summary>
    private void ExpandEducationalInformation(bool isExpand, bool isAnimate)
    {
        if (isAnimate)
        {
            _arrowAnimation.PlayRotateArrow(isExpand);
        }
        else
        {
            _arrowAnimation.GetComponent<RectTransform>().localEulerAngles = isExpand ? new Vector3(0, 0, -90) : new Vector3(0, 0, 90);
        }

        // Expanded means a full-width panel, the create button moved left by that width and the
        // right padding grown by that width; collapsed means the values captured in Start.
        var targetShadowOpacity = isExpand ? 1 : 0;
        var targetEducationalInfoBodyWidth = isExpand ? _educationalInfoBodyWidthFull : _educationalInfoBodyWidthCompact;
        var targetCreateButtonPosX = isExpand ? _createProgramPosXCompact : _createProgramPosXFull;
        var targetRightPadding = isExpand ? _programRightPaddingCompact : _programRightPaddingFull;

        if (_educationalInformationCoroutine != null)
        {
            StopCoroutine(_educationalInformationCoroutine);
        }

        if (isAnimate)
        {
            _educationalInformationCoroutine = StartCoroutine(AnimateExpansion(isExpand, targetShadowOpacity, targetEducationalInfoBodyWidth, targetCreateButtonPosX, targetRightPadding));
        }
        else
        {
            _educationalInfoShadowCanvasGroups.alpha = targetShadowOpacity;
            _educationalInfoBodyTransform.sizeDelta = new Vector2(targetEducationalInfoBodyWidth, _educationalInfoBodyTransform.sizeDelta.y);
            _createProgramButtonTransform.anchoredPosition = new Vector2(targetCreateButtonPosX, _createProgramButtonTransform.anchoredPosition.y);
            _programVerticalLayoutGroup.padding.right = (int)targetRightPadding;
            _educationalInfoBodyCanvasGroup.blocksRaycasts = isExpand;
            _educationalInfoBodyCanvasGroup.alpha = isExpand ? 1 : 0;

            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);
            _programViewport.SetActive(true);
            _programViewportCanvasGroup.alpha = 1f;
            _programScrollRect.enabled = true;
        }
    }

    /// <summary>
    /// Collapsing fades the panel content out before shrinking; expanding grows first and only then
    /// fades the content in and turns raycasts back on. The list stays hidden and unscrollable for
    /// the whole tween.
    /// </summary>
    private IEnumerator AnimateExpansion(bool isExpand, float targetShadowOpacity, float targetEducationalInfoBodyWidth, float targetCreateButtonPosX, int targetRightPadding)
    {
        _isExpanding = true;
        _educationalInfoBodyCanvasGroup.blocksRaycasts = false;
        _programViewport.SetActive(false);
        _programScrollRect.enabled = false;
        _programViewportCanvasGroup.alpha = 0f;

        // Tweens start from the current values, so a toggle that interrupts a tween carries on
        // from where that tween stopped.
        float initialShadowOpacity = _educationalInfoShadowCanvasGroups.alpha;
        float initialEducationalInfoBodyWidth = _educationalInfoBodyTransform.sizeDelta.x;
        float initialCreateButton = _createProgramButtonTransform.anchoredPosition.x;
        int initialRightPadding = (int)_programVerticalLayoutGroup.padding.right;

        if (!isExpand)
        {
            yield return FadeEducationalContent(false);
        }

        float elapsedTime = 0f;

        // Progress runs from 0 up to just below 1. With 0.2 seconds at 60 fps that is about 12
        // frames; the exact targets are set after the loop, and a duration of 0 skips straight to
        // them.
        while (elapsedTime < _educationalInfoExpandDuration)
        {
            var progress = elapsedTime / _educationalInfoExpandDuration;
            _educationalInfoShadowCanvasGroups.alpha = Mathf.Lerp(initialShadowOpacity, targetShadowOpacity, progress);
            _educationalInfoBodyTransform.sizeDelta = Vector2.Lerp(new Vector2(initialEducationalInfoBodyWidth, _educationalInfoBodyTransform.sizeDelta.y), new Vector2(targetEducationalInfoBodyWidth, _educationalInfoBodyTransform.sizeDelta.y), progress);
            _createProgramButtonTransform.anchoredPosition = Vector2.Lerp(new Vector2(initialCreateButton, _createProgramButtonTransform.anchoredPosition.y), new Vector2(targetCreateButtonPosX, _createProgramButtonTransform.anchoredPosition.y), progress);
            // Padding is an int, so each step truncates the lerped value.
            _programVerticalLayoutGroup.padding.right = (int)Mathf.Lerp(initialRightPadding, targetRightPadding, progress);
            // Rebuilding every frame keeps the list's layout in step with the changing padding and
            // panel width.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);

            elapsedTime += Time.deltaTime;
            yield return null;
        }

        _educationalInfoShadowCanvasGroups.alpha = targetShadowOpacity;
        _educationalInfoBodyTransform.sizeDelta = new Vector2(targetEducationalInfoBodyWidth, _educationalInfoBodyTransform.sizeDelta.y);
        _createProgramButtonTransform.anchoredPosition = new Vector2(targetCreateButtonPosX, _createProgramButtonTransform.anchoredPosition.y);
        _programVerticalLayoutGroup.padding.right = targetRightPadding;
        LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);

        if (isExpand)
        {
            yield return FadeEducationalContent(true);
            _educationalInfoBodyCanvasGroup.blocksRaycasts = true;
        }

        yield return null; // wait one frame to enable again for layout to update
        _programViewport.SetActive(true);
        _programScrollRect.enabled = true;

        // The list fades back in only after the panel has finished.
        yield return FadeProgramList();

        _isExpanding = false;
    }

    /// <summary>
    /// Fades from the panel body's current alpha, so a fade that was cut off earlier resumes from
    /// its partial value.
    /// </summary>
    private IEnumerator FadeEducationalContent(bool isExpand)
    {
        var initialContentOpacity = _educationalInfoBodyCanvasGroup.alpha;
        var targetContentOpacity = isExpand ? 1 : 0;
        float elapsedTime = 0f;

        while (elapsedTime < _educationalInfoFadeDuration)
        {
            var progress = elapsedTime / _educationalInfoFadeDuration;
            _educationalInfoBodyCanvasGroup.alpha = Mathf.Lerp(initialContentOpacity, targetContentOpacity, progress);

            elapsedTime += Time.deltaTime;
            yield return null;
        }

        _educationalInfoBodyCanvasGroup.alpha = targetContentOpacity;
    }

    /// <summary>
    /// Always starts from 0, matching the alpha AnimateExpansion set at its start, and reuses the
    /// panel fade duration.
    /// </summary>
    private IEnumerator FadeProgramList()
    {
        var initialContentOpacity = 0f;
        var targetContentOpacity = 1f;
        float elapsedTime = 0f;

        while (elapsedTime < _educationalInfoFadeDuration)
        {
            var progress = elapsedTime / _educationalInfoFadeDuration;
            _programViewportCanvasGroup.alpha = Mathf.Lerp(initialContentOpacity, targetContentOpacity, progress);

            elapsedTime += Time.deltaTime;
            yield return null;
        }

        _programViewportCanvasGroup.alpha = targetContentOpacity;
    }

    /// <summary>
    /// From any other column the first click gives ascending order and the next one descending.
    /// </summary>
    private void SortByTitle()
    {
        if (_currentSorting == Sorting.NameAsc)
        {
            _currentSorting = Sorting.NameDesc;
        }
        else
        {
            _currentSorting = Sorting.NameAsc;
        }
        RefreshProgramList();
    }

    /// <summary>
    /// Unlike the other headers, a first click here sorts descending.
    /// </summary>
    private void SortByUsers()
    {
        if (_currentSorting == Sorting.UsersDesc)
        {
            _currentSorting = Sorting.UsersAsc;
        }
        else
        {
            _currentSorting = Sorting.UsersDesc;
        }
        RefreshProgramList();
    }

    private void SortByType()
    {
        if (_currentSorting == Sorting.TypeAsc)
        {
            _currentSorting = Sorting.TypeDesc;
        }
        else
        {
            _currentSorting = Sorting.TypeAsc;
        }
        RefreshProgramList();
    }

    /// <summary>
    /// Archived rows show a restore column instead of the used-by column. A users sort falls back
    /// to title ascending and stays there when the archive toggle is turned off.
    /// </summary>
    private void ToggleArchive(bool isOn)
    {
        _usedByHeader.SetActive(!isOn);
        _restoreHeader.SetActive(isOn);
        if (isOn)
        {
            if (_currentSorting == Sorting.UsersAsc || _currentSorting == Sorting.UsersDesc)
            {
                _currentSorting = Sorting.NameAsc;
            }
        }
        RefreshProgramList();
    }

    /// <summary>
    /// Fills one pooled entry per user and hides any left over from a larger earlier popup. The
    /// popup is placed at the row's world position, then shifted right by the offset in anchored
    /// units. Scrolling is turned off while the popup is open.
    /// </summary>
    private void OnUsedByClick(GetOrgProgramsResponseNTP program, Vector3 position, Action onPopupClose)
    {
        _goToOrgPageProgramId = program.Instance;
        for (int i = program.UsedByUsers.Count; i < _usedByPopupListContainer.childCount; i++)
        {
            _usedByPopupListContainer.GetChild(i).gameObject.SetActive(false);
        }
        _isGoToEnduserOrgPage = false;
        for (int i = 0; i < program.UsedByUsers.Count; i++)
        {
            var name = _usedByPopupListContainer.PoolFirstChildGameObject(i);
            name.GetComponentInChildren<TMP_Text>().text = program.UsedByUsers[i].FullName;
            name.SetActive(true);
            if (program.UsedByUsers[i].Role == "END_USER")
            {
                _isGoToEnduserOrgPage = true;
            }
        }
        _usedByPopup.transform.position = position;
        _usedByPopup.anchoredPosition += new Vector2(_usedByPopupPosXOffset, 0);

        _onPopupCloseCallback = onPopupClose;
        _programScrollRect.enabled = false;
        // The blocker closes the popup through CloseUsedByPopup, so the stored callback also runs
        // on that path.
        _usedByPopup.gameObject.AssignBlocker(true, _ => CloseUsedByPopup());
        _usedByPopup.gameObject.SetActive(true);
    }

    /// <summary>
    /// Reverses OnUsedByClick: hides the popup, removes the blocker, turns scrolling back on, then
    /// tells the row.
    /// </summary>
    private void CloseUsedByPopup()
    {
        _usedByPopup.gameObject.SetActive(false);
        _usedByPopup.gameObject.AssignBlocker(false, null);
        _programScrollRect.enabled = true;
        _onPopupCloseCallback();
    }

    /// <summary>
    /// Closes the popup first, which runs the row's callback, then opens the org table filtered to
    /// this program and to status values "0" and "1". Page 0 is used when any user was an end user,
    /// otherwise page 2, before switching to the organization tab.
    /// </summary>
    private void GoToOrgPage()
    {
        CloseUsedByPopup();
        OrgTableSelector.SelectOrgTable((OrgDashboardOrgSectionPage)(_isGoToEnduserOrgPage ? 0 : 2), new Dictionary<string, List<string>>() { { "Programs", new List<string>() { _goToOrgPageProgramId } }, { "Status", new List<string>() { "0", "1"} } }, true, "", 0, true, null);
        PagesTabSelector.SwitchPage(OrgDashboardPage.Organization);
    }
}
