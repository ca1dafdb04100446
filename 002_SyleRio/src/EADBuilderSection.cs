/*
 * Builds and edits the questions of one questionnaire section. It keeps a list of UI rows
 * (_questionnaireItems) in step, index for index, with the section's data list _sectionItem.Items.
 * Init must run before AddQuestion or any callback, because it sets the builder, the item index
 * and the row list. It creates a row per stored question, or one blank question when there are
 * none. Rows report edits back through callbacks that change both lists and then renumber the
 * rows. Only one row is expanded at a time, tracked by _selectedIndex.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class EADBuilderSection : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField]
    private Transform _questionContainer = null;
    [SerializeField]
    private ScrollRect _scrollRect = null;
    [SerializeField]
    private Button _addQuestion = null;
    [Header("Prefabs")]
    [SerializeField]
    private GameObject _eadBuilderQuestionItem = null;
    [Header("Question Types")]
    [SerializeField]
    private List<EADQuestionType> _questionTypes = null;

    private EADBuilder _eadBuilder = null;
    private int _itemIndex = default;
    private PopupConfirm _popupConfirm = null;
    private List<EADBuilderQuestionItem> _questionnaireItems = default;
    private int _selectedIndex = default;
    /// <summary>
    /// The section data is the first sub-item of the builder's item at _itemIndex, read afresh on
    /// each use, so RefreshIndex retargets every later access.
    /// </summary>
    private EADSubItem _sectionItem => _eadBuilder.EADItems[_itemIndex].Items[0];

    private void Start()
    {
        _addQuestion.onClick.AddListener(AddQuestion);
    }

    public void Init(EADBuilder eadBuilder, int itemIndex, PopupConfirm popupConfirm)
    {
        _popupConfirm = popupConfirm;
        _eadBuilder = eadBuilder;
        _itemIndex = itemIndex;
        _questionnaireItems = new List<EADBuilderQuestionItem>();
        _selectedIndex = 0;

        _questionContainer.ClearAllChildren();

        if (_sectionItem.Items.Count > 0)
        {
            //Init Questions
            for (int i = 0; i < _sectionItem.Items.Count; i++)
            {
                string type = _sectionItem.Items[i].AnswerTemplateKey.Type.ToLower();
                _questionnaireItems.Add(
                    Instantiate(_eadBuilderQuestionItem, _questionContainer).GetComponent<EADBuilderQuestionItem>());
                // The two flags after the index are true for the first and the last row;
                // RefreshIndexes passes the same pair later.
                _questionnaireItems[i].Init(
                    i, i == 0, i == _sectionItem.Items.Count - 1, _sectionItem.Items[i], GetQuestionTypeGO(type), false,
                    _popupConfirm,
                    _questionTypes,
                    OnRowExpand, OnQuestionEdit, OnQuestionTypeSelect, OnMandatoryStateChange, OnQuestionDelete, OnQuestionMove);
            }

            // _selectedIndex was reset to 0 above, so this collapses and then expands row 0, which
            // exists in this branch.
            OnRowExpand(0);

            Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(transform);
        }
        else
        {
            //Add first Question
            AddQuestion();
        }

        StartCoroutine(UpdateScrollViewDelay());
    }

    public void AddQuestion()
    {
        // A new question copies the optional state of the selected question, and is optional when
        // there is no selected question, as in an empty section. Example: if question 2 is
        // selected and mandatory, the new one is mandatory too.
        bool isOptional = _sectionItem.Items.Count > _selectedIndex ? _sectionItem.Items[_selectedIndex].IsOptional : true;
        // The row count before adding becomes the new index, so the question goes last.
        int index = _questionnaireItems.Count;
        EADQuestion question = new EADQuestion()
        {
            IsOptional = isOptional,
            AnswerTemplateKey = new AnswerTemplateKey()
            {
                Type = "text"
            },
        };
        _questionnaireItems.Add(
            Instantiate(_eadBuilderQuestionItem, _questionContainer).GetComponent<EADBuilderQuestionItem>());
        _questionnaireItems[index].Init(
            index, index == 0, true, question, null, false,
            _popupConfirm,
            _questionTypes,
            OnRowExpand, OnQuestionEdit, OnQuestionTypeSelect, OnMandatoryStateChange, OnQuestionDelete, OnQuestionMove);
        // The data is appended after the row so both lists grow in step and the same index refers
        // to both.
        _sectionItem.Items.Add(question);

        // In an empty section _selectedIndex is 0 and row 0 was just created, so the collapse
        // inside OnRowExpand has a valid row.
        OnRowExpand(index);
        // Renumbering clears the "last" flag on the row that was previously last.
        RefreshIndexes();

        // The scrollbar is set only after two frames, once the new row is laid out.
        StartCoroutine(UpdateScrollViewDelay(() => _scrollRect.verticalScrollbar.value = 0));

        Singleton<PointerCursor>.Instance.AssignHoverEventsToChildren(transform);

        // The warning fires at most once per component, the first time a single-item builder
        // passes 10 questions, that is, on the 11th. The flag is not reset by Init.
        if (!_hasShown10QuestionWarning && _eadBuilder.EADItems.Count == 1 && _questionnaireItems.Count > 10)
        {
            _hasShown10QuestionWarning = true;

            // Clearing OnContinue keeps an earlier popup's continue action from running when this
            // one is closed.
            _popupConfirm.OnContinue.RemoveAllListeners();
            _popupConfirm.ShowPopup("It is recommended to limit the number of questions to 10 or less per page.",
                WarningColor.Yellow, "OK", "No", true, false, null, true);
        }
    }

    private WaitForEndOfFrame _waitForEndOfFrame = new WaitForEndOfFrame();
    /// <summary>
    /// The cached WaitForEndOfFrame is yielded twice, so the callback runs two frames later.
    /// </summary>
    IEnumerator UpdateScrollViewDelay(System.Action callback = null)
    {
        yield return _waitForEndOfFrame;
        yield return _waitForEndOfFrame;

        callback?.Invoke();
    }

    #region Callbacks
    /* ******** *
    * Callbacks
    * ******** */
    private bool _hasShown10QuestionWarning = false;

    /// <summary>
    /// Requires _selectedIndex to still point at an existing row, because that row is collapsed
    /// first.
    /// </summary>
    private void OnRowExpand(int index)
    {
        _questionnaireItems[_selectedIndex].SetView(false);

        _selectedIndex = index;

        _questionnaireItems[_selectedIndex].SetView(true);
    }

    private void OnQuestionTypeSelect(int index, string type)
    {
        _questionnaireItems[index].SetQuestionType(type, GetQuestionTypeGO(type), true);
        _sectionItem.Items[index].AnswerTemplateKey.Type = type;
    }

    private void OnMandatoryStateChange(int index, bool isMandatory)
    {
        _questionnaireItems[index].SetMandatoryState(isMandatory);
        // The data stores the inverse flag.
        _sectionItem.Items[index].IsOptional = !isMandatory;
    }

    private void OnQuestionEdit(int index, string name)
    {
        // Only the English title text is updated.
        _sectionItem.Items[index].Title.en = name;
    }

    private void OnQuestionDelete(int index)
    {
        Destroy(_questionnaireItems[index].gameObject);

        _questionnaireItems.RemoveAt(index);
        _sectionItem.Items.RemoveAt(index);

        // After a removal, selection is adjusted. An earlier row shifts the selection down by one.
        // An empty list gets a fresh question. A deleted selected row passes the selection to the
        // row now at that index, or to the previous one if it was last. Example: with 3 rows and
        // row 2 selected, deleting row 2 selects row 1.
        if (index < _selectedIndex)
        {
            _selectedIndex--;
        }
        else if (_questionnaireItems.Count == 0)
        {
            AddQuestion();
        }
        else if (index == _selectedIndex)
        {
            if (_questionnaireItems.Count <= _selectedIndex)
            {
                _selectedIndex--;
            }

            OnRowExpand(_selectedIndex);
        }

        StartCoroutine(UpdateScrollViewDelay());

        RefreshIndexes();
    }

    private void OnQuestionMove(int oldIndex, int newIndex)
    {
        _questionnaireItems[oldIndex].transform.SetSiblingIndex(newIndex);

        _questionnaireItems.MoveItem(oldIndex, newIndex);
        _sectionItem.Items.MoveItem(oldIndex, newIndex);

        // Example: moving row 3 to 2 while row 2 is selected puts the selection on 3, where that
        // question sits after a one-step move.
        if (_selectedIndex == oldIndex)
        {
            _selectedIndex = newIndex;
        }
        else if (_selectedIndex == newIndex)
        {
            _selectedIndex = oldIndex;
        }

        RefreshIndexes();
    }

    /// <summary>
    /// Called after any change in count or order, so each row knows its position and whether it is
    /// first or last.
    /// </summary>
    private void RefreshIndexes()
    {
        for (int i = 0; i < _questionnaireItems.Count; i++)
        {
            _questionnaireItems[i].RefreshIndex(i, i == 0, i == _questionnaireItems.Count - 1);
        }
    }

    public void RefreshIndex(int index)
    {
        _itemIndex = index;
    }
    #endregion

    #region Helpers
    /* ********* *
    * Helpers
    * ********* */
    private GameObject GetQuestionTypeGO (string questionType)
    {
        // Only the argument is lowercased, so Instance must already be stored in lower case to
        // match. The method returns null when no type matches.
        EADQuestionType eadType = _questionTypes.FirstOrDefault(q => q.Instance == questionType.ToLower());
        if (eadType != null)
        {
            return eadType.Content;
        }

        return null;
    }
    #endregion
}
