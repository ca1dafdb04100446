/*
 * Fills one row of a programs list from a GetOrgProgramsResponseNTP and routes its buttons to
 * callbacks supplied by the list. Start binds each button once to an Action field that Init fills,
 * so a click runs whatever Init last stored. Archived programs (bDeleted) get the archive tint and
 * a restore button, and their used-by button is hidden. The used-by button hands the list a close
 * callback, and the row keeps its arrow and background in the open state until that callback runs.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class ProgramRow : MonoBehaviour
{
    [SerializeField] private Color _defaultColor = new Color(0.3f, 0.38f, 0.45f);
    [SerializeField] private Color _archivedColors = new Color(0.26f, 0.44f, 0.41f);
    [Header("Text")]
    [SerializeField] private TMP_Text _number;
    [SerializeField] private TMP_Text _nameText;
    [SerializeField] private TMP_Text _usedByText;
    [SerializeField] private TMP_Text _typeText;
    [Header("Buttons")]
    [SerializeField] private Button _restoreButton;
    [SerializeField] private Button _detailsButton;
    [Header("Used By")]
    [SerializeField] private Button _usedByButton;
    [SerializeField] private Transform _usedByArrow;
    [SerializeField] private GameObject _usedByBackground;
    [Header("Edit Button")]
    [SerializeField] private Button _editButton;
    [SerializeField] private CanvasGroup _editCanvasGroup;
    [Header("Archive")]
    [SerializeField] private Image[] _imagesToChangecolor;

    private Action _onEditClick;
    private Action _onDetailsClick;
    private Action _onRestoreClick;
    private Action _onUsedByClick;

    private void Start()
    {
        _editButton.onClick.AddListener(() => _onEditClick());
        _detailsButton.onClick.AddListener(() => _onDetailsClick());
        _restoreButton.onClick.AddListener(() => _onRestoreClick());
        _usedByButton.onClick.AddListener(() => _onUsedByClick());
    }

    public void Init(int index,
        GetOrgProgramsResponseNTP program,
        Action<GetOrgProgramsResponseNTP> showDetailsProgram,
        Action<GetOrgProgramsResponseNTP> editProgram,
        Action<GetOrgProgramsResponseNTP> restoreProgram,
        Action<GetOrgProgramsResponseNTP, Vector3, Action> onUsedByClick)
    {
        _number.text = $"{index}.";
        _nameText.text = program.sTitle;
        // Uses the singular only for exactly one user, so zero shows "0 Users".
        _usedByText.text = program.UsedByUsers.Count == 1 ? "1 User" : $"{program.UsedByUsers.Count} Users";
        _typeText.text = GetType(program);

        // Only advanced admins get an edit handler. For default programs the button stays visible,
        // faded to 0.2 alpha, and stops receiving clicks.
        if (DataManager.Instance.AllUserInfo.Data.AdvancedAdmin)
        {
            _onEditClick = () =>
            {
                editProgram(program);
            };
            _editCanvasGroup.alpha = program.IsDefault ? 0.2f : 1f;
            _editCanvasGroup.blocksRaycasts = !program.IsDefault;
        }
        else
        {
            _editButton.gameObject.SetActive(false);
        }

        _onDetailsClick = () =>
        {
            showDetailsProgram(program);
        };
        _onRestoreClick = () =>
        {
            restoreProgram(program);
        };
        // The list callback is reached through OpenUsedByPopup, which supplies OnUsedByPopupClose
        // as the close callback along with the arrow's world position.
        _onUsedByClick = () =>
        {
            OpenUsedByPopup((onPopupClose) =>
            {
                onUsedByClick(program, _usedByArrow.position, onPopupClose);
            });
        };

        if (program.UsedByUsers.Count > 0)
        {
            _usedByButton.interactable = true;
            _usedByArrow.gameObject.SetActive(true);
            // 180 degrees is the closed state. OpenUsedByPopup sets the rotation to zero, and
            // OnUsedByPopupClose turns it back.
            _usedByArrow.transform.localEulerAngles = new Vector3(0, 0, 180);
        }
        else
        {
            _usedByButton.interactable = false;
            _usedByArrow.gameObject.SetActive(false);
        }

        _usedByButton.gameObject.SetActive(!program.bDeleted);

        _restoreButton.gameObject.SetActive(program.bDeleted);

        for (int i = 0; i < _imagesToChangecolor.Length; i++)
        {
            // Every listed image takes the archive color when the program is deleted and the
            // default color otherwise.
            _imagesToChangecolor[i].color = program.bDeleted ? _archivedColors : _defaultColor;
        }

        PointerCursor.Instance.AssignHoverEventsToChildren(transform);
    }

    /// <summary>
    /// Builds "category - origin". For example, category "core" on a default program gives "Program
    /// - SyleRio". Any unrecognised category shows as "Add-On".
    /// </summary>
    private string GetType(GetOrgProgramsResponseNTP program)
    {
        string defaultText = program.IsDefault ? "SyleRio" : "Custom";
        string category;
        switch (program.Category)
        {
            case "core":
                category = "Program";
                break;
            case "baseline":
                category = "Assessment";
                break;
            default:
                category = "Add-On";
                break;
        }

        return category + " - " + defaultText;
    }

    /// <summary>
    /// Calls the list callback first and then marks the row as open. The row returns to closed only
    /// when the list invokes the OnUsedByPopupClose it was given.
    /// </summary>
    private void OpenUsedByPopup(Action<Action> onUsedByClick)
    {
        onUsedByClick(OnUsedByPopupClose);

        _usedByArrow.transform.localEulerAngles = Vector3.zero;
        _usedByBackground.SetActive(true);
    }

    private void OnUsedByPopupClose()
    {
        _usedByArrow.transform.localEulerAngles = new Vector3(0, 0, 180);
        _usedByBackground.SetActive(false);
    }
}
