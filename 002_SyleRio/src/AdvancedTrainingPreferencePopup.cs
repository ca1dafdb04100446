/*
 * Runs a paged popup where the user chooses the advanced training preferences and submits them.
 * Start wires the buttons and gives each step circle its index and the SetStep callback. Every
 * page change goes through SetStep, which moves the active circle, toggles the arrows and pages,
 * and then fades the content back in. Fades share one coroutine slot, so a new fade stops the
 * running one. Submit sends the two "off" toggles to the server, stores the result in DataManager
 * and loads the training scene in a mode that depends on the dual-task choice.
 */
using System;
using System.Collections;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class AdvancedTrainingPreferencePopup : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private CanvasGroup _canvasGroupContent;
    [SerializeField] private GameObject _submitLoader;
    [SerializeField] private PopupConfirm _popupConfirm;

    [Header("Step Navigation")]
    [SerializeField] private GameObject _page1;
    [SerializeField] private GameObject _page2;
    [SerializeField] private StepCircle[] _stepCircles;

    [Header("Buttons")]
    [SerializeField] private Button _closeButton;
    [SerializeField] private Button _previousPageArrowBtn;
    [SerializeField] private Button _nextPageArrowBtn;
    [SerializeField] private Button _submitButton;

    [Header("Toggles")]
    [SerializeField] private ToggleHoverStyling VariedOn;
    [SerializeField] private ToggleHoverStyling VariedOff;
    [SerializeField] private ToggleHoverStyling DualTaskOn;
    [SerializeField] private ToggleHoverStyling DualTaskOff;

    private PopupScrollScaler _popupScrollScaler;

    /// <summary>
    /// Index of the shown page. It starts at 0 after Start and indexes both _stepCircles and the
    /// two page objects.
    /// </summary>
    private int _currentStep;
    /// <summary>
    /// Set from the number of step circles, not from the number of page objects.
    /// </summary>
    private int _totalSteps;

    [SerializeField] private float _fadeDuration = 0.1f;
    /// <summary>
    /// The fade currently driving _canvasGroupContent.alpha, kept so FadeContent can stop it before
    /// starting another.
    /// </summary>
    private Coroutine _fadeCoroutine;

    private void Awake()
    {
        _popupScrollScaler = GetComponent<PopupScrollScaler>();
    }

    private void Start()
    {
        _closeButton.onClick.AddListener(ReturnToDashboard);
        _previousPageArrowBtn.onClick.AddListener(ClickBackButton);
        _nextPageArrowBtn.onClick.AddListener(ClickNextButton);
        _submitButton.onClick.AddListener(Submit);

        // The step count must be read before SetupStepNavigator and SetStep(0), because the arrow
        // visibility in SetStep depends on it.
        _totalSteps = _stepCircles.Length;

        SetupStepNavigator();
        SetStep(0);
    }

    private void ClickBackButton()
    {
        if (_currentStep <= 0)
        {
            SetStep(_currentStep - 1);
        }
        else
        {
            // Away from the first step, the page is changed only after the content has faded out.
            StartCoroutine(FadeOutStep(() =>
            {
                SetStep(_currentStep - 1);
            }));
        }
    }

    private void ClickNextButton()
    {
        if (_currentStep >= _totalSteps - 1)
        {
            SetStep(_currentStep + 1);
        }
        else
        {
            StartCoroutine(FadeOutStep(() =>
            {
                SetStep(_currentStep + 1);
            }));
        }
    }

    private void FadeInStep()
    {
        FadeContent(true);
    }

    /// <summary>
    /// Fades the content out, waits _fadeDuration in real time and then runs the callback. It
    /// records the step at the start and drops the callback if the step changed during the wait,
    /// for example because a step circle was clicked. This keeps a late arrow click from moving one
    /// page past the clicked one.
    /// </summary>
    private IEnumerator FadeOutStep(Action callback)
    {
        var startingStep = _currentStep;

        FadeContent(false);

        // Real-time waiting keeps the delay working even when Time.timeScale is 0.
        yield return new WaitForSecondsRealtime(_fadeDuration);

        if (startingStep == _currentStep)
        {
            callback();
        }
    }

    /// <summary>
    /// Can be reached from the arrows or from any step circle, because each circle was given this
    /// method in SetupStepNavigator.
    /// </summary>
    private void SetStep(int step)
    {
        // Circle
        if (_stepCircles.Length > 0 && step < _stepCircles.Length)
        {
            // _currentStep still holds the previous step here, so it must be read before the
            // assignment below.
            var oldStepCircle = _currentStep;
            _stepCircles[oldStepCircle].SetActive(false, _fadeDuration);
            _stepCircles[step].SetActive(true, _fadeDuration);
        }

        // Update page
        _currentStep = step;

        // The back arrow shows from the second step on. The next arrow shows on every step but the
        // last. With 2 steps, step 0 shows only next and step 1 shows only back.
        _previousPageArrowBtn.gameObject.SetActive(_currentStep > 0 && _totalSteps > 1);
        _nextPageArrowBtn.gameObject.SetActive(_currentStep < (_totalSteps - 1));

        // Only two page objects exist, so steps beyond 1 would show neither page.
        _page1.SetActive(_currentStep == 0);
        _page2.SetActive(_currentStep == 1);

        LoadPostStep();
    }

    /// <summary>
    /// Runs after every step change. The new page changes the content height, so the scroll size is
    /// recomputed, and hover cursor events are re-attached to the newly active children before the
    /// fade-in.
    /// </summary>
    private void LoadPostStep()
    {
        _popupScrollScaler.RefreshPopupScrollSize();
        PointerCursor.Instance.AssignHoverEventsToChildren(transform);

        FadeInStep();
    }

    private void SetupStepNavigator()
    {
        for (int i = 0; i < _stepCircles.Length; i++)
        {
            _stepCircles[i].Init(i, SetStep);
        }

        // Marks the first circle active before SetStep(0) runs. SetStep then deactivates
        // _currentStep (0) and reactivates step 0.
        _stepCircles[0].SetActive(true, _fadeDuration);
    }

    public void ReturnToDashboard()
    {
        _popupConfirm.ShowPopup("Are you sure you want to return to the dashboard?", WarningColor.Yellow, "YES", "No", false, true);
        // Clearing the old listeners first keeps repeated close clicks from stacking several scene
        // loads on one confirm.
        _popupConfirm.OnContinue.RemoveAllListeners();
        _popupConfirm.OnContinue.AddListener(() =>
        {
            // Reset
            Time.timeScale = 1;

            // Redirect
            if (DataManager.Instance.PreviousDashPage == DashboardPage.Organization)
            {
                SceneManager.LoadScene("OrganizationDashBoardScene");
            }
            else
            {
                SceneManager.LoadScene("EndUserDashBoardScene");
            }
        });
    }

    /// <summary>
    /// Stopping the previous fade first means only one coroutine writes the alpha. A fade-in that
    /// starts mid fade-out continues from the current alpha instead of fighting it.
    /// </summary>
    private void FadeContent(bool isFadeIn)
    {
        if (_fadeCoroutine != null)
        {
            StopCoroutine(_fadeCoroutine);
        }

        _fadeCoroutine = StartCoroutine(FadeContentCoroutine(isFadeIn));
    }

    private IEnumerator FadeContentCoroutine(bool isFadeIn)
    {
        // Waits one frame before reading the alpha, so the newly activated page has a frame to lay
        // out first.
        yield return null;

        var currentValue = _canvasGroupContent.alpha;
        var targetValue = isFadeIn ? 1 : 0;

        var elapsedTime = 0f;

        while (elapsedTime < _fadeDuration)
        {
            elapsedTime += Time.unscaledDeltaTime;

            // Lerps from the alpha captured at the start. For example, with a duration of 0.1 and
            // a fade from 1 to 0, after 0.05 seconds of unscaled time the alpha is 0.5. Unscaled
            // time keeps the fade moving even when Time.timeScale is 0.
            _canvasGroupContent.alpha = Mathf.Lerp(currentValue, targetValue, elapsedTime / _fadeDuration);

            yield return null;
        }

        // Snaps to the exact target, because the last loop step can stop short of or step past the
        // duration.
        _canvasGroupContent.alpha = targetValue;
    }

    private void Submit()
    {
        // Check if both toggles are off
        if ((!VariedOn.isOn && !VariedOff.isOn) || (!DualTaskOn.isOn && !DualTaskOff.isOn))
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please select your preferences.");
            return;
        }

        _submitLoader.SetActive(true);
        // The button stays disabled while the request runs, so the preference is not sent twice.
        _submitButton.interactable = false;

        // Only the two Off toggles are sent, as "disabled" flags. The On toggles serve only the
        // check above.
        DataManager.Instance.RunCoroutine(DataEditManager.Instance.SetAdvancedTrainingPreference(VariedOff.isOn, DualTaskOff.isOn, null, (bool isSuccess) =>
        {
            if (isSuccess)
            {
                // Store Preferences in DataManager
                var newPref = new AdvancedTrainingPreference();
                newPref.Varied = new AdvancedTrainingPreferenceData() { IsDisable = VariedOff.isOn };
                newPref.DualTask = new AdvancedTrainingPreferenceData() { IsDisable = DualTaskOff.isOn };

                DataManager.Instance.AllUserInfo.Data.AdvancedTrainingPreference = newPref;
                // The same values are stored locally, so the rest of the app sees them without
                // fetching the user again.
                DataManager.Instance.AllUserInfo.Data.HasAdvancedTrainingPreference = true;

                // When dual task is turned off, a second request switches the user to an
                // alternative training phase before the training scene opens. Otherwise the scene
                // opens directly in PreAdvancedTraining mode.
                if (DualTaskOff.isOn)
                {
                    DataManager.Instance.RunCoroutine(DataEditManager.Instance.SetAlternativeTrainingPhase(null, "", (bool b, NextSessionInfo nextSessionInfo) =>
                    {
                        if (!b || nextSessionInfo == null)
                        {
                            NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
                            _submitLoader.SetActive(false);
                            _submitButton.interactable = true;
                            return;
                        }

                        // Set NextSessionInfo
                        DataManager.Instance.NextSessionInfo = nextSessionInfo;

                        // Store started next training phase in start of phase
                        var lastProgram = DataManager.Instance.UserProgramInfo.Data.Programs.LastOrDefault();
                        // A program may come back without a phase list, so one is created before
                        // the new phase is appended.
                        if (lastProgram.Phases == null)
                        {
                            lastProgram.Phases = new System.Collections.Generic.List<Phase>();
                        }

                        // Appends the phase just started, taking its count, sequence, title and
                        // description from the new session info and starting it with 0 completed
                        // sessions.
                        lastProgram.Phases.Add(new Phase()
                        {
                            iSessionsComplete = 0,
                            iSessionsTotal = DataManager.Instance.NextSessionInfo.Data.CurrentProgramInfo.iCurrentNTPPhNumSessions,
                            iSequence = DataManager.Instance.NextSessionInfo.Data.CurrentProgramInfo.iCurrentNTPPh,
                            sTitle = DataManager.Instance.NextSessionInfo.Data.CurrentProgramInfo.sNTPPhTitle,
                            sLDesc = DataManager.Instance.NextSessionInfo.Data.CurrentProgramInfo.sNTPPhDesc
                        });

                        _submitLoader.SetActive(false);

                        // Redirect to Training
                        DataManager.Instance.TrainingSceneType = TrainingSceneType.Training;
                        SceneManager.LoadScene("Scenes/TrainingScene");
                    }));
                }
                else
                {
                    _submitLoader.SetActive(false);

                    // Redirect to Advanced Training
                    DataManager.Instance.TrainingSceneType = TrainingSceneType.PreAdvancedTraining;
                    SceneManager.LoadScene("Scenes/TrainingScene");
                }
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.");
                _submitButton.interactable = true;
            }
        }));
    }
}
