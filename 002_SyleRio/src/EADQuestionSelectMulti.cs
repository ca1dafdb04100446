/*
 * Builds a multi-choice question. Init spawns one toggle option per answer template item under the
 * container. The answer is the list of selected option indices, and any selection, including none,
 * counts as valid.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Selectable))]
public class EADQuestionSelectMulti : EADQuestionWidget
{
    [Header("Setup Text")] 
    [SerializeField]
    private GameObject _eadQuestionSelectMultiOptionGO;
    [SerializeField]
    private Transform _optionContainer;
    private List<EADQuestionSelectMultiOption> _options;

    public override void Init(EADQuestion question, bool isSingle)
    {
        base.Init(question, isSingle);
        _options = new List<EADQuestionSelectMultiOption>();
        for (int i = 0; i < _answerTemplate.Items.Count; i++)
        {
            _options.Add(Instantiate(_eadQuestionSelectMultiOptionGO, _optionContainer).GetComponent<EADQuestionSelectMultiOption>());
            _options[i].Init(_answerTemplate.Items[i].Text.GetCurrentLangText());
        }
    }

    public override Selectable GetSelectableInput()
    {
        return GetComponent<Selectable>();
    }

    public override bool IsInputValid()
    {
        return true;
    }

    public override string GetAnswer()
    {
        // Example: with options 0 and 2 on, the loop builds "0,2," and TrimEnd turns it into
        // "0,2"; with none on, the answer is an empty string.
        string newAnswer = "";
        for (int i = 0; i < _options.Count; i++)
            if (_options[i].IsOn)
                newAnswer += i + ",";
        
        return newAnswer.TrimEnd(',');
    }

    public override void AutocompleteAnswer(Dictionary<string, string> answers)
    {
        string[] answerItems = new string[0];
        string value = GetValueFromDictionary(answers);
        if (value != null)
        {
            // Each listed index clicks the first Button under that option; where that button
            // toggles the option, an index listed twice ends up unselected.
            answerItems = value.Split(',');
            for (int i = 0; i < answerItems.Length; i++)
            {
                int idx = 0;
                // A saved index beyond the options (the questionnaire changed since) is skipped.
                if (int.TryParse(answerItems[i], out idx) && idx >= 0 && idx < _options.Count)
                    _options[idx].GetComponentInChildren<Button>().onClick.Invoke();
            }
        }
    }

    public override void HideQuestion()
    {
        base.HideQuestion();
        // Adds a LayoutElement with flexible width 1, so the option container stretches across the
        // row once the title is gone.
        var layoutElement = _optionContainer.gameObject.AddComponent(typeof(LayoutElement)) as LayoutElement;
        layoutElement.flexibleWidth = 1f;
    }
}
