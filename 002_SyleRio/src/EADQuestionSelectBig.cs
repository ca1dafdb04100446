/*
 * Shows a list of large options with descriptions, built either from the question's answer
 * template or from a list of pre-training items. An optional "None" option goes first, so every
 * other option's index and callback index is one higher than its item index. GetAnswer and
 * AutocompleteAnswer undo and redo that shift, so saved answers always refer to item indices, with
 * "None" saved as "-1".
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using TMPro;

#pragma warning disable 649

[RequireComponent(typeof(Selectable))]
public class EADQuestionSelectBig : EADQuestionWidget
{
    [Header("Radio Options")]

    [SerializeField] private TextMeshProUGUI _optionDescriptionUI;
    [SerializeField] private GameObject _eadBigRadioGroupOptionGO;
    [SerializeField] private Transform _optionContainer;

    private List<EADQuestionSelectBigOption> _options;

    private bool _hasNoneOption;

    /// <summary>
    /// Every option receives the same callback and the shared description text; the callback
    /// receives the option's index, counting the "None" option when there is one.
    /// </summary>
    public void Init(EADQuestion question, Action<int> callback, bool isSectionMandatory, bool isSingle, bool hasNoneOption = false)
    {
        base.Init(question, isSingle);
        _options = new List<EADQuestionSelectBigOption>();

        int nrDropdowns = 0;

        _hasNoneOption = hasNoneOption;
        if (_hasNoneOption)
        {
            nrDropdowns++;
            _options.Add(Instantiate(_eadBigRadioGroupOptionGO, _optionContainer).GetComponent<EADQuestionSelectBigOption>());
            _options[0].Init(_optionDescriptionUI
                , "None"
                , "There will be no dual tasks."
                , ""
                , callback
                , 0);
        }

        for (int i = 0; i < _answerTemplate.Items.Count; i++)
        {
            _options.Add(Instantiate(_eadBigRadioGroupOptionGO, _optionContainer).GetComponent<EADQuestionSelectBigOption>());
            _options[i + nrDropdowns].Init(_optionDescriptionUI, _answerTemplate.Items[i].Text.GetCurrentLangText(), _answerTemplate.Items[i].Desc.GetCurrentLangText(), _answerTemplate.Items[i].MediaURL.GetCurrentLangText(), callback, i + nrDropdowns);
        }
    }

    /// <summary>
    /// This overload does not call base.Init; it sets the title and Instance itself from the given
    /// values.
    /// </summary>
    public void Init(string title, List<PreTraining.PreTrainingNTeItem> getStartedItems, string instance, Action<int> callback, bool hasNoneOption = false)
    {
        if (_titleUI != null)
        {
            _titleUI.text = title;
        }

        Instance = instance;

        _options = new List<EADQuestionSelectBigOption>();

        int nrDropdowns = 0;

        _hasNoneOption = hasNoneOption;
        if (hasNoneOption)
        {
            nrDropdowns++;
            _options.Add(Instantiate(_eadBigRadioGroupOptionGO, _optionContainer).GetComponent<EADQuestionSelectBigOption>());
            _options[0].Init(_optionDescriptionUI
                , "None"
                , "There will be no dual tasks."
                , ""
                , callback
                , 0);
        }

        for (int i = 0; i < getStartedItems.Count; i++)
        {
            _options.Add(Instantiate(_eadBigRadioGroupOptionGO, _optionContainer).GetComponent<EADQuestionSelectBigOption>());
            _options[i + nrDropdowns].Init(_optionDescriptionUI, getStartedItems[i].Name, getStartedItems[i].Description, getStartedItems[i].MediaURL, callback, i + nrDropdowns);
        }
    }

    public override Selectable GetSelectableInput()
    {
        return GetComponent<Selectable>();
    }

    /// <summary>
    /// Valid only when some option is on; no error message is shown.
    /// </summary>
    public override bool IsInputValid()
    {
        int selectedIndex = -1;
        for (int i = 0; i < _options.Count; i++)
        {
            if (_options[i].IsOn)
            {
                selectedIndex = i;
                break;
            }
        }
        return selectedIndex >= 0;
    }

    public override string GetAnswer()
    {
        int selected = 0;
        for (int i = 0; i < _options.Count; i++)
        {
            if (_options[i].IsOn)
            {
                selected = i;
                break;
            }
        }

        // Takes away the "None" slot: "None" answers "-1" and the first real item answers "0".
        // With nothing selected the answer is "0", or "-1" when a "None" option exists.
        if (_hasNoneOption)
            selected--;

        return selected.ToString();
    }

    public override void AutocompleteAnswer(Dictionary<string, string> answers)
    {
        int answer = 0;
        // A saved answer is shifted by one to skip the "None" option, so a saved "0" selects the
        // first real item. With no saved answer the option at index 0 is clicked, which is "None"
        // when it exists.
        if (answers.ContainsKey(Instance))
        {
            Int32.TryParse(answers[Instance], out answer);
            if (_hasNoneOption)
                answer++;
        }
        if (_options.Count > 0)
        {
            _options[answer].Button.onClick.Invoke();
        }
    }
}   
