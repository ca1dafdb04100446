/*
 * Shows a program's title and description for editing, and wires the duplicate, edit, delete and
 * restore buttons to the ProgramCreationManager for that program, each closing the popup after its
 * call. Edit is blocked when the program is in use or default, and either delete or restore is
 * shown depending on whether the program is deleted. Submit validates the new title and saves name
 * and description through DataEditManager. On success it copies the new values into the program,
 * the manager's program data and the organization info before refreshing the list and preview.
 */
using ProgramManager;
using SyleRio.Tooltip;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
public class PopupEditProgram : PopupManager
{
    [SerializeField] private TMPro.TMP_InputField _title;
    [SerializeField] private TMPro.TMP_InputField _description;
    [SerializeField] private Button _editButton;
    [SerializeField] private TooltipHoverItem _editButtonDisabledTooltip;

    [SerializeField] private Button _duplicateButton;
    [SerializeField] private Button _deleteButton;
    [SerializeField] private Button _restoreButton;

    /// <summary>
    /// Set by ShowPopup; Submit reads both, so ShowPopup must run first.
    /// </summary>
    private ProgramCreationManager _programManager;
    private GetOrgProgramsResponseNTP _program;
    private HoverStyling _editButtonHoverStyling;

    public void ShowPopup(ProgramCreationManager programManager, GetOrgProgramsResponseNTP program)
    {
        ShowPopup();

        // HoverStyling is looked up once and cached for later openings.
        if (_editButtonHoverStyling == null) { _editButtonHoverStyling = _editButton.GetComponent<HoverStyling>(); }

        _programManager = programManager;
        _program = program;

        _title.text = program.sTitle;
        _description.text = program.sLDesc;

        // Listeners are cleared before adding, so reopening for another program leaves no earlier
        // program's action attached.
        _duplicateButton.onClick.RemoveAllListeners();
        _duplicateButton.onClick.AddListener(() =>
        {
            _programManager.DuplicateProgram(program);
            HidePopup(true);
        });

        // The edit listener is replaced only in the enabled branch; when disabled, the button is
        // just made non-interactable, styled as disabled, and its tooltip made hoverable.
        if (program.IsUsed || program.IsDefault)
        {
            _editButtonDisabledTooltip.IsHoverable = true;
            _editButton.interactable = false;
            _editButtonHoverStyling.IsDisabled = true;
        }
        else
        {
            _editButtonDisabledTooltip.IsHoverable = false;
            _editButton.interactable = true;
            _editButtonHoverStyling.IsDisabled = false;

            _editButton.onClick.RemoveAllListeners();
            _editButton.onClick.AddListener(() =>
            {
                _programManager.EditProgram(program);
                HidePopup(true);
            });
        }

        if (program.bDeleted)
        {
            _restoreButton.onClick.RemoveAllListeners();
            _restoreButton.onClick.AddListener(() =>
            {
                _programManager.RestoreProgram(program);
                HidePopup(true);
            });

            _deleteButton.gameObject.SetActive(false);
            _restoreButton.gameObject.SetActive(true);
        }
        else
        {
            _deleteButton.onClick.RemoveAllListeners();
            _deleteButton.onClick.AddListener(() =>
            {
                _programManager.DeleteProgram(program);
                HidePopup(true);
            });

            _deleteButton.gameObject.SetActive(true);
            _restoreButton.gameObject.SetActive(false);
        }
    }

    public override void Submit()
    {
        // The name check gets both the new and the current title; on failure PostSubmit runs and
        // the popup stays open.
        if (!_programManager.IsValidProgramName(_title.text, _program.sTitle))
        {
            PostSubmit();
            return;
        }
        
        // The save runs as a coroutine on this popup, and the callback calls PostSubmit after
        // handling either outcome.
        StartCoroutine(DataEditManager.Instance.EditNTpProperties(new OrgProgramsNTp() {name = _title.text, description = _description.text}, _program.Instance, (bool isSuccess) =>
        {
            if (isSuccess)
            {
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Program has been saved.");

                _program.sTitle = _title.text;
                _program.sLDesc = _description.text;

                // The manager's copy is matched by Instance and updated too, stopping at the first
                // match.
                for (int i = 0; i < _programManager.Data.NTp.Length; i++)
                {
                    if (_programManager.Data.NTp[i].Instance == _program.Instance)
                    {
                        _programManager.Data.NTp[i].sTitle = _program.sTitle;
                        _programManager.Data.NTp[i].sLDesc = _program.sLDesc;
                        break;
                    }
                }

                DataManager.Instance.OrganizationInfo.AddOrEditProgram(new OrgInfoProgram
                {
                    Instance = _program.Instance,
                    sTitle = _program.sTitle,
                    Category = _program.Category
                });

                _programManager.RefreshProgramList();

                // The preview is refilled only while it is active in the hierarchy.
                if (_programManager.PreviewProgramWrapper.activeInHierarchy)
                {
                    _programManager.FillPreviewPage(_program);
                }

                HidePopup(true);
            }
            else
            {
                // On failure the popup stays open with the entered values.
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
            }

            PostSubmit();
        }));

    }
}
