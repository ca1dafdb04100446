/*
 * Runs a timed color-word trial: each item shows a word tinted in a separately chosen color, and
 * an answer is correct when it names the tint. Setup creates the trial record, StartTrial shows
 * the first item, and each answer from a number key or voice command goes through EvaluateAnswer.
 * EvaluateAnswer records the answer, fades the label and shows the next item until the word count
 * or trial time is reached. EndTrial closes the record and adds it to the session list, which
 * GetSessionResult totals and caches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Recognissimo.Components;
using TMPro;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class StroopTest : DualTaskTest
{
    [Header("Text Animation")]
    [SerializeField] private float _labelAnimationDuration = .25f;
    [SerializeField] private float _showAnswerDelayDuration = .1f;

    [Header("Setup")]
    [SerializeField] private Camera _stroopCamera;
    [SerializeField] private StroopItem _stroopItem;
    [SerializeField] private TMP_Text _label;
    [SerializeField] private AudioClip _audioSuccess;
    [SerializeField] private AudioClip _audioFail;
    
    /// <summary>
    /// Pools of item indexes eligible for the next tint and word; GetNextRandomIndex keeps the last
    /// pick out of them.
    /// </summary>
    private List<int> _nextStroopColorIndexes = new List<int>();
    private List<int> _nextStroopTextIndexes = new List<int>();
    private List<StroopResultsTrialData> _allTrialData = new List<StroopResultsTrialData>();
    private StroopResultsTrialData _currentTrialData;
    private int _wordsPerTrial;
    private string _currentText;
    private string _currentColor;
    /// <summary>
    /// Set to -1 before the first pick of a trial, so nothing is returned to the pool on that draw.
    /// </summary>
    private int _prevStroopColorIndexValue;
    private int _prevStroopTextIndexValue;
    private StroopResultsSessionData _sessionData;
    private WaitForSeconds _showAnswerDelay;
    private Coroutine _animateAnswerCoroutine;
    private Coroutine _showStroopItemCoroutine;

    /// <summary>
    /// Sets each item's display text, which key presses, voice commands and answer lookups all
    /// match against.
    /// </summary>
    public override void Init(ExecuteProtocol executeProtocol)
    {
        base.Init(executeProtocol);
        _label.gameObject.SetActive(true);
        _label.text = "";
        foreach (var stroopItemData in _stroopItem.Data)
        {
            stroopItemData.Text = GenerateColorText(stroopItemData.Key);
        }
    }

    /// <summary>
    /// When the object is inactive, nothing is unloaded, including the base class.
    /// </summary>
    public override void Unload()
    {
        if (!gameObject.activeSelf) return;
        
        base.Unload();
        if (_animateAnswerCoroutine != null) StopCoroutine(_animateAnswerCoroutine);
        if (_showStroopItemCoroutine != null) StopCoroutine(_showStroopItemCoroutine);
        _label.gameObject.SetActive(false);
    }

    /// <summary>
    /// Keyboard input is ignored while autoplay runs; only one key is handled per frame, checked
    /// from 1 to 0, with 0 mapping to index 9.
    /// </summary>
    protected override void Update()
    {
        if (_executeProtocol.IsAutoplay) return;
        base.Update();
        
        if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) SelectColorIndex(0);
        else if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) SelectColorIndex(1);
        else if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) SelectColorIndex(2);
        else if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4)) SelectColorIndex(3);
        else if (Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.Keypad5)) SelectColorIndex(4);
        else if (Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Keypad6)) SelectColorIndex(5);
        else if (Input.GetKeyDown(KeyCode.Alpha7) || Input.GetKeyDown(KeyCode.Keypad7)) SelectColorIndex(6);
        else if (Input.GetKeyDown(KeyCode.Alpha8) || Input.GetKeyDown(KeyCode.Keypad8)) SelectColorIndex(7);
        else if (Input.GetKeyDown(KeyCode.Alpha9) || Input.GetKeyDown(KeyCode.Keypad9)) SelectColorIndex(8);
        else if (Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Keypad0)) SelectColorIndex(9);
    }
    
    /// <summary>
    /// A new trial record and full index pools are created only here, so each trial needs its own
    /// Setup call to get a separate entry.
    /// </summary>
    public void Setup(int wordCount, float trialDuration)
    {
        _currentTrialData = new StroopResultsTrialData();
        _wordsPerTrial = wordCount;
        _nextStroopColorIndexes = Enumerable.Range(0, _stroopItem.Data.Length).ToList();
        _prevStroopColorIndexValue = -1;
        _nextStroopTextIndexes = Enumerable.Range(0, _stroopItem.Data.Length).ToList();
        _prevStroopTextIndexValue = -1;
        if (_showAnswerDelay == null) _showAnswerDelay = new WaitForSeconds(_showAnswerDelayDuration);
        
        base.Setup(trialDuration);
    }

    /// <summary>
    /// The response timer starts before the show delay, so the first word's response time includes
    /// that delay.
    /// </summary>
    protected override IEnumerator StartTrial()
    {
        yield return base.StartTrial();
        
        _prevResponseTimer = Time.time;
        _showStroopItemCoroutine = StartCoroutine(ShowStroopItem());
    }

    /// <summary>
    /// If fewer words than the target were recorded, only the word on screen is added as a miss
    /// with an empty input; words never shown are not added.
    /// </summary>
    public override void EndTrial()
    {
        base.EndTrial();

        _label.text = "";
        if (_currentTrialData.Data.Count < _wordsPerTrial)
        {
            _currentTrialData.Data.Add(
                new StroopTrialData
                {
                    bIsSuccess = false,
                    fResponseTime = Time.time - _prevResponseTimer,
                    fInputDelay = 0,
                    sText = _currentText,
                    sColor = _currentColor,
                    sInput = ""
                }
            );
        }
        
        _allTrialData.Add(GenerateTrialData());
    }

    /// <summary>
    /// A trial succeeds only if every word slot is filled and correct; the empty entry from
    /// EndTrial counts as neither answered nor correct.
    /// </summary>
    private StroopResultsTrialData GenerateTrialData()
    {
        _currentTrialData.iTotalWords = _wordsPerTrial;
        _currentTrialData.bIsSuccess = _currentTrialData.Data.Count == _wordsPerTrial && _currentTrialData.Data.All(d => d.bIsSuccess);
        _currentTrialData.iTotalAnswered = _currentTrialData.Data.Count(d => !string.IsNullOrWhiteSpace(d.sInput));
        _currentTrialData.iTotalCorrect = _currentTrialData.Data.Count(d => d.bIsSuccess);
        return _currentTrialData;
    }
    
    public StroopResultsTrialData GetTrialResult()
    {
        return _currentTrialData;
    }

    /// <summary>
    /// Returns the cached totals unless isForceCompute is set; a fresh computation stops the
    /// selected microphone when that device index exists. Response times come only from fully
    /// successful trials and input delays only from positive values; total words is trials × words
    /// per trial, e.g. 3 trials of 10 words give 30.
    /// </summary>
    public StroopResultsSessionData GetSessionResult(bool isForceCompute = false)
    {
        if (_sessionData != null && !isForceCompute) return _sessionData;
        if (Microphone.devices.Length > _micDeviceIndex) Microphone.End(Microphone.devices[_micDeviceIndex]);
        
        _sessionData = new StroopResultsSessionData();
        var responseTimes = new List<float>();
        var inputDelays = new List<float>();
        var totalAnswered = 0;
        var totalCorrect = 0;
        foreach (var data in _allTrialData)
        {
            totalAnswered += data.iTotalAnswered;
            totalCorrect += data.iTotalCorrect;
            foreach (var d in data.Data)
            {
                if (d.fInputDelay > 0) inputDelays.Add(d.fInputDelay);
                if (data.bIsSuccess) responseTimes.Add(d.fResponseTime);
            }
        }
        _sessionData.fAverageResponseTime = responseTimes.GetMean();
        _sessionData.fAverageInputDelay = inputDelays.GetMean();
        _sessionData.iWordsPerTrial = _wordsPerTrial;
        _sessionData.iTotalWords = _allTrialData.Count*_wordsPerTrial;
        _sessionData.iTotalAnswered = totalAnswered;
        _sessionData.iTotalCorrect = totalCorrect;
        
        return _sessionData;
    }

    /// <summary>
    /// Ignored once the trial has stopped; the answer text is mapped back to a key and compared
    /// with the tint's key.
    /// </summary>
    private void EvaluateAnswer(string answer, bool isFromMicrophone)
    {
        if (!_isTrialRunning) return;
        
        var answerKey = GetColorKey(answer);
        var isSuccess = _currentColor == answerKey;
        // Answers beyond the word count are not recorded but still animate. Input delay is the
        // time since the last loudness mark, kept only for voice answers with delay recording on
        // and under the maximum, else 0.
        if (_currentTrialData.Data.Count < _wordsPerTrial)
        {
            var loudnessTimer = Time.time - _prevLoudnessTimer;
            _currentTrialData.Data.Add(
                new StroopTrialData
                {
                    bIsSuccess = _currentColor == answerKey,
                    fResponseTime = Time.time - _prevResponseTimer,
                    fInputDelay = isFromMicrophone && _isRecordMicInputDelay && loudnessTimer<_micMaxInputDelay ? loudnessTimer : 0,
                    sText = _currentText,
                    sColor = _currentColor,
                    sInput = answerKey
                }
            );
            _prevResponseTimer = Time.time;
        }
        // Flags the protocol to end the trial as soon as the count or time limit is hit, before
        // the fade finishes.
        if (_currentTrialData.Data.Count>=_wordsPerTrial || (Time.time - _trialStartTime > _trialDuration)) _executeProtocol.IsReadyToEndTrial = true;
        _animateAnswerCoroutine = StartCoroutine(AnimateAnswer(isSuccess, () =>
        {
            // After the fade, a finished trial clears the label and stops; otherwise the next item
            // appears after the usual delay.
            if (_currentTrialData.Data.Count >= _wordsPerTrial || (Time.time - _trialStartTime >= _trialDuration))
            {
                _isTrialRunning = false;
                _label.text = "";
                return;
            }

            _showStroopItemCoroutine = StartCoroutine(ShowStroopItem());
        }));
    }

    /// <summary>
    /// Autoplay records nothing: it runs the success fade, which skips its sound in autoplay, then
    /// shows the next item.
    /// </summary>
    protected override void Autoplay()
    {
        _animateAnswerCoroutine = StartCoroutine(AnimateAnswer(true, () =>
        {
            _showStroopItemCoroutine = StartCoroutine(ShowStroopItem());
        }));
    }

    /// <summary>
    /// Fades the label's alpha to zero over the animation duration (0.25 s at 60 fps is about 15
    /// frames), then runs the callback; the next item's color replaces the faded one.
    /// </summary>
    private IEnumerator AnimateAnswer(bool isSuccess, Action callback)
    {
        var startColor = _label.color;
        var endColor = new Color(_label.color.r, _label.color.g, _label.color.b, 0);
        if (isSuccess)
        {
            if (!_executeProtocol.IsAutoplay) PersistentAudioHelper.PlayAudio(_audioSuccess, 0.2f, 1f);
        }
        else
        {
            if (!_executeProtocol.IsAutoplay) PersistentAudioHelper.PlayAudio(_audioFail, 0.2f, 1f);
        }
        
        var timer = 0f;
        while (timer <= _labelAnimationDuration)
        {
            timer += Time.deltaTime;
            _label.color = Color.Lerp(startColor, endColor, timer / _labelAnimationDuration);
            yield return null;
        }

        callback();
    }

    /// <summary>
    /// Waits the show delay, then draws tint and word from separate pools, so they can match or
    /// differ.
    /// </summary>
    private IEnumerator ShowStroopItem()
    {
        yield return _showAnswerDelay;
        
        var colorValueIndex = GetNextRandomIndex(_nextStroopColorIndexes, ref _prevStroopColorIndexValue);
        var colorValue = _stroopItem.Data[colorValueIndex];
        _currentColor = colorValue.Key;
        _label.color = colorValue.Color;
        
        var textValueIndex = GetNextRandomIndex(_nextStroopTextIndexes, ref _prevStroopTextIndexValue);
        var stringValue = _stroopItem.Data[textValueIndex];
        _currentText = stringValue.Key;
        _label.text = stringValue.Text;
    }

    /// <summary>
    /// Draws a random pool entry, removes it and returns the previous pick, so no index appears
    /// twice in a row and the pool stays at Length − 1. E.g. pool [0,1,2], prev -1: position 1
    /// yields 1, leaving [0,2]; next, position 0 yields 0, leaving [2,1]. With one item the pool
    /// never changes.
    /// </summary>
    private int GetNextRandomIndex(List<int> list, ref int prevIndex)
    {
        // Random
        var random = UnityEngine.Random.Range(0, list.Count);
        var randomIndex = list[random];
        if (_stroopItem.Data.Length>1)
        {
            if (prevIndex >= 0) list.Add(prevIndex);

            list.RemoveAt(random);
            prevIndex = randomIndex;
        }

        return randomIndex;
    }

    /// <summary>
    /// Capitalizes the three known keys; any other key is shown as it is.
    /// </summary>
    private string GenerateColorText(string key)
    {
        switch (key) 
        {
            case "red": return "Red";
            case "green": return "Green";
            case "blue": return "Blue";
            default: return key;
        }
    }
    
    /// <summary>
    /// Joins Text and any alternate words with vertical bars, e.g. Text "Red" with alternates A and
    /// B gives "Red|A|B".
    /// </summary>
    private string GenerateVoiceCommand(StroopItemData stroopItem)
    {
        var voiceCommand = stroopItem.Text;
        if (stroopItem.AlternateWords!=null)
        {
            for (var i = 0; i < stroopItem.AlternateWords.Length; i++)
            {
                voiceCommand += $"|{stroopItem.AlternateWords[i]}";
            }
        }
        return voiceCommand;
    }

    private string GetColorKey(string text)
    {
        return _stroopItem.Data.FirstOrDefault(s => s.Text == text).Key;
    }
    
    private void SelectColorIndex(int index)
    {
        if (index < _stroopItem.Data.Length) EvaluateAnswer(_stroopItem.Data[index].Text, false);
    }
    
    /// <summary>
    /// Registers once, only when voice control is on; each command logs the item and optional
    /// delay, then evaluates it as a microphone answer.
    /// </summary>
    public override void InitializeVoiceCommands()
    {
        if (_isVoiceCommandsInitialized || !_executeProtocol.IsVoiceControlEnabled) return;
        base.InitializeVoiceCommands();
        
        foreach (var stroopItem in _stroopItem.Data)
        {
            _executeProtocol.VoiceControl.Commands.Add(new VoiceControlCommand(GenerateVoiceCommand(stroopItem), () =>
            {
                var delayLabel = _isRecordMicInputDelay ? $" ({(Time.time-_prevLoudnessTimer).ToDecimalFormat()}s delay)" : "";
                Debug.Log($"Voice Input: {stroopItem.Text}{delayLabel}");
                EvaluateAnswer(stroopItem.Text, true);
            }));
        }
    }
}
