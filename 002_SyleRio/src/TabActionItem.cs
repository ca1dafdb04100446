/*
 * A tab button that, when clicked, has its TabActionManager clear the current tab, marks itself
 * selected, asks the manager to restyle every tab, and then raises the manager's select callback
 * followed by its own. A tab is styled in one of two ways. If it has a HoverStyling, that
 * component is forced into the Pressed state. Otherwise the manager's select or deselect colours
 * are copied onto the button image, text and icon. Inactive styling also shows or hides the
 * separator and shadows based on whether neighbouring tabs are unselected, so it depends on the
 * Index the manager assigns.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class TabActionItem : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] protected Button _button;

    [Header("Hover Styling")]
    [SerializeField] protected HoverStyling _hoverStyling;

    [Header("Basic Styling")]
    [SerializeField] protected TMP_Text _text;
    [SerializeField] protected Image _icon;

    [Header("Separator")]
    [SerializeField] protected GameObject _separator;
    [SerializeField] protected GameObject _shadowTop;
    [SerializeField] protected GameObject _shadowBottom;
    [SerializeField] protected GameObject _shadowLeft;
    [SerializeField] protected GameObject _shadowRight;

    private bool _isSeparatorHidden;

    public TabActionManager TabActionManager { get; set; }
    public System.Action OnSelectEvent { get; set; }
    public System.Action OnDeselectEvent { get; set; }
    public bool IsSelected { get; private set; }
    public int Index { get; set; }

    private void Awake()
    {
        // Select returns early until a manager has been assigned, so clicks before then do
        // nothing.
        _button.onClick.AddListener(Select);
    }

    private void OnEnable()
    {
        // Puts the pressed look back on a selected tab when it is re-enabled.
        if (_hoverStyling != null && IsSelected)
        {
            _hoverStyling.ForceRetransition();
            _hoverStyling.SetForceHoverState(true, HoverStyling.State.Pressed);
        }
    }

    public void Select()
    {
        // The IsSelected guard makes a second click on the active tab a no-op, so the callbacks
        // fire only once per selection.
        if (TabActionManager == null || IsSelected)
            return;

        // Passing false skips restyling here. ApplyStylings runs once below, after IsSelected is
        // set, so the new tab is styled as active.
        TabActionManager.DeselectActiveTab(false);
        IsSelected = true;

        TabActionManager.ApplyStylings();

        TabActionManager.OnSelectEvent?.Invoke();
        OnSelectEvent?.Invoke();
    }

    public virtual void ApplyActiveStyling()
    {
        if (_hoverStyling != null)
        {
            _hoverStyling.SetForceHoverState(true, HoverStyling.State.Pressed);
        }
        else
        {
            _button.image.color = TabActionManager.ButtonColorSelect;

            if (_text != null)
                _text.color = TabActionManager.TextColorSelect;

            if (_icon != null)
                _icon.color = TabActionManager.IconColorSelect;
        }

        if (_separator != null)
            _separator.SetActive(false);

        if (_shadowTop != null)
            _shadowTop.SetActive(false);

        if (_shadowBottom != null)
            _shadowBottom.SetActive(false);

        if (_shadowLeft != null)
            _shadowLeft.SetActive(false);

        if (_shadowRight != null)
            _shadowRight.SetActive(false);
    }

    public void Deselect()
    {
        // Only clears the flag and raises the callback; restyling is left to the manager.
        IsSelected = false;

        OnDeselectEvent?.Invoke();
    }

    public virtual void ApplyInactiveStyling()
    {
        if (_hoverStyling != null)
        {
            _hoverStyling.SetForceHoverState(false, HoverStyling.State.HoverIn);
        }
        else
        {
            _button.image.color = TabActionManager.ButtonColorDeselect;

            if (_text != null)
                _text.color = TabActionManager.TextColorDeselect;

            if (_icon != null)
                _icon.color = TabActionManager.IconColorDeselect;
        }

        // The separator shows only when the next tab exists and is unselected. For example, with
        // three tabs and tab 1 selected, tab 0 hides its separator because its neighbour is
        // selected, and tab 2 hides its separator because it has no neighbour.
        if (!_isSeparatorHidden && _separator != null)
            _separator.SetActive(TabActionManager.IsTabUnselected(Index + 1));

        if (_shadowTop != null)
            _shadowTop.SetActive(true);

        if (_shadowBottom != null)
            _shadowBottom.SetActive(true);

        // The side shadow shows when the neighbour on that side is selected or absent.
        if (_shadowLeft != null)
            _shadowLeft.SetActive(!TabActionManager.IsTabUnselected(Index - 1));

        if (_shadowRight != null)
            _shadowRight.SetActive(!TabActionManager.IsTabUnselected(Index + 1));

    }

    public void SetSeparatorHidden(bool hidden)
    {
        // While the flag is set, ApplyInactiveStyling leaves the separator alone. Clearing the
        // flag does not show the separator again until the next styling pass.
        _isSeparatorHidden = hidden;

        if (hidden && _separator != null)
            _separator.SetActive(false);
    }
}
