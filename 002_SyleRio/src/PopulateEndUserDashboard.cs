/*
 * Drives the end-user dashboard scene. On Start it reads the shared DataManager singleton and
 * fills the home graph, stat texts, program carousel, start buttons, header toggles, feature locks
 * and help squares, then wires button handlers. The private backing fields are written only
 * through properties whose setters also update the bound UI text, so what is shown and what is
 * stored stay in step. Onboarding popups are chained through EventSequence OnClose callbacks:
 * LoadInitialOnboarding, then optional new-feature popups, then LoadDashboardInstructions,
 * LoadBaseLineOnboarding and finally ShowSubAccountPopup. Coroutines run the next-session
 * countdown, the org logo cache and the progress report download.
 */
using System;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SyleRio.Onboarding;
using SyleRio.Tooltip;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public class PopulateEndUserDashboard : MonoBehaviour
{
    // example: 1 -> will display graph right away
    //          5 -> will display graph on 5th session completion
    public int Home_Graph_Nb_Of_Sessions_To_Display_Graph = 1;

    /// <summary>
    /// Cached DataManager.Instance, assigned first thing in Start. Every helper reads through it,
    /// so public methods such as LoadTrainingScene need Start to have run first.
    /// </summary>
    private DataManager _dataManager;

    [Header("Program Data")]
    [SerializeField] private ProgramPhaseCarouselManager Home_Carousel_ProgramPhases;
    [SerializeField] private Canvas _canvas;

    [Header("Miscellaneous")]
    public TabSelector Pages_TabSelector;

    public TextMeshProUGUI Misc_Text_Username;
    public GameObject Home_Graph_LockState;
    public Button Home_ProgressionWidget_Button;
    public TMP_Text Home_ProgressionWidget_Text;
    public GameObject Header_BetaBadge;

    public PopupConfirm PopupConfirm;
    public UpdateUserInfo UpdateUserInfo;
    public DashboardMode DashboardMode;

    [Header("Home Page")]
    public PopulateGraphSession Home_PopulateGraph;
    public Text Home_Text_ImprovementPercentage;
    public Text Home_Text_LastScore;
    public Text Home_Text_BestScore;
    public Text Home_Text_HighestSpeed;
    public Text Home_Text_CompletedSessions;
    public TMP_Text Home_Text_InitialBaseline;
    public TMP_Text Home_Text_CurrentBaseline;
    public GameObject Home_GameObject_AssessmentResults;
    public TooltipHoverItem Home_Tooltip_AssessmentResults;
    public Text Home_Text_CurrentSessionOld;
    public TMP_Text Home_Text_CurrentSession;
    public Text Home_Text_CurrentEAD;
    public PointTooltipSession Home_Graph_Tooltip;
    public GameObject Home_Menu_BillingTab;
    public GameObject Home_Menu_FamilyAccountTab;
    public Text Home_Dropdown_Time_Label;
    public Text Home_Dropdown_Program_Label;
    public Leaderboard Home_Leaderboard;
    public CanvasGroup Home_Dashboard_Overlay;
    public Button Home_Download_Button;
    public GameObject Home_Download_Loader;

    [Header("Start Buttons")]

    public Button[] Home_GetStartButtons;
    public TMP_Text[] Home_GetStartTexts;
    public TooltipHoverLock[] LockStartExercises;

    [Header("Help Page")]
    public HelpSquares Help_HelpSquares;

    [Header("Open Training")]
    public GameObject Home_Tab_OpenTraining;
    public GameObject OpenTrainingLockState;

    [Header("Individual Stats")]
    public GameObject IndividualStatsLockState;

    [Header("Coach")]
    public GameObject Home_Tab_Coach;

    [Header("Header Page")]
    public Button Header_Menu_AnaglyphSettings;
    public Button Header_Menu_YourOrgButton;
    public Button Header_Menu_BackToOrgButton;
    public Button Header_Menu_MinimizeApp;
    public ToggleSwitch Header_Menu_Leaderboard;
    public ToggleSwitch Header_Menu_VoiceRecognition;
    public Button Header_Menu_Upgrade;
    public Image Header_Menu_OrgLogo;
    public Transform Header_VRRenderingSettings;
    public Transform Header_VRRenderingSettingsSeparator;

    [Header("License Expiration")]
    public Button License_Header_Expiration_Button;
    public LicenseStatusManager License_Status_Manager;

    [Header("Locked Features")]
    public TooltipHoverLock LockActive3d;
    public TooltipHoverLock LockAnaglyph3d;
    public TooltipHoverLock LockWeeklyGoal;
    public TooltipHoverLock LockIndividualStats;
    public TooltipHoverLock LockOpenTraining;
    public TooltipHoverLock LockCoachDashboard;

    [Header("Sub Accounts")]
    public PopupSubAccounts PopupSubAccounts;

    /// <summary>
    /// Backing fields for the properties below. Assign through the properties so the on-screen text
    /// is refreshed at the same time.
    /// </summary>
    private string _Misc_Username;
    private float _Home_ImprovementPercentage;
    private float _Home_LastScore;
    private float _Home_BestScore;
    private float _Home_HighestSpeed;
    private float _Home_CompletedSessions;
    private float _Home_InitialBaseline;
    private float _Home_CurrentBaseline;
    private string _Home_CurrentSession;
    private string _Home_CurrentEAD;

    /// <summary>
    /// The setter prefixes the value with a greeting, writes it to the username label, then stores
    /// the raw value.
    /// </summary>
    [HideInInspector]
    public string Misc_Username
    {
        get
        {
            return _Misc_Username;
        }
        set
        {
            Misc_Text_Username.text = "Welcome, " + value;
            _Misc_Username = value;
        }
    }

    /// <summary>
    /// The setter truncates toward zero, so 12.9 shows "12%" and -3.7 shows "-3%". Exactly 0 is
    /// treated as no data and shows "N/A".
    /// </summary>
    [HideInInspector]
    public float Home_ImprovementPercentage
    {
        get
        {
            return _Home_ImprovementPercentage;
        }
        set
        {
            if (value != 0)
            {
                Home_Text_ImprovementPercentage.text = ((int)value).ToString() + "%";
            }
            else
            {
                Home_Text_ImprovementPercentage.text = "N/A";
            }

            _Home_ImprovementPercentage = value;
        }
    }

    /// <summary>
    /// Scores are shown with two decimals, so 3.5 shows "3.50".
    /// </summary>
    [HideInInspector]
    public float Home_LastScore
    {
        get
        {
            return _Home_LastScore;
        }
        set
        {
            Home_Text_LastScore.text = value.ToString("0.00");
            _Home_LastScore = value;
        }
    }

    [HideInInspector]
    public float Home_BestScore
    {
        get
        {
            return _Home_BestScore;
        }
        set
        {
            Home_Text_BestScore.text = value.ToString("0.00");
            _Home_BestScore = value;
        }
    }

    [HideInInspector]
    public float Home_HighestSpeed
    {
        get
        {
            return _Home_HighestSpeed;
        }
        set
        {
            Home_Text_HighestSpeed.text = value.ToString("0.00");
            _Home_HighestSpeed = value;
        }
    }

    /// <summary>
    /// A float with default formatting, so 30 shows "30" with no decimals.
    /// </summary>
    [HideInInspector]
    public float Home_CompletedSessions
    {
        get
        {
            return _Home_CompletedSessions;
        }
        set
        {
            Home_Text_CompletedSessions.text = value.ToString();
            _Home_CompletedSessions = value;
        }
    }

    /// <summary>
    /// Zero means no baseline has been recorded yet and shows N/A. Otherwise the value has two
    /// decimals after the label, so 1.234 shows "Initial Baseline:  1.23".
    /// </summary>
    [HideInInspector]
    public float Home_InitialBaseline
    {
        get
        {
            return _Home_InitialBaseline;
        }
        set
        {
            if (value != 0)
            {
                Home_Text_InitialBaseline.text = string.Format("Initial Baseline:  {0:0.00}", value);
            }
            else
            {
                Home_Text_InitialBaseline.text = "Initial Baseline:  N/A";
            }

            _Home_InitialBaseline = value;
        }
    }

    /// <summary>
    /// Follows the same zero-means-N/A rule as the initial baseline.
    /// </summary>
    [HideInInspector]
    public float Home_CurrentBaseline
    {
        get
        {
            return _Home_CurrentBaseline;
        }
        set
        {
            if (value != 0)
            {
                Home_Text_CurrentBaseline.text = string.Format("Current Baseline:  {0:0.00}", value);
            }
            else
            {
                Home_Text_CurrentBaseline.text = "Current Baseline:  N/A";
            }

            _Home_CurrentBaseline = value;
        }
    }

    /// <summary>
    /// The value is written raw, so the rich-text color tags set by SetCurrentProgramInfo render in
    /// the label.
    /// </summary>
    [HideInInspector]
    public string Home_CurrentSession
    {
        get
        {
            return _Home_CurrentSession;
        }
        set
        {
            Home_Text_CurrentSession.text = value;
            _Home_CurrentSession = value;
        }
    }

    /// <summary>
    /// setUserInfo resets this to an empty string on every run.
    /// </summary>
    [HideInInspector]
    public string Home_CurrentEAD
    {
        get
        {
            return _Home_CurrentEAD;
        }
        set
        {
            Home_Text_CurrentEAD.text = value;
            _Home_CurrentEAD = value;
        }
    }

    /// <summary>
    /// Builds the dashboard in a fixed order. The graph comes before the stats. The stats, carousel
    /// and start buttons are set only when next-session data exists. Styling is applied before the
    /// last open tab is restored, and click handlers are wired last.
    /// </summary>
    void Start()
    {
        // This is important, future scenes may set the time scale to 0
        Time.timeScale = 1;
        // Must be cached before any helper below runs, because they all dereference _dataManager.
        _dataManager = DataManager.Instance;
        _dataManager.PreviousDashPage = DashboardPage.Enduser;
        // Clears a dual task chosen on an earlier visit so it does not carry into the next
        // training scene.
        _dataManager.ChosenDualTask = null;
        populateGraph(_dataManager);

        Misc_Username = createUserName();

        // Without next-session data, the stats, carousel and start buttons keep their scene
        // defaults and only an error is logged.
        if (_dataManager.NextSessionInfo != null)
        {
            setUserInfo();
            SetCurrentProgramInfo();
            populateGetStarted();
        }
        else
        {
            Debug.LogError("NextSessionInfo is null");
        }

        HandleB2C();

        SubAccountInfo subAccountInfo = _dataManager.AllUserInfo.Data.SubAccountInfo;
        // The family account tab shows when there is at least one active or pending sub-account,
        // or any unassigned seat.
        Home_Menu_FamilyAccountTab.SetActive(subAccountInfo.Active.Count > 0 || subAccountInfo.Pending.Count > 0 || subAccountInfo.UnassignedAccounts > 0);

        applyStyling();
        // Reopens the tab the user last had open. LoadTrainingScene and LoadAnaglyphSettingsScene
        // set it to Home before leaving.
        Pages_TabSelector.SwitchPage(_dataManager.PreviousEnduserDashPage);

        Header_Menu_AnaglyphSettings.onClick.AddListener(LoadAnaglyphSettingsScene);

        foreach (var button in Home_GetStartButtons)
        {
            button.onClick.AddListener(LoadTrainingScene);
        }

        // The upgrade button is wired only when the package offers an upgrade and the upgrade URL
        // is not blank; otherwise the button is hidden.
        if (_dataManager.AllUserInfo.Data.UserPackage.HasUpgrade && !string.IsNullOrWhiteSpace(_dataManager.AllUserInfo.Data.PackageUpgradeURL))
        {
            Header_Menu_Upgrade.onClick.AddListener(() => OpenUpgradePage(false));
        }
        else
        {
            Header_Menu_Upgrade.gameObject.SetActive(false);
        }

        // Onboarding starts when the dashboard mode picker reports its initial selection, not
        // directly from Start.
        DashboardMode.OnInitialModeSelect = LoadInitialOnboarding;

        // True only when an admin account is loaded alongside the user and that admin is advanced.
        // It unlocks open training together with the user's own flags.
        bool isAdmin = Singleton<DataManager>.Instance.AdminUserInfo != null && Singleton<DataManager>.Instance.AdminUserInfo.Data.AdvancedAdmin;
        LockActive3d.SetContent(_dataManager.AllUserInfo.Data.UserPackage.Active3dAccess);
        LockAnaglyph3d.SetContent(_dataManager.AllUserInfo.Data.UserPackage.Anaglyph3dAccess);
        LockWeeklyGoal.SetContent(_dataManager.AllUserInfo.Data.UserPackage.GoalSettingAccess);
        LockIndividualStats.SetContent(_dataManager.AllUserInfo.Data.UserPackage.IndividualStatsAccess);
        LockOpenTraining.SetContent(isAdmin || _dataManager.AllUserInfo.Data.AdvancedAdmin || _dataManager.AllUserInfo.Data.UserPackage.OpenTrainingAccess);
        LockCoachDashboard.SetContent(_dataManager.AllUserInfo.Data.UserPackage.CoachAccess && _dataManager.AllUserInfo.Data.HasCompletedAcademyCourse);
        // Open training tab visibility changes here only for non-advanced orgs. For advanced orgs
        // the tab keeps its scene state.
        if(!_dataManager.AllUserInfo.Data.OrgIsAdvanced)
        {
            Home_Tab_OpenTraining.SetActive(isAdmin || _dataManager.AllUserInfo.Data.AdvancedAdmin || _dataManager.AllUserInfo.Data.UserPackage.OpenTrainingAccess);
        }
        // Open training stays behind its lock overlay until a non-zero initial baseline is
        // recorded.
        OpenTrainingLockState.SetActive(_dataManager.AllUserStats.Data.fInitialBaseline == 0);

        _dataManager.ChosenExerciseEAD = null;

        // Individual stats stay locked while the user has no sessions at all.
        IndividualStatsLockState.SetActive(_dataManager.SessionsData.Sessions.Length == 0);
        Home_Tab_Coach.SetActive(_dataManager.AllUserInfo.Data.UserPackage.CoachAccess);

        // A user guide value that starts with '{' is read as JSON for help squares; otherwise the
        // squares are not set here. An empty value leaves the squares unset.
        if (!string.IsNullOrEmpty(_dataManager.AllUserInfo.Data.UserGuideURL) && _dataManager.AllUserInfo.Data.UserGuideURL[0] == '{') // Check if it's JSON, then it's new user guide format
        {
            Help_HelpSquares.SetSquares(_dataManager.AllUserInfo.Data.UserGuideURL, "enduser");
        }

        // The report download is hidden in the offline config because it posts to a remote
        // service.
        if (Singleton<DataManager>.Instance.UseConfigType == DataManager.ConfigType.Offline)
        {
            Home_Download_Button.gameObject.SetActive(false);
        }

        // Fetches the tip for the upcoming session, numbered as completed sessions plus one (4
        // sessions gives sessionNumber=5). The result is stored on DataManager.
        Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<ExerciseTipInfo>(_dataManager, "Account/GetTip&sessionNumber=" + (_dataManager.SessionsData.Sessions.Length + 1).ToString(), (ExerciseTipInfo value) =>
        {
            _dataManager.ExerciseTip = value.Data;
        }));

        // Re-runs SetCurrentProgramInfo whenever program preferences change, so the carousel and
        // current-session label follow the update.
        UpdateUserInfo.OnProgramPreferenceUpdate = SetCurrentProgramInfo;
    }

    /// <summary>
    /// Queues the session-completion and end-user onboarding popups, shows them, then follows on
    /// through OnClose callbacks. The unlock events at the end fire right away, outside that chain.
    /// </summary>
    private void LoadInitialOnboarding()
    {
        // Passes the completed session count so the queue can match the completion sequence to it.
        EventSequenceManager.AddToPopupEventQueue(new EventSequence(SequenceTrigger.CompleteSession)
        {
            Parameters = new Dictionary<string, object>() { { "sessionNumber", _dataManager.SessionsData.Sessions.Length } }
        });

        // Parameters stay null unless the package was upgraded, in which case the "upgrade"
        // variant is requested.
        Dictionary<string, object> enduserOnboardingParams = null;
        if (_dataManager.AllUserInfo.Data.HasUpgradedUserPackage)
        {
            enduserOnboardingParams = new Dictionary<string, object>() { { "name", "upgrade" } };
        }

        EventSequenceManager.AddToPopupEventQueue(new EventSequence(SequenceTrigger.LoadEnduser)
        {
            Parameters = enduserOnboardingParams,
            PrimaryButton = (onboarding) =>
            {
                onboarding.GoToNextStep();
            },
            OnClose = (bool _) =>
            {
                bool isAdmin = Singleton<DataManager>.Instance.AdminUserInfo != null && Singleton<DataManager>.Instance.AdminUserInfo.Data.AdvancedAdmin;

                // New-feature popups are skipped when the flag is off, for advanced admins, and
                // when there is no last login to compare against. In those cases the chain goes
                // straight to the dashboard instructions.
                if (!Singleton<DataManager>.Instance.IsShowNewFeatures || isAdmin || string.IsNullOrWhiteSpace(_dataManager.UserAuthData.last_login))
                {
                    LoadDashboardInstructions();
                    return;
                }

                // Two new-feature sequences run back to back, and the second also filters on open
                // training access. Both bypass the popup count and compare against the last login.
                EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.NewFeature)
                {
                    IsBypassCount = true,
                    Parameters = new Dictionary<string, object>()
                    {
                        { "userType", _dataManager.AllUserInfo.Data.IsB2C ? "b2c" : "enduser" },
                        { "dateCompareLess", _dataManager.UserAuthData.last_login }
                    },
                    OnClose = (bool _) =>
                    {
                        EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.NewFeature)
                        {
                            IsBypassCount = true,
                            Parameters = new Dictionary<string, object>()
                            {
                                { "userType", _dataManager.AllUserInfo.Data.IsB2C ? "b2c" : "enduser" },
                                { "openTrainingAccess", _dataManager.AllUserInfo.Data.UserPackage.OpenTrainingAccess },
                                { "dateCompareLess", _dataManager.UserAuthData.last_login }
                            },
                            OnClose = (bool isNew) =>
                            {
                                // Cleared after the second sequence closes, so the new-feature
                                // popups do not show again while this flag stays false.
                                Singleton<DataManager>.Instance.IsShowNewFeatures = false;
                                LoadDashboardInstructions();
                            }
                        });
                    }
                });
            }
        });

        // Shows the queued popups. The coach and progression unlock events below are triggered
        // immediately after, independent of the OnClose chain.
        EventSequenceManager.TriggerPopupEventQueue();

        // Requires both package access and a completed academy course, the same rule used for the
        // coach lock in Start.
        if (_dataManager.AllUserInfo.Data.UserPackage.CoachAccess && _dataManager.AllUserInfo.Data.HasCompletedAcademyCourse)
        {
            EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.UnlockFeature)
            {
                Parameters = new Dictionary<string, object>() { { "name", "coach" } }
            });
        }

        // Trigger unlock progression event on start
        if (_dataManager.SessionsData.Sessions.Length > 0)
        {
            EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.UnlockFeature)
            {
                Parameters = new Dictionary<string, object>() { { "name", "progression widget" } },
            });
        }
    }

    /// <summary>
    /// Shows the page guide for the end-user dashboard, then continues to baseline onboarding when
    /// it closes.
    /// </summary>
    private void LoadDashboardInstructions()
    {
        EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.LoadPage)
        {
            Parameters = new Dictionary<string, object>() { { "name", "enduser dashboard" } },
            OnClose = (bool _) =>
            {
                LoadBaseLineOnboarding();
            }
        });
    }

    /// <summary>
    /// With a recorded initial baseline, two CompleteInitialBaseline sequences are triggered. The
    /// first carries the close and upgrade handlers; the second carries only the open training
    /// parameter. Without a baseline the chain goes straight to the sub-account popup.
    /// </summary>
    private void LoadBaseLineOnboarding()
    {
        if (_dataManager.AllUserStats.Data.fInitialBaseline != 0)
        {
            EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.CompleteInitialBaseline)
            {
                OnClose = (bool _) =>
                {
                    ShowSubAccountPopup();
                },
                SecondaryButton = (OnboardingManager.OnboardingEvents _) =>
                {
                    // The secondary button opens the upgrade page with its popup background shown.
                    OpenUpgradePage(true);
                }
            });

            EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.CompleteInitialBaseline)
            {
                Parameters = new Dictionary<string, object>()
                {
                     { "isAbleToDoOpenTraining", _dataManager.AllUserInfo.Data.AdvancedAdmin || _dataManager.AllUserInfo.Data.UserPackage.OpenTrainingAccess }
                }
            });
        }
        else
        {
            ShowSubAccountPopup();
        }
    }

    /// <summary>
    /// Reminds about unassigned sub-account seats. The first reminder shows when the reminder count
    /// is 0. The second shows when the count is 1 and at least seven days have passed since first
    /// login. From a count of 2 on, nothing shows. Example: a first login ten days ago plus seven
    /// days lies three days in the past, so Compare returns a negative value and the popup shows.
    /// </summary>
    private void ShowSubAccountPopup()
    {
        if (_dataManager.AllUserInfo.Data.SubAccountInfo != null && _dataManager.AllUserInfo.Data.SubAccountInfo.UnassignedAccounts > 0)
        {
            if (_dataManager.AllUserInfo.Data.SubAccountInfo.SubAccountReminderCount == 0)
            {
                // The flag passed here is true for the first reminder and false for the later one.
                PopupSubAccounts.ShowPopup(_dataManager.AllUserInfo.Data.SubAccountInfo.UnassignedAccounts, true);
            }
            else if (_dataManager.AllUserInfo.Data.SubAccountInfo.SubAccountReminderCount == 1 &&
                     DateTime.Compare(_dataManager.AllUserInfo.Data.FirstLoginDate.ToDateTimeAPI(true)
                                                            .AddDays(7), DateTime.Now) <= 0)
            {
                PopupSubAccounts.ShowPopup(_dataManager.AllUserInfo.Data.SubAccountInfo.UnassignedAccounts, false);
            }
        }
    }

    /// <summary>
    /// Picks a training scene type and loads TrainingScene, storing Home as the tab to return to.
    /// </summary>
    public void LoadTrainingScene()
    {
        Singleton<DataManager>.Instance.PreviousEnduserDashPage = EnduserDashboardPage.Home;

        // A blank last session date means the user has never trained. An intro popup lets them
        // pick Demo (primary button) or Training (secondary button) before the scene loads.
        if (string.IsNullOrWhiteSpace(_dataManager.AllUserInfo.Data.LastSessionDate))
        {
            EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.HowTo)
            {
                IsBypassCount = true,
                Parameters = new Dictionary<string, object>() { { "name", "intro" } },
                PrimaryButton = (OnboardingManager.OnboardingEvents _) =>
                {
                    Singleton<DataManager>.Instance.TrainingSceneType = TrainingSceneType.Demo;
                    SceneManager.LoadScene("Scenes/TrainingScene");
                },
                SecondaryButton = (OnboardingManager.OnboardingEvents _) =>
                {
                    Singleton<DataManager>.Instance.TrainingSceneType = TrainingSceneType.Training;
                    SceneManager.LoadScene("Scenes/TrainingScene");
                },
            });
        }
        else if (_dataManager.NextSessionInfo.Data.CurrentProgramInfo.GuidedProgramStage == "advanced_training")
        {
            // In the advanced stage, users without a stored preference go to the preference step
            // first, dual-task phases get a pre-training step, and everyone else trains directly.
            if (!_dataManager.AllUserInfo.Data.HasAdvancedTrainingPreference)
            {
                _dataManager.TrainingSceneType = TrainingSceneType.AdvancedTrainingPreference;
            }
            else if (Singleton<DataManager>.Instance.NextSessionInfo.Data.CurrentProgramInfo.GuidedProgramPhaseType == "dual_task")
            {
                _dataManager.TrainingSceneType = TrainingSceneType.PreAdvancedTraining;
            }
            else
            {
                _dataManager.TrainingSceneType = TrainingSceneType.Training;
            }

            SceneManager.LoadScene("Scenes/TrainingScene");
        }
        else
        {
            _dataManager.TrainingSceneType = TrainingSceneType.Training;
            SceneManager.LoadScene("Scenes/TrainingScene");
        }
    }

    /// <summary>
    /// Reuses TrainingScene in anaglyph settings mode and returns to Home afterwards.
    /// </summary>
    public void LoadAnaglyphSettingsScene()
    {
        Singleton<DataManager>.Instance.TrainingSceneType = TrainingSceneType.AnaglyphSettings;
        Singleton<DataManager>.Instance.PreviousEnduserDashPage = EnduserDashboardPage.Home;
        SceneManager.LoadScene("Scenes/TrainingScene");
    }

    /// <summary>
    /// Passes straight through to the graph. The two ints bound the vertical axis.
    /// </summary>
    public void AddPointsToHomeGraph(List<PopulateGraphSession.SessionPointData> pointsData, int minVerticalValue, int maxVerticalValue)
    {
        Home_PopulateGraph.AddPoints(pointsData, minVerticalValue, maxVerticalValue);
    }

    /// <summary>
    /// Fills the stat texts. Below the session threshold, fixed sample numbers are shown and the
    /// baseline labels are left untouched.
    /// </summary>
    void setUserInfo()
    {
        if (_dataManager.SessionsData.Sessions.Length < Home_Graph_Nb_Of_Sessions_To_Display_Graph)
        {
            Home_ImprovementPercentage = 110;
            Home_CompletedSessions = 30;
            Home_HighestSpeed = 4;
            Home_BestScore = 3.5f;
            Home_LastScore = 3.5f;
        }
        else
        {
            Home_ImprovementPercentage = _dataManager.AllUserStats.Data.fUserImprovement;
            Home_LastScore = _dataManager.AllUserStats.Data.fLatestScore;
            Home_BestScore = _dataManager.AllUserStats.Data.fBestScore;
            Home_HighestSpeed = _dataManager.AllUserStats.Data.fHighestSpeed;
            Home_CompletedSessions = _dataManager.AllUserStats.Data.iSessionsCompleted;
            Home_InitialBaseline = _dataManager.AllUserStats.Data.fInitialBaseline;
            Home_CurrentBaseline = _dataManager.AllUserStats.Data.fFinalBaseline;
        }

        // The assessment tooltip appears only when the assessment found at least one target.
        // Optimal speed is 70% of the assessed speed, with no decimals when whole and two
        // otherwise; speed 2 gives 1.4, shown "1.40".
        if (_dataManager.SessionsData.Assessment.Target > 0)
        {
            float optimalSpeed = _dataManager.SessionsData.Assessment.Speed * 0.7f;
            StringBuilder sb = new StringBuilder();
            // Singular or plural is chosen on exactly 1, so Target 3 shows "3 targets".
            sb.Append("Selective Attention:<indent=70%><b>" + (_dataManager.SessionsData.Assessment.Target == 1 ? "1 target" : _dataManager.SessionsData.Assessment.Target + " targets") + "</b></indent>\n");
            sb.Append("Sustained Attention:<indent=70%><b>" + (_dataManager.SessionsData.Assessment.Duration == 1 ? "1 second" : _dataManager.SessionsData.Assessment.Duration + " seconds") + "</b></indent>\n");
            sb.Append("Optimal Starting Speed:<indent=70%><b>" + string.Format(optimalSpeed % 1 == 0 ? "{0:0}" : "{0:0.00}", optimalSpeed) + "</b></indent>");
            Home_Tooltip_AssessmentResults.Text = sb.ToString();
            Home_GameObject_AssessmentResults.SetActive(true);
        }
        else
        {
            Home_GameObject_AssessmentResults.SetActive(false);
        }

        // Cleared on every run; nothing in this class fills it afterwards.
        Home_CurrentEAD = "";
    }

    /// <summary>
    /// Rebuilds the carousel, then sets the current-session label from the first session group:
    /// ASSESSMENT, a choice when several exercises are offered, or the single exercise title. An
    /// empty exercise list leaves the label's previous text in place.
    /// </summary>
    public void SetCurrentProgramInfo()
    {
        populateProgramData(_dataManager);

        // When no exercise is available, a grey "no exercises" label is shown instead.
        if (_dataManager.IsNTeAvailable())
        {
            if (_dataManager.NextSessionInfo.Data.CurrentProgramInfo.IsAssessment)
            {
                Home_CurrentSession = "<color=#FFDB99>ASSESSMENT</color>";
            }
            else if (_dataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe.Length > 1)
            {
                Home_CurrentSession = "<color=#FFDB99>YOUR CHOICE OF EXERCISE</color>";
            }
            else if (_dataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe.Length == 1)
            {
                Home_CurrentSession = "<color=#FFDB99>" + _dataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe[0].sTitle + "</color>";
            }
        }
        else
        {
            Home_CurrentSession = "<color=#687682>NO EXERCISES AVAILABLE</color>";
        }
    }

    /// <summary>
    /// Returns the first name only, uppercased and trimmed, or an empty string when any part of the
    /// user data is null. Names over 30 characters are cut to 30 plus "...", so a 35-character name
    /// becomes 33 characters.
    /// </summary>
    string createUserName()
    {
        string fullName = "";
        if (_dataManager != null && _dataManager.AllUserInfo != null && _dataManager.AllUserInfo.Data != null && _dataManager.AllUserInfo.Data.sFirstName != null)
        {
            fullName = _dataManager.AllUserInfo.Data.sFirstName.ToUpper().Trim();
        }

        if (fullName.Length > 30)
        {
            return fullName.Substring(0, 30) + "...";
        }
        else
        {
            return fullName;
        }
    }

    /// <summary>
    /// Builds graph points from every session, or 19 random sample points when below the threshold,
    /// and sets the widget's locked state. When the session list is null, nothing is changed and no
    /// points are added.
    /// </summary>
    void populateGraph(DataManager data)
    {
        List<PopulateGraphSession.SessionPointData> pointsData = new List<PopulateGraphSession.SessionPointData>();
        float verticalMaxValue = 0;

        if (data.SessionsData != null && data.SessionsData.Sessions != null)
        {
            int sessionCount = data.SessionsData.Sessions.Length;

            // With the default threshold of 1, any completed session unlocks the graph.
            bool displayGraph = sessionCount >= Home_Graph_Nb_Of_Sessions_To_Display_Graph;

            Home_Graph_LockState.SetActive(displayGraph == false);
            Home_Graph_Tooltip.IsDisabledHovering = !displayGraph;
            Home_ProgressionWidget_Text.text = displayGraph ? "Progression" : "Complete a session to see\nyour progression";
            // The button and its hover styling are disabled together so a locked widget does not
            // react like a live one.
            Home_ProgressionWidget_Button.interactable = displayGraph;

            var hoverStyling = Home_ProgressionWidget_Button.GetComponent<HoverStyling>();
            if (hoverStyling != null)
            {
                hoverStyling.IsDisabled = !displayGraph;
            }

            if (displayGraph)
            {
                for (int i = 0; i < sessionCount; i++)
                {
                    var currentSession = data.SessionsData.Sessions[i];
                    string sessionID = currentSession.SessionID;
                    int sessionNumber = currentSession.SessionNumber;
                    string sessionDate = currentSession.dDateRun;
                    string sessionDateUTCOffset = currentSession.sDateRunUTCOffset;
                    string sessionDateTimezone = currentSession.sDateRunTimezone;
                    float sessionScore = currentSession.fScore;
                    float sessionSpeed = currentSession.fNormAt4;
                    float sessionTargets = currentSession.iTargets;
                    float sessionDuration = currentSession.fTrialDuration;
                    string sessionReaction = currentSession.sNTPTitle;
                    string sessionProgram = currentSession.sNTPPhTitle;
                    string sessionGroup = currentSession.sNTeTitle;
                    string sessionRenderingMode = currentSession.sRenderingMode;
                    bool sessionOpenTraining = currentSession.bOpenTraining;
                    string sessionDualTask = currentSession.sDualTask;
                    string sessionTrialMode = currentSession.sTrialMode;
                    int sessionTrials = currentSession.iTrials;

                    // The axis maximum tracks both speed and score so both series fit. Peaks of
                    // 2.6 speed and 3.2 score give an axis max of 4 after CeilToInt.
                    if (sessionSpeed > verticalMaxValue)
                    {
                        verticalMaxValue = sessionSpeed;
                    }
                    if (sessionScore > verticalMaxValue)
                    {
                        verticalMaxValue = sessionScore;
                    }

                    // The first argument is the session's position in the array, not its
                    // SessionNumber.
                    pointsData.Add(new PopulateGraphSession.SessionPointData(i, sessionID, sessionNumber, sessionDate, sessionDateUTCOffset, sessionDateTimezone, sessionSpeed, sessionScore, sessionTargets, sessionDuration, sessionGroup, sessionReaction, sessionProgram, sessionRenderingMode, sessionOpenTraining, sessionDualTask, sessionTrialMode, sessionTrials, currentSession.bDynamic, currentSession.bSelective, currentSession.bDistribute, currentSession.iCorePlusTrials > 0, currentSession.bOpticFlow, currentSession.iStroopWordCount, currentSession.iMathOpCount, currentSession.iReactExposure, currentSession.iImpulseExposure, currentSession.iMemoryCount, currentSession.iDistractionExposure));
                }
            }
            else
            {
                // Generate 19 placeholder points to display behind the graph overlay
                verticalMaxValue = 4;
                // Each sample value rises with i from 0.0 to 1.8, plus random noise of up to 1, so
                // the fixed maximum of 4 covers them all.
                for (int i = 0; i < 19; ++i)
                {
                    pointsData.Add(new PopulateGraphSession.SessionPointData(i, "", 0, Extensions.ToStringAPI(DateTime.Now), "+00:00", "UTC", (i / 10f) + UnityEngine.Random.Range(0f, 1f), (i / 10f) + UnityEngine.Random.Range(0f, 1f), 0f, 0f, "", "", "", "", false, "", "", 0, false, false, false, false, false, 0, 0, 0, 0, 0, 0));
                }
            }

            // The axis always starts at 0 and ends at the ceiling of the largest value.
            AddPointsToHomeGraph(pointsData, 0, Mathf.CeilToInt(verticalMaxValue));
        }
    }

    /// <summary>
    /// Fills the program carousel and selects the current program and phase. iCurrentNTP is
    /// one-based, hence the minus one.
    /// </summary>
    private void populateProgramData(DataManager dataManager)
    {
        int currentProgram = dataManager.NextSessionInfo.Data.CurrentProgramInfo.iCurrentNTP - 1;
        int currentPhase = 0;
        int skippedPrograms = 0;
        int hiddenPhases = 0;

        if (dataManager.UserProgramInfo != null && dataManager.UserProgramInfo.Data.Programs != null)
        {
            Home_Carousel_ProgramPhases.Clear();

            var programs = dataManager.UserProgramInfo.Data.Programs;

            int carouselProgram = 0;
            for (int i = 0; i < programs.Count; i++)
            {
                hiddenPhases = 0;
                var carouselProgramPhases = new List<ProgramPhaseCarouselManager.CarouselPhase>();

                for (int j = 0; j < programs[i].Phases.Count; ++j)
                {
                    var phase = programs[i].Phases[j];

                    // Phases already passed, meaning earlier programs or earlier phases of the
                    // current program, are hidden when they have no completed sessions.
                    if (i < currentProgram || (i == currentProgram && phase.iSequence < dataManager.NextSessionInfo.Data.CurrentProgramInfo.iCurrentNTPPh))
                    {
                        if (phase.iSessionsComplete == 0)
                        {
                            ++hiddenPhases;
                            continue;
                        }
                    }

                    carouselProgramPhases.Add(new ProgramPhaseCarouselManager.CarouselPhase()
                    {
                        Title = phase.sTitle,
                        Description = phase.sLDesc,
                        SessionsComplete = phase.iSessionsComplete,
                        SessionsTotal = phase.iSessionsTotal,
                    });

                    if (phase.iSequence == dataManager.NextSessionInfo.Data.CurrentProgramInfo.iCurrentNTPPh)
                    {
                        // Subtracting the phases hidden so far turns the raw index into the
                        // carousel index. The current phase at j=3 with one hidden phase before it
                        // becomes 2.
                        currentPhase = j - hiddenPhases;
                    }
                }

                // A program with no visible phases is left out. If it came before the current
                // program, the current index shifts down by one for each such program.
                if (carouselProgramPhases.Count > 0)
                {
                    Home_Carousel_ProgramPhases.AddProgram(programs[i].sTitle, programs[i].sLDesc, carouselProgramPhases);
                    ++carouselProgram;
                }
                else if (i < currentProgram)
                {
                    ++skippedPrograms;
                }
            }

            currentProgram -= skippedPrograms;

            // An index past the end means every program is done. Selection moves to the last added
            // program and to the last phase of the final program's full phase list.
            if (programs.Count > 0 && currentProgram >= programs.Count)
            {
                currentProgram = carouselProgram - 1;
                currentPhase = programs[programs.Count - 1].Phases.Count - 1;
            }
        }

        // Called even when program info is missing, in which case the unadjusted indices are used.
        Home_Carousel_ProgramPhases.SetProgram(currentProgram, currentPhase);
    }

    /// <summary>
    /// Sets the start buttons and their locks. A disabled account or no exercises locks them with a
    /// message. A wait time starts the countdown. Otherwise the buttons read Start Assessment or
    /// Start Exercise and unlock.
    /// </summary>
    private void populateGetStarted()
    {
        if (_dataManager.AllUserInfo.Data.bCurStatus == "1" || !_dataManager.IsNTeAvailable())
        {
            SetStartLocksStatus(false);
            SetStartLocksText("Your account is disabled");
        }
        else if(_dataManager.NextSessionInfo.Data.TimeUntilNextSession > 0)
        {
            // Lock status is not changed here; the countdown coroutine unlocks the buttons when it
            // reaches zero.
            StartCoroutine(CountdownTimeUntilNextSession(_dataManager.NextSessionInfo.Data.TimeUntilNextSession));
            SetStartLocksText("The next session will become available under the free plan");
        }
        else
        {
            SetStartButtonText(_dataManager.NextSessionInfo.Data.CurrentProgramInfo.IsAssessment ? "Start Assessment" : "Start Exercise");
            SetStartLocksStatus(true);
        }
    }

    /// <summary>
    /// Sets up the header buttons, the leaderboard and voice toggles, the org logo and the
    /// dashboard theme.
    /// </summary>
    private void applyStyling()
    {
        // The your-org button is hidden unless the role is ORG_ADMIN or ORG_SUADMIN.
        if (_dataManager.UserAuthData == null || (_dataManager.UserAuthData.role != "ORG_ADMIN" && _dataManager.UserAuthData.role != "ORG_SUADMIN"))
        {
            Header_Menu_YourOrgButton.gameObject.SetActive(false);
        }

        // The back-to-org button shows when admin auth data is present or the user's own role is
        // an org admin role.
        if (_dataManager.AdminUserAuthData != null || _dataManager.UserAuthData.role == "ORG_ADMIN" || _dataManager.UserAuthData.role == "ORG_SUADMIN")
        {
            Header_Menu_BackToOrgButton.gameObject.SetActive(true);
        }

        // Make sure the overlay is still visible in case of reload from the webpage
        Home_Dashboard_Overlay.alpha = 1;

        // Leaderboard states: "disable" hides both toggle and board. Fewer than three sessions
        // hides the toggle and collapses the board. Otherwise the toggle shows, switched on unless
        // the state is "hide".
        if (_dataManager.AllUserInfo.Data.LeaderboardState != "disable")
        {
            if (_dataManager.SessionsData.Sessions.Length >= 3)
            {
                Header_Menu_Leaderboard.transform.parent.gameObject.SetActive(true);

                Header_Menu_Leaderboard.SetValue(_dataManager.AllUserInfo.Data.LeaderboardState != "hide");
                // Toggling saves "show_expand" or "hide" to the server. The board changes only
                // when the save succeeds; a failure shows a notification.
                Header_Menu_Leaderboard.OnToggle = (bool isOn) =>
                {
                    DataManager.Instance.RunCoroutine(DataEditManager.Instance.SetLeaderboardState(isOn ? "show_expand" : "hide", (bool isSuccess) =>
                    {
                        if (isSuccess)
                        {
                            if (isOn) Home_Leaderboard.Expand();
                            else Home_Leaderboard.Hide();
                        }
                        else
                        {
                            NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8f);
                        }
                    }));
                };

                // The scene is captured so the popup callback can stop early if the dashboard
                // scene was left before the popup closed.
                var currentScene = SceneManager.GetActiveScene();

                EventSequenceManager.TriggerEvent(new EventSequence(SequenceTrigger.UnlockFeature)
                {
                    Parameters = new Dictionary<string, object>() { { "name", "leaderboard" } },
                    OnClose = (bool _) =>
                    {
                        // An empty state means the leaderboard was never configured, so it is
                        // saved as show_expand and expanded. The save is started without waiting
                        // for its result.
                        if (string.IsNullOrWhiteSpace(_dataManager.AllUserInfo.Data.LeaderboardState))
                        {
                            DataManager.Instance.RunCoroutine(DataEditManager.Instance.SetLeaderboardState("show_expand", null));
                            if (currentScene != SceneManager.GetActiveScene()) return;
                            Header_Menu_Leaderboard.SetValue(true);
                            Home_Leaderboard.Expand(false);
                        }
                        else if (_dataManager.AllUserInfo.Data.LeaderboardState == "hide")
                        {
                            if (currentScene != SceneManager.GetActiveScene()) return;
                            Home_Leaderboard.Hide(false);
                        }
                        else if (_dataManager.AllUserInfo.Data.LeaderboardState == "show_collapse")
                        {
                            if (currentScene != SceneManager.GetActiveScene()) return;
                            Home_Leaderboard.Collapse(false);
                        }
                        else
                        {
                            if (currentScene != SceneManager.GetActiveScene()) return;
                            Home_Leaderboard.Expand(false);
                        }
                    },
                });
            }
            else
            {
                Header_Menu_Leaderboard.transform.parent.gameObject.SetActive(false);
                Home_Leaderboard.Collapse(false);
            }
        }
        else
        {
            Header_Menu_Leaderboard.transform.parent.gameObject.SetActive(false);
            Home_Leaderboard.Hide(false);
        }

        // Insert Voice rec toggle
        Header_Menu_VoiceRecognition.transform.parent.gameObject.SetActive(true);
        Header_Menu_VoiceRecognition.SetValue(_dataManager.AllUserInfo.Data.IsVoiceRecognitionEnabled);
        // The local voice flag is updated whether or not the server call succeeded; a failure only
        // shows a notification.
        Header_Menu_VoiceRecognition.OnToggle = (bool isOn) =>
        {
            DataManager.Instance.RunCoroutine(DataEditManager.Instance.SetVoiceRecognitionState(isOn, (bool isSuccess) =>
            {
                _dataManager.AllUserInfo.Data.IsVoiceRecognitionEnabled = isOn;

                if (!isSuccess)
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "Oops, something went wrong. Please try again later.", 8f);
                }
            }));
        };

        // The logo is fetched only for a non-blank URL. Its holder becomes visible once a sprite
        // arrives.
        if (!string.IsNullOrWhiteSpace(_dataManager.AllUserInfo.Data.OrgLogoUrl))
        {
            StartCoroutine(CacheOrgLogo(_dataManager.AllUserInfo.Data.OrgLogoUrl, DisplayOrgLogo));
        }

        // Without styling data, the gradients and the VR rendering header entries keep their scene
        // state.
        if (_dataManager.DashboardStylingData == null) return;

        // Includes inactive objects, so gradients on hidden pages are recolored too.
        var uiGradients = MiscHelper.FindObjectsOfTypeIncludingDisabled<UIGradient>();

        // Each color is applied only when its string parses as an HTML color. Gradients flagged
        // IgnoreAutomaticRecolor are skipped throughout.
        if (ColorUtility.TryParseHtmlString(_dataManager.DashboardStylingData.GradientColor1, out Color gradientColor1))
        {
            foreach (var uiGradient in uiGradients)
            {
                if (!uiGradient.IgnoreAutomaticRecolor)
                {
                    uiGradient.m_color1 = gradientColor1;
                }
            }

        }

        if (ColorUtility.TryParseHtmlString(_dataManager.DashboardStylingData.GradientColor2, out Color gradientColor2))
        {
            foreach (var uiGradient in uiGradients)
            {
                if (!uiGradient.IgnoreAutomaticRecolor)
                {
                    uiGradient.m_color2 = gradientColor2;
                }
            }

        }

        foreach (var uiGradient in uiGradients)
        {
            if (!uiGradient.IgnoreAutomaticRecolor)
            {
                // The angle applies to every non-ignored gradient whenever styling data exists.
                uiGradient.m_angle = _dataManager.DashboardStylingData.GradientAngle;
            }
        }

        Header_VRRenderingSettingsSeparator.gameObject.SetActive(_dataManager.AllUserInfo.Data.IsVREnabled);
        Header_VRRenderingSettings.gameObject.SetActive(_dataManager.AllUserInfo.Data.IsVREnabled);
    }

    /// <summary>
    /// Builds a JSON payload for a progress report, posts it, and saves the returned PDF bytes to
    /// disk before opening the file.
    /// </summary>
    public void DownloadGraph()
    {
        string filter = Home_Dropdown_Time_Label.text + " • " + Home_Dropdown_Program_Label.text;
        // When more than 20 points are rendered, only the last 20 are sent and the filter label
        // says so.
        if (Home_PopulateGraph.RenderedPoints.Count > 20)
        {
            filter += "[LAST 20 SESSIONS]";
        }

        // Base Payload
        string payload = JsonUtility.ToJson(new ReportUserProgressDataTemplate()
        {
            template = new ReportTemplate()
            {
                name = "UserProgression",
            },
            data = new ReportUserProgressData()
            {
                name = _dataManager.AllUserInfo.Data.sFirstName + " " + _dataManager.AllUserInfo.Data.sLastName,
                date = System.DateTime.Now.ToString("MMMM dd, yyyy"),
                filter = filter,
                stats = new ReportUserProgressDataStats()
                {
                    avgImprovement = Home_Text_ImprovementPercentage.text,
                    lastScore = Home_Text_LastScore.text,
                    bestScore = Home_Text_BestScore.text,
                    highestSpeed = Home_Text_HighestSpeed.text,
                    completedSessions = Home_Text_CompletedSessions.text,
                },
                initialBaseline = _dataManager.AllUserStats.Data.fInitialBaseline.ToString("0.00"),
                currentBaseline = _dataManager.AllUserStats.Data.fFinalBaseline.ToString("0.00"),
            },
        });

        // Add graph points for rendering
        StringBuilder payloadSB = new StringBuilder(payload);
        string payloadUpdated = "";
        // JsonUtility output ends with the two braces that close data and the root object.
        // Removing them lets the sessions array be added inside data, after which both objects are
        // closed again.
        payloadSB.Remove(payloadSB.Length - 2, 2); // Remove the two closing braces from end of payload

        // Points are [index + 1, score] pairs. With 25 rendered points, the first 5 are skipped.
        string graphPoints = string.Join(",", Home_PopulateGraph.RenderedPoints.Skip(Math.Max(0, Home_PopulateGraph.RenderedPoints.Count() - 20)).Select(e => $"[{e.Index + 1},{e.Score}]"));

        payloadUpdated += ",\"sessions\": [" + graphPoints + "]}}";
        payload = payloadSB + payloadUpdated;

        StartCoroutine(APIUtils.POST_API_Call<byte[]>(null, "https://reports.example/api/report", payload, null, (byte[] response) =>
        {
            // The file name carries the current date in year, month name, day order.
            string fileName = "VELVOLIO-UserProgress-" + System.DateTime.Now.ToString("yyyy-MMMM-dd") + ".pdf";
            string path;
            if (Application.platform == RuntimePlatform.WindowsPlayer || Application.platform == RuntimePlatform.WindowsEditor)
            {
                path = KnownFolders.GetPath(KnownFolder.Downloads) + "/" + fileName;
            }
            else
            {
                path = Environment.GetEnvironmentVariable("HOME") + "/Downloads/" + fileName;
            }

            try
            {
                int index = 1;
                // Avoids overwriting an existing file: "report.pdf" becomes "report-1.pdf", then
                // "report-2.pdf". Each step strips the previous suffix before adding the next one.
                while (File.Exists(path))
                {
                    string cleanedPath = path.Replace("-" + (index - 1) + ".pdf", "").Replace(".pdf", "");
                    path = cleanedPath + "-" + index++ + ".pdf";
                }

                File.WriteAllBytes(path, response);
            }
            catch (Exception)
            {
                // If writing to Downloads throws, the file is written to the app's persistent data
                // folder instead.
                path = Application.persistentDataPath + "/" + fileName;
                File.WriteAllBytes(path, response);
            }

            OpenURL.OpenStatic(path);
            NotificationsManager.ShowNotification(NotificationType.SUCCESS, $"The report has been saved to your Downloads folder.", 8f);

            // The button and loader are restored on both the success and failure paths.
            Home_Download_Button.interactable = true;
            Home_Download_Loader.SetActive(false);
        }, (UnityWebRequest request) =>
        {
            Home_Download_Button.interactable = true;
            Home_Download_Loader.SetActive(false);
        }));
    }

    /// <summary>
    /// Counts down to the next session. Above one day, it waits in chunks up to the next whole-day
    /// boundary and shows the day count rounded up. At one day or less, it ticks every second.
    /// Example: 200000 s shows 3 days and waits 27200 s; 172800 s then shows 2 days and waits a
    /// full day; 86400 s shows 1 day; after that, per-second times are shown.
    /// </summary>
    IEnumerator CountdownTimeUntilNextSession(int timeUntilNextSession)
    {
        var secondsInADay = 60 * 60 * 24;
        // Realtime waits keep the countdown running even if Time.timeScale changes.
        var waitOneSecond = new WaitForSecondsRealtime(1);
        var waitOneDay = new WaitForSecondsRealtime(secondsInADay);

        while (timeUntilNextSession > 0)
        {
            if (timeUntilNextSession > secondsInADay)
            {
                var timeUntilNextDays = Mathf.CeilToInt((float)timeUntilNextSession / secondsInADay);
                SetStartButtonText($"Start Exercise • {timeUntilNextDays} days");

                var timeUntilNextDay = timeUntilNextSession % secondsInADay;
                if (timeUntilNextDay == 0)
                {
                    // Whole day has elapsed
                    timeUntilNextDay = secondsInADay;
                    yield return waitOneDay;
                }
                else
                {
                    // Elapse remainder of day
                    yield return new WaitForSecondsRealtime(timeUntilNextDay);
                }

                timeUntilNextSession -= timeUntilNextDay;
            }
            else if(timeUntilNextSession == secondsInADay)
            {
                // Exactly one day lands here because the branch above needs strictly more than a
                // day.
                SetStartButtonText($"Start Exercise • 1 day");

                yield return waitOneSecond;
                timeUntilNextSession--;
            }
            else
            {
                SetStartButtonText($"Start Exercise • {Extensions.ToStringTime(timeUntilNextSession)}");

                yield return waitOneSecond;
                timeUntilNextSession--;
            }
        }

        SetStartButtonText($"Start Exercise");
        // Zeroes the stored wait so later checks treat the session as available, then unlocks the
        // start buttons.
        _dataManager.NextSessionInfo.Data.TimeUntilNextSession = 0;
        SetStartLocksStatus(true);
    }

    /// <summary>
    /// Shows an info popup whose continue button simply closes it, and opens the upgrade URL
    /// straight away.
    /// </summary>
    public void OpenUpgradePage(bool isShowPopupBackground)
    {
        PopupConfirm.ShowPopup("Please note that you will have to log back in to unlock the new features.", WarningColor.Hidden, "Ok", "No", true, isShowPopupBackground);
        // Listeners are cleared first so repeated calls do not stack handlers.
        PopupConfirm.OnContinue.RemoveAllListeners();
        PopupConfirm.OnContinue.AddListener(delegate ()
        {
            PopupConfirm.CancelBtn.onClick.Invoke();
        });

        AnalyticsManager.LogEvent("click_upgrade");

        if (!string.IsNullOrWhiteSpace(_dataManager.AllUserInfo.Data.PackageUpgradeURL))
        {
            OpenURL.OpenStatic(_dataManager.AllUserInfo.Data.PackageUpgradeURL);
        }
    }

    /// <summary>
    /// Loads a sprite from the given source and path, then shows it in the header along with its
    /// parent.
    /// </summary>
    private void DisplayOrgLogo(MediaSource mediaSource, string filePath)
    {
        MediaHelper.FetchSpriteFromSource(mediaSource, filePath, sprite =>
        {
            Header_Menu_OrgLogo.sprite = sprite;
            Header_Menu_OrgLogo.transform.parent.gameObject.SetActive(true);
        });
    }

    /// <summary>
    /// Shows any cached logo at once, then downloads the current one. If the download matches the
    /// cached copy by MD5, it stops there. Otherwise the file is replaced and shown again. On a
    /// network or HTTP error, any cached logo stays on screen.
    /// </summary>
    private IEnumerator CacheOrgLogo(string url, Action<MediaSource, string> callback)
    {
        string mediaCacheDir = Application.persistentDataPath + "/Media/OrgLogo/";
        // The cache file is keyed by org id plus the URL's extension.
        string filePath = mediaCacheDir + _dataManager.AllUserInfo.Data.sOrgId + "-Logo" + Path.GetExtension(url);

        var isCacheExist = File.Exists(filePath);

        if (isCacheExist)
        {
            DisplayOrgLogo(MediaSource.Local, filePath);
        }

        UnityWebRequest request = UnityWebRequest.Get(url);

        yield return request.SendWebRequest();

        if (request.isNetworkError || request.isHttpError)
        {
            Debug.LogError(request.error);
        }
        else
        {
            if (!Directory.Exists(mediaCacheDir))
            {
                // GetDirectoryName on a path ending in a slash yields the folder itself.
                Directory.CreateDirectory(Path.GetDirectoryName(mediaCacheDir));
            }

            if (isCacheExist)
            {
                // Compares file contents, not names, so a changed logo at the same URL still
                // replaces the cache.
                if (FileHelper.CalculateMD5(filePath) != FileHelper.CalculateMD5(request.downloadHandler.data))
                {
                    File.Delete(filePath);
                }
                else
                {
                    yield break;
                }
            }

            File.WriteAllBytes(filePath, request.downloadHandler.data);

            callback(MediaSource.Local, filePath);
        }
    }

    /// <summary>
    /// Shows the billing tab only for B2C users. The expiration button opens the family account
    /// page for B2C users and the billing page for everyone else.
    /// </summary>
    private void HandleB2C()
    {
        Home_Menu_BillingTab.SetActive(_dataManager.AllUserInfo.Data.IsB2C);

        License_Header_Expiration_Button.onClick.AddListener(() =>
        {
            Pages_TabSelector.SwitchPage(_dataManager.AllUserInfo.Data.IsB2C ? EnduserDashboardPage.FamilyAccount : EnduserDashboardPage.Billing);
        });

        License_Status_Manager.RefreshHeaderExpirationStatus(_dataManager.AllUserInfo.Data);
    }

    /// <summary>
    /// Passes true to every start-button lock, as also happens when the countdown ends.
    /// </summary>
    public void ReactivateAccount()
    {
        foreach (var lockStartExercise in LockStartExercises)
        {
            lockStartExercise.SetContent(true);
        }
    }

    private void SetStartButtonText(string text)
    {
        foreach (var getStartText in Home_GetStartTexts)
        {
            getStartText.text = text;
        }
    }

    /// <summary>
    /// Applies one status to every start-button lock. populateGetStarted passes false for disabled
    /// accounts and true when starting is allowed.
    /// </summary>
    private void SetStartLocksStatus(bool status)
    {
        foreach (var lockStartExercise in LockStartExercises)
        {
            lockStartExercise.SetContent(status);
        }
    }

    private void SetStartLocksText(string text)
    {
        foreach (var lockStartExercise in LockStartExercises)
        {
            lockStartExercise.Text = text;
        }
    }
}
