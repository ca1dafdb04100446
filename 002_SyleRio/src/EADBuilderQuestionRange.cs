/*
 * Edits an integer range question. Max and min are loaded and kept ordered through each other's
 * setters, and the two end labels are stored comma-joined in TitleSecondary.
 */
using TMPro;
using UnityEngine;
using System;

public class EADBuilderQuestionRange : EADBuilderQuestionWidget
{
	[Header("Setup Text")]
	[SerializeField] private TMP_InputField _minimum;
	[SerializeField] private TMP_InputField _minimumLabel;
	[SerializeField] private TMP_InputField _maximum;
	[SerializeField] private TMP_InputField _maximumLabel;

	public override void Init(ref EADQuestion question)
	{
		base.Init(ref question);

		// Max is set first and min is then read back. For example, stored min 5 and max 3 end as 2
		// to 3, because SetMaximum pulls min down before it is reloaded.
		SetMaximum(_question.AnswerTemplateKey.TryGetMax(out int max) ? max.ToString() : "1");
		SetMinimum(_question.AnswerTemplateKey.TryGetMin(out int min) ? min.ToString() : "0");

		var titlesSecondary = question.TitleSecondary.GetCurrentLangText().Split(',');

		if (titlesSecondary.Length >= 2)
		{
			SetMaximumLabel(titlesSecondary[1]);
			SetMinimumLabel(titlesSecondary[0]);
		}
	}

	public void SetMinimum(string value)
	{
		// Unparsable text becomes 0, because TryParse leaves result at 0 on failure.
		Int32.TryParse(value, out int result);
		_minimum.text = result.ToString();
		_question.AnswerTemplateKey.Min = result.ToString();

		if (_question.AnswerTemplateKey.TryGetMax(out int max) && max <= result)
		{
			SetMaximum((result + 1).ToString());
		}
	}

	public void SetMinimumLabel(string value)
	{
		_minimumLabel.text = value;
		UpdateTitleSecondary();
	}

	public void SetMaximum(string value)
	{
		Int32.TryParse(value, out int result);
		_maximum.text = result.ToString();
		_question.AnswerTemplateKey.Max = result.ToString();

		if (_question.AnswerTemplateKey.TryGetMin(out int min) && min >= result)
		{
			SetMinimum((result - 1).ToString());
		}
	}

	public void SetMaximumLabel(string value)
	{
		_maximumLabel.text = value;
		UpdateTitleSecondary();
	}

	private void UpdateTitleSecondary()
	{
		// Replaces TitleSecondary with English-only text "minLabel,maxLabel". A label containing a
		// comma splits differently on the next Init.
		_question.TitleSecondary = new MultiLanguageText()
		{
			en = _minimumLabel.text + "," + _maximumLabel.text
		};
	}
}
