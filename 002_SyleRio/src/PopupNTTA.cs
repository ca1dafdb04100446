using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Shows either an "up next" screen or one trial question, then reports the answer and the time
/// taken through next.
/// </summary>
public class PopupNTTA : MonoBehaviour
{
    [Header("Canvas")]

    [SerializeField] private TextMeshProUGUI uiTitle;
    [SerializeField] private TextMeshProUGUI uiQuestion;
    [SerializeField] private Button uiContinueButton;

    [SerializeField] private GameObject uiAnswerWrapper;

    [SerializeField] private Color correctAnswerColor;
    [SerializeField] private Color wrongAnswerColor;

    bool showingCorrectAnswers;
    bool hasSubmit;

    //this allows to press submit via the enter key
    bool canPressEnter;

    private UnityEngine.Events.UnityAction OnContinue;


    public void ShowPopup(NTTA currentNTTA, NTTATrial currentNTTATrial, bool isUpNextPopup, System.Action<string, float> next)
    {
        //remove first child in wrapper
        if (uiAnswerWrapper != null && uiAnswerWrapper.transform.childCount > 0)
        {
            // Destroy takes effect at the end of the frame, so the old child still exists while
            // section.Init runs below.
            Destroy(uiAnswerWrapper.transform.GetChild(0).gameObject);
        }
        //prepare data for eads like structure
        MultiLanguageText popupQuestionText = isUpNextPopup ? currentNTTATrial.Desc : currentNTTATrial.Title;
        EADSubItem item = new EADSubItem()
        {
            Items = new List<EADQuestion>() { new EADQuestion() { Instance = currentNTTATrial.Instance, Title = popupQuestionText,
                IsOptional = false, AnswerTemplateKey = isUpNextPopup ? null : currentNTTATrial.AnswerTemplateKey } }
        };

        hasSubmit = false;
        showingCorrectAnswers = false;
        // For "up next", Enter works at once. For a trial it is enabled only after the correct
        // answer is revealed.
        canPressEnter= isUpNextPopup;

        //init EAD section
        EADSection section = GetComponent<EADSection>();
        section.Init(item, true, true);

        //store variables to send to next
        float startTime = Time.time;
        // Set when the answer is revealed, so time spent looking at the feedback is not counted.
        float duration = 0;

        //onContinue is dependent on if this is an up next popup or not
        OnContinue = () =>
        {
            // After Submit, late timer callbacks and Enter presses do nothing.
            if (hasSubmit) return;

            if (isUpNextPopup)
            {
                Submit(next, null, Time.time - startTime);
                return;
            }

            // On a trial, the first call reveals the feedback and the second call submits.
            if (!showingCorrectAnswers)
            {
                duration = Time.time - startTime;

                //show the correct answer(s)
                showingCorrectAnswers = true;

                // Answers are option indexes as text, parsed to pick which options to color.
                EADQuestionSelectSimple qSelect = (EADQuestionSelectSimple)section.QuestionWidgets[0];
                qSelect.SetOptionsDisabled(true);

                string answer = qSelect.GetAnswer();
                string correctAnswer = currentNTTATrial.AnswerTemplateKey.CorrectAnswer;

                // The chosen option is colored correct or wrong. When it is wrong, the correct
                // option is also marked.
                qSelect.SetOptionColor(int.Parse(answer), (answer == correctAnswer) ? correctAnswerColor : wrongAnswerColor);
                

                //if the answer was wrong, set color of correct answer
                if (answer != correctAnswer)
                {
                    qSelect.SetOptionColor(int.Parse(correctAnswer), correctAnswerColor);
                }
                 
                canPressEnter= true;
            }
            else
            {
                bool isValid = true;
                foreach (EADQuestionWidget question in section.QuestionWidgets)
                {
                    if (!question.IsInputValid())
                    {
                        isValid = false;
                        break;
                    }
                }
                
                if (isValid)
                {
                    Submit(next, isUpNextPopup ? null : section.QuestionWidgets[0].GetAnswer(), duration);
                }
            }
        };

        //populate UI with data
        if (uiTitle != null)
        {
            uiTitle.text = currentNTTA.Title.GetCurrentLangText();
        }
        if (uiQuestion != null)
        {
            uiQuestion.text = popupQuestionText.GetCurrentLangText();
        }

        uiContinueButton.onClick.RemoveAllListeners();
        uiContinueButton.onClick.AddListener(OnContinue);

        //activate popup
        transform.parent.gameObject.SetActive(true);
        this.gameObject.SetActive(true);

        uiContinueButton.transform.parent.gameObject.SetActive(true);
        // Type is compared case-insensitively. Select trials hide the continue button: picking an
        // option reveals feedback at once and submits two seconds later.
        if (!isUpNextPopup && currentNTTATrial.AnswerTemplateKey.Type.ToLower() == "select")
        {
            //hide continue button if you select the option of this question, submit happens after 2s
            uiContinueButton.transform.parent.gameObject.SetActive(false);
            ((EADQuestionSelectSimple)section.QuestionWidgets[0]).SetOptionsEventListener(() => {
                StartCoroutine(SubmitWaitAndContinue(OnContinue));
            });
        }
        else if(isUpNextPopup)
        {
            //hide continue button if this is the up next popup, submit after 3s
            uiContinueButton.transform.parent.gameObject.SetActive(false);
            // "Up next" hides the continue button and advances after three seconds.
            StartCoroutine(WaitAndContinue(OnContinue));
        }
    }

    void Update()
    {
        //handle key enter press
        if(canPressEnter)
        {
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                // Enter runs the same action as the continue button.
                OnContinue();
            }
        }
    }

    private IEnumerator SubmitWaitAndContinue(UnityEngine.Events.UnityAction OnContinue)
    {
        //show results for two seconds and go back to default state

        //show results
        OnContinue();

        // Example: an option picked at t=10 reveals feedback and fixes the duration. The call at
        // t=12 then submits that duration.
        yield return new WaitForSeconds(2);

        //go back to default state
        OnContinue();
    }
    private IEnumerator WaitAndContinue(UnityEngine.Events.UnityAction OnContinue)
    {
        //this is just an up next, wait three seconds and continue
        yield return new WaitForSeconds(3);
        OnContinue();
    }

    private void Submit(System.Action<string, float> next, string answer, float speed)
    {
        // Submits only once per ShowPopup.
        if (hasSubmit) return;

        hasSubmit = true;
        canPressEnter = false;
        // Deactivating this object also stops its running wait coroutines. next runs after the
        // hide, so it can show the popup again for the following trial.
        this.gameObject.SetActive(false);
        transform.parent.gameObject.SetActive(false);
        next(answer, speed);
    }
}
