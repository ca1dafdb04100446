/*
 * Shows a user's name with a toggle. It clears OnToggle before SetValue so setting the start state
 * cannot reach onToggle, and later toggles report the user and the new value.
 */
using System;
using TMPro;
using UnityEngine;

public class ProgramVisibilityItem : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _label;
    [SerializeField] private ToggleSwitch _toggle;
    public void Init(ProgramAdminInfo user, bool isOn, Action<ProgramAdminInfo, bool> onToggle)
    {
        _label.text = user.FullName;
        _toggle.OnToggle = null;
        _toggle.SetValue(isOn);
        _toggle.OnToggle = (a) => onToggle?.Invoke(user, a);
    }
}
