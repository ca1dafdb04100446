/*
 * Shows a row of option buttons, one for each integer from the template's min to max, between two
 * end labels taken from the secondary title. Clicking an option clears the error through the
 * HideError callback handed to it. The answer is the zero-based position of the selected option,
 * not the number shown on it, and AutocompleteAnswer selects by that position by invoking the
 * option's button.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using TMPro;

#pragma warning disable 649

[RequireComponent(typeof(Selectable))]
public class EADQuestionRangeInt : EADQuestionWidget
{
    [Header("Setup Text")]
    [SerializeField] private TMP_Text _label1;
    [SerializeField] private TMP_Text _label2;
    [SerializeField] private GameObject _eadQuestionRangeIntOptionGO;
    [SerializeField] private Transform _optionContainer;

    private List<EADQuestionSelectSimpleOption> _options;

    public override void Init(EADQuestion question, bool isSingle)
    {
        base.Init(question, isSingle);
        string[] titleSeparation = question.TitleSecondary.GetCurrentLangText().Split(',');
        if(titleSeparation.Length >= 2)
        {
            _label1.text = titleSeparation[0];
            _label2.text = titleSeparation[1];
        }
        else
        {
            _label1.text = "";
            _label2.text = "";
        }


        _options = new List<EADQuestionSelectSimpleOption>();

        _answerTemplate.TryGetMin(out int min);
        _answerTemplate.TryGetMax(out int max);

        // Both bounds inclusive: min 1 and max 5 make five options labelled "1" to "5".
        for (int i = min; i <= max; i++)
        {
            _options.Add(Instantiate(_eadQuestionRangeIntOptionGO, _optionContainer).GetComponent<EADQuestionSelectSimpleOption>());
            _options[_options.Count - 1].Init(i.ToString(), HideError);
        }
    }

    public override Selectable GetSelectableInput()
    {
        return GetComponent<Selectable>();
    }

    /// <summary>
    /// Valid only when some option is on; with none selected it shows an error.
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

        if (selectedIndex >= 0)
        {
            return true;
        }
        else
        {
            ShowError("Select an option");
            return false;
        }
    }

    public override string GetAnswer()
    {
        string selectedAnswer = "";
        for (int i = 0; i < _options.Count; i++)
        {
            if (_options[i].IsOn)
            {
                // The index is saved, not the label: picking "3" out of options "1" to "5" answers
                // "2". With nothing selected the answer is an empty string.
                selectedAnswer = i.ToString();
                break;
            }
        }
        return selectedAnswer;
    }

    public override void AutocompleteAnswer(Dictionary<string, string> answers)
    {
        string answer = GetValueFromDictionary(answers);

        if (answer == null)
            return;

        int index;

        if (!Int32.TryParse(answer, out index))
            return;

        // A saved index beyond the options (the questionnaire changed since) selects nothing.
        if (index >= 0 && index < _options.Count)
        {
            // Invoking the click runs the same listeners a real click would, so selection state
            // and error hiding stay in step.
            _options[index].GetComponentInChildren<Button>().onClick.Invoke();
        }
    }

    public override void HideQuestion()
    {
        base.HideQuestion();
        // After hiding the question, the option container gets a LayoutElement that lets it
        // stretch across the free width.
        var layout = _optionContainer.gameObject.AddComponent(typeof(LayoutElement)) as LayoutElement;
        layout.flexibleWidth = 1;
    }

    /// <summary>
    /// Gives each option a color from the gradient, sampled at a point that grows with its
    /// position, so later options take colors from further along the gradient.
    /// </summary>
    public void SetGradient(Gradient rangeSelectGradient)
    {
        for (int i = 0; i < _options.Count; i++)
        {
            var gradValue = ((1f / _options.Count) * (i + 1)) + (1 / _options.Count);
            _options[i].SetColor(rangeSelectGradient.Evaluate(gradValue));
        }
    }
}
