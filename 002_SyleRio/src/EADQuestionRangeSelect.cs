/*
 * Shows one option for each integer from the template's min to max under a secondary title, and
 * answers with the number of the selected option. Options are EADQuestionRangeSelectOption items,
 * which handle their own selection and keep only one of them on. Because input is always valid and
 * the answer defaults to 0, the question can be left without a choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using UnityEngine;
using TMPro;


#pragma warning disable 649

[RequireComponent(typeof(Selectable))]
public class EADQuestionRangeSelect : EADQuestionWidget
{
    [Header("Setup Text")]
    [SerializeField] private TMP_Text _titleSecondary;
    [SerializeField] private GameObject _eadQuestionRangeSelectOptionGO;
    [SerializeField] private Transform _optionContainer;

    private List<EADQuestionRangeSelectOption> _options;

    public override void Init(EADQuestion question, bool isSingle)
    {
        base.Init(question, isSingle);
        _titleSecondary.text = question.TitleSecondary.GetCurrentLangText();

        _options = new List<EADQuestionRangeSelectOption>();

        _answerTemplate.TryGetMin(out int min);
        _answerTemplate.TryGetMax(out int max);

        for (int i = min; i <= max; i++)
        {
            _options.Add(Instantiate(_eadQuestionRangeSelectOptionGO, _optionContainer).GetComponent<EADQuestionRangeSelectOption>());
            // Each option stores its integer, which GetAnswer returns and AutocompleteAnswer
            // matches against.
            _options[_options.Count - 1].Init(i);
        }
    }

    public override Selectable GetSelectableInput()
    {
        return GetComponent<Selectable>();
    }

    /// <summary>
    /// Never shows an error; an unanswered question passes.
    /// </summary>
    public override bool IsInputValid()
    {
        return true;
    }

    public override string GetAnswer()
    {
        var selectedAnswer = 0;
        for (int i = 0; i < _options.Count; i++)
        {
            if (_options[i].IsOn)
            {
                selectedAnswer = _options[i].Value;
                break;
            }
        }
        // Returns the selected option's value, or "0" when none is on.
        return selectedAnswer.ToString();
    }

    public override void AutocompleteAnswer(Dictionary<string, string> answers)
    {
        int answer = 0;

        string value = GetValueFromDictionary(answers);

        if (value != null)
        {
            // A missing or non-numeric saved value leaves the answer at 0, so the option with
            // value 0 is selected if there is one.
            Int32.TryParse(value, out answer);
        }

        if (_options.Count > 0)
        {
            // Matches on the option's value, not its position; if no option has that value,
            // nothing is selected.
            var optionToSelect = _options.FirstOrDefault(o => o.Value == answer);
            if (optionToSelect != null)
            {
                optionToSelect.GetComponentInChildren<Button>().onClick.Invoke();
            }
        }
    }

    public override void HideQuestion()
    {
        base.HideQuestion();
        var layout = _optionContainer.gameObject.AddComponent(typeof(LayoutElement)) as LayoutElement;
        layout.flexibleWidth = 1;
    }

    /// <summary>
    /// Colors options along the gradient in order, so later options get colors from further along
    /// it.
    /// </summary>
    public void SetGradient(Gradient rangeSelectGradient)
    {
        for(int i = 0; i < _options.Count; i++)
        {
            var gradValue = ((1f / _options.Count) * (i + 1)) + (1 / _options.Count);
            _options[i].SetColor(rangeSelectGradient.Evaluate(gradValue));
        }
    }
}
