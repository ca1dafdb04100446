// Stands in for the project's missing ExecuteProtocol, rebuilt from its callers and the Trial*State classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Recognissimo.Components;
using SyleRio.Assessment;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Runs a training session in the exercise scene. The settings come from DataManager's
/// CurrentSelectedData; each trial goes pre-events → presentation → movement → answer →
/// identification → correction through the Trial*State objects, and the session ends in the
/// post-events state. Training and open training sessions are recorded through RecordedData and
/// uploaded by RecordedDataManager; warm-up loops until the user leaves, the demo ends after its
/// first movement, and previews keep moving.
/// </summary>
public class ExecuteProtocol : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private ExerciseManager _exerciseManager;
    [SerializeField] private RecordedDataManager _recordedDataManager;
    [SerializeField] private Target _targetPrefab;
    [SerializeField] private Transform _containerTransform;
    /// <summary>
    /// Objects spawn at random local positions within plus or minus these extents.
    /// </summary>
    [SerializeField] private Vector3 _spawnExtents = new Vector3(4f, 4f, 4f);
    [SerializeField] private GameObject _cubeSides;
    [SerializeField] private GameObject _cubeLines;
    [SerializeField] private bool _isToggleTransparentWalls;
    [SerializeField] private Material _transparentWallMaterial;

    [Header("Popups")]
    [SerializeField] private WarmUp _warmUp;
    [SerializeField] private PopupConfirm _popupConfirm;
    [SerializeField] private PostTraining _postTraining;
    [SerializeField] private AssessmentManager _assessmentManager;
    [SerializeField] private PostDemo _postDemo;

    [Header("Dual Tasks")]
    [SerializeField] private StroopTest _stroopTest;
    [SerializeField] private MathOpTest _mathOpTest;
    [SerializeField] private MemoryTest _memoryTest;
    [SerializeField] private ImpulseTest _impulseTest;
    [SerializeField] private ReactTest _reactTest;
    [SerializeField] private DistractionTest _distractionTest;
    [SerializeField] private OpticFlowTest _opticFlowTest;

    [Header("Voice")]
    [SerializeField] private VoiceControl _voiceControl;
    [SerializeField] private float _maxVoiceRecognitionOvertime = 2f;

    [Header("Trial")]
    [SerializeField] private int _staminaLives = 3;
    [SerializeField] private bool _isShowResponseTime;
    [SerializeField] private bool _isShowDuration;
    [SerializeField] private float _speedAdjustStep = 0.1f;
    /// <summary>
    /// Dynamic trials step through these multiples of the trial speed, one every DynamicInterval
    /// seconds, so the whole list spans one trial.
    /// </summary>
    [SerializeField] private float[] _dynamicSpeedMultipliers = { 1f, 1.25f, 0.75f, 1.5f };

    [Header("Spinning Cube")]
    [SerializeField] private bool _isSpinCubeOnAnswer = true;
    [SerializeField] private Vector2 _spinningCubeTilt = new Vector2(10f, 15f);
    [SerializeField] private float _spinningCubeSpeed = 0.25f;

    /// <summary>
    /// Speed multipliers for 1 to 4 targets, as DataManager applies them to a baseline; dividing by
    /// them brings a score back to its 4-target level.
    /// </summary>
    private static readonly float[] _targetSpeedMultipliers = { 3.375f, 2.25f, 1.5f, 1f };
    private static readonly KeyCode[] _numberKeys =
    {
        KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5,
        KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9
    };
    private static readonly KeyCode[] _keypadKeys =
    {
        KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4, KeyCode.Keypad5,
        KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8, KeyCode.Keypad9
    };

    private DataManager _dataManager;
    private TrialCorrectionState _correctionState;
    private IExerciseAlgorithm _algorithm;
    private List<string> _successList;
    private List<int> _correctSelectionList;
    private RecordedData _recordedData;
    private DualTaskTest _activeDualTask;
    private bool _isDualTaskReady;
    private bool _isDualTaskTrialRunning;
    private bool _isTrialFinished;
    private bool _isWaitingForWarmUp;
    private float _initialSpeed;
    private float _trialSpeed;
    private int _dynamicSpeedIndex;
    private int _successfulTrialCount;
    private int _totalCorrectSelections;
    private int _targetsMissed;
    private Coroutine _spinningCubeCoroutine;
    private Dictionary<MeshRenderer, Material> _originalWallMaterials = new Dictionary<MeshRenderer, Material>();

    #region Properties

    public ExerciseManager ExerciseManager => _exerciseManager;
    public WarmUp WarmUp => _warmUp;
    public Transform ContainerTransform => _containerTransform;
    public GameObject CubeSides => _cubeSides;
    public GameObject CubeLines => _cubeLines;
    public bool IsToggleTransparentWalls => _isToggleTransparentWalls;

    public VoiceControl VoiceControl => _voiceControl;
    public bool IsVoiceControlEnabled { get; private set; }
    /// <summary>
    /// True while the speech device hears the user; a dual task waits for it to turn false before
    /// it lets a voice trial end.
    /// </summary>
    public bool IsUserSpeaking { get; set; }
    public float MaxVoiceRecognitionOvertime => _maxVoiceRecognitionOvertime;

    public bool IsReadyToEndTrial { get; set; }
    /// <summary>
    /// Raised when the movement time is up while a voice dual task may still be answering.
    /// </summary>
    public event Action OnTryToEndTrial;

    public IProtocolTrialStates CurrentState { get; set; }
    public TrialPreEventsState PreEventsState { get; private set; }
    public TrialPresentationState PresentationState { get; private set; }
    public TrialMovementState MovementState { get; private set; }
    public TrialAnswerState AnswerState { get; private set; }
    public TrialIdentificationState IdentificationState { get; private set; }
    public TrialPostEventsState PostEventsState { get; private set; }
    public bool MovementStateHasStarted { get; set; }
    /// <summary>
    /// Time.time when the answer state was entered; target response times are measured from it.
    /// </summary>
    public float TimeSinceAnswerStateEnter { get; private set; }
    public string PlayMode { get; private set; }
    public TrialData DataToRecord { get; private set; }

    public List<GameObject> TrialTracker { get; set; }
    public bool IsStaminaMode { get; private set; }
    public bool IsShowResponseTime { get; private set; }
    public bool IsShowDuration { get; private set; }
    public bool IsAutoplay { get; private set; }
    public bool IsAssessment { get; private set; }
    public bool IsOverload { get; private set; }
    public bool IsDynamic { get; private set; }
    public bool OpticFlow { get; private set; }
    public int StaminaCurrentLives { get; private set; }
    public int TotalTrialCount { get; private set; }
    public int CorePlusTrial { get; private set; }
    public int CurrentTrialCount { get; set; }
    public int NumberOfObjects { get; private set; }
    public int NumberOfTargets { get; private set; }
    /// <summary>
    /// Lower-case target strategy: "selective", "distribute" or empty.
    /// </summary>
    public string BlueTargets { get; private set; }
    public float Speed { get; private set; }
    public float CorePlusDuration { get; private set; }
    public float Duration { get; private set; }
    public float DynamicInterval { get; private set; }
    public float IndexDuration { get; private set; }
    public float AnswerDuration { get; private set; }
    /// <summary>
    /// Time.unscaledTime when the session started; pause times are stored relative to it.
    /// </summary>
    public float StartTime { get; private set; }
    public List<PauseData> PauseData { get; private set; } = new List<PauseData>();

    public Target[] Targets { get; private set; }
    public List<Target> SelectedTargetsList { get; set; } = new List<Target>();
    public List<Target> UserTargetChoicesList { get; private set; } = new List<Target>();
    public int ClickCounter { get; set; }
    public bool isSpinningCubeActive { get; private set; }

    #endregion

    #region Unity Messages

    private void Awake()
    {
        _dataManager = Singleton<DataManager>.Instance;
    }

    private void OnEnable()
    {
        VELVOLIOEventManager.StartListening("OnPresentationEnter", PresentTargets);
        VELVOLIOEventManager.StartListening("OnMovementEnter", StartMovement);
        VELVOLIOEventManager.StartListening("OnAnswerEnter", EnterAnswer);
        VELVOLIOEventManager.StartListening("OnAnswerExit", StopSpinningCube);
        VELVOLIOEventManager.StartListening("OnIdentificationExit", EvaluateTrial);
        VELVOLIOEventManager.StartListening("OnCorrectionExit", MarkTrialFinished);
        VELVOLIOEventManager.StartListening("OnCheckAnswer", CheckAnswer);
    }

    private void OnDisable()
    {
        VELVOLIOEventManager.StopListening("OnPresentationEnter", PresentTargets);
        VELVOLIOEventManager.StopListening("OnMovementEnter", StartMovement);
        VELVOLIOEventManager.StopListening("OnAnswerEnter", EnterAnswer);
        VELVOLIOEventManager.StopListening("OnAnswerExit", StopSpinningCube);
        VELVOLIOEventManager.StopListening("OnIdentificationExit", EvaluateTrial);
        VELVOLIOEventManager.StopListening("OnCorrectionExit", MarkTrialFinished);
        VELVOLIOEventManager.StopListening("OnCheckAnswer", CheckAnswer);
    }

    private void Start()
    {
        LoadSettings();

        // The demo's "begin the session" does what the intro's other choice does: the training
        // scene is loaded again for the session of the user's program.
        if (_postDemo != null)
        {
            _postDemo.OnSubmit = () =>
            {
                _dataManager.TrainingSceneType = TrainingSceneType.Training;
                SceneManager.LoadScene("Scenes/TrainingScene");
            };
        }

        // Warm-up waits for its settings popup; each submit restarts the session with its values.
        if (_dataManager.TrainingSceneType == TrainingSceneType.WarmUp && _warmUp != null)
        {
            _isWaitingForWarmUp = true;
            _warmUp.OnSubmit = OnWarmUpSubmit;
            _warmUp.ShowPopup();
            return;
        }

        BeginSession();
    }

    private void Update()
    {
        // States do not run while paused, so no key press or timer reaches them.
        if (CurrentState == null || (_exerciseManager != null && _exerciseManager.IsPaused))
        {
            return;
        }

        CurrentState.UpdateState();

        // The correction state always moves on to presentation; the end of a trial is routed here
        // instead, to new targets or to the end of the session.
        if (_isTrialFinished)
        {
            _isTrialFinished = false;
            FinishTrial();
        }
    }

    #endregion

    #region Session

    /// <summary>
    /// Starts the session again from its first trial. With isReloadSettings the settings are read
    /// again from DataManager, otherwise the session's own settings and start speed are reused.
    /// </summary>
    public void ResetSession(bool isReloadSettings = false)
    {
        if (isReloadSettings)
        {
            LoadSettings();
        }

        BeginSession();
    }

    private void OnWarmUpSubmit(int targets, int duration, float speed)
    {
        // The first submit has just set the upcoming exercise, so the mode is read again before
        // the popup's values are applied.
        LoadSettings();
        NumberOfTargets = targets;
        Duration = duration;
        DynamicInterval = Duration / Mathf.Max(1, _dynamicSpeedMultipliers.Length);
        Speed = speed;
        _initialSpeed = speed;
        _isWaitingForWarmUp = false;
        BeginSession();
    }

    private void LoadSettings()
    {
        CurrentExerciseData data = _dataManager.CurrentSelectedData;
        TrainingSceneType sceneType = _dataManager.TrainingSceneType;

        PlayMode = data.sPlayMode;
        NumberOfObjects = data.iObjects;
        NumberOfTargets = data.iTargets;
        TotalTrialCount = data.iTrials;
        CorePlusTrial = data.iCorePlusTrial;
        CorePlusDuration = data.fCorePlusDuration;
        Duration = data.fTrialDuration;
        IndexDuration = data.fIndexDuration;
        AnswerDuration = data.fAnswerDuration;
        Speed = data.fSpeedOverride > 0 ? data.fSpeedOverride : data.fInitial_Speed;
        _initialSpeed = Speed;
        BlueTargets = string.IsNullOrWhiteSpace(data.BlueTargets) ? "" : data.BlueTargets.Trim().ToLower();
        IsDynamic = data.bDynamic;
        OpticFlow = data.bOpticFlow;

        string trialMode = string.IsNullOrWhiteSpace(data.sTrialMode) ? "" : data.sTrialMode.Trim().ToLower();
        IsStaminaMode = trialMode.Contains("stamina");
        IsOverload = trialMode.Contains("overload");

        IsAutoplay = sceneType == TrainingSceneType.Preview;
        // Only a program session can be an assessment; open training has no program.
        IsAssessment = sceneType == TrainingSceneType.Training && _dataManager.NextSessionInfo != null &&
                       _dataManager.NextSessionInfo.Data != null &&
                       _dataManager.NextSessionInfo.Data.CurrentProgramInfo != null &&
                       _dataManager.NextSessionInfo.Data.CurrentProgramInfo.IsAssessment;
        IsShowResponseTime = _isShowResponseTime;
        IsShowDuration = _isShowDuration;
        DynamicInterval = Duration / Mathf.Max(1, _dynamicSpeedMultipliers.Length);
    }

    private void BeginSession()
    {
        if (_isWaitingForWarmUp)
        {
            return;
        }

        // Also stops a pending answer switch, the cube motions and the dual-task setup.
        StopAllCoroutines();
        StopSpinningCube();
        StopTargets();
        EndDualTaskTrial();
        UnloadDualTask();

        CurrentState = null;
        _isTrialFinished = false;
        StartCoroutine(RunSession());
    }

    private IEnumerator RunSession()
    {
        // One frame lets the scene's other Start methods run first, such as RecordedDataManager's.
        yield return null;

        Speed = _initialSpeed;
        CurrentTrialCount = 0;
        ClickCounter = 0;
        StaminaCurrentLives = _staminaLives;
        MovementStateHasStarted = false;
        IsReadyToEndTrial = false;
        SelectedTargetsList = new List<Target>();
        UserTargetChoicesList = new List<Target>();
        PauseData = new List<PauseData>();
        DataToRecord = new TrialData();
        _successList = new List<string>();
        _correctSelectionList = new List<int>();
        _successfulTrialCount = 0;
        _totalCorrectSelections = 0;
        _targetsMissed = 0;
        StartTime = Time.unscaledTime;

        SpawnTargets();
        CreateStates();
        CreateAlgorithm();

        // The trial trackers are built from TotalTrialCount, CorePlusTrial and IsStaminaMode.
        _exerciseManager.Init();
        UpdateSpeedText();
        if (_exerciseManager.DurationText != null)
        {
            _exerciseManager.DurationText.text = Mathf.RoundToInt(Duration) + "s";
        }

        StartRecording();

        _activeDualTask = PickDualTask();
        if (_activeDualTask != null)
        {
            _activeDualTask.Init(this);
            _isDualTaskReady = true;
        }

        // Voice starts after the dual task's Init, which sets the words its commands are made of.
        if (!IsAutoplay && _dataManager.AllUserInfo != null && _dataManager.AllUserInfo.Data != null &&
            _dataManager.AllUserInfo.Data.IsVoiceRecognitionEnabled)
        {
            LoadVoiceRecognition();
        }

        yield return PrepareDualTaskSession();

        CurrentState = PreEventsState;
    }

    private void CreateStates()
    {
        // The states read the scene type and durations when built, so they are made per session.
        PreEventsState = new TrialPreEventsState(this);
        PresentationState = new TrialPresentationState(this);
        MovementState = new TrialMovementState(this);
        AnswerState = new TrialAnswerState(this);
        IdentificationState = new TrialIdentificationState(this);
        _correctionState = new TrialCorrectionState(this);
        PostEventsState = new TrialPostEventsState(this);
    }

    /// <summary>
    /// Picks the speed algorithm from the trial mode through the algorithm registry. Names are
    /// matched in this order, so "FixedAdaptiveMini" runs AdaptiveMini.
    /// </summary>
    private void CreateAlgorithm()
    {
        string trialMode = _dataManager.CurrentSelectedData.sTrialMode;
        trialMode = string.IsNullOrWhiteSpace(trialMode) ? "" : trialMode.Trim().ToLower();
        float speed = Speed;

        string algorithmName;
        IExerciseAlgorithm algorithm;
        if (trialMode.Contains("overload"))
        {
            algorithmName = "overload";
            algorithm = new Overload(speed, 0, NumberOfTargets, _correctSelectionList);
        }
        else if (trialMode.Contains("stamina"))
        {
            algorithmName = "stamina";
            algorithm = new Stamina(speed, NumberOfTargets);
        }
        else if (trialMode.Contains("sustain"))
        {
            algorithmName = "sustain";
            algorithm = new Sustain(ref _successList, ref speed);
        }
        else if (trialMode.Contains("adaptivemini"))
        {
            algorithmName = "adaptivemini";
            algorithm = new AdaptiveMini(ref _successList, ref speed, IsAssessment);
        }
        else if (trialMode.Contains("fixed") || !trialMode.Contains("adaptive"))
        {
            algorithmName = "fixed";
            algorithm = new Fixed(speed);
        }
        else
        {
            algorithmName = "adaptive";
            algorithm = new Adaptive(ref _successList, ref speed, IsAssessment);
        }

        ExerciseAlgorithmFactory.Instance.RegisterAlgorithm(algorithmName, algorithm);
        _algorithm = ExerciseAlgorithmFactory.Instance.CreateAlgorithm(algorithmName);
    }

    private bool IsRecordedSession()
    {
        return _dataManager.TrainingSceneType == TrainingSceneType.Training ||
               _dataManager.TrainingSceneType == TrainingSceneType.OpenTraining;
    }

    private bool IsCorePlusTrial()
    {
        return CorePlusTrial > 0 && CorePlusTrial == CurrentTrialCount;
    }

    private bool IsSessionComplete()
    {
        if (_dataManager.TrainingSceneType == TrainingSceneType.WarmUp)
        {
            return false;
        }

        if (IsStaminaMode && StaminaCurrentLives <= 0)
        {
            return true;
        }

        return CurrentTrialCount >= TotalTrialCount;
    }

    /// <summary>
    /// Runs when the correction state has handed over to presentation: clears the trial and either
    /// picks new targets or ends the session.
    /// </summary>
    private void FinishTrial()
    {
        if (Targets != null)
        {
            foreach (Target target in Targets)
            {
                target.ShowHalo(false);
                target.SetHaloColor(Target.TargetColor.Normal);
            }
        }

        ClickCounter = 0;
        UserTargetChoicesList.Clear();

        if (IsSessionComplete())
        {
            EndSession();
        }
        else
        {
            CurrentState = PreEventsState;
        }
    }

    private void EndSession()
    {
        CurrentState = PostEventsState;
        StopSpinningCube();
        ShowCursor(true);

        if (_dataManager.TrainingSceneType == TrainingSceneType.Demo)
        {
            UnloadDualTask();
            if (_postDemo != null)
            {
                _postDemo.ShowPopup();
            }
            return;
        }

        float score = CalculateSessionScore();
        if (_recordedData != null)
        {
            RecordSession(score);
        }
        TrainingResultsData results = CreateTrainingResults(score);
        UnloadDualTask();
        StopVoiceControl();

        VELVOLIOEventManager.TriggerEvent("OnExerciseEnd");

        if (_recordedData == null)
        {
            return;
        }

        // The results screen saves the open-training flag into the session before it is uploaded.
        _recordedDataManager.FormatCapturedData();
        if (IsAssessment && _assessmentManager != null)
        {
            _assessmentManager.ShowPopup(NumberOfTargets, Mathf.RoundToInt(Duration), Speed);
        }
        else if (_postTraining != null)
        {
            _postTraining.gameObject.SetActive(true);
            _postTraining.Init(results);
        }
        _recordedDataManager.SubmitSessionData();
    }

    private float CalculateSessionScore()
    {
        int scoredTrials = _successList.Count;
        if (_algorithm is Stamina stamina)
        {
            return scoredTrials > 0 ? stamina.CalculateScore(scoredTrials, _targetsMissed) : Speed;
        }

        if (_algorithm is Overload overload)
        {
            overload.UpdateProperties(Speed, scoredTrials, NumberOfTargets);
        }

        return _algorithm.CalculateScore();
    }

    #endregion

    #region Recording

    private void StartRecording()
    {
        _recordedData = null;
        if (!IsRecordedSession() || _recordedDataManager == null)
        {
            return;
        }

        CurrentExerciseData data = _dataManager.CurrentSelectedData;
        bool isOpenTraining = _dataManager.TrainingSceneType == TrainingSceneType.OpenTraining;
        CurrentProgramInfo program = isOpenTraining || _dataManager.NextSessionInfo == null || _dataManager.NextSessionInfo.Data == null
            ? null
            : _dataManager.NextSessionInfo.Data.CurrentProgramInfo;

        if (string.IsNullOrWhiteSpace(_dataManager.CurrentSessionID))
        {
            _dataManager.CurrentSessionID = Guid.NewGuid().ToString();
        }

        _recordedData = new RecordedData
        {
            SessionID = _dataManager.CurrentSessionID,
            sNTP = program != null ? program.sCurrentNTP : "",
            sNTPPh = program != null ? program.sCurrentNTPPh : "",
            sNTe = _dataManager.SelectedNTeInstance,
            NTeTemplate = data.NTeTemplate,
            sRenderingMode = _dataManager.ConfigData != null ? _dataManager.ConfigData.RenderingMode : "",
            TargetSetting = data.TargetSetting,
            iObjects = NumberOfObjects,
            iTargets = NumberOfTargets,
            iTrials = TotalTrialCount,
            sTrialMode = data.sTrialMode,
            bDynamic = IsDynamic,
            bSelective = BlueTargets == "selective",
            bDistribute = BlueTargets == "distribute",
            bOpticFlow = OpticFlow,
            fOpticFlowSpeed = data.fOpticFlowSpeed,
            fBeamSpeed = data.fBeamSpeed,
            fTrialDuration = Duration,
            fSelectDuration = (int)data.fSelectDuration,
            fCorePlusDuration = CorePlusDuration,
            iCorePlusTrials = CorePlusTrial,
            dDateRun = DateTime.Now.ToStringAPI(),
            // The zone's initials, as the sessions graph writes them, e.g. "CET".
            sDateRunTimezone = string.Concat(TimeZoneInfo.Local.StandardName.Split(' ').Where(e => e.Length > 0).Select(e => e[0])),
            IsAssessment = IsAssessment,
            IsGuidedProgram = program != null && program.IsGuidedProgram,
            bOpenTraining = isOpenTraining,
            fInitialSpeed = Speed
        };

        _recordedDataManager.SubmitVelvoLioSessionInProgress(_recordedData);
    }

    private void RecordTrial(int correctSelections, bool isSuccess, float overloadScore)
    {
        if (_recordedData == null)
        {
            return;
        }

        _recordedData.fResponseTime = DataToRecord.fResponseTime;
        _recordedData.iNumberOfCorrectSelections = correctSelections;
        _recordedData.iNumberOfTotalSelections += correctSelections;
        _recordedData.bIsSuccess = isSuccess;
        _recordedData.fDifficultySpeed = _trialSpeed;
        _recordedData.fOverloadScore = overloadScore;
        // Each pick as number:input:seconds, in the order the user made them.
        _recordedData.UserInput = string.Join(",", UserTargetChoicesList.Select(t =>
            t.Id + ":" + t.Input + ":" + t.ResponseTime.ToString("0.00", CultureInfo.InvariantCulture)));

        _recordedData.SubmitTrial(trialData => _recordedDataManager.SubmitTrialData(trialData));
    }

    private void RecordSession(float score)
    {
        int scoredTrials = _successList.Count;
        float normAt4 = NumberOfTargets >= 1 && NumberOfTargets <= 4 ? score / _targetSpeedMultipliers[NumberOfTargets - 1] : score;

        float pausedTime = 0f;
        foreach (PauseData pause in PauseData)
        {
            if (pause.fResumeTime > pause.fPauseTime)
            {
                pausedTime += pause.fResumeTime - pause.fPauseTime;
            }
        }

        _recordedData.fScore = score;
        _recordedData.fDifficultySpeed = Speed;
        _recordedData.bIsSuccess = scoredTrials > 0 && _successfulTrialCount == scoredTrials;
        _recordedData.iNumberOfCorrectSelections = _totalCorrectSelections;
        _recordedData.fAverageResponseTime = _recordedData.GetAverageResponseTime();
        _recordedData.fNormAt1 = normAt4 * _targetSpeedMultipliers[0];
        _recordedData.fNormAt2 = normAt4 * _targetSpeedMultipliers[1];
        _recordedData.fNormAt3 = normAt4 * _targetSpeedMultipliers[2];
        _recordedData.fNormAt4 = normAt4;
        _recordedData.fTotalTime = Time.unscaledTime - StartTime - pausedTime;
        _recordedData.fIndexTime = IndexDuration;
        _recordedData.fFeedbackTime = AnswerDuration;
        _recordedData.Pauses = "[" + string.Join(",", PauseData.Select(p => JsonUtility.ToJson(p))) + "]";
        if (_algorithm is Overload)
        {
            _recordedData.fOverloadScore = score;
        }
        RecordDualTaskSession();

        _recordedData.SubmitSession();
        _recordedDataManager.SaveTrialData(_recordedData);
    }

    private TrainingResultsData CreateTrainingResults(float score)
    {
        int scoredTrials = _successList.Count;
        TrainingResultsData results = new TrainingResultsData
        {
            NTScore = score,
            NTSpeed = Speed
        };

        string displayScore = _dataManager.CurrentSelectedData.sDisplayScore;
        displayScore = string.IsNullOrWhiteSpace(displayScore) ? "" : displayScore.Trim().ToLower();
        if (displayScore.Contains("correct"))
        {
            results.ScoreDisplayType = TrainingResultsData.ScoreDisplay.CorrectSelections;
            results.Score = _totalCorrectSelections;
            results.ScoreTotal = NumberOfTargets * scoredTrials;
        }
        else if (displayScore.Contains("successful"))
        {
            results.ScoreDisplayType = TrainingResultsData.ScoreDisplay.SuccessfulTrials;
            results.Score = _successfulTrialCount;
            results.ScoreTotal = scoredTrials;
        }
        else
        {
            results.Score = _recordedData != null ? _recordedData.fNormAt4 : score;
        }

        if (_recordedDataManager != null)
        {
            results.NTTAScore = _recordedDataManager.GetCorrectNTTAAnswers();
            results.NTTAScoreTotal = _recordedDataManager.GetTotalNTTAAnswers();
        }

        if (_isDualTaskReady)
        {
            if (_activeDualTask == _stroopTest)
                results.StroopAverageResponseTime = _stroopTest.GetSessionResult().fAverageResponseTime;
            else if (_activeDualTask == _mathOpTest)
                results.MathOpAverageResponseTime = _mathOpTest.GetSessionResult().fAverageResponseTime;
            else if (_activeDualTask == _reactTest)
                results.ReactAverageResponseTime = _reactTest.GetSessionResult().fAverageResponseTime;
            else if (_activeDualTask == _impulseTest)
                results.ImpulseAverageResponseTime = _impulseTest.GetSessionResult().fAverageResponseTime;
            else if (_activeDualTask == _memoryTest)
                results.MemoryAverageResponseTime = _memoryTest.GetSessionResult().fAverageResponseTime;
        }

        return results;
    }

    #endregion

    #region Trial Flow

    /// <summary>
    /// Presentation has begun: the chosen targets light up, and in selective mode the blue one
    /// shows its colour.
    /// </summary>
    private void PresentTargets()
    {
        DataToRecord = new TrialData();
        ClickCounter = 0;
        UserTargetChoicesList.Clear();

        foreach (Target target in Targets)
        {
            target.SetHaloColor(OpticFlow ? Target.TargetColor.Blue : Target.TargetColor.Normal);
            if (BlueTargets == "selective" && target.IsBlue)
            {
                target.SetColor(Target.TargetColor.Blue);
            }
        }

        ToggleTargetHalo(true);
    }

    private void StartMovement()
    {
        _trialSpeed = Speed;
        _dynamicSpeedIndex = 0;
        MovementState.Reset();

        foreach (Target target in Targets)
        {
            target.RigBody.isKinematic = false;
            target.AddInitialForce(Speed);
        }

        if (IsCursorHiddenDuringMovement())
        {
            ShowCursor(false);
        }

        StartDualTaskTrial(IsCorePlusTrial() ? CorePlusDuration : Duration);
    }

    private bool IsCursorHiddenDuringMovement()
    {
        TrainingSceneType sceneType = _dataManager.TrainingSceneType;
        return sceneType == TrainingSceneType.Training || sceneType == TrainingSceneType.OpenTraining ||
               sceneType == TrainingSceneType.WarmUp || sceneType == TrainingSceneType.Demo;
    }

    private void EnterAnswer()
    {
        StartCoroutine(EnterAnswerState());
    }

    /// <summary>
    /// The movement state only raises its events, so the switch to the answer state happens here.
    /// A voice dual task first gets up to MaxVoiceRecognitionOvertime seconds to hear a last word.
    /// </summary>
    private IEnumerator EnterAnswerState()
    {
        CurrentState = null;

        if (_isDualTaskTrialRunning && IsVoiceControlEnabled && !IsAutoplay && !IsReadyToEndTrial)
        {
            OnTryToEndTrial?.Invoke();
            float waitStart = Time.time;
            yield return new WaitUntil(() => IsReadyToEndTrial || Time.time - waitStart >= MaxVoiceRecognitionOvertime);
        }

        StopTargets();
        EndDualTaskTrial();

        // The demo only shows the movement, then asks whether the user followed the targets.
        if (_dataManager.TrainingSceneType == TrainingSceneType.Demo)
        {
            EndSession();
            yield break;
        }

        ShowNumbers(true);
        ShowCursor(true);
        TimeSinceAnswerStateEnter = Time.time;
        StartSpinningCube();
        CurrentState = AnswerState;
    }

    private void StopTargets()
    {
        if (Targets == null)
        {
            return;
        }

        foreach (Target target in Targets)
        {
            target.RigBody.velocity = Vector3.zero;
            target.RigBody.isKinematic = true;
        }
    }

    private void CheckAnswer()
    {
        if (CurrentState == AnswerState)
        {
            AnswerState.CheckAnswer(true);
        }
    }

    /// <summary>
    /// The identification state only raises its exit event: the picks are scored and recorded,
    /// the correction is shown, and the correction state takes over.
    /// </summary>
    private void EvaluateTrial()
    {
        int correctSelections = UserTargetChoicesList.Count(t => t.IsTarget);
        bool isSuccess = correctSelections == NumberOfTargets;
        string subStatus = RecordDualTaskTrial();
        float overloadScore = 0f;

        ShowCorrection();

        if (!IsCorePlusTrial())
        {
            _successList.Add(isSuccess ? "success" : "fail");
            _correctSelectionList.Add(correctSelections);
            _totalCorrectSelections += correctSelections;
            _targetsMissed += NumberOfTargets - correctSelections;
            if (isSuccess)
            {
                _successfulTrialCount++;
            }

            if (_algorithm is Overload overload)
            {
                overload.UpdateProperties(Speed, _correctSelectionList.Count, NumberOfTargets);
                overloadScore = overload.CalculateScore();
                _exerciseManager.OverloadCurrentScore.text = overloadScore.ToString("0.00", CultureInfo.InvariantCulture);
                _exerciseManager.OverloadTargetCount.text = _totalCorrectSelections + "/" + NumberOfTargets * _correctSelectionList.Count;
            }
        }

        RecordTrial(correctSelections, isSuccess, overloadScore);
        UpdateTrialTracker(isSuccess, subStatus);

        if (IsShowResponseTime)
        {
            _exerciseManager.ResponseTimeText.text = DataToRecord.fResponseTime.ToString("0.00", CultureInfo.InvariantCulture) + "s";
        }

        // The Core+ trial keeps the speed the user set with the arrow keys.
        if (!IsCorePlusTrial())
        {
            SetSpeed(_algorithm.CalculateSpeed());
        }

        _correctionState.Reset();
        CurrentState = _correctionState;
        if (_containerTransform != null)
        {
            StartCoroutine(_correctionState.ResetCubeRotation());
        }
    }

    /// <summary>
    /// Targets picked keep a normal halo, missed targets get a red one and wrong picks a white
    /// one.
    /// </summary>
    private void ShowCorrection()
    {
        foreach (Target target in Targets)
        {
            bool isPicked = UserTargetChoicesList.Contains(target);
            if (target.IsTarget)
            {
                target.SetHaloColor(isPicked ? Target.TargetColor.Normal : Target.TargetColor.Red);
                target.ShowHalo(true);
            }
            else if (isPicked)
            {
                target.SetHaloColor(Target.TargetColor.White);
                target.ShowHalo(true);
            }
            else
            {
                target.ShowHalo(false);
            }
        }
    }

    private void UpdateTrialTracker(bool isSuccess, string subStatus)
    {
        if (IsStaminaMode)
        {
            if (!isSuccess && !IsCorePlusTrial())
            {
                StaminaCurrentLives--;
            }
            _exerciseManager.StaminaTrackerValue.text = StaminaCurrentLives.ToString();
            return;
        }

        int index = CurrentTrialCount - 1;
        if (TrialTracker == null || index < 0 || index >= TrialTracker.Count)
        {
            return;
        }

        ExerciseManager.TrialSprite trialSprite = _exerciseManager.LoadAssetForEvaluation(isSuccess ? "success" : "fail", "", subStatus);
        Image image = TrialTracker[index].GetComponent<Image>();
        if (trialSprite != null && image != null)
        {
            image.sprite = trialSprite.Sprite;
        }
    }

    private void MarkTrialFinished()
    {
        _isTrialFinished = true;
    }

    #endregion

    #region Dual Tasks

    /// <summary>
    /// The dual task is the one whose settings the exercise filled in; optic flow runs when the
    /// exercise asks for it and no other task does.
    /// </summary>
    private DualTaskTest PickDualTask()
    {
        CurrentExerciseData data = _dataManager.CurrentSelectedData;
        if (data.iStroopWordCount > 0) return _stroopTest;
        if (data.iMathOpCount > 0) return _mathOpTest;
        if (data.iMemoryCount > 0) return _memoryTest;
        if (data.iImpulseExposure > 0) return _impulseTest;
        if (data.iReactExposure > 0) return _reactTest;
        if (data.iDistractionExposure > 0) return _distractionTest;
        if (OpticFlow) return _opticFlowTest;
        return null;
    }

    /// <summary>
    /// The steps some dual tasks take before the first trial: +Math offers to turn voice on and
    /// +Memory shows the shapes to remember.
    /// </summary>
    private IEnumerator PrepareDualTaskSession()
    {
        if (!_isDualTaskReady || IsAutoplay)
        {
            yield break;
        }

        CurrentExerciseData data = _dataManager.CurrentSelectedData;
        bool isDone = false;
        if (_activeDualTask == _mathOpTest && _popupConfirm != null)
        {
            yield return _mathOpTest.PreSessionSetup(_popupConfirm, IsVoiceControlEnabled, () => isDone = true);
            yield return new WaitUntil(() => isDone);
        }
        else if (_activeDualTask == _memoryTest)
        {
            yield return _memoryTest.ShowIconPool(data.iMemoryCount, data.iMemoryExposureCount, TotalTrialCount, () => isDone = true);
            yield return new WaitUntil(() => isDone);
        }
    }

    private void StartDualTaskTrial(float trialDuration)
    {
        if (!_isDualTaskReady)
        {
            return;
        }

        CurrentExerciseData data = _dataManager.CurrentSelectedData;
        if (_activeDualTask == _stroopTest)
            _stroopTest.Setup(data.iStroopWordCount, trialDuration);
        else if (_activeDualTask == _mathOpTest)
            _mathOpTest.Setup(data.iMathOpCount, data.iMathOpExposure, trialDuration);
        else if (_activeDualTask == _memoryTest)
            _memoryTest.Setup(data.iMemoryCount, data.iMemoryExposure, data.iMemoryExposureCount, trialDuration);
        else if (_activeDualTask == _impulseTest)
            _impulseTest.Setup(data.iImpulseExposure, data.sImpulseRate, trialDuration);
        else if (_activeDualTask == _reactTest)
            _reactTest.Setup(data.iReactExposure, trialDuration);
        else if (_activeDualTask == _distractionTest)
            _distractionTest.Setup(data.iDistractionExposure, data.sDistractionMode, data.sDistractionExclude, trialDuration, Targets, NumberOfTargets);
        else if (_activeDualTask == _opticFlowTest)
            _opticFlowTest.Setup(data.fOpticFlowSpeed, trialDuration);

        _isDualTaskTrialRunning = true;
    }

    private void EndDualTaskTrial()
    {
        if (!_isDualTaskTrialRunning)
        {
            return;
        }

        _isDualTaskTrialRunning = false;
        _activeDualTask.EndTrial();
    }

    /// <summary>
    /// Stores the dual task's trial result for the trial record and returns its status for the
    /// trial tracker: "success", "fail", or "" for tasks without a verdict.
    /// </summary>
    private string RecordDualTaskTrial()
    {
        if (!_isDualTaskReady)
        {
            return "";
        }

        bool? isSuccess = null;
        string result = null;
        if (_activeDualTask == _stroopTest)
        {
            StroopResultsTrialData trial = _stroopTest.GetTrialResult();
            isSuccess = trial.bIsSuccess;
            result = JsonUtility.ToJson(trial);
            if (_recordedData != null) _recordedData.StroopResults = result;
        }
        else if (_activeDualTask == _mathOpTest)
        {
            MathOpResultsTrialData trial = _mathOpTest.GetTrialResult();
            isSuccess = trial.bIsSuccess;
            result = JsonUtility.ToJson(trial);
            if (_recordedData != null) _recordedData.MathOpResults = result;
        }
        else if (_activeDualTask == _memoryTest)
        {
            MemoryResultsTrialData trial = _memoryTest.GetTrialResult();
            isSuccess = trial.bIsSuccess;
            result = JsonUtility.ToJson(trial);
            if (_recordedData != null) _recordedData.MemoryResults = result;
        }
        else if (_activeDualTask == _impulseTest)
        {
            ImpulseResultsTrialData trial = _impulseTest.GetTrialResult();
            isSuccess = trial.bIsSuccess;
            result = JsonUtility.ToJson(trial);
            if (_recordedData != null) _recordedData.ImpulseResults = result;
        }
        else if (_activeDualTask == _reactTest)
        {
            ReactResultsTrialData trial = _reactTest.GetTrialResult();
            isSuccess = trial.bIsSuccess;
            result = JsonUtility.ToJson(trial);
            if (_recordedData != null) _recordedData.ReactResults = result;
        }
        else if (_activeDualTask == _distractionTest)
        {
            result = JsonUtility.ToJson(_distractionTest.GetTrialResult());
            if (_recordedData != null) _recordedData.DistractionResults = result;
        }

        return isSuccess == null ? "" : (isSuccess.Value ? "success" : "fail");
    }

    private void RecordDualTaskSession()
    {
        if (!_isDualTaskReady)
        {
            return;
        }

        if (_activeDualTask == _stroopTest)
            _recordedData.StroopResults = JsonUtility.ToJson(_stroopTest.GetSessionResult());
        else if (_activeDualTask == _mathOpTest)
            _recordedData.MathOpResults = JsonUtility.ToJson(_mathOpTest.GetSessionResult());
        else if (_activeDualTask == _memoryTest)
            _recordedData.MemoryResults = JsonUtility.ToJson(_memoryTest.GetSessionResult());
        else if (_activeDualTask == _impulseTest)
            _recordedData.ImpulseResults = JsonUtility.ToJson(_impulseTest.GetSessionResult());
        else if (_activeDualTask == _reactTest)
            _recordedData.ReactResults = JsonUtility.ToJson(_reactTest.GetSessionResult());
        else if (_activeDualTask == _distractionTest)
            _recordedData.DistractionResults = JsonUtility.ToJson(_distractionTest.GetSessionResult());
    }

    private void UnloadDualTask()
    {
        if (!_isDualTaskReady)
        {
            return;
        }

        _isDualTaskReady = false;
        _activeDualTask.Unload();
    }

    #endregion

    #region Voice

    /// <summary>
    /// Starts listening; the running dual task adds its voice commands now if it could not at its
    /// start.
    /// </summary>
    public void LoadVoiceRecognition()
    {
        if (_voiceControl == null)
        {
            return;
        }

        IsVoiceControlEnabled = true;
        _voiceControl.enabled = true;

        if (_isDualTaskReady)
        {
            _activeDualTask.InitializeVoiceCommands();
        }
    }

    public void StopVoiceControl()
    {
        IsVoiceControlEnabled = false;
        IsUserSpeaking = false;
        if (_voiceControl != null)
        {
            _voiceControl.enabled = false;
        }
    }

    #endregion

    #region Targets

    /// <summary>
    /// Makes NumberOfObjects targets inside the container, numbered from 1. In distribute mode the
    /// objects alternate red and blue, the first one red.
    /// </summary>
    private void SpawnTargets()
    {
        if (Targets == null || Targets.Length != NumberOfObjects)
        {
            if (Targets != null)
            {
                foreach (Target target in Targets)
                {
                    Destroy(target.gameObject);
                }
            }

            Targets = new Target[NumberOfObjects];
            for (int i = 0; i < NumberOfObjects; i++)
            {
                Targets[i] = Instantiate(_targetPrefab, _containerTransform);
                // A prefab kept inactive in the scene gives inactive copies, so each is switched on.
                Targets[i].gameObject.SetActive(true);
                Targets[i].transform.localPosition = new Vector3(
                    UnityEngine.Random.Range(-_spawnExtents.x, _spawnExtents.x),
                    UnityEngine.Random.Range(-_spawnExtents.y, _spawnExtents.y),
                    UnityEngine.Random.Range(-_spawnExtents.z, _spawnExtents.z));
            }
        }

        for (int i = 0; i < Targets.Length; i++)
        {
            Target target = Targets[i];
            target.IsTarget = false;
            target.ShowHalo(false);
            target.AssignNumber(i + 1, false);
            target.IsBlue = BlueTargets == "distribute" && i % 2 == 1;
            target.IsRed = BlueTargets == "distribute" && i % 2 == 0;
            target.SetColor(target.IsBlue ? Target.TargetColor.Blue : target.IsRed ? Target.TargetColor.Red : Target.TargetColor.Normal);
        }
    }

    public Vector3 GetRandomBallDirection()
    {
        // Drawn inside the unit ball and normalised, so every direction is equally likely.
        Vector3 direction;
        do
        {
            direction = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f));
        }
        while (direction.sqrMagnitude > 1f || direction.sqrMagnitude < 0.0001f);

        return direction.normalized;
    }

    public void ShowNumbers(bool isShow)
    {
        for (int i = 0; i < Targets.Length; i++)
        {
            Targets[i].AssignNumber(i + 1, isShow);
        }
    }

    /// <summary>
    /// Shows the halos of this trial's targets, or hides every halo.
    /// </summary>
    public void ToggleTargetHalo(bool isShow)
    {
        foreach (Target target in Targets)
        {
            target.ShowHalo(isShow && target.IsTarget);
        }
    }

    /// <summary>
    /// Gives every object the colour the mode shows during movement: red in selective mode, its own
    /// colour in distribute mode, otherwise the normal colour.
    /// </summary>
    public void ResetTargetsColor()
    {
        foreach (Target target in Targets)
        {
            if (BlueTargets == "selective")
            {
                target.SetColor(Target.TargetColor.Red);
            }
            else if (BlueTargets == "distribute")
            {
                target.SetColor(target.IsBlue ? Target.TargetColor.Blue : Target.TargetColor.Red);
            }
            else
            {
                target.SetColor(Target.TargetColor.Normal);
            }
        }
    }

    public void AdjustSpeed(KeyCode speedUpKey, KeyCode speedDownKey)
    {
        if (Input.GetKeyDown(speedUpKey))
        {
            SetSpeed(Speed + _speedAdjustStep);
        }
        else if (Input.GetKeyDown(speedDownKey))
        {
            SetSpeed(Mathf.Max(_speedAdjustStep, Speed - _speedAdjustStep));
        }
    }

    /// <summary>
    /// A press of hintKey hands the current speed to the algorithm as a hint speed; with
    /// isPulseTargets the targets also pulse to show where they are.
    /// </summary>
    public void GiveHint(KeyCode hintKey, bool isPulseTargets)
    {
        if (!Input.GetKeyDown(hintKey))
        {
            return;
        }

        _algorithm.HandleHint(Speed);

        if (isPulseTargets)
        {
            foreach (Target target in SelectedTargetsList)
            {
                target.Pulse();
            }
        }
    }

    public void TryGoToNextDynamicSpeed()
    {
        if (_dynamicSpeedIndex + 1 >= _dynamicSpeedMultipliers.Length)
        {
            return;
        }

        _dynamicSpeedIndex++;
        SetSpeed(_trialSpeed * _dynamicSpeedMultipliers[_dynamicSpeedIndex]);
    }

    /// <summary>
    /// Moving targets take the new speed at once, keeping their direction and ramp-up.
    /// </summary>
    private void SetSpeed(float speed)
    {
        Speed = (float)Math.Round(speed, 2);
        UpdateSpeedText();

        if (Targets == null)
        {
            return;
        }

        foreach (Target target in Targets)
        {
            if (!target.RigBody.isKinematic)
            {
                target.RigBody.velocity = target.Direction * target.InitialAcceleration * Speed * Globals.FtToM;
            }
        }
    }

    private void UpdateSpeedText()
    {
        if (_exerciseManager.SpeedText != null)
        {
            _exerciseManager.SpeedText.text = Speed.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Number keys 1 to 9 pick or unpick the target with that number during the answer.
    /// </summary>
    public void KeyBoardInput()
    {
        if (CurrentState != AnswerState || (_exerciseManager.NTTAManager != null && _exerciseManager.NTTAManager.IsInNTTAPopup))
        {
            return;
        }

        for (int i = 0; i < _numberKeys.Length; i++)
        {
            if (Input.GetKeyDown(_numberKeys[i]) || Input.GetKeyDown(_keypadKeys[i]))
            {
                Target target = Targets.FirstOrDefault(t => t.Id == i + 1);
                if (target != null)
                {
                    target.Select(Target.InputType.Keyboard);
                }
                return;
            }
        }
    }

    #endregion

    #region Scene

    /// <summary>
    /// Applies the play mode's input during the answer. Every mode answers with the pointer, so
    /// the cursor is shown, whatever a pause or another screen left behind.
    /// </summary>
    public void SetMode(string playMode)
    {
        PlayMode = playMode;
        ShowCursor(true);
    }

    public void ShowCursor(bool isShow)
    {
        Cursor.visible = isShow;
    }

    /// <summary>
    /// Swaps every wall of the cube to the transparent material, or back to its own.
    /// </summary>
    public void SwitchToTransparentWallMaterial(bool isTransparent)
    {
        foreach (MeshRenderer wall in _cubeSides.GetComponentsInChildren<MeshRenderer>())
        {
            if (!_originalWallMaterials.ContainsKey(wall))
            {
                _originalWallMaterials.Add(wall, wall.material);
            }

            wall.material = isTransparent ? _transparentWallMaterial : _originalWallMaterials[wall];
        }
    }

    /// <summary>
    /// During the answer the cube turns slowly through four tilts, one per quadrant in the order
    /// TrialAnswerState expects, and the user may drag it.
    /// </summary>
    private void StartSpinningCube()
    {
        if (!_isSpinCubeOnAnswer || _containerTransform == null)
        {
            return;
        }

        Quaternion[] rotations =
        {
            Quaternion.Euler(_spinningCubeTilt.x, _spinningCubeTilt.y, 0f),
            Quaternion.Euler(-_spinningCubeTilt.x, _spinningCubeTilt.y, 0f),
            Quaternion.Euler(-_spinningCubeTilt.x, -_spinningCubeTilt.y, 0f),
            Quaternion.Euler(_spinningCubeTilt.x, -_spinningCubeTilt.y, 0f)
        };
        _spinningCubeCoroutine = StartCoroutine(AnswerState.CubeRotation(rotations, _spinningCubeSpeed));
        isSpinningCubeActive = true;
    }

    private void StopSpinningCube()
    {
        if (_spinningCubeCoroutine != null)
        {
            StopCoroutine(_spinningCubeCoroutine);
            _spinningCubeCoroutine = null;
        }
        isSpinningCubeActive = false;
    }

    #endregion
}
