/*
 * Runs the shared timing, microphone and voice-control plumbing for a dual-task exercise whose
 * subclasses supply the stimuli and scoring. Init activates the object, starts a repeating
 * Autoplay loop in autoplay mode, and opens the microphone once through InitializeVoiceCommands. A
 * subclass calls Setup(trialDuration) to subtract the start and end delays and launch StartTrial,
 * which waits out the start delay before marking the trial running. While voice control is on,
 * Update keeps a timestamp of the last loud microphone frame and ends the trial once the
 * protocol's OnTryToEndTrial event has fired and the user stops speaking or runs over the allowed
 * time.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

public abstract class DualTaskTest : MonoBehaviour
{
    [Header("Trial")]

    [SerializeField] protected float _trialStartDelay = 1.0f;
    [SerializeField] protected float _trialEndDelay = 1.0f;

    [Header("Microphone")]

    [SerializeField] private bool _isSupportVoiceControls = true;
    /// <summary>
    /// Mean absolute sample amplitude above which a frame counts as sound; compared against
    /// GetLoudnessFromMicrophone in Update.
    /// </summary>
    [SerializeField] private float _micLoudnessThreshold = 0.005f;
    /// <summary>
    /// Seconds; a voice answer whose last loud frame is at least this old gets no input delay
    /// recorded by subclasses.
    /// </summary>
    [SerializeField] protected float _micMaxInputDelay = 5.0f;

    [Header("Autoplay")]

    [SerializeField] private float _autoplayInputInterval = 2.0f;

    protected ExecuteProtocol _executeProtocol = null;
    /// <summary>
    /// Time.time when the current stimulus started waiting for an answer; subclasses treat 0 as
    /// nothing pending.
    /// </summary>
    protected float _prevResponseTimer = 0.0f;
    protected float _trialStartTime = 0.0f;
    protected float _trialDuration = 0.0f;
    protected bool _isTrialRunning = false;

    /// <summary>
    /// Time.time when OnTryToEndTrial fired; 0 means the protocol has not asked to end the current
    /// trial yet.
    /// </summary>
    private float _voiceOvertimeTimer = 0.0f;

    protected WaitForSeconds _waitForTrial = null;

    protected int _micDeviceIndex = 0;
    private AudioClip microphoneClip = null;
    /// <summary>
    /// Number of samples averaged per loudness reading.
    /// </summary>
    private int sampleWindow = 64;
    /// <summary>
    /// Last Time.time the microphone exceeded the loudness threshold; subclasses subtract it from
    /// the answer time to get the input delay.
    /// </summary>
    protected float _prevLoudnessTimer = 0.0f;
    protected bool _isRecordMicInputDelay = false;
    protected bool _isVoiceCommandsInitialized = false;

    private Coroutine _autoPlayCoroutine = null;
    private WaitForSeconds _autoplayWaitForSeconds = null;

    /// <summary>
    /// Must run before Update or Setup, since both read _executeProtocol; in autoplay the start
    /// delay is zeroed so the first trial begins immediately.
    /// </summary>
    public virtual void Init(ExecuteProtocol executeProtocol)
    {
        gameObject.SetActive(true);

        _executeProtocol = executeProtocol;

        if (_executeProtocol.IsAutoplay)
        {
            _trialStartDelay = 0.0f;

            _autoPlayCoroutine = StartCoroutine(StartPreviewAutoplay());
        }

        InitializeVoiceCommands();
    }

    public virtual void Unload()
    {
        if (_autoPlayCoroutine != null)
        {
            StopCoroutine(_autoPlayCoroutine);
        }

        gameObject.SetActive(false);
    }

    /// <summary>
    /// Stops recording only if a clip was started and the device index is still valid.
    /// </summary>
    private void OnDestroy()
    {
        if (microphoneClip != null && Microphone.devices.Length > _micDeviceIndex)
        {
            Microphone.End(Microphone.devices[_micDeviceIndex]);
        }
    }

    protected virtual void Update()
    {
        if (_isSupportVoiceControls && _executeProtocol.IsAutoplay == false)
        {
            if (_isRecordMicInputDelay)
            {
                float loudness = GetLoudnessFromMicrophone();

                // Update timer when detecting loudness from the microphone

                if (loudness > _micLoudnessThreshold)
                {
                    _prevLoudnessTimer = Time.time;
                }
            }

            // The overtime timer is non-zero only after OnTryToEndTrial fired during this trial,
            // so Update never ends a trial on its own before that.
            if (_isTrialRunning && _voiceOvertimeTimer > 0.0f)
            {
                // Automatically end trial when user stops any voice input after reaching exercise goal

                if (_executeProtocol.IsUserSpeaking == false ||
                    (Time.time - _voiceOvertimeTimer >= _executeProtocol.MaxVoiceRecognitionOvertime))
                {
                    _executeProtocol.IsReadyToEndTrial = true;
                    _isTrialRunning = false;
                }
            }
        }
    }

    /// <summary>
    /// Subscribes StartVoiceOvertimeTimer for this trial; EndTrial unsubscribes it under the same
    /// condition, so the pair must stay balanced.
    /// </summary>
    protected virtual void Setup(float trialDuration)
    {
        if (_isSupportVoiceControls && _executeProtocol.IsVoiceControlEnabled)
        {
            _voiceOvertimeTimer = 0.0f;
            _executeProtocol.OnTryToEndTrial += StartVoiceOvertimeTimer;
            _executeProtocol.IsReadyToEndTrial = false;
        }

        // Worked example: a 10 s trial with 1 s start and 1 s end delays leaves 8 s of active
        // trial time.
        _trialDuration = trialDuration - _trialStartDelay - _trialEndDelay;

        // The wait object is built on the first Setup only, so later changes to _trialStartDelay
        // do not affect it.
        if (_waitForTrial == null)
        {
            _waitForTrial = new WaitForSeconds(_trialStartDelay);
        }

        StartCoroutine(StartTrial());
    }

    /// <summary>
    /// Loops until Unload stops it, calling Autoplay every _autoplayInputInterval seconds.
    /// </summary>
    private IEnumerator StartPreviewAutoplay()
    {
        _autoplayWaitForSeconds = new WaitForSeconds(_autoplayInputInterval);
        while (true)
        {
            yield return _autoplayWaitForSeconds;

            Autoplay();
        }
    }

    protected virtual IEnumerator StartTrial()
    {
        yield return _waitForTrial;

        _isTrialRunning = true;
        _trialStartTime = Time.time;
    }

    public virtual void EndTrial()
    {
        if (_isSupportVoiceControls && _executeProtocol.IsVoiceControlEnabled)
        {
            _executeProtocol.OnTryToEndTrial -= StartVoiceOvertimeTimer;
        }

        _isTrialRunning = false;
    }

    protected virtual void Autoplay()
    {
        // Implemented in child classes
    }

    /// <summary>
    /// Runs its body once per instance; the flag is set before the checks, so a call made while
    /// voice control is off still blocks later attempts.
    /// </summary>
    public virtual void InitializeVoiceCommands()
    {
        if (_isVoiceCommandsInitialized)
        {
            return;
        }

        _isVoiceCommandsInitialized = true;

        if (_isSupportVoiceControls && _executeProtocol.IsVoiceControlEnabled && _executeProtocol.IsAutoplay == false)
        {
            try
            {
                _isRecordMicInputDelay = true;

                if (Microphone.devices.Length > _micDeviceIndex)
                {
                    // Records into a looping 20-second clip at the output sample rate, so the
                    // write position wraps back to zero.
                    microphoneClip = Microphone.Start(Microphone.devices[_micDeviceIndex], true, 20, AudioSettings.outputSampleRate);
                }
            }
            catch
            {
                // Any failure while starting the microphone turns off input-delay tracking.
                _isRecordMicInputDelay = false;
            }
        }
    }

    private void StartVoiceOvertimeTimer()
    {
        _voiceOvertimeTimer = Time.time;
    }

    /// <summary>
    /// Averages the absolute values of the sampleWindow samples just before clipPosition; with
    /// position 100 and window 64 it reads samples 36 to 99.
    /// </summary>
    public float GetLoudnessFromAudioClip(int clipPosition, AudioClip clip)
    {
        int startPosition = clipPosition - sampleWindow;

        // Near the start of the clip, including just after it wraps, there are too few samples
        // behind the position, so the reading is 0.
        if (startPosition < 0)
        {
            return 0.0f;
        }

        float[] waveData = new float[sampleWindow];
        clip.GetData(waveData, startPosition);
        // calculate average amplitude
        float totalLoudness = 0;

        for (int i = 0; i < sampleWindow; i++)
        {
            totalLoudness += Mathf.Abs(waveData[i]);
        }

        return totalLoudness / sampleWindow;
    }

    private float GetLoudnessFromMicrophone()
    {
        if (Microphone.devices.Length <= _micDeviceIndex)
        {
            return 0.0f;
        }

        return GetLoudnessFromAudioClip(Microphone.GetPosition(Microphone.devices[_micDeviceIndex]), microphoneClip);
    }
}
