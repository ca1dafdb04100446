/*
 * Shows the current guided program phase before a dual-task session and lets the user start it, go
 * back to the dashboard, or swap the exercise for this time or always. Start decides the path:
 * when the phase type is not "dual_task", it goes straight to the training scene without
 * rendering. Swapping asks DataEditManager for an alternative phase. It then updates the cached
 * next-session info, the last program's phase list and, for an always-removal, the user's
 * dual-task exclusions, before rendering the new phase or starting training.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class PreAdvancedTrainingPopup : MonoBehaviour
{
    [Header("Setup"), SerializeField]
    private CanvasGroup _canvasGroupContent;

    [SerializeField]
    private GameObject _removeExercisePanel;

    [SerializeField]
    private GameObject _submitLoader;

    [SerializeField]
    private PopupConfirm _popupConfirm;

    [Header("Content"), SerializeField]
    private TMP_Text _phaseTitle;

    [SerializeField]
    private TMP_Text _phaseDescription;

    [Header("Buttons"), SerializeField]
    private Button _closeButton;

    [SerializeField]
    private Button _startButton;

    [SerializeField]
    private Button _showRemoveExercisePanelButton;

    [SerializeField]
    private Button _hideRemoveExercisePanelButton;

    [SerializeField]
    private Button _removeThisTimeButton;

    [SerializeField]
    private Button _removeAlwaysButton;

    /// <summary>
    /// Taken in Awake from this GameObject; Render depends on it being present.
    /// </summary>
    private PopupScrollScaler _popupScrollScaler;

    /// <summary>
    /// Phase ids removed for this time only. The list keeps growing while the popup lives, so each
    /// request sends every phase skipped so far.
    /// </summary>
    private List<string> _removedExercises = new List<string>();
    private void Awake()
    {
        _popupScrollScaler = GetComponent<PopupScrollScaler>();
    }
    private void Start()
    {
        if (Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.GuidedProgramPhaseType == "dual_task")
        {
            _closeButton.onClick.AddListener(ReturnToDashboard);
            _startButton.onClick.AddListener(StartTraining);
            _showRemoveExercisePanelButton.onClick.AddListener(delegate
            {
                ToggleRemoveExercisePanel(!_removeExercisePanel.activeSelf);
            });
            _hideRemoveExercisePanelButton.onClick.AddListener(delegate
            {
                ToggleRemoveExercisePanel(isShow: false);
            });
            _removeThisTimeButton.onClick.AddListener(delegate
            {
                RemoveExercise(isAlways: false);
            });
            _removeAlwaysButton.onClick.AddListener(delegate
            {
                RemoveExercise(isAlways: true);
            });
            Render();
        }
        else
        {
            StartTraining();
        }
    }
    private void Render()
    {
        _phaseTitle.text = Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.sNTPPhTitle;
        _phaseDescription.text = Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.sNTPPhDesc;
        _popupScrollScaler.RefreshPopupScrollSize(useMaxHeight: true);
    }
    public void ReturnToDashboard()
    {
        // Listeners are cleared before adding, so opening the confirm more than once leaves a
        // single continue handler.
        _popupConfirm.ShowPopup("Are you sure you want to return to the dashboard?", WarningColor.Yellow, "YES", "No");
        _popupConfirm.OnContinue.RemoveAllListeners();
        _popupConfirm.OnContinue.AddListener(delegate
        {
            // Time scale is restored to 1 before leaving. The target scene follows the dashboard
            // the user came from.
            Time.timeScale = 1f;
            if (Singleton<DataManager>.Instance.PreviousDashPage == DashboardPage.Organization)
            {
                SceneManager.LoadScene("OrganizationDashBoardScene");
            }
            else
            {
                SceneManager.LoadScene("EndUserDashBoardScene");
            }
        });
    }
    private void StartTraining()
    {
        Singleton<DataManager>.Instance.TrainingSceneType = TrainingSceneType.Training;
        SceneManager.LoadScene("Scenes/TrainingScene");
    }
    private void ToggleRemoveExercisePanel(bool isShow)
    {
        _removeExercisePanel.SetActive(isShow);
        _startButton.gameObject.SetActive(!isShow);
        _showRemoveExercisePanelButton.GetComponentInChildren<TMP_Text>().text = (isShow ? "Return" : "Change Exercise");
    }
    /// <summary>
    /// Shows the loader and blocks input on the content until the request's callback. An
    /// always-removal passes the current phase id separately and does not add it to
    /// _removedExercises.
    /// </summary>
    private void RemoveExercise(bool isAlways)
    {
        _submitLoader.SetActive(true);
        _canvasGroupContent.blocksRaycasts = false;
        string alwaysRemovePhaseId = "";
        if (isAlways)
        {
            alwaysRemovePhaseId = Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.sCurrentNTPPh;
        }
        else
        {
            _removedExercises.Add(Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.sCurrentNTPPh);
        }
        // The coroutine runs on the DataManager singleton rather than on this component.
        Singleton<DataManager>.Instance.RunCoroutine(Singleton<DataEditManager>.Instance.SetAlternativeTrainingPhase(_removedExercises, alwaysRemovePhaseId, delegate (bool isSuccess, NextSessionInfo nextSessionInfo)
        {
            _submitLoader.SetActive(false);
            _canvasGroupContent.blocksRaycasts = true;
            if (isSuccess)
            {
                ToggleRemoveExercisePanel(isShow: false);
                // The old phase title is read before NextSessionInfo is replaced, so the exclusion
                // entry records the removed phase rather than its replacement.
                string sNTPPhaseToRemove = Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.sNTPPhTitle;
                Singleton<DataManager>.Instance.NextSessionInfo = nextSessionInfo;
                // The new phase is appended to the last program with no sessions completed.
                Program program = Singleton<DataManager>.Instance.UserProgramInfo.Data.Programs.LastOrDefault();
                if (program.Phases == null)
                {
                    program.Phases = new List<Phase>();
                }
                program.Phases.Add(new Phase
                {
                    iSessionsComplete = 0,
                    iSessionsTotal = Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.iCurrentNTPPhNumSessions,
                    iSequence = Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.iCurrentNTPPh,
                    sTitle = Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.sNTPPhTitle,
                    sLDesc = Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.sNTPPhDesc
                });
                if (!string.IsNullOrWhiteSpace(alwaysRemovePhaseId))
                {
                    if (Singleton<DataManager>.Instance.AllUserInfo.Data.AdvancedTrainingPreference.DualTask.Exclude == null)
                    {
                        Singleton<DataManager>.Instance.AllUserInfo.Data.AdvancedTrainingPreference.DualTask.Exclude = new List<AdvancedTrainingExcludedItem>();
                    }
                    Singleton<DataManager>.Instance.AllUserInfo.Data.AdvancedTrainingPreference.DualTask.Exclude.Add(new AdvancedTrainingExcludedItem
                    {
                        Instance = alwaysRemovePhaseId,
                        sTitle = sNTPPhaseToRemove
                    });
                }
                // If the replacement is still a dual-task phase, the popup re-renders for another
                // choice; otherwise training starts directly.
                if (Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.GuidedProgramPhaseType == "dual_task")
                {
                    Render();
                }
                else
                {
                    StartTraining();
                }
            }
            else
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8f);
            }
        }));
    }
}
