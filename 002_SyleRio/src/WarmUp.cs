/*
 * Popup for a warm-up exercise that collects a target count, duration and speed, passes them to
 * OnSubmit and then hides itself. The first ShowPopup finds the scene's ExerciseManager and
 * ExecuteProtocol and fills in defaults. The first Submit also sets up the chosen exercise from
 * the active session toggle, hides the instruction and left-hand panels, and narrows the popup.
 * Later openings only adjust parameters, with the speed field focused, and each submit dims the
 * settings icon through PrepareToShowPopup(false).
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class WarmUp : PopupManager
{
    /// <summary>
    /// Receives target and duration truncated to int, and speed as a float.
    /// </summary>
    public Action<int, int, float> OnSubmit { get; set; }

    [Header("Setup")]
    [SerializeField] GameObject _instructionsTop;
    [SerializeField] GameObject _instructionsBottom;
    [SerializeField] InputFieldNumber _inputTarget;
    [SerializeField] InputFieldNumber _inputDuration;
    [SerializeField] InputFieldNumber _inputSpeed;
    [SerializeField] ToggleGroup _toggleSessionsGroup;
    [SerializeField] GameObject _leftParameters;
    [SerializeField] GameObject _closeButton;
    /// <summary>
    /// Width applied after the first submit, once the left parameter panel is hidden.
    /// </summary>
    [SerializeField] float _warmupWidthParametersOnly = 542;

    [Header("Icon")]
    [SerializeField] Color _settingsInactive = new Color(0.34f, 0.86f, 0.4f, 0.35f);
    [SerializeField] Color _settingsActive = new Color(0.09f, 0.85f, 0.17f);

    protected ExerciseManager _exerciseManager;
    protected ExecuteProtocol _executeProtocol;
    /// <summary>
    /// True until the first Submit; it switches ShowPopup and Submit between full setup and
    /// adjust-only behaviour.
    /// </summary>
    bool _isFirstSetup = true;

    public override void ShowPopup()
    {
        if (_isFirstSetup)
        {
            _exerciseManager = FindObjectOfType<ExerciseManager>(true);
            _executeProtocol = FindObjectOfType<ExecuteProtocol>(true);
            // Defaults: target 2, duration 6, speed 1.
            _inputTarget.SetValue(2);
            _inputDuration.SetValue(6);
            _inputSpeed.SetValue(1);
        }

        base.ShowPopup();

        // Later openings put focus on the speed field.
        if(!_isFirstSetup)
        {
            _inputSpeed.Answer.Select();
        }
    }

    /// <summary>
    /// Cancelling ends the exercise as incomplete regardless of isResetFields.
    /// </summary>
    public override void CancelFlow(bool isResetFields = true)
    {
        _exerciseManager.ExitExerciseIncomplete();
    }

    public override void Submit()
    {
        if (_isFirstSetup)
        {
            _isFirstSetup = false;
            DisableEnterToSubmit = false;
            SetupExercise();
            _instructionsTop.SetActive(false);
            _instructionsBottom.SetActive(false);
            _leftParameters.SetActive(false);
            if (_closeButton != null)
            {
                _closeButton.SetActive(true);
            }
            if (CancelButton != null)
            {
                CancelButton.gameObject.SetActive(true);
            }
            // Only the width changes, to _warmupWidthParametersOnly; the height is kept.
            var rect = transform.GetComponent<RectTransform>();
            var currentSize = rect.sizeDelta;
            currentSize.x = _warmupWidthParametersOnly;
            rect.sizeDelta = currentSize;
        }

        SubmitButton.Select();
        // Values are truncated toward zero, so a target of 2.7 is sent as 2.
        OnSubmit?.Invoke((int)_inputTarget.GetValueDouble(), (int)_inputDuration.GetValueDouble(), (float)_inputSpeed.GetValueDouble());
        PrepareToShowPopup(false);
        HidePopup(false);
    }

    public void SetSettingsActive(bool value)
    {
        _exerciseManager.SettingsIcon.gameObject.SetActive(value);
    }

    public void PrepareToShowPopup(bool value)
    {
        _exerciseManager.SettingsIcon.color = value ? _settingsActive : _settingsInactive;
    }

    /// <summary>
    /// Target limits per session: Core, Dynamic and Optic Flow 1–4, Selective 2–3, Distribute 2–4.
    /// Only the first active toggle is checked, and val false changes nothing.
    /// </summary>
    public void OnSessionToggleChanged(bool val)
    {
        if (val)
        {
            foreach (Toggle toggle in _toggleSessionsGroup.ActiveToggles())
            {
                if (toggle.name == "Core" || toggle.name == "Dynamic" || toggle.name == "Optic Flow")
                {
                    _inputTarget.SetMin(1);
                    _inputTarget.SetMax(4);
                }
                else if (toggle.name == "Selective")
                {
                    _inputTarget.SetMin(2);
                    _inputTarget.SetMax(3);
                }
                else if (toggle.name == "Distribute")
                {
                    _inputTarget.SetMin(2);
                    _inputTarget.SetMax(4);
                }
                break;
            }
        }
    }

    protected virtual void SetupExercise()
    {
        string sessionName = "";
        foreach (Toggle toggle in _toggleSessionsGroup.ActiveToggles())
        {
            sessionName = toggle.name;
            break;
        }
        // Optic Flow reuses the core exercise with the optic flow flag set. The match against
        // Instance is case-insensitive, and when nothing matches, FirstOrDefault yields null.
        string searchName = sessionName == "Optic Flow" ? "core" : sessionName.ToLower();
        var exInfo = Singleton<DataManager>.Instance.OpenTrainingInfo.Data.DefaultExercises.FirstOrDefault(e => e.Instance.ToLower() == searchName);
        Singleton<DataManager>.Instance.SetUpcomingExercise(exInfo);
        Singleton<DataManager>.Instance.CurrentSelectedData.bOpticFlow = sessionName == "Optic Flow";
        // The optic flow speed is set to 1 here, independent of the speed input.
        Singleton<DataManager>.Instance.CurrentSelectedData.fOpticFlowSpeed = 1;
    }

}
