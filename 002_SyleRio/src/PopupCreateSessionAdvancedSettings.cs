/*
 * Dialog for choosing between user-default and numeric-range session parameters and for editing
 * index time, feedback time and starting speed. ShowPopup presets the fields, stores a callback
 * and selects a tab, and the tab handlers wired in Start toggle which view is visible. Submit
 * returns the mode and the three values through the callback, then closes.
 */
using System;
using UnityEngine;

public class PopupCreateSessionAdvancedSettings : PopupManager
{
    /// <summary>
    /// Which of the two views is visible.
    /// </summary>
    private enum AdvancedParameter
    {
        UserDefault,
        NumericRange
    }
    
    [Header("Setup")]
    [SerializeField] 
    private TabActionItem _userDefaultTab;
    [SerializeField] 
    private TabActionItem _numericRangeTab;
    [SerializeField] 
    private GameObject _userDefaultView;
    [SerializeField] 
    private GameObject _numericRangeView;
    [SerializeField]
    private InputFieldNumber _indexTime;
    [SerializeField]
    private InputFieldNumber _feedbackTime;
    [SerializeField]
    private InputFieldNumber _startingSpeed;
    
    /// <summary>
    /// Stored on each ShowPopup. It receives the user-default flag and the three values.
    /// </summary>
    private Action<bool, float, float, float> _onSubmit;

    public override void Start()
    {
        _userDefaultTab.OnSelectEvent = () =>
        {
            ChangeAdvancedParameter(AdvancedParameter.UserDefault);
        };
        _numericRangeTab.OnSelectEvent = () =>
        {
            ChangeAdvancedParameter(AdvancedParameter.NumericRange);
        };
    }

    public void ShowPopup(bool isUserDefault, float indexTime, float feedbackTime, float startingSpeed, Action<bool, float, float, float> onSubmit)
    {
        base.ShowPopup();

        _onSubmit = onSubmit;
        _indexTime.SetValue(indexTime);
        _feedbackTime.SetValue(feedbackTime);
        _startingSpeed.SetValue(startingSpeed);

        if (isUserDefault)
        {
            _userDefaultTab.Select();
        }
        else
        {
            _numericRangeTab.Select();
        }
    }

    public override void Submit()
    {
        // The mode is read from which view is active, not from the tabs. The double values are
        // narrowed to float.
        _onSubmit?.Invoke(_userDefaultView.activeSelf, (float)_indexTime.GetValueDouble(),
            (float)_feedbackTime.GetValueDouble(), (float)_startingSpeed.GetValueDouble());

        HidePopup(true);
    }
    
    private void ChangeAdvancedParameter(AdvancedParameter parameter)
    {
        _userDefaultView.SetActive(parameter == AdvancedParameter.UserDefault);
        _numericRangeView.SetActive(parameter == AdvancedParameter.NumericRange);
    }
}
