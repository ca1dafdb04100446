/*
 * Edits a list of start/end label rows backed by a sub-item's Items list. The row components and
 * Items are kept index-aligned, so a row's index addresses both lists.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class EADBuilderQuestionRangeSelect : EADBuilderQuestionWidget
{
	[Header("Setup Text")]
	[SerializeField] private Button _addRow;
	[SerializeField] private GameObject _rowGO;
	[SerializeField] private Transform _rowContainer;

	private List<EADBuilderQuestionRangeSelectOption> _eadBuilderQuestionRangeSelectOptions;

	private EADSubItem _subItem;

	public void Init(ref EADSubItem subItem)
	{
		_eadBuilderQuestionRangeSelectOptions = new List<EADBuilderQuestionRangeSelectOption>();

		_subItem = subItem;

		// setup existing question rows, if editing
		for (int i = 0; i < _subItem.Items.Count; i++)
		{
			AddRow(i);
		}

		_addRow.onClick.AddListener(() =>
		{
			// Count is taken before the add, so it equals the new item's position.
			int newRowIndex = _subItem.Items.Count;

		   _subItem.Items.Add(new EADQuestion());

			AddRow(newRowIndex);
		});
	}

	private void AddRow(int index)
	{
		_eadBuilderQuestionRangeSelectOptions.Add(Instantiate(_rowGO, _rowContainer).GetComponent<EADBuilderQuestionRangeSelectOption>());
		_eadBuilderQuestionRangeSelectOptions[index].Init(index, _subItem.Items[index], OnDelete);
	}

	private void OnDelete(int index)
	{
		Destroy(_eadBuilderQuestionRangeSelectOptions[index].gameObject);
		// Both lists drop the same index and then the labels renumber. For example, deleting row 1
		// of 3 makes the old third row "Row 2" with index 1.
		_eadBuilderQuestionRangeSelectOptions.RemoveAt(index);
		_subItem.Items.RemoveAt(index);
		RefreshIndexLabels();
	}

	private void RefreshIndexLabels()
	{
		for (int i = 0; i < _eadBuilderQuestionRangeSelectOptions.Count; i++)
		{
			_eadBuilderQuestionRangeSelectOptions[i].RefreshIndexLabel(i);
		}
	}
}
