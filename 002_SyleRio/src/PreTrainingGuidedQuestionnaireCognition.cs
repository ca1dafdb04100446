/*
 * Cognition step with four toggles mapped to "no", "sometimes", "often" and "prefer_not_to_say",
 * which writes the selection to UserInfo.Cognition on every toggle change.
 */
using UnityEngine;
using UnityEngine.UI;

public class PreTrainingGuidedQuestionnaireCognition : PreTrainingGuidedQuestionnaire
{
    [SerializeField] private ToggleGroup _toggleGroup;
    [SerializeField] private ToggleHoverStyling _no;
    [SerializeField] private ToggleHoverStyling _sometimes;
    [SerializeField] private ToggleHoverStyling _often;
    [SerializeField] private ToggleHoverStyling _preferNotToSay;
    
    protected override void Init()
    {
        // Switch-off is allowed at first so that every toggle can start off when the loaded value
        // matches none of them; the first toggle turned on disables it, so one choice then stays
        // selected.
        _toggleGroup.allowSwitchOff = true;
        _no.onValueChanged.AddListener(isOn =>
        {
            SetToggleGroupSwitchOff(isOn);
            _recordedDataManager.UserInfo.Cognition = GetValue();
        });
        _sometimes.onValueChanged.AddListener(isOn =>
        {
            SetToggleGroupSwitchOff(isOn);
            _recordedDataManager.UserInfo.Cognition = GetValue();
        });
        _often.onValueChanged.AddListener(isOn =>
        {
            SetToggleGroupSwitchOff(isOn);
            _recordedDataManager.UserInfo.Cognition = GetValue();
        });
        _preferNotToSay.onValueChanged.AddListener(isOn =>
        {
            SetToggleGroupSwitchOff(isOn);
            _recordedDataManager.UserInfo.Cognition = GetValue();
        });
    }
    
    public override void SetValue(string value, RecordedDataManager recordedDataManager)
    {
        base.SetValue(value, recordedDataManager);
        // Each assignment that changes a toggle fires its listener, so Cognition is rewritten from
        // the toggle states; any unknown value, including an empty one, turns every toggle off.
        _no.isOn = value == "no";
        _sometimes.isOn = value == "sometimes";
        _often.isOn = value == "often";
        _preferNotToSay.isOn = value == "prefer_not_to_say";
    }
    
    protected override string GetValue()
    {
        // The checks run in a fixed order, so the earliest toggle that is on wins, and an empty
        // string is returned when none is on.
        if (_no.isOn)
        {
            return "no";
        }
        if (_sometimes.isOn)
        {
            return "sometimes";
        }
        if (_often.isOn)
        {
            return "often";
        }
        if (_preferNotToSay.isOn)
        {
            return "prefer_not_to_say";
        }

        return "";
    }
    
    private void SetToggleGroupSwitchOff(bool isOn)
    {
        // Switch-off is never turned back on, so the group stays locked once any selection is
        // made.
        if (isOn)
        {
            _toggleGroup.allowSwitchOff = false;
        }
    }
}
