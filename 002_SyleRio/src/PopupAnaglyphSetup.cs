/*
 * Offers anaglyph setup and, on either answer, saves the same fixed preset for the user before
 * running that answer's callback. The not-right-now button leads to NotRightNowCallback and Submit
 * leads to ChangeSettingsCallback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Initiate members in hardware check flow
/// </summary>
public class PopupAnaglyphSetup : PopupManager
{
    [SerializeField] private Button _notRightNowButton = default;

    public Action NotRightNowCallback { get; set; }
    public Action ChangeSettingsCallback { get; set; }

    public override void ShowPopup()
    {
        // Cleared first so that showing the popup again does not stack handlers.
        _notRightNowButton.onClick.RemoveAllListeners();
        _notRightNowButton.onClick.AddListener(SetDefaultAnaglyphSettings);
        
        base.ShowPopup();
    }

    public override void Submit()
    {
        base.Submit();
        SetDefaultAnaglyphSettings(ChangeSettingsCallback);
    }

    public void SetDefaultAnaglyphSettings()
    {
        SetDefaultAnaglyphSettings(NotRightNowCallback);
    }

    private void SetDefaultAnaglyphSettings(Action callback)
    {
        string selectedPreset = "VELVOLIO Anaglyph";
        StartCoroutine(DataEditManager.Instance.EditUserAnaglyphPreset(selectedPreset, (GenericResponse result) =>
        {
            // Runs once the edit request answers, storing the preset in the local user data before
            // the callback.
            DataManager.Instance.AllUserInfo.Data.AnaglyphPreset = selectedPreset;
            callback?.Invoke();
        }));
    }
}
