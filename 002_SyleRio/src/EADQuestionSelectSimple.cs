/*
 * Builds a single-choice question. Init spawns one option per answer template item and hands each
 * option HideError as a click hook, so picking any option clears an earlier error. The answer is
 * the index of the selected option, and validation fails with an error until one is chosen. The
 * remaining public methods let other code recolor, disable or rewire the options after Init.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(Selectable))]
public class EADQuestionSelectSimple : EADQuestionWidget
{
    [Header("Setup Text")] 
    [SerializeField]
    private GameObject _eadQuestionSelectSimpleOptionGO;
    [SerializeField]
    private Transform _optionContainer;
    private List<EADQuestionSelectSimpleOption> _options;

    public override void Init(EADQuestion question, bool isSingle)
    {
        base.Init(question, isSingle);
        _options = new List<EADQuestionSelectSimpleOption>();
        for (int i = 0; i < _answerTemplate.Items.Count; i++)
        {
            _options.Add(Instantiate(_eadQuestionSelectSimpleOptionGO, _optionContainer).GetComponent<EADQuestionSelectSimpleOption>());
            _options[i].Init(_answerTemplate.Items[i].Text.GetCurrentLangText(), HideError);
        }
    }

    public override Selectable GetSelectableInput()
    {
        return GetComponent<Selectable>();
    }

    public override bool IsInputValid()
    {
        int optionIdx = -1;
        // Each option's Select resets its siblings, so at most one option is on and the first one
        // found is the choice.
        for (int i = 0; i < _options.Count; i++)
        {
            if (_options[i].IsOn)
            {
                optionIdx = i;
                break;
            }
        }

        if (optionIdx >= 0)
            return true;
        ShowError("Select an option");
        return false;
    }

    public override string GetAnswer()
    {
        string newAnswer = "";
        for (int i = 0; i < _options.Count; i++)
        {
            if (_options[i].IsOn)
            {
                // Example: with the third option on, the answer is "2"; with none on, it stays an
                // empty string.
                newAnswer = i.ToString();
                break;
            }
        }
        
        return newAnswer;
    }

    public override void AutocompleteAnswer(Dictionary<string, string> answers)
    {
        string value = GetValueFromDictionary(answers);
        int idx = 0;
        // A missing, non-numeric or out-of-range saved value leaves every option unselected.
        if (value != null && int.TryParse(value, out idx) && idx >= 0 && idx < _options.Count)
            _options[idx].GetComponentInChildren<Button>().onClick.Invoke();
    }

    public override void HideQuestion()
    {
        base.HideQuestion();
        var layoutElement = _optionContainer.gameObject.AddComponent(typeof(LayoutElement)) as LayoutElement;
        layoutElement.flexibleWidth = 1f;
    }
    
    public void SetOptionColor(int idx, Color color)
    {
        _options[idx].SetColor(color);
    }
    
    public void SetOptionDisabled(int idx, bool disabled)
    {
        _options[idx].SetDisabled(disabled);
    }

    public void SetOptionsDisabled(bool disabled)
    {
        foreach (var option in _options)
        {
            option.SetDisabled(disabled);
        }
    }

    public void RemoveOptionsEventListeners()
    {
        // ResetEvents leaves only Select on each button, which also drops the HideError hook set
        // in Init.
        foreach (var option in _options)
        {
            option.ResetEvents();
        }
    }

    public void SetOptionsEventListener(UnityAction listener)
    {
        // Each option ends up with Select followed by this listener; any earlier extra listener,
        // including the HideError hook, is removed.
        foreach (var option in _options)
        {
            option.AddClickEvent(listener);
        }
    }
}
