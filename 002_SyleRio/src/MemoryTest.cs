/*
 * Runs a memory dual-task: a random set of icons is shown for study, then single icons are flashed
 * during each trial and the player answers "yes" by mouse, space or the voice word "Yes" when the
 * icon belongs to the studied set. ShowIconPool picks the session icons, builds the shuffled
 * exposure queue and displays the set; its callback, fired through HideIconPool on a key press or
 * after the long wait, lets the caller begin trials. Setup prepares each trial, then StartTrial
 * paces the exposures, and SetupIcon pops the queue. EvaluateAnswer, the next exposure or EndTrial
 * records one entry per shown icon. EndTrial stores the trial record, and GetSessionResult totals
 * all stored trials and caches the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Recognissimo.Components;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Random = UnityEngine.Random;

public class MemoryTest : DualTaskTest
{
    #region Private Fields

    /// <summary>
    /// Gets one record appended per EndTrial; GetSessionResult sums over it.
    /// </summary>
    private List<MemoryResultsTrialData> _allTrialData = new List<MemoryResultsTrialData>();

    [Header("Setup")] [SerializeField] private ExerciseManager _exerciseManager;
    [SerializeField] private Transform _iconsWrapper;
    /// <summary>
    /// Full sprite set; session icons are drawn from it and distractors are the rest.
    /// </summary>
    [SerializeField] private Sprite[] _allIcons;
    [SerializeField] private GameObject _skipButton;
    [SerializeField] private TextMeshProUGUI _modeTitle;
    [SerializeField] private TextMeshProUGUI _modeSubtitle;

    [Header("Audio")] [SerializeField] private AudioClip _audioLocked;
    [SerializeField] private AudioClip _audioSuccess;

    private MemoryResultsTrialData _currentTrialData;
    private int _exposuresPerTrial;
    private int _iconCount;
    private int _trialCount;
    private int _exposureDuration;
    private Sprite _currentSprite;

    /// <summary>
    /// Icons to memorize; an exposure is a target exactly when its sprite is in this array.
    /// </summary>
    private Sprite[] _sessionIcons;
    /// <summary>
    /// Queue of sprites to show, consumed from the front by SetupIcon and rebuilt when empty.
    /// </summary>
    private List<Sprite> _trialIcons;
    private SpriteRenderer _currentIconRenderer;
    private MemoryResultsSessionData _sessionData;
    /// <summary>
    /// Non-null only between the short study delay and HideIconPool, so it also marks when the
    /// study phase may be skipped.
    /// </summary>
    private UnityAction _startExerciseCallback;
    /// <summary>
    /// Time the icon pool appeared; zero stops the progress bar updates in Update.
    /// </summary>
    private float _timerStart;
    private WaitForSeconds _misclickDelayShort;
    private WaitForSeconds _misclickDelayLong;
    
    /// <summary>
    /// Built once and reused by later trials.
    /// </summary>
    private WaitForSeconds _exposureDurationDelay;
    private WaitForSeconds _intervalDelay;

    /// <summary>
    /// Autoplay exposure coroutine, kept so Unload can stop it.
    /// </summary>
    private Coroutine _displayIconCoroutine;

    #endregion

    #region Public Methods

    /// <summary>
    /// Setup trial information on initialization
    /// </summary>
    /// <param name="executeProtocol"></param>
    public override void Init(ExecuteProtocol executeProtocol)
    {
        base.Init(executeProtocol);
        // The 5 s delay is the minimum study time before skipping is allowed, and the 25 s one the
        // further wait before auto-hiding, so study lasts at most 30 s, matching the progress bar
        // in Update.
        _misclickDelayShort = new WaitForSeconds(5f);
        _misclickDelayLong = new WaitForSeconds(25f);
    }

    /// <summary>
    /// Cleanup on unload
    /// </summary>
    public override void Unload()
    {
        if (!gameObject.activeSelf)
            return;

        base.Unload();
        // Stops an autoplay exposure still fading or waiting.
        if (_displayIconCoroutine != null)
            StopCoroutine(_displayIconCoroutine);

        _modeTitle.gameObject.SetActive(false);
        _skipButton.SetActive(false);
        _exerciseManager.ProgressBar.gameObject.SetActive(false);
        _iconsWrapper.gameObject.SetActive(false);
    }

    /// <summary>
    /// Monitor input
    /// </summary>
    protected override void Update()
    {
        // Autoplay ignores all player input.
        if (_executeProtocol.IsAutoplay)
            return;

        base.Update();

        // Fills the bar over 30 s: 12 s elapsed gives 12 of 30; past 30 s the timer is cleared,
        // leaving the bar full and no longer updated.
        if (_timerStart > 0f)
        {
            float elapsedTime = Time.time - _timerStart;

            if (elapsedTime > 30f)
                _timerStart = 0f;

            _exerciseManager.UpdateProgressBar(Mathf.Min(30f, elapsedTime), 30f);
        }

        // Any key, mouse buttons included, skips the study phase once the callback is set after
        // the short delay.
        if (Input.anyKeyDown && _startExerciseCallback != null)
        {
            HideIconPool();
        }

        // Both inputs answer "yes"; EvaluateAnswer ignores them unless a trial runs and an icon
        // awaits an answer.
        if (Input.GetMouseButtonDown(0))
        {
            EvaluateAnswer(true, "mouse");
        }
        else if (Input.GetKeyDown("space"))
        {
            EvaluateAnswer(true, "keyboard");
        }
    }

    /// <summary>
    /// Setup trial information before execution
    /// </summary>
    /// <param name="iconCount"></param>
    /// <param name="exposureDuration"></param>
    /// <param name="exposureCount"></param>
    /// <param name="trialDuration"></param>
    public void Setup(int iconCount, int exposureDuration, int exposureCount, float trialDuration)
    {
        // A fresh record per trial, filled by StartTrial, EvaluateAnswer and EndTrial.
        _currentTrialData = new MemoryResultsTrialData();
        _exposuresPerTrial = exposureCount;
        _iconCount = iconCount;
        _exposureDuration = exposureDuration;

        // Milliseconds to seconds: 1500 gives 1.5 s.
        float exposureDurationSec = _exposureDuration / 1000f;

        if (_exposureDurationDelay == null)
            _exposureDurationDelay = new WaitForSeconds(exposureDurationSec);
        
        // Splits the time left after the start delay into exposures + 1 gaps: 20 s, a 0.5 s delay
        // and 3 exposures give 19.5 / 4 = 4.875 s.
        float intervalDurationSec = (trialDuration - _trialStartDelay) / (_exposuresPerTrial + 1); //+1: First exposure delayed for 500ms

        if (_intervalDelay == null)
            _intervalDelay = new WaitForSeconds(intervalDurationSec);

        // Autoplay never runs ShowIconPool, so the queue and a random session set are filled here,
        // only on the first call.
        if (_executeProtocol.IsAutoplay && _trialIcons == null)
        {
            _trialIcons = _allIcons.ToList();
            _sessionIcons = _allIcons.ToList().OrderBy(item => Random.value).Take(_iconCount).ToArray();
        }

        base.Setup(trialDuration);
    }

    /// <summary>
    /// Show available icons at the start of an execution
    /// </summary>
    /// <param name="iconCount"></param>
    /// <param name="iconExposureCount"></param>
    /// <param name="trialCount"></param>
    /// <param name="callback"></param>
    /// <returns></returns>
    public IEnumerator ShowIconPool(int iconCount, int iconExposureCount, int trialCount, UnityAction callback)
    {
        _iconCount = iconCount;
        _exposuresPerTrial = iconExposureCount;
        _trialCount = trialCount;

        // Random order via a random sort key, then the first _iconCount icons.
        _sessionIcons = _allIcons.ToList().OrderBy(item => Random.value).Take(_iconCount).ToArray();
        // The queue is built now so it uses this session set.
        GenerateTrialIcons();

        // Fills the grid row by row with session icons from the last index down and hides slots
        // past the count: with 5 icons and rows of 4, row 0 gets indices 4..1, row 1 gets index 0
        // and hides the rest, and later rows are hidden.
        int count = _iconCount;

        for (int i = 0; i < _iconsWrapper.childCount; i++)
        {
            Transform row = _iconsWrapper.GetChild(i);
            row.gameObject.SetActive(count > 0);

            for (int i2 = 0; i2 < row.childCount; i2++)
            {
                Transform icon = row.GetChild(i2);

                if (count > 0)
                {
                    icon.GetComponent<SpriteRenderer>().sprite = _sessionIcons[count - 1];
                }
                
                icon.gameObject.SetActive(count > 0);
                count--;
            }
        }

        _iconsWrapper.gameObject.SetActive(true);
        _exerciseManager.ProgressBar.gameObject.SetActive(true);

        _timerStart = Time.time;

        _modeTitle.text = "+MEMORY";
        _modeSubtitle.text = "Memorize the shapes";
        _modeTitle.gameObject.SetActive(true);

        // No skipping during the first 5 s.
        yield return _misclickDelayShort;

        // Setting the callback is what lets Update skip the study phase.
        _startExerciseCallback = callback;
        _skipButton.SetActive(true);

        yield return _misclickDelayLong;

        // Null here means the player already skipped, so the callback is not invoked twice.
        if (_startExerciseCallback != null)
        {
            HideIconPool();
        }
    }

    #endregion

    #region Private Methods

    private void GenerateTrialIcons()
    {
        // With no trial count given, 8 is used.
        if (_trialCount == 0)
            _trialCount = 8;

        var sessionIcons = _sessionIcons.ToList();

        // Starts the target pool with each session icon once and pads it with random repeats: 8
        // trials, 2 icons and 3 exposures give (4 - 2) * 3 = 6 extra, 8 in all; with 4 or more
        // icons nothing is added.
        int remainingExposures = (_trialCount / 2 - sessionIcons.Count()) * _exposuresPerTrial;
        for (int i = 0; i < remainingExposures; i++)
        {
            sessionIcons.Add(sessionIcons[Random.Range(0, _iconCount)]);
        }

        int targetCount;
        // Distractor pool: shuffled icons outside the session set, up to half the trials times the
        // exposures.
        List<Sprite> trialIcons = _allIcons.OrderBy(item => Random.value).Where(x => !_sessionIcons.Contains(x)).Take(_trialCount / 2 * _exposuresPerTrial).ToList();
        targetCount = (_trialCount / 2 - trialIcons.Count()) * _exposuresPerTrial;
        for (int i = 0; i < targetCount; i++)
        {
            trialIcons.Add(trialIcons[Random.Range(0, _allIcons.Count() - _iconCount)]);
        }
                   
        _trialIcons = new List<Sprite>();

        Func<Sprite, bool> isSessionIcons = (sprite) => _sessionIcons.Contains(sprite);

        // Builds trialCount * exposures entries, choosing target or distractor by coin flip and
        // taking the front of the chosen pool.
        for (int i=0; i < _trialCount * _exposuresPerTrial; i++)
        {
            bool didPick = Random.value < 0.5f;
            // Flips the choice when the two previous entries are of the same kind, to avoid a
            // third in a row.
            if (i >= 2 && isSessionIcons(_trialIcons[i - 1]) == didPick && isSessionIcons(_trialIcons[i - 2]) == didPick)
            {
                didPick = !didPick;
                
            }
            // An empty pool forces the other kind; this check runs after the streak rule and may
            // undo it.
            if (didPick && sessionIcons.Count() == 0 || !didPick && trialIcons.Count() == 0)
            {
                didPick = !didPick;
            }
            if (didPick)
            {
                _trialIcons.Add(sessionIcons[0]);
                sessionIcons.RemoveAt(0);
            }
            else
            {
                _trialIcons.Add(trialIcons[0]);
                trialIcons.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Hides the study UI and hands control back to the caller; clearing the callback afterwards
    /// stops ShowIconPool's timeout or a later key from firing it again.
    /// </summary>
    private void HideIconPool()
    {
        _modeTitle.gameObject.SetActive(false);
        _skipButton.SetActive(false);
        _exerciseManager.ProgressBar.gameObject.SetActive(false);
        _iconsWrapper.gameObject.SetActive(false);
        _startExerciseCallback.Invoke();
        _startExerciseCallback = null;
    }

    /// <summary>
    /// Setup which icon to show depending on current trial
    /// </summary>
    private void SetupIcon()
    {
        // Rebuilds the queue when exhausted, e.g. when trials outnumber those it was built for.
        if (!_trialIcons.Any())
            GenerateTrialIcons();

        _currentSprite = _trialIcons[0];
        _trialIcons.RemoveAt(0);

        // Reuses the first slot of the first row as the single display and hides every other slot
        // and row; the cached renderer is what AnimateIcon and the fades act on.
        for (int i = 0; i < _iconsWrapper.childCount; i++)
        {
            Transform row = _iconsWrapper.GetChild(i);            
            row.gameObject.SetActive(i == 0);

            if (i == 0)
            {
                for (int i2 = 0; i2 < row.childCount; i2++)
                {
                    Transform icon = row.GetChild(i2);
                    icon.gameObject.SetActive(i2 == 0);

                    if (i2 == 0)
                    {
                        _currentIconRenderer = icon.GetComponent<SpriteRenderer>();
                        _currentIconRenderer.sprite = _currentSprite;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Cleanup on trial start
    /// </summary>
    protected override IEnumerator StartTrial()
    {
        yield return base.StartTrial();

        // In autoplay, exposures come from Autoplay instead.
        if (_executeProtocol.IsAutoplay)
            yield break;

        // Show as many icons as needed during trial
        for (int i = 0; i < _exposuresPerTrial; i++)
        {
            yield return _intervalDelay;

            // A running timer means the previous icon went unanswered; that counts as correct only
            // when it was a distractor.
            if (_prevResponseTimer > 0f)
            {
                _currentTrialData.Data.Add(new MemoryTrialData()
                {
                    fResponseTime = Time.time - _prevResponseTimer,
                    fInputDelay = 0f,
                    sInputType = "",
                    bIsSuccess = !_sessionIcons.Contains(_currentSprite),
                    bAnswered = false
                });
                _prevResponseTimer = 0f;
            }

            SetupIcon();
            // Starts transparent and fades to 0.75 alpha.
            _currentIconRenderer.color = new Color(1f, 1f, 1f, 0f);
            _iconsWrapper.gameObject.SetActive(true);
            yield return StartCoroutine(AnimateIcon(0.75f));

            // The response timer starts once the fade-in ends, and answers stay valid after
            // fade-out until the next icon.
            _prevResponseTimer = Time.time;
            yield return _exposureDurationDelay;

            yield return StartCoroutine(AnimateIcon(0f));

            _iconsWrapper.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Animate the icon transparency
    /// </summary>
    /// <param name="aTo">Target transparency from 0 (hidden) to 1(visible)</param>
    private IEnumerator AnimateIcon(float aTo)
    {
        var startColor = _currentIconRenderer.color;
        var endColor = new Color(1f, 1f, 1f, aTo);

        // Skips when already at the target alpha.
        if (_currentIconRenderer.color.a != endColor.a)
        {
            float timer = 0f;
            float labelAnimationDuration = 0.15f;

            // Lerps over 0.15 s a frame at a time; the last step's ratio can pass 1, which
            // Color.Lerp clamps, so the target is reached exactly.
            while (timer <= labelAnimationDuration)
            {
                timer += Time.deltaTime;
                _currentIconRenderer.color = Color.Lerp(startColor, endColor, timer / labelAnimationDuration);
                yield return null;
            }
        }
    }

    /// <summary>
    /// Cleanup on trial end
    /// </summary>
    public override void EndTrial()
    {
        base.EndTrial();

        // Records the last icon if it went unanswered.
        if (_prevResponseTimer > 0f)
        {
            _currentTrialData.Data.Add(new MemoryTrialData()
            {
                fResponseTime = Time.time - _prevResponseTimer,
                fInputDelay = 0f,
                sInputType = "",
                bIsSuccess = !_sessionIcons.Contains(_currentSprite),
                bAnswered = false
            });
        }

        // Cleared so no timer carries into the next trial.
        _prevResponseTimer = 0f;
        _allTrialData.Add(GenerateTrialData());
    }

    private MemoryResultsTrialData GenerateTrialData()
    {
        // Total comes from the planned exposures, not the recorded entries.
        _currentTrialData.iTotalShapes = _exposuresPerTrial;
        _currentTrialData.iExposureTime = _exposureDuration;

        // A trial succeeds only if every entry did; an empty list counts as success because All is
        // true on an empty sequence.
        _currentTrialData.bIsSuccess = _currentTrialData.Data.All(d => d.bIsSuccess);
        _currentTrialData.iTotalAnswered = _currentTrialData.Data.Count(d => d.bAnswered);
        _currentTrialData.iTotalCorrect = _currentTrialData.Data.Count(d => d.bIsSuccess);

        return _currentTrialData;
    }

    /// <summary>
    /// Before EndTrial the record is still being filled; after it, this is the same object stored
    /// in the list.
    /// </summary>
    public MemoryResultsTrialData GetTrialResult()
    {
        return _currentTrialData;
    }

    /// <summary>
    /// Generate results from all trials
    /// </summary>
    public MemoryResultsSessionData GetSessionResult(bool isForceCompute = false)
    {
        // Cached after the first call unless a recompute is forced.
        if (_sessionData != null && !isForceCompute)
            return _sessionData;

        // Stops microphone recording when the stored device index exists.
        if (Microphone.devices.Length > _micDeviceIndex)
            Microphone.End(Microphone.devices[_micDeviceIndex]);

        _sessionData = new MemoryResultsSessionData();

        List<float> responseTimes = new List<float>();
        List<float> inputDelays = new List<float>();

        int totalAnswered = 0;
        int totalCorrect = 0;

        foreach (var trial in _allTrialData)
        {
            totalAnswered += trial.iTotalAnswered;
            totalCorrect += trial.iTotalCorrect;

            foreach (var trialData in trial.Data)
            {
                // Only nonzero delays count, which EvaluateAnswer stores for voice input alone.
                if (trialData.fInputDelay > 0f)
                {
                    inputDelays.Add(trialData.fInputDelay);
                }

                // Only answered entries count toward response time, so unanswered distractors are
                // left out.
                if (trialData.bAnswered && trialData.fResponseTime > 0f)
                {
                    responseTimes.Add(trialData.fResponseTime);
                }
            }
        }

        _sessionData.fAverageResponseTime = responseTimes.GetMean();
        _sessionData.fAverageInputDelay = inputDelays.GetMean();
        _sessionData.iShapeCount = _iconCount;
        _sessionData.iExposureTime = _exposureDuration;
        _sessionData.iShapesPerTrials = _exposuresPerTrial;
        // Assumes every stored trial used the current exposure count.
        _sessionData.iTotalShapes = _allTrialData.Count * _exposuresPerTrial;
        _sessionData.iTotalAnswered = totalAnswered;
        _sessionData.iTotalCorrect = totalCorrect;

        return _sessionData;
    }

    /// <summary>
    /// Checks if the current answer is valid based on the current icon
    /// then fades away the icon and play the audio
    /// </summary>
    /// <param name="answer">Patient's answer</param>
    /// <param name="type">Type of input</param>
    private void EvaluateAnswer(bool answer, string type)
    {
        // Accepts one answer per shown icon, only while a trial runs.
        if (_isTrialRunning && _prevResponseTimer > 0f)
        {
            // Fades the icon at once as feedback.
            StartCoroutine(AnimateIcon(0f));

            // Measured from the last loudness timestamp; kept only for voice when delay recording
            // is on and below the maximum.
            float inputDelay = Time.time - _prevLoudnessTimer;
            // Success when the answer matches membership: "yes" on a target is correct, "yes" on a
            // distractor wrong.
            bool isSuccess = answer == _sessionIcons.Contains(_currentSprite);

            _currentTrialData.Data.Add(new MemoryTrialData()
            {
                fResponseTime = Time.time - _prevResponseTimer,
                fInputDelay = type == "voice" && _isRecordMicInputDelay && inputDelay < _micMaxInputDelay ? inputDelay : 0f,
                sInput = answer.ToString(),
                sInputType = type,
                bIsSuccess = isSuccess,
                bAnswered = true
            });
            // Cleared so further input is ignored until the next icon.
            _prevResponseTimer = 0f;

            PersistentAudioHelper.PlayAudio(isSuccess ? _audioSuccess : _audioLocked, isSuccess ? .333f : .666f, 1f);

            // Lets the trial end early once every exposure has an entry.
            if (_currentTrialData.Data.Count >= _exposuresPerTrial)
                _executeProtocol.IsReadyToEndTrial = true;
        }
    }

    /// <summary>
    /// Autoplay trial execution
    /// </summary>
    protected override void Autoplay()
    {
        // Shows one exposure without recording any answer.
        _displayIconCoroutine = StartCoroutine(DisplayIcon());
    }

    private IEnumerator DisplayIcon()
    {
        SetupIcon();
        _currentIconRenderer.color = new Color(1f, 1f, 1f, 0f);

        _iconsWrapper.gameObject.SetActive(true);
        yield return StartCoroutine(AnimateIcon(0.75f));

        yield return _exposureDurationDelay;

        yield return StartCoroutine(AnimateIcon(0f));

        _iconsWrapper.gameObject.SetActive(false);
    }

    #endregion

    #region Voice Recognition

    public override void InitializeVoiceCommands()
    {
        if (_isVoiceCommandsInitialized || !_executeProtocol.IsVoiceControlEnabled)
            return;

        base.InitializeVoiceCommands();

        // Only one word; index 0 maps to a "yes" answer.
        string[] words = { "Yes" };

        for (int i = 0; i < words.Length; i++)
        {
            string word = words[i];
            bool answer = i == 0;
            _executeProtocol.VoiceControl.Commands.Add(new VoiceControlCommand(word, delegate
            {
                string delay = _isRecordMicInputDelay ? $" ({(Time.time - _prevLoudnessTimer).ToDecimalFormat(2, 0, true)}s delay)" : "";
                Debug.Log($"Voice Input: {word}{delay}");

                // Checked again when the command fires, so a registered command does nothing while
                // voice control is off.
                if (_executeProtocol.IsVoiceControlEnabled)
                {
                    EvaluateAnswer(answer, "voice");
                }
            }));
        }
    }

    #endregion
}
