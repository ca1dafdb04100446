// Stands in for the project's missing TrainingPopup, the base of PreTraining, PostTraining and EadPreview, rebuilt from them.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// A stepped training popup: one page per step with a step navigator, next, previous and skip
/// buttons, and questionnaire (EAD) pages whose answers are kept per step. Subclasses decide what
/// each step shows and what happens past the last one.
/// </summary>
public abstract class TrainingPopup : MonoBehaviour
{
    [Header("Training Popup")]
    [SerializeField] protected RecordedDataManager _recordedDataManager;
    [SerializeField] protected CanvasGroup _canvasGroupTitle;
    [SerializeField] protected CanvasGroup _canvasGroupContent;
    [SerializeField] protected TMP_Text _headerText;
    [SerializeField] protected TMP_Text _descriptionUI;
    [SerializeField] protected Transform _eadQuestionContainer;
    [SerializeField] protected GameObject _eadSectionPrefab;
    [SerializeField] protected Transform _stepNavigator;
    [SerializeField] protected GameObject _stepCirclePrefab;

    [Header("Buttons")]
    [SerializeField] protected Button _nextPageButton;
    [SerializeField] protected HoverStyling _nextPageButtonStyling;
    [SerializeField] protected TMP_Text _nextPageButtonText;
    [SerializeField] protected Button _nextPageArrowBtn;
    [SerializeField] protected Button _previousPageArrowBtn;
    [SerializeField] protected Button _skipButton;
    [SerializeField] protected TMP_Text _skipButtonText;
    [SerializeField] protected GameObject _buttonSpacing;

    protected DataManager _dataManager;
    protected int _currentStep;
    protected int _totalSteps;
    /// <summary>
    /// Answers by step, then by question instance.
    /// </summary>
    protected Dictionary<int, Dictionary<string, string>> _stepAnswers;
    protected List<EADQuestionWidget> _questionWidgets;

    private List<StepCircle> _stepCircles = new List<StepCircle>();

    protected virtual void Init()
    {
        _dataManager = Singleton<DataManager>.Instance;
        _currentStep = 0;
        _stepAnswers = new Dictionary<int, Dictionary<string, string>>();
        _questionWidgets = new List<EADQuestionWidget>();

        _nextPageButton.onClick.AddListener(ClickNextPage);
        _nextPageArrowBtn.onClick.AddListener(ClickNextPage);
        _previousPageArrowBtn.onClick.AddListener(ClickPreviousPage);
        _skipButton.onClick.AddListener(ClickSkipButton);

        RenderStepNavigator();
    }

    private void ClickNextPage()
    {
        // Invalid answers keep the user on the page; each widget shows its own error.
        if (!IsEADInputValid())
        {
            return;
        }

        SetStep(_currentStep + 1);
    }

    private void ClickPreviousPage()
    {
        SetStep(_currentStep - 1);
    }

    /// <summary>
    /// Keeps the answers of the page being left; subclasses then render the new step.
    /// </summary>
    protected virtual void SetStep(int step)
    {
        SaveStepInfo(_currentStep);
        _currentStep = step;
    }

    protected virtual void ClickSkipButton()
    {
        SaveStepInfo(_currentStep);
    }

    /// <summary>
    /// The first later step whose mandatory questions are not all answered, or -1.
    /// </summary>
    protected virtual int GetNextMandatoryStep()
    {
        return -1;
    }

    /// <summary>
    /// Makes sure the step has an answer table; subclasses fill it from the page's widgets.
    /// </summary>
    protected virtual void SaveStepInfo(int step)
    {
        if (!_stepAnswers.ContainsKey(step))
        {
            _stepAnswers[step] = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Every widget is checked, so all errors show at once. An optional question left blank is
    /// valid.
    /// </summary>
    protected virtual bool IsEADInputValid()
    {
        bool isValid = true;
        foreach (EADQuestionWidget widget in _questionWidgets)
        {
            if (widget.IsOptional && string.IsNullOrWhiteSpace(widget.GetAnswer()))
            {
                continue;
            }

            if (!widget.IsInputValid())
            {
                isValid = false;
            }
        }

        return isValid;
    }

    protected virtual void SetupButtons(int step)
    {
        _previousPageArrowBtn.gameObject.SetActive(step > 0);
    }

    protected abstract EADItem GetStepEAD(int step);

    /// <summary>
    /// One display-only circle per step; answer tables exist for every step, so mandatory checks
    /// can count answers on pages not yet visited.
    /// </summary>
    protected virtual void RenderStepNavigator()
    {
        for (int i = 0; i < _totalSteps; i++)
        {
            if (!_stepAnswers.ContainsKey(i))
            {
                _stepAnswers[i] = new Dictionary<string, string>();
            }
        }

        _stepCircles = new List<StepCircle>();
        // A single page needs no navigator.
        if (_totalSteps < 2)
        {
            return;
        }

        for (int i = 0; i < _totalSteps; i++)
        {
            StepCircle stepCircle = Instantiate(_stepCirclePrefab, _stepNavigator).GetComponent<StepCircle>();
            stepCircle.Init(i);
            _stepCircles.Add(stepCircle);
        }
    }

    protected void ClearStepNavigator()
    {
        _stepNavigator.ClearAllChildren();
        _stepCircles = new List<StepCircle>();
    }

    /// <summary>
    /// Called once a step's page is built: the buttons and navigator follow the step and the page
    /// shows.
    /// </summary>
    protected void LoadPostStep()
    {
        SetupButtons(_currentStep);

        for (int i = 0; i < _stepCircles.Count; i++)
        {
            _stepCircles[i].SetActive(i == _currentStep);
        }

        _canvasGroupTitle.alpha = 1f;
        _canvasGroupContent.alpha = 1f;
    }

    protected void ResetItems()
    {
        _eadQuestionContainer.ClearAllChildren();
        _questionWidgets = new List<EADQuestionWidget>();
    }

    protected void RenderHeaderTitle(EADItem item)
    {
        _headerText.text = item.Title.GetCurrentLangText();
    }

    protected void RenderEADQuestionnaire(EADItem item)
    {
        RenderEADSections(item, false);
    }

    /// <summary>
    /// A dual-task item is rendered like a questionnaire; with hideQuestions only the answers show.
    /// </summary>
    protected void RenderEADDualTask(EADItem item, bool hideQuestions)
    {
        RenderEADSections(item, hideQuestions);
    }

    /// <summary>
    /// One section per sub-item; answers already given on this step are filled back in.
    /// </summary>
    private void RenderEADSections(EADItem item, bool hideQuestions)
    {
        _stepAnswers.TryGetValue(_currentStep, out Dictionary<string, string> answers);

        foreach (EADSubItem subItem in item.Items)
        {
            EADSection section = Instantiate(_eadSectionPrefab, _eadQuestionContainer).GetComponent<EADSection>();
            section.Init(subItem, subItem.Items.Any(q => !q.IsOptional), hideQuestions);

            foreach (EADQuestionWidget widget in section.QuestionWidgets)
            {
                if (answers != null)
                {
                    widget.AutocompleteAnswer(answers);
                }
                _questionWidgets.Add(widget);
            }
        }
    }

    protected bool HasMandatoryQuestions(EADItem item)
    {
        return item.Items.Any(subItem => subItem.Items.Any(q => q.AnswerTemplateKey != null && !q.IsOptional));
    }

    /// <summary>
    /// Counts the questions that get a widget, those with an answer template.
    /// </summary>
    protected int GetEADItemQuestionCount(EADItem item)
    {
        return item.Items.Sum(subItem => subItem.Items.Count(q => q.AnswerTemplateKey != null));
    }

    /// <summary>
    /// The stored answers of the given items, reading item pages from step seqStart on. Dual-task
    /// items have no page of their own and are skipped.
    /// </summary>
    protected List<EADAnswer> GetFormattedEADAnswers(EADItem[] items, int seqStart)
    {
        List<EADAnswer> answers = new List<EADAnswer>();
        int step = seqStart;
        foreach (EADItem item in items)
        {
            if (item.Type == "DT")
            {
                continue;
            }

            if (_stepAnswers.TryGetValue(step, out Dictionary<string, string> stepAnswers))
            {
                foreach (KeyValuePair<string, string> answer in stepAnswers)
                {
                    answers.Add(new EADAnswer { Instance = answer.Key, Answer = answer.Value });
                }
            }
            step++;
        }

        return answers;
    }

    protected void ClosePopup()
    {
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Leaves training for the dashboard the user came from, as the exercise's quit does.
    /// </summary>
    public virtual void ReturnToDashboard()
    {
        Singleton<PointerCursor>.Instance.SetCursorForScene("Dashboard");
        if (_dataManager.PreviousDashPage == DashboardPage.Organization)
        {
            _dataManager.LoadSceneAsync("OrganizationDashBoardScene", activeScene =>
            {
                _dataManager.RunCoroutine(_dataManager.FetchUserData(false, () =>
                {
                    Time.timeScale = 1f;
                    activeScene.Invoke();
                }, _dataManager.ImpersonatingUser));
            });
        }
        else
        {
            Time.timeScale = 1f;
            SceneManager.LoadScene("EndUserDashBoardScene");
        }
    }

    protected virtual void SaveEAD()
    {
    }
}
