/*
 * Builds one section of questions. For each item with an answer template, Init picks a widget
 * prefab by the template's type name, instantiates it under the question container, initializes
 * it, and then applies type-specific setup. Items without a template are skipped, and an unknown
 * type falls back to the text prefab. A range-select meter is spawned at most once per section
 * object, before its first range-select widget, and range-select widgets take the gradient set in
 * the inspector. QuestionWidgets holds the created widgets in item order.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class EADSection : MonoBehaviour
{
    public List<EADQuestionWidget> QuestionWidgets { get; private set; }
    
    [Header("Setup")]
    [SerializeField]
    private TextMeshProUGUI _title;
    [SerializeField]
    private TextMeshProUGUI _description;
    [SerializeField]
    private Transform _questionContainer;

    [Header("Gradient")]
    [SerializeField]
    private GameObject _eadQuestionRangeSelectMeter;
    [SerializeField]
    private Gradient _rangeSelectGradient;

    [Header("Prefabs")]
    [SerializeField]
    private GameObject _eadQuestionText;
    [SerializeField]
    private GameObject _eadQuestionTextMultiline;
    [SerializeField]
    private GameObject _eadQuestionNumber;
    [SerializeField]
    private GameObject _eadQuestionBoolean;
    [SerializeField]
    private GameObject _eadQuestionDate;
    [SerializeField]
    private GameObject _eadQuestionRangeDate;
    [SerializeField]
    private GameObject _eadQuestionRange;
    [SerializeField]
    private GameObject _eadQuestionRangeInt;
    [SerializeField]
    private GameObject _eadQuestionRangeSelect;
    [SerializeField]
    private GameObject _eadQuestionSelect;
    [SerializeField]
    private GameObject _eadQuestionSelectMulti;
    [SerializeField]
    private GameObject _eadQuestionList;
    
    private bool _hasGradientMeter;

    public void Init(EADSubItem sectionItem, bool isSectionMandatory, bool hideQuestions = false)
    {
        int optionalQuestions = 0;
        int requiredAnswers = 0;
        // Both counters are still 0 here, so single mode holds exactly when questions are shown
        // and the section has one item.
        bool singleMode = optionalQuestions == 0 && requiredAnswers == 0 && !hideQuestions && sectionItem.Items.Count == 1;
        QuestionWidgets = new List<EADQuestionWidget>();
        for (int i = 0; i < sectionItem.Items.Count; i++)
        {
            if (sectionItem.Items[i].AnswerTemplateKey  != null)
            {
                GameObject question;
                // Matching is case-insensitive, so "SelectMulti" and "selectmulti" pick the same
                // prefab.
                string lowerCaseType = sectionItem.Items[i].AnswerTemplateKey.Type.ToLower();
                switch (lowerCaseType)
                {
                    case "text":
                    case "string":
                        question = _eadQuestionText;
                        break;
                    case "textmultiline":
                        question = _eadQuestionTextMultiline;
                        break;
                    case "number":
                        question = _eadQuestionNumber;
                        break;
                    case "boolean":
                        question = _eadQuestionBoolean;
                        break;
                    case "date":
                        question = _eadQuestionDate;
                        break;
                    case "rangedate":
                        question = _eadQuestionRangeDate;
                        break;
                    case "range":
                        question = _eadQuestionRange;
                        break;
                    case "rangeint":
                        question = _eadQuestionRangeInt;
                        break;
                    case "rangeselect":
                        question = _eadQuestionRangeSelect;
                        break;
                    case "select":
                        question = _eadQuestionSelect;
                        break;
                    case "selectmulti":
                        question = _eadQuestionSelectMulti;
                        break;
                    case "list":
                        question = _eadQuestionList;
                        break;
                    default:
                        question = _eadQuestionText;
                        break;
                }

                // A prefab field left empty in the inspector lands in the else branch, where the
                // item is logged and skipped.
                if (question != null)
                {
                    // _hasGradientMeter is set here and nowhere reset, so a second Init on the
                    // same section adds no new meter.
                    if (lowerCaseType == "rangeselect" && !_hasGradientMeter)
                    {
                        _hasGradientMeter = true;
                        EADQuestionRangeSelectMeter gameObject =
                            Instantiate(_eadQuestionRangeSelectMeter, _questionContainer).GetComponent<EADQuestionRangeSelectMeter>();
                        // The meter shows the section title and the template's min and max, each 0
                        // when absent.
                        gameObject.Init(sectionItem.Title, sectionItem.Items[i].AnswerTemplateKey.TryGetMin(out int min) ? min : 0, sectionItem.Items[i].AnswerTemplateKey.TryGetMax(out int max) ? max : 0);
                    }
                    
                    // The meter is instantiated first, so it sits above the widget in the
                    // container's child order.
                    QuestionWidgets.Add(Instantiate(question, _questionContainer).GetComponent<EADQuestionWidget>());
                    QuestionWidgets[QuestionWidgets.Count - 1].Init(sectionItem.Items[i], singleMode);
                    // Hiding runs after Init, because HideQuestion overrides in the select widgets
                    // add layout to the containers that Init has already filled.
                    if (hideQuestions)
                        QuestionWidgets[QuestionWidgets.Count - 1].HideQuestion();
                    // Tests the item index, so when the last item has no template, no separator is
                    // turned off.
                    if (i == sectionItem.Items.Count - 1)
                        QuestionWidgets[QuestionWidgets.Count - 1].ToggleSeparator(false);

                    if (lowerCaseType == "number")
                    {
                        NumberType numberType = NumberType.Integer;
                        // Only the exact lower-case DataType "numeric" selects Numeric; anything
                        // else, including null, stays Integer.
                        if (sectionItem.Items[i].AnswerTemplateKey.DataType == "numeric")
                            numberType = NumberType.Numeric;
                        ((EADQuestionNumber) QuestionWidgets[QuestionWidgets.Count - 1]).SetType(numberType);
                    }

                    if (lowerCaseType == "rangeselect")
                    {
                        ((EADQuestionRangeSelect) QuestionWidgets[QuestionWidgets.Count - 1]).SetGradient(_rangeSelectGradient);
                    }
                }
                else
                {
                    Debug.LogError("Could not find question of type: " + sectionItem.Items[i].AnswerTemplateKey.Type);
                }
            }
        }
    }
}
