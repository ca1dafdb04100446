/*
 * One row of the range-select editor. It mirrors the question's Title and TitleSecondary into two
 * input fields and reports its current index to the delete callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EADBuilderQuestionRangeSelectOption : MonoBehaviour
{
	/// <summary> The minimum value allowed </summary>
	[Header("Settings")]
	[SerializeField] private int _minValue = 1;
	[SerializeField] private int _maxValue = 10;
	
	[SerializeField] private Button _delete;
	[SerializeField] private TMP_Text _rowLabel;
	[SerializeField] private TMP_InputField _labelStart;
	[SerializeField] private TMP_InputField _labelEnd;

	private EADQuestion _question;

	private int _index;

	public void Init(int index, EADQuestion question, Action<int> onDelete)
	{
		_index = index;
		_question = question;

		UpdateIndex();

		// Reloaded text is saved back as English-only MultiLanguageText.
		SetValueStart(_question.Title.GetCurrentLangText());
		SetValueEnd(_question.TitleSecondary.GetCurrentLangText());

		// Every Init overwrites the stored bounds with the serialized _minValue and _maxValue,
		// which default to 1 and 10.
		_question.AnswerTemplateKey.Min = _minValue.ToString();
		_question.AnswerTemplateKey.Max = _maxValue.ToString();

		// _index is read at click time, so RefreshIndexLabel keeps deletes pointed at the right
		// row.
		_delete.onClick.AddListener(() => onDelete(_index));
	}

	public void SetValueStart(string value)
	{
		_question.Title = new MultiLanguageText()
		{
			en = value
		};

		_labelStart.text = value;
	}

	public void SetValueEnd(string value)
	{
		_question.TitleSecondary = new MultiLanguageText()
		{
			en = value
		};

		_labelEnd.text = value;
	}

	public void RefreshIndexLabel(int index)
	{
		_index = index;
		UpdateIndex();
	}

	private void UpdateIndex()
	{
		_rowLabel.text = string.Format("Row {0}", _index + 1);
	}
}
