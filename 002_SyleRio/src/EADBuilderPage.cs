/*
 * Shows one page tab in the questionnaire builder, with a label, select and settings buttons, and
 * left and right move buttons. It holds no page data; Init stores the tab's position and the page
 * manager's callbacks. Every button reports back with the current _index, which RefreshIndex
 * updates after moves and deletions. The settings button reuses a shared popup and rebinds its
 * delete and submit handlers to this tab each time it opens.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EADBuilderPage : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private Button _moveLeft;
    [SerializeField] private Button _moveRight;
    [SerializeField] private Button _selectButton;
    [SerializeField] private Button _settings;
    [SerializeField] private TMP_Text _label;
    [SerializeField] private Image _backgroundImage;

    [Header("Selected Colors")]
    [SerializeField] private Color _backgroundColorSelected = new Color(0, 0, 0, 0.15f);
    [SerializeField] private Color _labelColorSelected = new Color(1, 1, 1, 0.75f);
    [SerializeField] private Color _settingsColorSelected = new Color(0.96f, 0.64f, 0);
    [Header("Unselected Colors")]
    [SerializeField] private Color _backgroundColorUnselected = new Color(0, 0, 0, 0.33f);
    [SerializeField] private Color _labelColorUnselected = new Color(1, 1, 1, 0.5f);
    [SerializeField] private Color _settingsColorUnselected = new Color(1, 1, 1, 0.33f);

    private ProgramManager.PopupCreateEditEADItem _popupCreateEditEADItem;

    /// <summary>
    /// Current position in the page list. The click lambdas read this field at click time, so they
    /// follow the tab after reorders.
    /// </summary>
    private int _index;
    /// <summary>
    /// True when the label holds a user-given name; otherwise RefreshIndex rewrites the label as
    /// "Page N".
    /// </summary>
    private bool _isCustomName;
    private Action<int, string> _onEdit;
    private Action<int> _onDelete;

    private void Start()
    {
        _settings.onClick.AddListener(OpenSettings);
    }

    public void Init(ProgramManager.PopupCreateEditEADItem popupCreateEditEADItem, int index,
        bool isStart, bool isEnd, string name,
        Action<int> onSelect, Action<int, string> onEdit, Action<int> onDelete, Action<int, int> onMove)
    {
        _index = index;
        _popupCreateEditEADItem = popupCreateEditEADItem;
        _onEdit = onEdit;
        _onDelete = onDelete;
        _selectButton.onClick.AddListener(() => onSelect(_index));
        // Move targets are one step from the current index. RefreshIndex disables left on the
        // first tab and right on the last, which keeps both targets in range.
        _moveLeft.onClick.AddListener(() => onMove(_index, _index-1));
        _moveRight.onClick.AddListener(() => onMove(_index, _index+1));
        SetName(name);
        RefreshIndex(_index, isStart, isEnd);
        SetColors(false);
    }

    public void SetColors(bool isSelected)
    {
        _backgroundImage.color = isSelected ? _backgroundColorSelected : _backgroundColorUnselected;
        _label.color = isSelected ? _labelColorSelected : _labelColorUnselected;
        _settings.targetGraphic.color = isSelected ? _settingsColorSelected : _settingsColorUnselected;
    }

    private void OpenSettings()
    {
        // Both handlers are reassigned on every open because the popup instance is shared by all
        // tabs.
        _popupCreateEditEADItem.OnDelete = () => _onDelete(_index);
        _popupCreateEditEADItem.OnSubmit = (name) =>
        {
            _onEdit(_index, name);
            SetName(name);
        };
        // The popup opens empty for tabs still showing the default "Page N" label.
        _popupCreateEditEADItem.ShowPopup(_isCustomName ? _label.text : "", false);
    }

    private void SetName(string name)
    {
        // A blank name leaves the label text as it is and marks it non-custom, so the next
        // RefreshIndex replaces it with "Page N".
        if (!string.IsNullOrWhiteSpace(name))
        {
            _label.text = name;
            _isCustomName = true;
        }
        else
        {
            _isCustomName = false;
        }
    }

    public void RefreshIndex(int index, bool isStart, bool isEnd)
    {
        _index = index;
        _moveLeft.interactable = !isStart;
        _moveRight.interactable = !isEnd;
        if (!_isCustomName)
        {
            // The index is zero-based, so index 0 shows "Page 1".
            _label.text = $"Page {index + 1}";
        }
    }
}
