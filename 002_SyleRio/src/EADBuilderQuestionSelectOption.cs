/*
 * One option row: it writes its text into an AnswerItem, and RefreshIndex keeps its index, label,
 * move buttons and Sequence in step.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class EADBuilderQuestionSelectOption : MonoBehaviour
{
	[SerializeField] private Button _moveUp;
	[SerializeField] private Button _moveDown;

	[SerializeField] private Button _delete;

	[SerializeField] private TMP_Text _optionLabel;

	[SerializeField] private TMP_InputField _optionValue;

	private AnswerItem _answerItem;

	private int _index;

	public void Init(int index, bool isStart, bool isEnd, AnswerItem answerItem, Action<int> onDelete,  Action<int, int> onMove)
	{
		_index = index;
		_answerItem = answerItem;

		SetValue(_answerItem.Text.GetCurrentLangText());

		_delete.onClick.AddListener(() => onDelete(_index));
		// The owner disables these at the ends through RefreshIndex, so no move to -1 or Count is
		// sent.
		_moveUp.onClick.AddListener(() => onMove(_index, _index - 1));
		_moveDown.onClick.AddListener(() => onMove(_index, _index + 1));

		RefreshIndex(_index, isStart, isEnd);
	}

	public void SetValue(string value)
	{
		// Replaces Text with English-only MultiLanguageText.
		_answerItem.Text = new MultiLanguageText()
		{
			en = value
		};

		_optionValue.text = value;
	}

	public void RefreshIndex(int index, bool isStart, bool isEnd)
	{
		_index = index;
		_moveUp.interactable = !isStart;
		_moveDown.interactable = !isEnd;
		// Label and Sequence are both one-based: index 0 shows "Option 1" and saves Sequence 1.
		_optionLabel.text = string.Format("Option {0}", _index + 1);
		
		// Should be kept up to date for when we save
		_answerItem.Sequence = _index + 1;
	}
}
