/*
 * Gender step whose male, female and prefer-not-to-say toggles are stored in UserInfo.Gender as
 * "M", "F" or "O", or as an empty string when none is on.
 */
using UnityEngine;
using UnityEngine.UI;

public class PreTrainingGuidedQuestionnaireGender : PreTrainingGuidedQuestionnaire
{
    [SerializeField] private ToggleGroup _toggleGroup;
    [SerializeField] private ToggleHoverStyling _male;
    [SerializeField] private ToggleHoverStyling _female;
    [SerializeField] private ToggleHoverStyling _preferNotToSay;

    protected override void Init()
    {
        // Allowing switch-off lets every toggle start off; once one is turned on,
        // SetToggleGroupSwitchOff locks the group so that clicking the selected toggle again
        // cannot clear it.
        _toggleGroup.allowSwitchOff = true;
        _male.onValueChanged.AddListener(isOn =>
        {
            SetToggleGroupSwitchOff(isOn);
            _recordedDataManager.UserInfo.Gender = GetValue();
        });
        _female.onValueChanged.AddListener(isOn =>
        {
            SetToggleGroupSwitchOff(isOn);
            _recordedDataManager.UserInfo.Gender = GetValue();
        });
        _preferNotToSay.onValueChanged.AddListener(isOn =>
        {
            SetToggleGroupSwitchOff(isOn);
            _recordedDataManager.UserInfo.Gender = GetValue();
        });
    }

    public override void SetValue(string value, RecordedDataManager recordedDataManager)
    {
        base.SetValue(value, recordedDataManager);
        // A value other than M, F or O turns every toggle off; for example, an empty string leaves
        // nothing selected.
        _male.isOn = value == "M";
        _female.isOn = value == "F";
        _preferNotToSay.isOn = value == "O";
    }

    protected override string GetValue()
    {
        if (_male.isOn)
        {
            return "M";
        }
        if (_female.isOn)
        {
            return "F";
        }
        if (_preferNotToSay.isOn)
        {
            return "O";
        }
        
        return "";
    }

    private void SetToggleGroupSwitchOff(bool isOn)
    {
        if (isOn)
        {
            _toggleGroup.allowSwitchOff = false;
        }
    }
}
