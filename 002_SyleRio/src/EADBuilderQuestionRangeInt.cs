using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// A range picked from dropdowns. The min comes from _minimumValue.._maximumValue - 1 and the max
/// from one above each of those.
/// </summary>
public class EADBuilderQuestionRangeInt : EADBuilderQuestionWidget
{
	[Header("Settings")]
	/// <summary> The minimum allowed value for the start/min value </summary>
	[SerializeField] private int _minimumValue;

	/// <summary> The maximum allowed value for the end/max value </summary>
	[SerializeField] private int _maximumValue = 9;

	[Header("Setup Text")]
	[SerializeField] private DropdownAction _minimumDropdown;
	[SerializeField] private TMP_Text _minimumDropdownLabel;
	[SerializeField] private TMP_InputField _minimumLabel;
	[SerializeField] private DropdownAction _maximumDropdown;
	[SerializeField] private TMP_Text _maximumDropdownLabel;
	[SerializeField] private TMP_InputField _maximumLabel;

	public override void Init(ref EADQuestion question)
	{
		base.Init(ref question);

		// Build the dictionary
		Dictionary<string, int> minimumValuesDict = new Dictionary<string, int>();
		Dictionary<string, int> maximumValuesDict = new Dictionary<string, int>();

		// With the defaults 0 and 9, min offers 0 to 8 and max offers 1 to 9, so every offered value
		// can be kept with min below max.
		for (int i = _minimumValue; i < _maximumValue; i++)
		{
			minimumValuesDict.Add(i.ToString(), i);
			maximumValuesDict.Add((i + 1).ToString(), i + 1);
		}

		_minimumDropdown.Fill(
			minimumValuesDict,
			(string _, int value) =>
			{
				SetMinimum(value);
			});


		_maximumDropdown.Fill(
			maximumValuesDict,
			(string _, int value) =>
			{
				SetMaximum(value);
			});

		// Init to values
		SetMinimum(_question.AnswerTemplateKey.TryGetMin(out int min) ? min : 0);
		SetMaximum(_question.AnswerTemplateKey.TryGetMax(out int max) ? max : 0);

		var titlesSecondary = question.TitleSecondary.GetCurrentLangText().Split(',');

		if (titlesSecondary.Length >= 2)
		{
			SetMinimumLabel(titlesSecondary[0]);
			SetMaximumLabel(titlesSecondary[1]);
		}
	}

	public void SetMinimum(int value)
	{
		// Only the lower bound is clamped here. Min can still exceed _maximumValue.
		if (value < _minimumValue)
		{
			value = _minimumValue;
		}

		_minimumDropdownLabel.text = value.ToString();
		_question.AnswerTemplateKey.Min = value.ToString();

		if (_question.AnswerTemplateKey.TryGetMax(out int max) && max <= value)
		{
			SetMaximum(value + 1);
		}
	}

	public void SetMinimumLabel(string value)
	{
		_minimumLabel.text = value;
		UpdateTitleSecondary();
	}

	public void SetMaximum(int value)
	{
		if (value > _maximumValue)
		{
			value = _maximumValue;
		}

		_maximumDropdownLabel.text = value.ToString();
		_question.AnswerTemplateKey.Max = value.ToString();

		if (_question.AnswerTemplateKey.TryGetMin(out int min) && min >= value)
		{
			SetMinimum(value - 1);
		}
	}

	public void SetMaximumLabel(string value)
	{
		_maximumLabel.text = value;
		UpdateTitleSecondary();
	}

	private void UpdateTitleSecondary()
	{
		_question.TitleSecondary = new MultiLanguageText()
		{
			en = _minimumLabel.text + "," + _maximumLabel.text
		};
	}
}
