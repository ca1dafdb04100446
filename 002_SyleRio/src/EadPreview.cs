/*
 * Shows a read-only preview of an EAD on top of the TrainingPopup flow. Steps come from
 * DataManager's EADPreview items. The inherited step handling renders each item as a dual-task or
 * questionnaire page, with input validation always passing and saving turned off. Leaving,
 * skipping, or moving before the first step or past the last unloads the preview scene.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public class EadPreview : TrainingPopup
{
    [Header("Setup")]
    [SerializeField] private GameObject _loader;

    private void Start()
    {
        Init();

        SetStep(0);
    }

    protected override void ClickSkipButton()
    {
        base.ClickSkipButton();

        ReturnToDashboard();
    }

    protected override void SaveStepInfo(int step)
    {
        // Without question widgets there is nothing to record, so the base bookkeeping is skipped
        // as well.
        if (_questionWidgets == null || _questionWidgets.Count <= 0)
        {
            return;
        }

        base.SaveStepInfo(step);

        if (step >= 0 && step < _totalSteps)
        {
            for (int i = 0; i < _questionWidgets.Count; i++)
            {
                var answer = _questionWidgets[i].GetAnswer();

                // Only answers with text whose widget has an Instance key are stored, keyed by
                // that Instance in the step's answer map. A blank answer never overwrites an
                // earlier one.
                if (!string.IsNullOrWhiteSpace(answer) && !string.IsNullOrWhiteSpace(_questionWidgets[i].Instance))
                {
                    _stepAnswers[step][_questionWidgets[i].Instance] = answer;
                }
            }
        }
    }

    protected override bool IsEADInputValid()
    {
        // Always true, so a preview never blocks on unanswered questions.
        return true;
    }

    protected override void SetStep(int step)
    {
        base.SetStep(step);

        bool isSuccess = true;

        // A step before the first one leaves the preview, and the index is clamped back to 0.
        if (step < 0)
        {
            ReturnToDashboard();
            _currentStep = 0;
        }
        else if (step < _totalSteps)
        {
            // Render
            ResetItems();
            var currentEAD = GetStepEAD(step);
            _descriptionUI.text = currentEAD.Desc.GetCurrentLangText();

            // Only "DT" and "QA" items get a body. Any other type shows just the description and
            // the header title.
            if (currentEAD.Type == "DT")
            {
                RenderEADDualTask(currentEAD, true);
            }
            else if (currentEAD.Type == "QA")
            {
                RenderEADQuestionnaire(currentEAD);
            }

            RenderHeaderTitle(currentEAD);
        }
        else
        {
            ReturnToDashboard();
            isSuccess = false;
        }

        if (isSuccess)
        {
            LoadPostStep();
        }
    }

    protected override void SetupButtons(int step)
    {
        base.SetupButtons(step);

        // Skip is offered only when there is more than one step and the current step is not the
        // last.
        _skipButton.gameObject.SetActive(_totalSteps > 1 && step < _totalSteps - 1);

        // On the last or only step, the next button reads "End Preview" and its arrow is hidden.
        if (step >= (_totalSteps - 1) || _totalSteps == 1)
        {
            _nextPageButtonText.text = "End Preview";
            _nextPageArrowBtn.gameObject.SetActive(false);
        }
        else
        {
            _nextPageButtonText.text = "Next";
            _nextPageArrowBtn.gameObject.SetActive(true);
        }

        _buttonSpacing.SetActive(_skipButton.gameObject.activeInHierarchy);
    }

    protected override EADItem GetStepEAD(int step)
    {
        return _dataManager.EADPreview.Items[step];
    }

    protected override void RenderStepNavigator()
    {
        ClearStepNavigator();
        // The step count has to be set from the preview items before the base navigator is built
        // from it.
        _totalSteps = _dataManager.EADPreview.Items.Count;

        base.RenderStepNavigator();
    }

    public override void ReturnToDashboard()
    {
        _loader.SetActive(true);
        // Unloads the preview scene rather than loading a dashboard scene. The loader stays
        // visible while that runs.
        SceneManager.UnloadSceneAsync("Scenes/QuestionnairePreview");
    }

    /// <summary>
    /// Empty, so a preview never saves answers.
    /// </summary>
    protected override void SaveEAD()
    {
    }
}
