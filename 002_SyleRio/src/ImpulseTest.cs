/*
 * Runs a go/no-go reaction exercise layered on DualTaskTest: each trial flashes a circle a fixed
 * number of times at even intervals, in a go color or a no-go color. A key press or the voice
 * command "go" answers the current flash through EvaluateAnswer, which records one
 * ImpulseTrialData entry and plays feedback audio. A flash left unanswered is recorded when the
 * next flash starts or the trial ends, counting as a success only for no-go flashes. EndTrial
 * closes each trial into _allTrialData, and GetSessionResult stops the microphone and aggregates
 * every trial into cached session averages and totals.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class ImpulseTest : DualTaskTest
{
    [Header("Setup")]

    [SerializeField] private ExerciseManager _exerciseManager = null;
    [SerializeField] private Image _circle = null;
    [SerializeField] private Color _colorGo = Color.white;
    [SerializeField] private Color _colorNoGo = Color.black;

    [Header("Audio")]

    [SerializeField] private AudioClip _audioLocked = null;
    [SerializeField] private AudioClip _audioSuccess = null;

    private ImpulseResultsTrialData _currentTrialData = null;
    /// <summary>
    /// Number of flashes per trial, set by Setup and reused for the session totals.
    /// </summary>
    private int _exposuresPerTrial = 0;
    private string _exposuresRate = "";

    private List<ImpulseResultsTrialData> _allTrialData = new();
    /// <summary>
    /// Color choice of every flash shown so far, across all trials; true means the no-go color.
    /// </summary>
    private List<bool> _trialsImpulseValues = new();
    /// <summary>
    /// Color choice of the most recent flash; decides what an answer or a missed answer scores.
    /// </summary>
    private bool _isShowingAltColor = false;

    private WaitForSeconds _exposuresDelay = null;

    private ImpulseResultsSessionData _sessionData = null;

    private Coroutine _blinkCoroutine = null;

    public override void Unload()
    {
        // Makes repeated Unload calls do nothing once the object is inactive.
        if (gameObject.activeSelf == false)
        {
            return;
        }

        base.Unload();

        if (_blinkCoroutine != null)
        {
            StopCoroutine(_blinkCoroutine);
        }

        _circle.transform.parent.gameObject.SetActive(false);
    }

    protected override void Update()
    {
        // Autoplay mode ignores both keyboard and the base voice-overtime logic.
        if (_executeProtocol.IsAutoplay)
        {
            return;
        }

        base.Update();

        // Also evaluate answer if a keyboard key has been pressed

        if (Input.anyKeyDown)
        {
            // Any key counts as a "go" response, whichever key it is.
            EvaluateAnswer("keyboard");
        }
    }

    /// <summary>
    /// Starts a fresh trial record, then the base Setup computes the active duration and launches
    /// StartTrial.
    /// </summary>
    public void Setup(int exposures, string rate, float trialDuration)
    {
        _currentTrialData = new ImpulseResultsTrialData();

        _exposuresPerTrial = exposures;
        _exposuresRate = rate;

        Setup(trialDuration);
    }

    protected override IEnumerator StartTrial()
    {
        // Runs the base start delay to completion before any flashes are scheduled.
        yield return base.StartTrial();

        if (_executeProtocol.IsAutoplay)
        {
            // In autoplay, flashes come from Autoplay on its own interval rather than from this
            // schedule.
            yield break;
        }

        if (_exposuresDelay == null)
        {
            // Spaces flashes evenly so one interval also remains after the last; 8 s of active
            // time and 3 flashes give a flash every 2 s, at 2, 4 and 6 s. Built on the first trial
            // only and reused afterward.
            _exposuresDelay = new WaitForSeconds(_trialDuration / (_exposuresPerTrial + 1.0f));
        }

        for (int i = 0; i < _exposuresPerTrial; i++)
        {
            yield return _exposuresDelay;

            _blinkCoroutine = StartCoroutine(OnBlinkStarts(IsShowAltColor()));
        }
    }

    public override void EndTrial()
    {
        base.EndTrial();

        // A still-pending flash was never answered; it is logged as a success if it was no-go and
        // a miss if it was go.
        if (_prevResponseTimer > 0.0f)
        {
            _currentTrialData.Data.Add(new ImpulseTrialData()
            {
                fResponseTime = 0.0f,
                fInputDelay = 0.0f,
                sInputType = "",
                bIsExpectInput = _isShowingAltColor == false,
                bIsSuccess = _isShowingAltColor == true
            });
        }

        _prevResponseTimer = 0.0f;

        // Closes the current trial's record and stores it before the response-time text is
        // computed from it.
        _allTrialData.Add(GenerateTrialData());

        // Show trial response time

        var t = GetPreviousTrialAvgResponseTime();

        // The label is blank when the trial had no timed successful answers.
        _exerciseManager.ResponseTimeText.text = t > 0.0f ? $"Response Time: {t.ToDecimalFormat(1, 0, true)} sec." : "";
    }

    /// <summary>
    /// Averages only answered go flashes, since unanswered entries carry a zero response time.
    /// </summary>
    private float GetPreviousTrialAvgResponseTime()
    {
        var responseTimeList = new List<float>();

        foreach (var trial in _currentTrialData.Data)
        {
            if (trial.bIsSuccess && trial.fResponseTime > 0.0f)
            {
                responseTimeList.Add(trial.fResponseTime);
            }
        }

        return responseTimeList.GetMean();
    }

    private ImpulseResultsTrialData GenerateTrialData()
    {
        _currentTrialData.iTotalExposures = _exposuresPerTrial;
        // A trial succeeds only if every logged flash succeeded; with no entries All returns true.
        _currentTrialData.bIsSuccess = _currentTrialData.Data.All(d => d.bIsSuccess == true);
        _currentTrialData.iTotalAnswered = _currentTrialData.Data.Count(d => d.bIsSuccess);

        return _currentTrialData;
    }

    public ImpulseResultsTrialData GetTrialResult()
    {
        return _currentTrialData;
    }

    /// <summary>
    /// Returns the cached result unless forced; computing it also stops the microphone.
    /// </summary>
    public ImpulseResultsSessionData GetSessionResult(bool isForceCompute = false)
    {
        // If session data exist, return it
        if (_sessionData != null && isForceCompute == false)
        {
            return _sessionData;
        }

        // End recording...

        if (Microphone.devices.Length > _micDeviceIndex)
        {
            Microphone.End(Microphone.devices[_micDeviceIndex]);
        }

        _sessionData = new ImpulseResultsSessionData();

        var responseTimeList = new List<float>();
        var inputDelayList = new List<float>();

        int totalAnswered = 0;

        foreach (var trialData in _allTrialData)
        {
            totalAnswered += trialData.iTotalAnswered;

            foreach (var data in trialData.Data)
            {
                // Get all valid input delays from all trials...

                if (data.fInputDelay > 0.0f)
                {
                    inputDelayList.Add(data.fInputDelay);
                }

                // Get all successful trials' response times...

                if (data.bIsSuccess)
                {
                    responseTimeList.Add(data.fResponseTime);
                }
            }
        }

        _sessionData.fAverageResponseTime = responseTimeList.GetMean();
        _sessionData.fAverageInputDelay = inputDelayList.GetMean();
        _sessionData.iExposuresPerTrials = _exposuresPerTrial;
        _sessionData.sExposuresRate = _exposuresRate;
        // Assumes every trial used the current flashes-per-trial value.
        _sessionData.iTotalExposures = _allTrialData.Count * _exposuresPerTrial;
        _sessionData.iTotalAnswered = totalAnswered;

        return _sessionData;
    }

    /// <summary>
    /// After three flashes in a row of the same kind, forces the other kind; otherwise picks go or
    /// no-go with equal chance, since Range(0, 2) returns 0 or 1.
    /// </summary>
    private bool IsShowAltColor()
    {
        int count = _trialsImpulseValues.Count();

        if (count >= 3 && _trialsImpulseValues[count - 1] == _trialsImpulseValues[count - 2]
            && _trialsImpulseValues[count - 2] == _trialsImpulseValues[count - 3])
        {
            return !_trialsImpulseValues[count - 1];
        }

        return UnityEngine.Random.Range(0, 2) == 1;
    }

    private IEnumerator OnBlinkStarts(bool isShowAltColor)
    {
        // Logs the previous flash as unanswered before it is replaced, using its stored color.
        if (_prevResponseTimer > 0.0f)
        {
            _currentTrialData.Data.Add(new ImpulseTrialData()
            {
                fResponseTime = 0.0f,
                fInputDelay = 0.0f,
                sInputType = "",
                bIsExpectInput = _isShowingAltColor == false,
                bIsSuccess = _isShowingAltColor == true
            });
        }

        _trialsImpulseValues.Add(isShowAltColor);
        _isShowingAltColor = isShowAltColor;

        // Marks this flash as pending so EvaluateAnswer accepts one answer for it.
        _prevResponseTimer = Time.time;
        _circle.color = isShowAltColor ? _colorNoGo : _colorGo;

        _circle.transform.parent.gameObject.SetActive(true);

        // The circle is visible for 0.3 s, but answers stay accepted until the next flash or the
        // end of the trial.
        yield return new WaitForSeconds(0.3f);

        _circle.transform.parent.gameObject.SetActive(false);
    }

    private void EvaluateAnswer(string type)
    {
        // Requires a running trial and a pending flash, so extra presses for the same flash are
        // ignored.
        if (_isTrialRunning && _prevResponseTimer > 0.0f)
        {
            float loudnessTimeDelay = Time.time - _prevLoudnessTimer;
            // Input delay is measured from the last loud microphone frame, kept only for voice
            // answers and only when under _micMaxInputDelay.
            bool isDelayWithinRange = type == "voice" && _isRecordMicInputDelay && loudnessTimeDelay < _micMaxInputDelay;

            // Answering counts as success only on a go flash; answering a no-go flash is a
            // failure.
            _currentTrialData.Data.Add(new ImpulseTrialData()
            {
                fResponseTime = Time.time - _prevResponseTimer,
                fInputDelay = isDelayWithinRange ? loudnessTimeDelay : 0.0f,
                sInputType = type,
                bIsExpectInput = _isShowingAltColor == false,
                bIsSuccess = _isShowingAltColor == false
            });

            // Clears the pending flash so no unanswered entry is added for it later.
            _prevResponseTimer = 0.0f;

            // Signals the protocol once the log holds as many entries as there are flashes per
            // trial.
            if (_currentTrialData.Data.Count >= _exposuresPerTrial)
            {
                _executeProtocol.IsReadyToEndTrial = true;
            }

            // No-go answers play the locked sound at higher volume; go answers play the success
            // sound.
            PersistentAudioHelper.PlayAudio(_isShowingAltColor ? _audioLocked : _audioSuccess,
                                            _isShowingAltColor ? 0.666f : 0.333f,
                                            1.0f);
        }
    }

    /// <summary>
    /// Autoplay just shows a flash each interval; no answers are ever given.
    /// </summary>
    protected override void Autoplay()
    {
        _blinkCoroutine = StartCoroutine(OnBlinkStarts(IsShowAltColor()));
    }

    /// <summary>
    /// Skips registration if already done or voice control is off; the base call then opens the
    /// microphone and sets the flag.
    /// </summary>
    public override void InitializeVoiceCommands()
    {
        if (_isVoiceCommandsInitialized || _executeProtocol.IsVoiceControlEnabled == false)
        {
            return;
        }

        base.InitializeVoiceCommands();

        // The "go" command logs the time since the last loud frame, then scores the answer only if
        // voice control is still enabled.
        _executeProtocol.VoiceControl.Commands.Add(new Recognissimo.Components.VoiceControlCommand("go", () =>
        {
            string delayMsg = _isRecordMicInputDelay ? $" ({(Time.time - _prevLoudnessTimer).ToDecimalFormat(2, 0, true)}s delay)" : "";
            Debug.Log($"Voice Input: go{delayMsg}");

            if (_executeProtocol.IsVoiceControlEnabled)
            {
                EvaluateAnswer("voice");
            }
        }));
    }
}
