/*
 * Birth-year step that fills a dropdown with years and writes the resulting date of birth to
 * UserInfo.DOB, keeping the day and month taken from the loaded value.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;

public class PreTrainingGuidedQuestionnaireBirthYear : PreTrainingGuidedQuestionnaire
{
    [SerializeField] private TMP_Dropdown _birthYear;
    
    private int _birthDay = 1;
    private int _birthMonth = 1;

    protected override void Init()
    {
        _birthYear.options.Clear();
        // Years descend from five before the current year down to 1900, so index 0 is the current
        // year minus five.
        for (int i = DateTime.Now.Year - 5; i >= 1900; i--)
        {
            _birthYear.options.Add(new TMP_Dropdown.OptionData(i.ToString()));
        }

        _birthYear.onValueChanged.AddListener(_ => _recordedDataManager.UserInfo.DOB = GetValue());
    }

    public override void SetValue(string value, RecordedDataManager recordedDataManager)
    {
        base.SetValue(value, recordedDataManager);
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateOfBirth))
        {
            _birthDay = dateOfBirth.Day;
            _birthMonth = dateOfBirth.Month;
            // Changing the index fires the Init listener, which rewrites DOB in yyyy-MM-dd form; a
            // year not in the list gives FindIndex -1.
            _birthYear.value = _birthYear.options.FindIndex(e => e.text == dateOfBirth.Year.ToString());
        }
    }

    protected override string GetValue()
    {
        if (_birthYear.value == -1)
        {
            return "";
        }

        ValidationUtils.ValidateDate($"{_birthMonth}/{_birthDay}/{_birthYear.options[_birthYear.value].text}", out DateTime result);
        // Day and month default to 1, so picking 1990 without a loaded date gives "1990-01-01".
        return result.ToString("yyyy-MM-dd");
    }
}
