/*
 * Drives one question row in a question-list editor. Init fills a collapsed and an expanded view
 * from an EADQuestion and wires every button to callbacks supplied by the owning list. Those
 * callbacks read the current list position from _index when clicked. SetQuestionType puts a
 * type-specific widget under _extraContent that edits the same EADQuestion, and SetView switches
 * between the two views. After the list reorders, the owner must call RefreshIndex so the number
 * label, the move buttons and the reported indexes stay correct.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class EADBuilderQuestionItem : MonoBehaviour
{
	public string Instance { get; protected set; }

	[Header("Collapsed View")]
	/// <summary> Root of collapsed view </summary> 
	[SerializeField] private GameObject _collapsedView;
	[SerializeField] private TMP_Text _numberLabel;
	[SerializeField] private TMP_Text _titleLabel;
	[SerializeField] private TMP_Text _typeLabel;
	[SerializeField] private TMP_Text _mandatoryLabel;
	[SerializeField] private Button _expandButton;
	[SerializeField] private Button _collapsedMoveUp;
	[SerializeField] private Button _collapsedMoveDown;

	[SerializeField] private Color _titleColorFilled = new Color(.53f, .84f, .6f);
	[SerializeField] private Color _titleColorEmpty = new Color(1f, 1f, 1f, 0.33f);

	[SerializeField] private Color _mandatoryColor = new Color(1f, 1f, 1f, 0.8f);
	[SerializeField] private Color _optionalColor = new Color(1f, 1f, 1f, 0.4f);

	[Header("Expanded View")]
	/// <summary> Root of expanded view </summary> 
	[SerializeField] private GameObject _expandedView;
	/// <summary> Location to place additional content that varies depending on type </summary>
	[SerializeField] private Transform _extraContent;
	[SerializeField] private TMP_InputField _titleInput;
	[SerializeField] private TMP_Text _typeDropdownLabel;
	[SerializeField] private DropdownAction _typeDropdown;
	[SerializeField] private Button _mandatoryToggleButton;
	[SerializeField] private Toggle _mandatoryToggle;
	[SerializeField] private Button _expandedMoveUp;
	[SerializeField] private Button _expandedMoveDown;
	[SerializeField] private Button _delete;
	[SerializeField] private Image _questionTypePreview;

	private PopupConfirm _popupConfirm;

	/// <summary> How this question sits in the list of questions </summary>
	private int _index;

	/// <summary> True if this question is optional </summary>
	public bool IsOptional { get; private set; }

	/// <summary>
	/// Edited in place: the type, min and max are written straight into its AnswerTemplateKey.
	/// </summary>
	private EADQuestion _question;

	/// <summary>
	/// Set by SetQuestionType and read by SetView, so the extra content stays hidden for types
	/// without a widget.
	/// </summary>
	private bool _hasExtraContent;

	/// <summary>
	/// Kept so SetQuestion can report trimmed titles; Init loads the stored title without calling
	/// it.
	/// </summary>
	private Action<int, string> _onEdit;

	public virtual void Init(int index, bool isStart, bool isEnd, EADQuestion question, GameObject questionTypeContent, bool isSectionMandatory, PopupConfirm popupConfirm, List<EADQuestionType> questionTypes, Action<int> onExpand, Action<int, string> onEdit, Action<int, string> onTypeSelect, Action<int, bool> onMandatoryStateChange, Action<int> onDelete, Action<int, int> onMove)
	{
		_index = index;
		_popupConfirm = popupConfirm;
		_question = question;

		Instance = _question.Instance;

		_onEdit = onEdit;

		//Type text and preview
		SetQuestionType(_question.AnswerTemplateKey.Type, questionTypeContent, false);

		// Type keys are matched lowercase against each EADQuestionType.Instance. An unmatched type
		// still shows its raw text and only logs a warning.
		EADQuestionType questionType = questionTypes.FirstOrDefault(q => q.Instance == _question.AnswerTemplateKey.Type.ToLower());
		string questionTypeLabel = "";

		if (questionType != null)
		{
			questionTypeLabel = questionType.Label;
		}
		else
		{
			questionTypeLabel = _question.AnswerTemplateKey.Type;
			Debug.LogWarning("Unsupported type: " + _question.AnswerTemplateKey.Type);
		}

		// Build the dictionary
		Dictionary<string, EADQuestionType> questionTypesDict = new Dictionary<string, EADQuestionType>();

		// Keyed by display label, so two types with the same Label make Dictionary.Add throw.
		foreach (var item in questionTypes)
		{
			questionTypesDict.Add(item.Label, item);
		}

		_typeLabel.text = questionTypeLabel;
		_typeDropdownLabel.text = questionTypeLabel;

		// The select callback updates both labels and reports the chosen type's Instance, not its
		// label. The third callback shows that type's preview sprite at the height of the given
		// option object, and the fourth hides it.
		_typeDropdown.Fill(
			questionTypesDict,
			(label, type) =>
			{
				_typeLabel.text = label;
				_typeDropdownLabel.text = label;
				onTypeSelect(_index, type.Instance);
			},
			(type, optionObject) =>
			{
				_questionTypePreview.sprite = type.PreviewImage;
				_questionTypePreview.rectTransform.position = new Vector3(_questionTypePreview.rectTransform.position.x,
																		  optionObject.GetComponent<RectTransform>().position.y,
																		  _questionTypePreview.rectTransform.position.z);
				_questionTypePreview.gameObject.SetActive(true);
			},
			(_, __) =>
			{
				_questionTypePreview.gameObject.SetActive(false);
			});

		//Mandatory
		SetMandatoryState(!_question.IsOptional);

		// Each listener reads the _index field when clicked, not its value at Init, so after
		// RefreshIndex the owner gets the row's current position.
		_mandatoryToggleButton.onClick.AddListener(() => onMandatoryStateChange(_index, _mandatoryToggle.isOn));

		//Expand
		_expandButton.onClick.AddListener(() => onExpand(_index));
		_delete.onClick.AddListener(() => DeleteQuestion(onDelete));

		// Up at index 0 would report -1 and down on the last row would report Count; RefreshIndex
		// disables those buttons.
		_collapsedMoveUp.onClick.AddListener(() => onMove(_index, _index - 1));
		_collapsedMoveDown.onClick.AddListener(() => onMove(_index, _index + 1));

		_expandedMoveUp.onClick.AddListener(() => onMove(_index, _index - 1));
		_expandedMoveDown.onClick.AddListener(() => onMove(_index, _index + 1));

		// isSave is false, so loading the stored title does not fire the edit callback.
		SetQuestion(_question.Title.GetCurrentLangText(), false);
		RefreshIndex(_index, isStart, isEnd);
		SetView(false);
	}

	public void SetQuestionType(string type, GameObject questionTypeContent, bool isShowContent)
	{
		_question.AnswerTemplateKey.Type = type;

		// Any previous widget is removed first, so only one widget sits under _extraContent.
		_extraContent.ClearAllChildren();

		if (questionTypeContent != null)
		{
			Instantiate(questionTypeContent, _extraContent)
				.GetComponent<EADBuilderQuestionWidget>().Init(ref _question);

			_hasExtraContent = true;
			// Runs after instantiation so the new widget's children also get the hover handlers.
			Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(transform);
		}
		else
		{
			// If we don't have extra content we may have move from a type that does
			// Note: remember we keep AnswerTemplateKey as a single instance, so we must manually clear min/max
			_question.AnswerTemplateKey.Min = null;
			_question.AnswerTemplateKey.Max = null;
			_hasExtraContent = false;
		}

		if (isShowContent)
		{
			SetView(true);
		}
	}

	public void SetMandatoryState(bool isMandatory)
	{
		_mandatoryToggle.isOn = isMandatory;
		_mandatoryLabel.text = isMandatory ? "Mandatory" : "Optional";
		_mandatoryLabel.color = isMandatory ? _mandatoryColor : _optionalColor;
	}

	public void SetView(bool isSelected)
	{
		_expandedView.SetActive(isSelected);
		_extraContent.gameObject.SetActive(isSelected && _hasExtraContent);
		_collapsedView.SetActive(!isSelected);
	}

	public void SetQuestionUI(string value)
	{
		SetQuestion(value, true);
	}

	private void SetQuestion(string value, bool isSave)
	{
		// Trimming comes before both saving and display, so "  Age " is stored and shown as "Age".
		value = value.Trim();
		if (isSave)
		{
			_onEdit(_index, value);
		}

		if (string.IsNullOrWhiteSpace(value))
		{
			// Empty or whitespace titles show a placeholder in the faded colour, while the input
			// field still gets the trimmed empty string.
			_titleLabel.text = "<EMPTY QUESTION>";
			_titleLabel.color = _titleColorEmpty;
		}
		else
		{
			_titleLabel.text = value;
			_titleLabel.color = _titleColorFilled;
		}

		_titleInput.text = value;
	}

	public void RefreshIndex(int index, bool isStart, bool isEnd)
	{
		_index = index;

		_collapsedMoveUp.interactable = !isStart;
		_collapsedMoveDown.interactable = !isEnd;

		_expandedMoveUp.interactable = !isStart;
		_expandedMoveDown.interactable = !isEnd;

		// The number is one-based: index 0 shows "Q1".
		_numberLabel.text = string.Format("Q{0}", _index + 1);
	}

	private void DeleteQuestion(Action<int> callback)
	{
		_popupConfirm.ShowPopup("Are you sure you want to delete this question?", WarningColor.Red, "YES", "No");
		// The popup comes from outside; clearing earlier OnContinue listeners means confirming
		// runs only this item's delete.
		_popupConfirm.OnContinue.RemoveAllListeners();
		_popupConfirm.OnContinue.AddListener(() =>
		{
			// Reads _index at confirm time, so a reorder while the popup is open deletes the row's
			// current position.
			callback(_index);
		});
	}
}
