using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Asked on the first login: Standard or Lite dashboard. Submit hands the choice to the caller and
/// closes; there is no cancel.
/// </summary>
public class PopupDashboardMode : PopupManager
{
    [Header("Modes")]
    [SerializeField] private Toggle _standardToggle;
    [SerializeField] private Toggle _liteToggle;

    private Action<DashboardMode.Mode> _onSelect;

    public void ShowPopup(Action<DashboardMode.Mode> onSelect)
    {
        _onSelect = onSelect;
        base.ShowPopup();

        // Standard is offered first.
        _standardToggle.isOn = true;
        _liteToggle.isOn = false;
    }

    public override void Submit()
    {
        DashboardMode.Mode mode = _liteToggle.isOn ? DashboardMode.Mode.Lite : DashboardMode.Mode.Standard;
        HidePopup();
        _onSelect?.Invoke(mode);
    }
}
