/*
 * Implements a yes/no question widget on top of EADQuestionWidget using two option components. The
 * answer is encoded as "0" for No, "1" for Yes, and an empty string when neither is on.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Selectable))]
public class EADQuestionBoolean : EADQuestionWidget
{
    [Header("Setup Text")]
    [SerializeField]
    private EADQuestionSelectSimpleOption _optionTrue = null;
    [SerializeField]
    private EADQuestionSelectSimpleOption _optionFalse = null; 

    public override void Init(EADQuestion question, bool isSingle)
    {
        base.Init(question, isSingle);

        // A choice clears the "Select an option" error, as on the other choice questions.
        _optionTrue.Init("Yes", HideError);
        _optionFalse.Init("No", HideError);
    }

    public override Selectable GetSelectableInput()
    {
        return GetComponent<Selectable>();
    }

    public override bool IsInputValid()
    {
        bool optionSelected = _optionFalse.IsOn || _optionTrue.IsOn;

        if (!optionSelected)
        {
            ShowError("Select an option");
        }

        return optionSelected;
    }

    public override string GetAnswer()
    {
        // No is checked first, so if both options were on the answer would be "0".
        return _optionFalse.IsOn ? "0" : _optionTrue.IsOn ? "1" : "";
    }

    public override void AutocompleteAnswer(Dictionary<string, string> answers)
    {
        string answer = GetValueFromDictionary(answers);
        int intAnswer;

        // Autocomplete presses the option's button instead of setting state, so the same click
        // handling runs as for the user. Any non-zero number selects Yes, and unparsable text
        // leaves both options unchosen.
        if (answer != null && int.TryParse(answer, out intAnswer))
        {
            if (intAnswer == 0)
            {
                _optionFalse.GetComponentInChildren<Button>().onClick.Invoke();
            }
            else
            {
                _optionTrue.GetComponentInChildren<Button>().onClick.Invoke();
            }
        }
    }
}
