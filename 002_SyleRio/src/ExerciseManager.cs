/*
 * Drives the exercise scene's on-screen controls around one shared ExecuteProtocol and the
 * DataManager singleton. Start prepares audio, the cursor, XR for the VR render mode and the
 * microphone icon, and Init then builds one result marker per trial. Escape reaches
 * TogglePauseMenu, which freezes Time.timeScale and logs pause and resume offsets in the
 * protocol's PauseData; the "OnExerciseEnd" event turns that key off. Quitting goes through a
 * confirmation popup whose continue handler is ReturnToDashboard, which picks the dashboard scene
 * from PreviousDashPage and puts the time scale back. The class also maps trial outcomes to marker
 * sprites, saves the voice recognition toggle to the server and scales a canvas to a camera's
 * view.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public class ExerciseManager : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField]
    private PopupConfirm _popupConfirm;
    [SerializeField]
    private ExecuteProtocol _protocol;
    [SerializeField]
    private GameObject _trialResultPrefab;
    [SerializeField]
    private GameObject _trialResultContainer;
    [SerializeField]
    private GameObject _pauseObject;
    [SerializeField]
    private GameObject _pauseMenu;
    [SerializeField]
    private GameObject _topRightButtons;
    [SerializeField]
    private GameObject _overloadScoreGroup;
    [SerializeField]
    private GameObject _overloadSeparator;
    [SerializeField]
    private TMP_Text _overloadCurrentScore;
    [SerializeField]
    private TMP_Text _overloadTargetCount;
    [SerializeField]
    private Slider _progressBar;
    [SerializeField]
    private NTTAManager _nttaManager;
    [SerializeField]
    private AudioSource[] _audioToMuteOnClassic;
    [SerializeField]
    private Image VoiceRecognitionBtnIcon;
    [SerializeField]
    private Sprite VoiceRecognitionMicOn;
    [SerializeField]
    private Sprite VoiceRecognitionMicOff;
    [Header("Top Left")]
    [SerializeField]
    private TMP_Text _speedText;
    [SerializeField]
    private TMP_Text _durationText;
    [SerializeField]
    private GameObject _staminaTracker;
    [SerializeField]
    private TMP_Text _staminaTrackerValue;
    [SerializeField]
    private TMP_Text _responseTimeText;
    [SerializeField]
    private Image _settingsIcon;
    [Header("Sprites")]
    [SerializeField]
    private Sprite _normalSprite;
    [SerializeField]
    private TrialSprite[] _trialSprites;

    private DataManager _dataManager;
    /// <summary>
    /// Set to true at the end of Start and to false by the "OnExerciseEnd" event; Update checks it
    /// before handling Escape.
    /// </summary>
    private bool _canUseKeyboardControls;
    /// <summary>
    /// True from the moment the quit popup opens until it is cancelled, which blocks the ordinary
    /// pause path in TogglePauseMenu.
    /// </summary>
    private bool _isShowingQuitPopup;
    /// <summary>
    /// These three fields are captured when pausing and restored on resume, so each resume returns
    /// the cursor and speed to what they were before that pause.
    /// </summary>
    private bool _isShowingCursorBeforePause;
    private PointerCursor.Type _cursorBeforePause;
    private float _prePauseTimeScale;

    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(System.IntPtr hwnd, int nCmdShow);

    [DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
    private static extern System.IntPtr GetActiveWindow();

    public GameObject PauseObject
    {
        get
        {
            return _pauseObject;
        }
        set
        {
            _pauseObject = value;
        }
    }
    public TMP_Text StaminaTrackerValue
    {
        get
        {
            return _staminaTrackerValue;
        }
        set
        {
            _staminaTrackerValue = value;
        }
    }
    public TMP_Text SpeedText
    {
        get
        {
            return _speedText;
        }
        set
        {
            _speedText = value;
        }
    }
    public TMP_Text DurationText
    {
        get
        {
            return _durationText;
        }
        set
        {
            _durationText = value;
        }
    }
    public TMP_Text ResponseTimeText
    {
        get
        {
            return _responseTimeText;
        }
        set
        {
            _responseTimeText = value;
        }
    }
    public Image SettingsIcon
    {
        get
        {
            return _settingsIcon;
        }
    }
    public GameObject OverloadScoreGroup { get => _overloadScoreGroup; set => _overloadScoreGroup = value; }
    public GameObject OverloadSeparator { get => _overloadSeparator; set => _overloadSeparator = value; }
    public TMP_Text OverloadCurrentScore { get => _overloadCurrentScore; set => _overloadCurrentScore = value; }
    public TMP_Text OverloadTargetCount { get => _overloadTargetCount; set => _overloadTargetCount = value; }
    public Slider ProgressBar { get => _progressBar; set => _progressBar = value; }
    public NTTAManager NTTAManager { get => _nttaManager; private set => _nttaManager = value; }
    /// <summary>
    /// Flipped only by TogglePauseMenu; CheckAnswer and ChangePauseCircle read it.
    /// </summary>
    public bool IsPaused { get; private set; }

    #region Delegate Functions

    public void Start()
    {
        // ExitExerciseIncomplete repeats this lazy lookup, so it works whether or not Start has
        // run yet.
        if (_dataManager == null)
        {
            _dataManager = Singleton<DataManager>.Instance;
        }
        if (PersistentAudioHelper.AudioLevel == 1)
        {
            for (int i = 0; i < _audioToMuteOnClassic.Length; i++)
            {
                _audioToMuteOnClassic[i].mute = true;
            }
        }
        // Only training scenes change the cursor, and Anaglyph rendering gets the "Exercise3D"
        // variant.
        if (_dataManager.TrainingSceneType == TrainingSceneType.Training
            || _dataManager.TrainingSceneType == TrainingSceneType.OpenTraining)
        {
            if (_dataManager.ConfigData.RenderingMode == "Anaglyph")
            {
                Singleton<PointerCursor>.Instance.SetCursorForScene("Exercise3D");
            }
            else
            {
                Singleton<PointerCursor>.Instance.SetCursorForScene("Exercise");
            }
        }

        // Paired with StopXR in OnDisable, which checks the same render mode before tearing XR
        // down.
        if (_dataManager.ConfigData.RenderingMode == "VR")
        {
            StartCoroutine(StartXRCoroutine());
        }

        VoiceRecognitionBtnIcon.sprite = _dataManager.AllUserInfo.Data.IsVoiceRecognitionEnabled ?
            VoiceRecognitionMicOn : VoiceRecognitionMicOff;

        // Enabled last, so Escape is ignored until the rest of Start has run.
        _canUseKeyboardControls = true;
    }

    /// <summary>
    /// Waits for InitializeLoader to finish; if no loader became active it logs an error and starts
    /// no subsystems.
    /// </summary>
    public IEnumerator StartXRCoroutine()
    {
        Debug.Log("Initializing XR...");
        yield return UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.InitializeLoader();
        if (UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.activeLoader == null)
        {
            Debug.LogError("Initializing XR Failed. Check Editor or Player log for details.");
        }
        else
        {
            Debug.Log("Starting XR...");
            UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.StartSubsystems();
        }
    }

    /// <summary>
    /// Stops subsystems before deinitializing the loader, the reverse of the start order.
    /// </summary>
    private void StopXR()
    {
        if (_dataManager.ConfigData.RenderingMode == "VR")
        {
            Debug.Log("Stopping XR...");
            UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.StopSubsystems();
            UnityEngine.XR.Management.XRGeneralSettings.Instance.Manager.DeinitializeLoader();
            Debug.Log("XR stopped completely.");
        }
    }

    /// <summary>
    /// Needs the protocol's trial counts and stamina settings to be set first; since IsPaused
    /// starts false, the pause circle ends up hidden.
    /// </summary>
    public void Init()
    {
        CreateTrialTracker();
        ChangePauseCircle(_normalSprite);
    }

    private void Update()
    {
        if (_canUseKeyboardControls && Input.GetKeyDown(KeyCode.Escape))
        {
            TogglePauseMenu();
        }
    }

    private void OnEnable()
    {
        // Each listener added here is removed in OnDisable so a disabled or destroyed manager is
        // not called by later events.
        VELVOLIOEventManager.StartListening("OnTargetSelection", UpdateCounter);
        VELVOLIOEventManager.StartListening("OnExerciseEnd", DisableKeyboardControls);
    }

    private void OnDisable()
    {
        VELVOLIOEventManager.StopListening("OnTargetSelection", UpdateCounter);
        VELVOLIOEventManager.StopListening("OnExerciseEnd", DisableKeyboardControls);

        // Leaving or disabling the scene also shuts down XR when in VR mode.
        StopXR();
    }

    private void UpdateCounter()
    {
    }

    public void CheckAnswer()
    {
        // place check answer code here to make it compatible with both mouse and hand controller
        if (!IsPaused)
        {
            VELVOLIOEventManager.TriggerEvent("OnCheckAnswer");
        }
    }

    private void DisableKeyboardControls()
    {
        _canUseKeyboardControls = false;
    }

    public void LoadWelcomeScene()
    {
        // Loads by build index 1, not by name.
        SceneManager.LoadScene(1);
    }

    public void ExitApp()
    {
        // Reset before the coroutine so a paused session does not carry a zero time scale into the
        // dashboard; the scene loads only once GetEnduserDashboardData invokes its callback.
        Time.timeScale = 1f;
        StartCoroutine(_dataManager.GetEnduserDashboardData(() =>
        {
            Singleton<PointerCursor>.Instance.SetCursorForScene("Dashboard");
            SceneManager.LoadScene("EndUserDashBoardScene");
        }));
    }

    public void ExitExerciseIncomplete()
    {
        if (_dataManager == null)
        {
            _dataManager = Singleton<DataManager>.Instance;
        }
        // Scene types not matched below keep this generic text and get no quit button.
        string popupText = "Are you sure you want to quit?";
        bool showQuit = false;
        if (_dataManager.TrainingSceneType == TrainingSceneType.AnaglyphSettings)
        {
            popupText = "Are you sure you want to quit? Your anaglyph settings will not be saved.";
        }
        else if (_dataManager.TrainingSceneType == TrainingSceneType.Training
            || _dataManager.TrainingSceneType == TrainingSceneType.OpenTraining)
        {
            popupText = "Are you sure you want to quit? Your session will not be saved.";
            showQuit = true;
        }
        else if (_dataManager.TrainingSceneType == TrainingSceneType.WarmUp)
        {
            popupText = "Are you sure you want to exit the demo?";
            showQuit = true;
        }
        // Set before the popup opens so TogglePauseMenu's ordinary pause path stays blocked while
        // it is visible.
        _isShowingQuitPopup = true;
        _popupConfirm.ShowPopup(popupText, WarningColor.Yellow, "YES", "No", false, true, useQuitBtn: showQuit);
        // Listeners are cleared before adding, so repeated calls do not stack duplicate handlers
        // on the shared popup.
        _popupConfirm.OnContinue.RemoveAllListeners();
        _popupConfirm.OnContinue.AddListener(ReturnToDashboard);
        _popupConfirm.OnCancel.RemoveAllListeners();
        _popupConfirm.OnCancel.AddListener(() =>
        {
            _isShowingQuitPopup = false;

            // For anaglyph settings, cancelling re-activates the popup parent and hides the
            // background fade.
            if (_dataManager.TrainingSceneType == TrainingSceneType.AnaglyphSettings)
            {
                _popupConfirm.PopupParent.SetActive(true);
                _popupConfirm.BackgroundFade.SetActive(false);
            }
        });
    }

    public void ReturnToDashboard()
    {
        Singleton<PointerCursor>.Instance.SetCursorForScene("Dashboard");
        // Voice control is stopped before either scene change.
        _protocol.StopVoiceControl();
        if (_dataManager.PreviousDashPage == DashboardPage.Organization)
        {
            // In the organization path the time scale stays as it was until user data is fetched
            // (for ImpersonatingUser) and activeScene is invoked in the callback.
            Singleton<DataManager>.Instance.LoadSceneAsync("OrganizationDashBoardScene", activeScene =>
            {
                _dataManager.RunCoroutine(Singleton<DataManager>.Instance.FetchUserData(false, () =>
                {
                    Time.timeScale = 1f;
                    activeScene.Invoke();
                }, Singleton<DataManager>.Instance.ImpersonatingUser));
            });
        }
        else
        {
            Time.timeScale = 1f;
            SceneManager.LoadScene("EndUserDashBoardScene");
        }
    }

    #endregion

    #region Innter Functions

    private void CreateTrialTracker()
    {
        // A fresh list replaces any earlier one, so the protocol's TrialTracker matches only the
        // markers made here.
        _protocol.TrialTracker = new List<GameObject>();
        foreach (Transform child in _trialResultContainer.transform)
        {
            // Unity's Destroy takes effect at the end of the frame, so old markers stay in the
            // container until then.
            Destroy(child.gameObject);
        }

        // Stamina mode shows the remaining lives count in place of per-trial markers.
        if (_protocol.IsStaminaMode)
        {
            StaminaTrackerValue.text = _protocol.StaminaCurrentLives.ToString();
        }
        else
        {
            _staminaTracker.SetActive(false);
            for (int i = 0; i < _protocol.TotalTrialCount; i++)
            {
                var trackerGameObject = Instantiate(_trialResultPrefab);
                // worldPositionStays false keeps the prefab's local layout under the container.
                trackerGameObject.transform.SetParent(_trialResultContainer.transform, false);

                _protocol.TrialTracker.Add(trackerGameObject);

                // Hide the first trial's tracker if Core + is enabled.
                if (i == _protocol.CorePlusTrial - 1)
                {
                    trackerGameObject.SetActive(false);
                }

                if (_protocol.IsStaminaMode)
                {
                    trackerGameObject.GetComponent<Image>().sprite = _trialSprites[1].Sprite;
                }
            }
        }
    }

    /// <summary>
    /// nttaStatus takes precedence over subStatus, and only "success" and "fail" are matched, so
    /// any other value returns null. Examples: ("fail", "success") gives index 4; ("success", "",
    /// "fail") gives index 1; ("fail") alone gives index 2.
    /// </summary>
    public TrialSprite LoadAssetForEvaluation(string status, string nttaStatus = "", string subStatus = "")
    {
        TrialSprite spriteObject = null;
        if (nttaStatus != "")
        {
            if (status == "success")
            {
                if (nttaStatus == "success")
                {
                    spriteObject = _trialSprites[3];
                }
                else if (nttaStatus == "fail")
                {
                    spriteObject = _trialSprites[1];
                }
            }
            else if (status == "fail")
            {
                if (nttaStatus == "success")
                {
                    spriteObject = _trialSprites[4];
                }
                else if (nttaStatus == "fail")
                {
                    spriteObject = _trialSprites[2];
                }
            }
        }
        else if (subStatus != "")
        {
            if (status == "success")
            {
                if (subStatus == "success")
                {
                    spriteObject = _trialSprites[5];
                }
                else if (subStatus == "fail")
                {
                    spriteObject = _trialSprites[1];
                }
            }
            else if (status == "fail")
            {
                if (subStatus == "success")
                {
                    spriteObject = _trialSprites[6];
                }
                else if (subStatus == "fail")
                {
                    spriteObject = _trialSprites[2];
                }
            }
        }
        else
        {
            if (status == "success")
            {
                spriteObject = _trialSprites[1];
            }
            else if (status == "fail")
            {
                spriteObject = _trialSprites[2];
            }
        }
        return spriteObject;
    }

    public Sprite GetStaminaFailSprite()
    {
        // Index 0 of _trialSprites is kept for stamina failures.
        return _trialSprites[0].Sprite;
    }

    public void TogglePauseMenu()
    {
        // In anaglyph settings Escape opens the quit popup instead of pausing.
        if (_dataManager.TrainingSceneType == TrainingSceneType.AnaglyphSettings)
        {
            ExitExerciseIncomplete();
        }
        else if (_dataManager.TrainingSceneType == TrainingSceneType.Training
            || _dataManager.TrainingSceneType == TrainingSceneType.OpenTraining)
        {
            // The assessment counts as finished when the protocol is in its movement state on
            // trial number CorePlusTrial.
            var hasFinishedAssessment = _protocol.CurrentState == _protocol.MovementState && _protocol.CurrentTrialCount == _protocol.CorePlusTrial;
            // Pausing is allowed outside the movement state when no popup is open, or after the
            // assessment, or while the spinning cube is active; the last two bypass the popup
            // checks.
            if ((_protocol.CurrentState != null && _protocol.CurrentState != _protocol.MovementState && !_isShowingQuitPopup && !_popupConfirm.gameObject.activeSelf)
                || hasFinishedAssessment || _protocol.isSpinningCubeActive)
            {
                IsPaused = !IsPaused;

                _pauseMenu.SetActive(IsPaused);
                if (IsPaused)
                {
                    PersistentAudioHelper.OnExerciseStop();

                    // Must be saved before the time scale is set to 0 below, or resuming would
                    // restore a frozen speed.
                    _prePauseTimeScale = Time.timeScale;
                    _isShowingCursorBeforePause = Cursor.visible;
                    _cursorBeforePause = Singleton<PointerCursor>.Instance.CurrentCursor;

                    _protocol.ShowCursor(true);
                    // Offsets are unscaled seconds since the protocol's StartTime, e.g. pausing at
                    // 130 with StartTime 100 logs 30.
                    _protocol.PauseData.Add(new PauseData { fPauseTime = Time.unscaledTime - _protocol.StartTime });
                    Singleton<PointerCursor>.Instance.SetCursor(PointerCursor.Type.Default);
                }
                else
                {
                    PersistentAudioHelper.OnExerciseStart();

                    Singleton<PointerCursor>.Instance.SetCursor(_cursorBeforePause);
                    _protocol.ShowCursor(_isShowingCursorBeforePause);
                    // Fills the entry added by the matching pause; IsPaused alternates, so there
                    // is one open entry at each resume.
                    _protocol.PauseData[_protocol.PauseData.Count - 1].fResumeTime = Time.unscaledTime - _protocol.StartTime;
                }

                Time.timeScale = IsPaused ? 0 : _prePauseTimeScale;
            }
        }
    }

    /// <summary>
    /// The local flag flips and voice control starts or stops before the server call; on failure
    /// only a notification shows and the flag stays flipped.
    /// </summary>
    public void ToggleVoiceRecognition()
    {
        _dataManager.AllUserInfo.Data.IsVoiceRecognitionEnabled = !_dataManager.AllUserInfo.Data.IsVoiceRecognitionEnabled;
        if(_dataManager.AllUserInfo.Data.IsVoiceRecognitionEnabled)
        {
            _protocol.LoadVoiceRecognition();
        }
        else
        {
            _protocol.StopVoiceControl();
        }
        VoiceRecognitionBtnIcon.sprite = _dataManager.AllUserInfo.Data.IsVoiceRecognitionEnabled ?
            VoiceRecognitionMicOn : VoiceRecognitionMicOff;

        Singleton<DataManager>.Instance.RunCoroutine(Singleton<DataEditManager>.Instance.SetVoiceRecognitionState(_dataManager.AllUserInfo.Data.IsVoiceRecognitionEnabled, isSuccess =>
        {
            if (!isSuccess)
            {
                NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8f);
            }
        }));
    }

    /// <summary>
    /// Hide trial tracker parent to hide only the individual trackers touched by observer during miniexercise
    /// </summary>
    public void HideTrialTrackerparent()
    {
        _trialResultContainer.SetActive(false);
    }

    /// <summary>
    /// Show the trial tracker parent again to reveal all child trackers
    /// </summary>
    public void ShowTrialTrackerparent()
    {
        _trialResultContainer.SetActive(true);
    }

    /// <summary>
    /// Hide buttons, speed, and score for intro demo miniexercise to avoid confusion
    /// </summary>
    public void HideSpeedAndButtons()
    {
        _topRightButtons.SetActive(false);
        SpeedText.gameObject.SetActive(false);
        OverloadScoreGroup.gameObject.SetActive(false);
        DurationText.gameObject.SetActive(false);
        _staminaTracker.SetActive(false);
        ResponseTimeText.gameObject.SetActive(false);
    }

    /// <summary>
    /// Turn back on buttons, speed, score, duration timer, stamina and response time.
    /// </summary>
    public void ShowSpeedAndButtons(bool isShowScore, bool isShowDuration)
    {
        // The top right buttons stay hidden in the warm-up scene, and speed shows only when the
        // protocol has objects.
        _topRightButtons.SetActive(_dataManager.TrainingSceneType != TrainingSceneType.WarmUp);
        SpeedText.gameObject.SetActive(_protocol.NumberOfObjects > 0);
        OverloadScoreGroup.gameObject.SetActive(isShowScore);
        DurationText.gameObject.SetActive(isShowDuration);
        _staminaTracker.SetActive(_protocol.IsStaminaMode);
        // Cleared before showing so an earlier response time is not displayed.
        ResponseTimeText.text = "";
        ResponseTimeText.gameObject.SetActive(_protocol.IsShowResponseTime);
    }

    private void ChangePauseCircle(Sprite pauseSprite)
    {
        // The circle is visible only while paused; the child text is hidden and the first child's
        // Image takes the given sprite.
        bool isActive = IsPaused ? true : false;
        PauseObject.SetActive(isActive);
        PauseObject.transform.GetChild(0).transform.GetChild(0).gameObject.SetActive(false); //textMesh
        PauseObject.transform.GetChild(0).GetComponent<Image>().sprite = pauseSprite; // FoveBackground
    }

    public void FitUIToCamera(Camera mainCamera, Canvas canvas)
    {
        // Sets the canvas scale to world units per screen pixel at the canvas distance.
        // Perspective example: distance 10 and field of view 60 give 2 × 10 × tan 30° ≈ 11.547,
        // and dividing by a 1080-pixel screen gives ≈ 0.01069.
        float dist = Vector3.Distance(mainCamera.transform.position, canvas.transform.position);
        float scaleFactor;
        if (mainCamera.orthographic)
        {
            // An orthographic camera sees twice its orthographicSize vertically, whatever the
            // distance.
            scaleFactor = mainCamera.orthographicSize * 2;
        }
        else
        {
            scaleFactor = 2.0f * dist * Mathf.Tan(mainCamera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        }
        scaleFactor /= Screen.height;
        // Z scale is set to 0, which flattens the canvas depth.
        canvas.GetComponent<RectTransform>().localScale = new Vector3(scaleFactor, scaleFactor, 0f);
    }

    public void UpdateProgressBar(float currentProgress, float totalProgress)
    {
        // Assumes the slider spans 0 to 1, e.g. 3 of 12 sets 0.25.
        ProgressBar.value = currentProgress / totalProgress;
    }
    #endregion
    /// <summary>
    /// Serializable entry of _trialSprites; pivot defaults to the center.
    /// </summary>
    [System.Serializable]
    public class TrialSprite
    {
        public Sprite Sprite;
        public Vector2 Pivot = new(0.5f, 0.5f);
    }
}
