/*
 * Edits a choice question's answer options, one option row per AnswerItem in
 * AnswerTemplateKey.Items. Add, delete and move keep the row list and Items in the same order.
 * Every change ends in RefreshIndexes, which renumbers the labels, updates the move buttons and
 * rewrites each item's Sequence.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class EADBuilderQuestionSelect : EADBuilderQuestionWidget
{
	[Header("Setup Text")]
	[SerializeField] private Button _addRow;
	[SerializeField] private GameObject _optionGO;
	[SerializeField] private Transform _optionContainer;

	[SerializeField] private int _minimumRows = 2;

	private List<EADBuilderQuestionSelectOption> _eadBuilderQuestionSelectOptions;

	public override void Init(ref EADQuestion question)
	{
		base.Init(ref question);

		_eadBuilderQuestionSelectOptions = new List<EADBuilderQuestionSelectOption>();

		// With no stored items this block is skipped, and the minimum-rows check below adds the
		// rows: with the default of 2, two empty options appear.
		if (question.AnswerTemplateKey.Items.Count > 0)
		{
			for (int i = 0; i < question.AnswerTemplateKey.Items.Count; i++)
			{
				_eadBuilderQuestionSelectOptions.Add(Instantiate(_optionGO, _optionContainer).GetComponent<EADBuilderQuestionSelectOption>());
				_eadBuilderQuestionSelectOptions[i].Init(i, i == 0, i == question.AnswerTemplateKey.Items.Count - 1, _question.AnswerTemplateKey.Items[i], OnRowDelete, OnRowMove);
			}

			Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(transform);
		}

		// Ensure we have minimal rows
		CheckForMiniumRows();

		_addRow.onClick.AddListener(() =>
		{
			AddRow();
		});
	}

	private void AddRow()
	{
		int newRowIndex = _eadBuilderQuestionSelectOptions.Count;

		// Sequence is one-based, matching what RefreshIndexes later writes.
		_question.AnswerTemplateKey.Items.Add(new AnswerItem()
		{
			Sequence = newRowIndex + 1
		});

		_eadBuilderQuestionSelectOptions.Add(Instantiate(_optionGO, _optionContainer).GetComponent<EADBuilderQuestionSelectOption>());
		// The new row is set up as the last one; RefreshIndexes then re-enables Move Down on the
		// row that was last before.
		_eadBuilderQuestionSelectOptions[newRowIndex].Init(newRowIndex, newRowIndex == 0, true, _question.AnswerTemplateKey.Items[newRowIndex], OnRowDelete, OnRowMove);
		RefreshIndexes();

		Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(transform);
	}

	private void OnRowDelete(int index)
	{
		Destroy(_eadBuilderQuestionSelectOptions[index].gameObject);
		_eadBuilderQuestionSelectOptions.RemoveAt(index);
		_question.AnswerTemplateKey.Items.RemoveAt(index);
		// Deleting below the minimum immediately adds a blank row back, before renumbering.
		CheckForMiniumRows();
		RefreshIndexes();
	}

	private void OnRowMove(int oldIndex, int newIndex)
	{
		// Sibling order matches list order only while the container holds just these rows.
		_eadBuilderQuestionSelectOptions[oldIndex].transform.SetSiblingIndex(newIndex);
		_eadBuilderQuestionSelectOptions.MoveItem(oldIndex, newIndex);
		_question.AnswerTemplateKey.Items.MoveItem(oldIndex, newIndex);
		RefreshIndexes();
	}

	private void RefreshIndexes()
	{
		for (int i = 0; i < _eadBuilderQuestionSelectOptions.Count; i++)
		{
			_eadBuilderQuestionSelectOptions[i].RefreshIndex(i, i == 0, i == _eadBuilderQuestionSelectOptions.Count - 1);
		}
	}

	private void CheckForMiniumRows()
	{
		int currentRows = _eadBuilderQuestionSelectOptions.Count;

		for (int i = currentRows; i < _minimumRows; i++)
		{
			AddRow();
		}
	}
}
