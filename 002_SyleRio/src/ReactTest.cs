/*
 * Runs a reaction dual-task: per trial the cube blinks a fixed number of times and the player must
 * respond quickly to each blink. Setup has the BlinkingEffect schedule exactly that many blinks
 * over the trial, each calling OnBlinkStarts, which starts the response timer and records the
 * previous blink as missed if unanswered. A key press goes through EvaluateAnswer: within 1 s of a
 * blink it is a hit; otherwise a lock sound plays and input is blocked for 3 s, and pressing
 * during the lock restarts it. EndTrial records a final miss, stores the trial and shows its
 * average hit time; GetSessionResult totals stored trials once and caches them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ReactTest : DualTaskTest
{
    #region Private Fields

    private List<ReactResultsTrialData> _allTrialData = new List<ReactResultsTrialData>();

    [Header("Setup")] [SerializeField] private ExerciseManager _exerciseManager;
    [SerializeField] private BlinkingEffect _blinkingEffect;
    
    [Header("Audio")] [SerializeField] private AudioClip _audioLocking;
    [SerializeField] private AudioClip _audioLocked;
    [SerializeField] private AudioClip _audioSuccess;

    private ReactResultsTrialData _currentTrialData;
    private int _exposuresPerTrial;
    private ReactResultsSessionData _sessionData;

    /// <summary>
    /// Seconds after a blink during which a response counts.
    /// </summary>
    private float _inputTimeLimit = 1f;
    /// <summary>
    /// Seconds input stays blocked after an early, late or locked press.
    /// </summary>
    private float _inputLockDuration = 3f;
    /// <summary>
    /// Time until which input is blocked; zero or past means unlocked.
    /// </summary>
    private float _currentInputLockTimer;

    private Coroutine _blinkCoroutine;

    #endregion

    #region Public Methods

    /// <summary>
    /// Cleanup on unload
    /// </summary>
    public override void Unload()
    {
        if (!gameObject.activeSelf)
            return;

        base.Unload();

        if (_blinkCoroutine != null)
            StopCoroutine(_blinkCoroutine);
    }

    /// <summary>
    /// Monitor input
    /// </summary>
    protected override void Update()
    {
        if (_executeProtocol.IsAutoplay)
            return;

        base.Update();

        if (Input.anyKeyDown)
        {
            EvaluateAnswer("keyboard");
        }
    }

    /// <summary>
    /// Setup trial information before execution
    /// </summary>
    /// <param name="exposures"></param>
    /// <param name="trialDuration"></param>
    public void Setup(int exposures, float trialDuration)
    {
        _currentTrialData = new ReactResultsTrialData();
        _exposuresPerTrial = exposures;

        if (!_executeProtocol.IsAutoplay)
        {
            // Equal min and max fix the blink count to the exposure count.
            _blinkingEffect.minNbOfBlinks = exposures;
            _blinkingEffect.maxNbOfBlinks = exposures;
            // The callback ignores its argument and only starts the response timer.
            _blinkingEffect.BlinkCube(trialDuration, (_) => { OnBlinkStarts(); }, null, "random");
        }

        base.Setup(trialDuration);
    }

    /// <summary>
    /// Cleanup on trial end
    /// </summary>
    public override void EndTrial()
    {
        base.EndTrial();

        // A blink still awaiting a response at trial end is recorded as missed.
        if (_prevResponseTimer > 0f)
        {
            _currentTrialData.Data.Add(new ReactTrialData()
            {
                fResponseTime = Time.time - _prevResponseTimer,
                fInputDelay = 0f,
                sInputType = "",
                bIsSuccess = false
            });
        }

        _prevResponseTimer = 0f;
        _allTrialData.Add(GenerateTrialData());

        float prevTrialResponseTime = GetPreviousTrialAvgResponseTime();
        // Shows the average hit time with one decimal, or clears the text when the trial had no
        // hits.
        _exerciseManager.ResponseTimeText.text = prevTrialResponseTime > 0f ? $"Response Time: {prevTrialResponseTime.ToDecimalFormat(1, 0, true)} sec." : "";
    }

    /// <summary>
    /// Averages only the current trial's hits with a positive response time.
    /// </summary>
    private float GetPreviousTrialAvgResponseTime()
    {
        List<float> responseTimes = new List<float>();

        foreach (var trialData in _currentTrialData.Data)
        {
            if (trialData.bIsSuccess && trialData.fResponseTime > 0f)
            {
                responseTimes.Add(trialData.fResponseTime);
            }
        }

        return responseTimes.GetMean();
    }

    private ReactResultsTrialData GenerateTrialData()
    {
        _currentTrialData.iTotalExposures = _exposuresPerTrial;
        _currentTrialData.bIsSuccess = (_currentTrialData.Data.All(d => d.bIsSuccess));
        // Counts hits, so answered and successful are the same here.
        _currentTrialData.iTotalAnswered = _currentTrialData.Data.Count(d => d.bIsSuccess);

        return _currentTrialData;
    }

    public ReactResultsTrialData GetTrialResult()
    {
        return _currentTrialData;
    }

    /// <summary>
    /// Generate results from all trials
    /// </summary>
    public ReactResultsSessionData GetSessionResult(bool isForceCompute = false)
    {
        if (_sessionData != null && !isForceCompute)
            return _sessionData;

        if (Microphone.devices.Length > _micDeviceIndex)
            Microphone.End(Microphone.devices[_micDeviceIndex]);

        _sessionData = new ReactResultsSessionData();

        List<float> responseTimes = new List<float>();
        List<float> inputDelays = new List<float>();

        int totalAnswered = 0;

        foreach (var trial in _allTrialData)
        {
            totalAnswered += trial.iTotalAnswered;

            foreach (var trialData in trial.Data)
            {
                if (trialData.fInputDelay > 0f)
                {
                    inputDelays.Add(trialData.fInputDelay);
                }

                // Response times come from hits alone; misses carry only the elapsed time.
                if (trialData.bIsSuccess)
                {
                    responseTimes.Add(trialData.fResponseTime);
                }
            }
        }

        _sessionData.fAverageResponseTime = responseTimes.GetMean();
        _sessionData.fAverageInputDelay = inputDelays.GetMean();
        _sessionData.iExposuresPerTrials = _exposuresPerTrial;
        _sessionData.iTotalExposures = _allTrialData.Count * _exposuresPerTrial;
        _sessionData.iTotalAnswered = totalAnswered;

        return _sessionData;
    }

    private void OnBlinkStarts()
    {
        // A running timer means the previous blink got no response, so it is recorded as missed
        // before the new one starts.
        if (_prevResponseTimer > 0f)
        {
            _currentTrialData.Data.Add(new ReactTrialData()
            {
                fResponseTime = Time.time - _prevResponseTimer,
                fInputDelay = 0f,
                sInputType = "",
                bIsSuccess = false
            });
        }
        _prevResponseTimer = Time.time;
    }

    /// <summary>
    /// Check if the user still has to wait or is acknowledged
    /// </summary>
    /// <param name="type">Type of input</param>
    private void EvaluateAnswer(string type)
    {
        if (_isTrialRunning)
        {
            // Pressing while locked plays the locked sound and restarts the full lock.
            if (_currentInputLockTimer > Time.time)
            {
                PersistentAudioHelper.PlayAudio(_audioLocked, .666f, 1f);
                _currentInputLockTimer = Time.time + _inputLockDuration;
                return;
            }
            else if (_prevResponseTimer > 0f)
            {
                // Blink at 10.0 s: a press at 10.6 s is a 0.6 s hit; a press at 11.2 s is late and
                // locks input until 14.2 s.
                if (Time.time < _prevResponseTimer + _inputTimeLimit)
                {
                    PersistentAudioHelper.PlayAudio(_audioSuccess, .333f, 1f);

                    float inputDelay = Time.time - _prevLoudnessTimer;

                    _currentTrialData.Data.Add(new ReactTrialData()
                    {
                        fResponseTime = Time.time - _prevResponseTimer,
                        fInputDelay = type == "voice" && _isRecordMicInputDelay && inputDelay < _micMaxInputDelay ? inputDelay : 0f,
                        sInputType = type,
                        bIsSuccess = true
                    });
                    // Cleared so a second press on the same blink is treated as too early.
                    _prevResponseTimer = 0f;
                }
                else
                {
                    PersistentAudioHelper.PlayAudio(_audioLocking, .333f, 1f);
                    _currentInputLockTimer = Time.time + _inputLockDuration;
                }
            }
            else // answering too fast
            {
                PersistentAudioHelper.PlayAudio(_audioLocking, .333f, 1f);
                _currentInputLockTimer = Time.time + _inputLockDuration;
            }

            // Lets the trial end early once every blink has an entry.
            if (_currentTrialData.Data.Count >= _exposuresPerTrial)
                _executeProtocol.IsReadyToEndTrial = true;
        }
    }

    /// <summary>
    /// Autoplay trial execution
    /// </summary>
    protected override void Autoplay()
    {
        // Autoplay only runs the blink effect, stored so Unload can stop it; no responses are
        // recorded.
        _blinkCoroutine = StartCoroutine(_blinkingEffect.BlinkCube(true, -1f));
    }
    #endregion
}
