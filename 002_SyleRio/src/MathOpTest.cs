/*
 * Runs a mental-addition exercise layered on DualTaskTest: each trial shows a sequence of
 * single-digit sums and scores the typed or spoken answers. The first Setup builds a fixed bank of
 * sums, and each trial draws from it so the same sum never appears twice in a row. EvaluateAnswer
 * records one MathOpTrialData per answered sum until the required count is reached, then
 * AnimateAnswer fades the label green or red and its callback either shows the next sum or stops
 * the trial. EndTrial fills in one missed entry if the count was not reached, and GetSessionResult
 * stops the microphone and aggregates every trial into cached session data.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class MathOpTest : DualTaskTest
{
    [Header("Setup")]

    [SerializeField] private ExerciseManager _exerciseManager = null;
    [SerializeField] private TMP_Text _label = null;
    [SerializeField] private Camera _stroopCamera = null;
    [SerializeField] private AudioClip _audioSuccess = null;
    [SerializeField] private AudioClip _audioFail = null;

    [Header("Text Animation")]

    [SerializeField] private float _labelAnimationDuration = 0.25f;
    [SerializeField] private float _showAnswerDelayDuration = 0.1f;
    /// <summary>
    /// Start colors of the feedback fade; Init derives fully transparent end colors from them.
    /// </summary>
    [SerializeField] private Color _labelSuccessColor = new Color(0.0f, 0.87f, 0.24f, 1.0f);
    [SerializeField] private Color _labelFailColor = new Color(1.0f, 0.0f, 0.0f, 1.0f);

    /// <summary>
    /// Bank of sums, built on the first Setup and reused for every later trial.
    /// </summary>
    private MathOpItem _mathOpItem = null;
    /// <summary>
    /// Indices still available for drawing; see GetNextRandomIndex for how it excludes the last sum
    /// shown.
    /// </summary>
    private List<int> _nextMathOpIndexes = new List<int>();

    private MathOpResultsTrialData _currentTrialData = null;
    private List<MathOpResultsTrialData> _allTrialData = new List<MathOpResultsTrialData>();
    private int _opsPerTrial = 0;
    /// <summary>
    /// Stored as given and copied into the trial and session results.
    /// </summary>
    private int _exposureTime = 0;

    private MathOpItemData _currentMathOp = null;
    /// <summary>
    /// Bank index of the sum on screen, kept out of the draw pool; -1 before the first draw of a
    /// trial.
    /// </summary>
    private int _prevMathOpIndexValue = -1;

    private MathOpResultsSessionData _sessionData = null;

    private RectTransform _labelTransform = null;
    /// <summary>
    /// Captured from the label in Init so ShowMathOpItem and Unload can restore the label after a
    /// fade leaves it transparent.
    /// </summary>
    private Color _labelNeutralColor = Color.white;
    private Color _labelSuccessColorEnd = Color.white;
    private Color _labelFailColorEnd = Color.white;

    private WaitForSeconds _showAnswerDelay = null;

    private Coroutine _animateAnswerCoroutine = null;
    private Coroutine _showMathOpItemCoroutine = null;

    public override void Init(ExecuteProtocol executeProtocol)
    {
        // The base Init may start the autoplay coroutine, which calls AnimateAnswer and
        // ShowMathOpItem; both depend on the colors and transform set below.
        base.Init(executeProtocol);

        _label.gameObject.SetActive(true);

        _label.text = "";
        _labelNeutralColor = _label.color;
        _labelSuccessColorEnd = new Color(_labelSuccessColor.r, _labelSuccessColor.g, _labelSuccessColor.b, 0.0f);
        _labelFailColorEnd = new Color(_labelFailColor.r, _labelFailColor.g, _labelFailColor.b, 0.0f);

        _labelTransform = _label.GetComponent<RectTransform>();
    }

    public override void Unload()
    {
        // Makes repeated Unload calls do nothing once the object is inactive.
        if (gameObject.activeSelf == false)
        {
            return;
        }

        base.Unload();

        if (_animateAnswerCoroutine != null)
        {
            StopCoroutine(_animateAnswerCoroutine);
        }

        if (_showMathOpItemCoroutine != null)
        {
            StopCoroutine(_showMathOpItemCoroutine);
        }

        // Resets the label so a stopped fade does not leave it tinted or transparent for the next
        // use.
        _label.color = _labelNeutralColor;
        _labelTransform.localPosition = Vector3.zero;
        _label.gameObject.SetActive(false);
    }

    protected override void Update()
    {
        if (_executeProtocol.IsAutoplay)
        {
            return;
        }

        base.Update();

        // Top-row and keypad digits 1 to 9 map to their own values, and 0 maps to 10, matching the
        // tenth voice command.
        if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1))
        {
            EvaluateAnswer(1, false);
        }
        else if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2))
        {
            EvaluateAnswer(2, false);
        }
        else if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3))
        {
            EvaluateAnswer(3, false);
        }
        else if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4))
        {
            EvaluateAnswer(4, false);
        }
        else if (Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.Keypad5))
        {
            EvaluateAnswer(5, false);
        }
        else if (Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Keypad6))
        {
            EvaluateAnswer(6, false);
        }
        else if (Input.GetKeyDown(KeyCode.Alpha7) || Input.GetKeyDown(KeyCode.Keypad7))
        {
            EvaluateAnswer(7, false);
        }
        else if (Input.GetKeyDown(KeyCode.Alpha8) || Input.GetKeyDown(KeyCode.Keypad8))
        {
            EvaluateAnswer(8, false);
        }
        else if (Input.GetKeyDown(KeyCode.Alpha9) || Input.GetKeyDown(KeyCode.Keypad9))
        {
            EvaluateAnswer(9, false);
        }
        else if (Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Keypad0))
        {
            EvaluateAnswer(10, false);
        }
    }

    /// <summary>
    /// Runs before a session; when voice is off it asks whether to turn it on, and callback runs
    /// after either choice. Listeners are cleared first so callbacks from earlier popups do not
    /// also fire.
    /// </summary>
    public IEnumerator PreSessionSetup(PopupConfirm popupConfirm, bool isVoiceEnabled, UnityAction callback)
    {
        if (isVoiceEnabled == false)
        {
            popupConfirm.ShowPopup("Voice recognition is preferred for +Math. Do you want to enable it now?",
                WarningColor.Hidden, "Yes", "No");

            popupConfirm.OnContinue.RemoveAllListeners();
            popupConfirm.OnContinue.AddListener(() =>
            {
                _exerciseManager.ToggleVoiceRecognition();
                callback();
            });

            popupConfirm.OnCancel.RemoveAllListeners();
            popupConfirm.OnCancel.AddListener(callback);
        }
        else
        {
            callback();
        }

        // Yields once so the caller can run this as a coroutine.
        yield return null;
    }

    public void Setup(int opCount, int exposureTime, float trialDuration)
    {
        if (_mathOpItem == null)
        {
            // Builds every sum i + j with i from 1 to 8 and j from 1 up to 9 - i, so each answer
            // is between 2 and 9; that gives 8 + 7 + ... + 1 = 36 sums.
            _mathOpItem = ScriptableObject.CreateInstance<MathOpItem>();

            var dataList = new List<MathOpItemData>();

            for (int i = 1; i < 9; i++)
            {
                for (int j = 1; j < 10 - i; j++)
                {
                    dataList.Add(new MathOpItemData()
                    {
                        Left = i,
                        Right = j,
                        Operator = "+",
                        Answer = i + j,
                    });
                }
            }

            _mathOpItem.Data = dataList.ToArray();
        }

        _currentTrialData = new MathOpResultsTrialData();

        _opsPerTrial = opCount;
        _exposureTime = exposureTime;

        // Every trial starts with the full index range, so sums can repeat across trials but not
        // consecutively.
        _nextMathOpIndexes = Enumerable.Range(0, _mathOpItem.Data.Length).ToList();

        _prevMathOpIndexValue = -1;

        if (_showAnswerDelay == null)
        {
            // Built on the first Setup only and reused afterward.
            _showAnswerDelay = new WaitForSeconds(_showAnswerDelayDuration);
        }

        Setup(trialDuration);
    }

    protected override IEnumerator StartTrial()
    {
        yield return base.StartTrial();

        // Response time for the first sum is measured from here, so it includes the display delay
        // before the sum appears.
        _prevResponseTimer = Time.time;

        // This first display is started outside _showMathOpItemCoroutine, so Unload does not stop
        // it.
        StartCoroutine(ShowMathOpItem());
    }

    public override void EndTrial()
    {
        base.EndTrial();

        _label.text = "";

        // If the trial ends before enough answers, the sum on screen is logged once as a failed,
        // unanswered entry timed from the last answer or the start.
        if (_currentTrialData.Data.Count < _opsPerTrial)
        {
            _currentTrialData.Data.Add(new MathOpTrialData()
            {
                bIsSuccess = false,
                fResponseTime = Time.time - _prevResponseTimer,
                fInputDelay = 0.0f,
                iLeft = _currentMathOp.Left,
                iRight = _currentMathOp.Right,
                sOperator = _currentMathOp.Operator,
                sInput = "",
                sInputType = ""
            });
        }

        _allTrialData.Add(GenerateTrialData());
    }

    private MathOpResultsTrialData GenerateTrialData()
    {
        _currentTrialData.iTotalOps = _opsPerTrial;
        _currentTrialData.iExposureTime = _exposureTime;

        // Success needs both a full set of entries and every one correct, so a trial closed with a
        // missed entry always fails.
        _currentTrialData.bIsSuccess = _currentTrialData.Data.Count == _opsPerTrial &&
            _currentTrialData.Data.All(d => d.bIsSuccess == true);

        // Entries added by EndTrial have an empty input, so they are counted as unanswered.
        _currentTrialData.iTotalAnswered = _currentTrialData.Data.Count(d => !string.IsNullOrWhiteSpace(d.sInput));
        _currentTrialData.iTotalCorrect = _currentTrialData.Data.Count(d => d.bIsSuccess);

        return _currentTrialData;
    }

    public MathOpResultsTrialData GetTrialResult()
    {
        return _currentTrialData;
    }

    /// <summary>
    /// Returns the cached result unless forced; computing it also stops the microphone.
    /// </summary>
    public MathOpResultsSessionData GetSessionResult(bool isForceCompute = false)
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

        _sessionData = new MathOpResultsSessionData();

        var responseTimeList = new List<float>();
        var inputDelayList = new List<float>();

        int totalAnswered = 0;
        int totalCorrect = 0;

        foreach (var trialData in _allTrialData)
        {
            totalAnswered += trialData.iTotalAnswered;
            totalCorrect += trialData.iTotalCorrect;

            foreach (var data in trialData.Data)
            {
                // Get all valid input delays from all trials...

                if (data.fInputDelay > 0.0f)
                {
                    inputDelayList.Add(data.fInputDelay);
                }

                // Get all successful trials' response times...

                if (trialData.bIsSuccess)
                {
                    responseTimeList.Add(data.fResponseTime);
                }
            }
        }

        _sessionData.fAverageResponseTime = responseTimeList.GetMean();
        _sessionData.fAverageInputDelay = inputDelayList.GetMean();
        _sessionData.iOpsPerTrials = _opsPerTrial;
        _sessionData.iTotalOps = _allTrialData.Count * _opsPerTrial;
        _sessionData.iExposureTime = _exposureTime;
        _sessionData.iTotalAnswered = totalAnswered;
        _sessionData.iTotalCorrect = totalCorrect;

        return _sessionData;
    }

    private void EvaluateAnswer(int answer, bool isFromMicrophone)
    {
        // While the feedback fade plays the trial is still running, so a second answer in that
        // window is also scored against the same sum.
        if (_isTrialRunning)
        {
            bool isSuccess = _currentMathOp.Answer == answer;

            // Log trial data if still the first 2-3 ops...
            if (_currentTrialData.Data.Count < _opsPerTrial)
            {
                float loudnessTimeDelay = Time.time - _prevLoudnessTimer;
                // Input delay is the time since the last loud microphone frame, kept only for
                // voice answers and only under _micMaxInputDelay.
                bool isDelayWithinRange = isFromMicrophone && _isRecordMicInputDelay && loudnessTimeDelay < _micMaxInputDelay;

                _currentTrialData.Data.Add(new MathOpTrialData()
                {
                    bIsSuccess = isSuccess,
                    fResponseTime = Time.time - _prevResponseTimer,
                    fInputDelay = isDelayWithinRange ? loudnessTimeDelay : 0.0f,
                    sInput = answer.ToString(),
                    sInputType = isFromMicrophone ? "voice" : "keyboard",
                    sOperator = _currentMathOp.Operator,
                    iLeft = _currentMathOp.Left,
                    iRight = _currentMathOp.Right
                });

                // The next sum's response time starts here, so it includes the fade and display
                // delay.
                _prevResponseTimer = Time.time;
            }

            // End trial if user has correctly answered the required ops or overtime
            if (_currentTrialData.Data.Count >= _opsPerTrial || Time.time - _trialStartTime > _trialDuration)
            {
                _executeProtocol.IsReadyToEndTrial = true;
            }

            // The next step waits for the fade to finish so feedback and the next sum never
            // overlap.
            _animateAnswerCoroutine = StartCoroutine(AnimateAnswer(isSuccess, () =>
            {
                // Show another op if there's still time...

                if (_currentTrialData.Data.Count < _opsPerTrial && Time.time - _trialStartTime < _trialDuration)
                {
                    _showMathOpItemCoroutine = StartCoroutine(ShowMathOpItem());
                }
                else
                {
                    _isTrialRunning = false;
                    _label.text = "";
                }
            }));
        }
    }

    protected override void Autoplay()
    {
        // Range(0, 3) returns 0, 1 or 2, so two out of three simulated answers show as correct;
        // nothing is recorded.
        bool isSuccess = UnityEngine.Random.Range(0, 3) >= 1;

        _animateAnswerCoroutine = StartCoroutine(AnimateAnswer(isSuccess, () =>
        {
            _showMathOpItemCoroutine = StartCoroutine(ShowMathOpItem());
        }));
    }

    /// <summary>
    /// Fades the label from the opaque feedback color to its transparent copy over
    /// _labelAnimationDuration, then runs callback; feedback audio is skipped in autoplay.
    /// </summary>
    private IEnumerator AnimateAnswer(bool isSuccess, System.Action callback)
    {
        var startColor = isSuccess ? _labelSuccessColor : _labelFailColor;
        var endColor = isSuccess ? _labelSuccessColorEnd : _labelFailColorEnd;

        if (isSuccess )
        {
            startColor = _labelSuccessColor;
            endColor = _labelSuccessColorEnd;

            if (_executeProtocol.IsAutoplay == false)
            {
                PersistentAudioHelper.PlayAudio(_audioSuccess, 0.2f, 1.0f);
            }
        }
        else
        {
            startColor = _labelFailColor;
            endColor = _labelFailColorEnd;

            if (_executeProtocol.IsAutoplay == false)
            {
                PersistentAudioHelper.PlayAudio(_audioFail, 0.2f, 1.0f);
            }
        }

        float timer = 0.0f;

        // Advances by frame time and yields each frame; the ratio may slightly exceed 1 on the
        // last frame, which Color.Lerp clamps.
        while (timer <= _labelAnimationDuration)
        {
            timer += Time.deltaTime;
            _label.color = Color.Lerp(startColor, endColor, timer / _labelAnimationDuration);

            yield return null;
        }

        callback();
    }

    private IEnumerator ShowMathOpItem()
    {
        // The delay runs before the label is reset, so the faded label stays transparent during
        // it.
        yield return _showAnswerDelay;

        _label.color = _labelNeutralColor;
        _labelTransform.localPosition = Vector3.zero;

        // Draws the next sum, excluding the one just shown, and keeps _prevMathOpIndexValue in
        // step.
        _currentMathOp = _mathOpItem.Data[GetNextRandomIndex(_nextMathOpIndexes, ref _prevMathOpIndexValue)];
        _label.text = _currentMathOp.Left + _currentMathOp.Operator + _currentMathOp.Right;

        _label.gameObject.SetActive(true);
    }

    /// <summary>
    /// Picks a random entry, removes it from the pool, and returns the previous value to the pool.
    /// Example: pool [0,1,2], prev -1, draws 1 to give pool [0,2]; drawing 2 next gives [0,2,1]
    /// then [0,1]. After the first draw the pool always lacks exactly the value just returned.
    /// </summary>
    private int GetNextRandomIndex(List<int> list, ref int prevIndex)
    {
        int randomListIndex = Random.Range(0, list.Count);
        int value = list[randomListIndex];

        // With a one-item bank nothing is removed, so the only sum is returned every time.
        if (_mathOpItem.Data.Length > 1)
        {
            if (prevIndex >= 0)
            {
                // Appending before RemoveAt leaves randomListIndex pointing at the chosen entry.
                list.Add(prevIndex);
            }

            list.RemoveAt(randomListIndex);
            prevIndex = value;
        }

        return value;
    }

    public override void InitializeVoiceCommands()
    {
        // Skips registration if already done or voice control is off; the base call then opens the
        // microphone and sets the flag.
        if (_isVoiceCommandsInitialized || _executeProtocol.IsVoiceControlEnabled == false)
        {
            return;
        }

        base.InitializeVoiceCommands();

        // Entry i is the phrase set for the number i + 1; each command's action passes that number
        // as the answer.
        string[] inputs = new string[] { "One|Won|When", "Two|Tew|Thuy|To|Too|Tue|Tui", "Three|Tree",
            "Four|Faure|For|Fore", "Five", "Six", "Seven", "Eight|Ait|Ate|Aydt|Eat", "Nine", "Ten|Tenn|Tenne" };

        for (int i = 0; i < inputs.Length; i++)
        {
            string input = inputs[i];
            // A copy of the loop index is captured so each command keeps its own number.
            int index = i;

            _executeProtocol.VoiceControl.Commands.Add(new Recognissimo.Components.VoiceControlCommand(input, () =>
            {
                string delayMsg = _isRecordMicInputDelay ? $" ({(Time.time - _prevLoudnessTimer).ToDecimalFormat(2, 0, true)}s delay)" : "";
                Debug.Log($"Voice Input: {input}{delayMsg}");

                // Logs the time since the last loud frame, then scores the answer only if voice
                // control is still enabled.
                if (_executeProtocol.IsVoiceControlEnabled)
                {
                    EvaluateAnswer(index + 1, true);
                }
            }));
        }


    }
}
