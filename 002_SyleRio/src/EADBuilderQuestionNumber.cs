/*
 * Edits the numeric bounds and number kind of a question. Init builds a two-entry kind dropdown,
 * normalises the stored DataType and reloads min and max through SetMinimum and SetMaximum. Those
 * setters floor input to whole numbers and push the other bound so that min stays below max.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class EADBuilderQuestionNumber : EADBuilderQuestionWidget
{
	[Header("Setup Text")]
	[SerializeField] private TMP_InputField _minimum;
	[SerializeField] private TMP_InputField _maximum;
	[SerializeField] private TMP_Text _numberTypeLabel;
	[SerializeField] private DropdownAction _numberTypeDropdown;

	public override void Init(ref EADQuestion question)
	{
		base.Init(ref question);

		// Build the dictionary
		Dictionary<string, string> numberTypeDict = new Dictionary<string, string>();
		numberTypeDict.Add("Whole Number", "integer");
		numberTypeDict.Add("Decimal", "numeric");

		_numberTypeDropdown.Fill(
			numberTypeDict,
			(string label, string type) =>
			{
				SetDataType(label, type);
			});

		// Validate and init to correct values, resaving to question
		if (_question.AnswerTemplateKey.DataType == "numeric")
		{
			// Only "numeric" keeps Decimal; any other or unset DataType takes the else branch and
			// is saved back as "integer".
			SetDataType("Decimal", "numeric");
		}
		else
		{
			SetDataType("Whole Number", "integer");
		}

		// A missing bound arrives as empty text, which fails parsing and leaves Min or Max null.
		SetMinimum(_question.AnswerTemplateKey.TryGetMin(out int min) ? min.ToString() : "");
		SetMaximum(_question.AnswerTemplateKey.TryGetMax(out int max) ? max.ToString() : "");
	}

	private void SetDataType(string label, string type)
	{
		_numberTypeLabel.text = label;
		_question.AnswerTemplateKey.DataType = type;
	}

	public void SetMinimum(string value)
	{
		if (TryValidateValue(value, out string resultStr, out int resultInt))
		{
			_minimum.text = resultStr;
			_question.AnswerTemplateKey.Min = resultStr;

			// Raising min to or past max pushes max to min + 1. For example, min 5 with max 3
			// gives max 6, and the nested SetMaximum then finds min 5 below 6 and stops.
			if (_question.AnswerTemplateKey.TryGetMax(out int max) && max <= resultInt)
			{
				SetMaximum((resultInt + 1).ToString());
			}
		}
		else
		{
			// Value is invalid, reset
			_minimum.text = "";
			_question.AnswerTemplateKey.Min = null;
		}
	}

	public void SetMaximum(string value)
	{
		if (TryValidateValue(value, out string resultStr, out int resultInt))
		{
			_maximum.text = resultStr;
			_question.AnswerTemplateKey.Max = resultStr;

			// Mirror of the min rule: setting max 2 while min is 4 pulls min down to 1.
			if (_question.AnswerTemplateKey.TryGetMin(out int min) && min >= resultInt)
			{
				SetMinimum((resultInt - 1).ToString());
			}
		}
		else
		{
			// Value is invalid, reset
			_maximum.text = "";
			_question.AnswerTemplateKey.Max = null;
		}
	}

	/// <summary>
	/// Parses as float, then stores the floor as text, so 3.7 becomes "3" and -2.5 becomes "-3";
	/// resultInt is that same floor.
	/// </summary>
	private bool TryValidateValue(string value, out string resultStr, out int resultInt)
	{
		resultStr = "";
		resultInt = 0;

		// Do a conversion attempt
		if (float.TryParse(value, out float result))
		{
			resultStr = ((int)Mathf.Floor(result)).ToString();
			resultInt = (int)Mathf.Floor(result);
			return true;
		}

		return false;
	}
}
