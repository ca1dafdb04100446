/*
 * Purpose step with four independent toggles whose choices are stored in UserInfo.Purpose as a
 * comma-joined list. It uses no toggle group, so several options can be on at once.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PreTrainingGuidedQuestionnairePurpose : PreTrainingGuidedQuestionnaire
{
    [SerializeField] private ToggleHoverStyling _athlete;
    [SerializeField] private ToggleHoverStyling _performance;
    [SerializeField] private ToggleHoverStyling _wellness;
    [SerializeField] private ToggleHoverStyling _other;

    protected override void Init()
    {
        _athlete.onValueChanged.AddListener(_ => _recordedDataManager.UserInfo.Purpose = GetValue());
        _performance.onValueChanged.AddListener(_ => _recordedDataManager.UserInfo.Purpose = GetValue());
        _wellness.onValueChanged.AddListener(_ => _recordedDataManager.UserInfo.Purpose = GetValue());
        _other.onValueChanged.AddListener(_ => _recordedDataManager.UserInfo.Purpose = GetValue());
    }

    public override void SetValue(string value, RecordedDataManager recordedDataManager)
    {
        base.SetValue(value, recordedDataManager);
        // Matching is exact and case-sensitive, so "Athlete, Wellness" leaves Wellness off,
        // because the split piece keeps its leading space.
        var values = value.Split(',').ToList();
        _athlete.isOn = values.Contains("Athlete");
        _performance.isOn = values.Contains("Performance");
        _wellness.isOn = values.Contains("Wellness");
        _other.isOn = values.Contains("Other");
    }

    protected override string GetValue()
    {
        var values = new List<string>();
        if (_athlete.isOn)
        {
            values.Add("Athlete");
        }
        if (_performance.isOn)
        {
            values.Add("Performance");
        }
        if (_wellness.isOn)
        {
            values.Add("Wellness");
        }
        if (_other.isOn)
        {
            values.Add("Other");
        }

        // The order is fixed regardless of click order: choosing Other and then Athlete gives
        // "Athlete,Other", and choosing none gives an empty string.
        return string.Join(',', values);
    }
}
