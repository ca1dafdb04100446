/*
 * Sets up the organisation dashboard scene on Start. It reads the DataManager singleton, shows or
 * hides admin widgets by role and licence, fills in the names and gradient styling, and restores
 * the last page. It then loads the user tables and starts API calls and onboarding sequences.
 * Several API results feed shared state: UseFakeStatsData comes from the stats call, and the news
 * and transfer lists are handed to their components. The public methods reuse dataManager and may
 * run after Start.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class PopulateOrganizationDashboard : MonoBehaviour {
    /// <summary>
    /// Assigned in Start. ShowOrgStats fetches it again if it is still null.
    /// </summary>
    private DataManager dataManager;

    [Header("Header Menu")]
    public Button Header_Menu_BackToOrgButton;

    [Header("Miscellaneous")]
    public TextMeshProUGUI[] Menu_OrgNames;
    public TextMeshProUGUI Header_Username;
    public GameObject Header_BetaBadge;
    public GameObject Home_Menu_MinimizeApp;

    public TabSelector Pages_TabSelector;
    public OrgTableSelector OrgTableSelector;
    public PopupB2B2CRequest PopupB2B2CRequest;
    public OrganizationHomeStats[] OrganizationHomeStats;
    public ProgramManager.ProgramCreationManager ProgramCreationManager;
    public AlertChild BillingAlertNotification;

    [Header("Tabs and tables")]
    public Toggle HeaderMenu;
    public TableUsers TableUsers;
    public TableGroups TableGroups;
    public TableAdmins TableAdmins;
    public TextMeshProUGUI Menu_OrgTab;
    public GameObject Menu_ProgramsTab;
    public GameObject AdminTableTab;

    public Image GroupTableTabImage;
    public GameObject GroupTableTabSeparator;
    public Sprite TabSpriteEnd;

    [Header("Home")]
    public Button Home_DemoButton;

    [Header("Help Page")]
    public HelpSquares Help_HelpSquares;

    [Header("SuAdmin Widgets")]
    public GameObject SUAdmin_ActivateUserButton;
    public GameObject SUAdmin_AssignToTrainerButton;
    public GameObject SUAdmin_DeleteUsersButton;
    public Button SUAdmin_AddNewUser;
    public GameObject SUAdmin_UpdateOrg;
    public GameObject SUAdmin_Billing;

    [Header("News Articles")]
    public WhatsNewArticles[] WhatsNewArticles;

    private void Start() {
        dataManager = Singleton<DataManager>.Instance;
        // Marks Organization as the previous dashboard page and clears ChosenDualTask.
        dataManager.PreviousDashPage = DashboardPage.Organization;
        dataManager.ChosenDualTask = null;

        // Needs dataManager, so it must stay after the assignment above.
        ShowNewsArticles();

        // Blanked until ShowOrgStats fills in the organisation name.
        foreach (TextMeshProUGUI orgName in Menu_OrgNames) {
            orgName.text = "";
        }

        UserInfo userInfo = dataManager.AllUserInfo.Data;

        bool isSUAdmin = dataManager.IsSuperAdmin();

        // The admin tab is hidden for non-super-admins or when the admin licence total is exactly
        // 1. The group tab then becomes the last tab, so its separator is hidden and it takes the
        // end sprite.
        if (!isSUAdmin || dataManager.Licenses.Admin.Total == 1) {
            AdminTableTab.SetActive(false);

            GroupTableTabSeparator.transform.parent.GetComponent<TabActionItem>().SetSeparatorHidden(true);
            GroupTableTabImage.sprite = TabSpriteEnd;
        }

        SUAdmin_AssignToTrainerButton.SetActive(isSUAdmin);
        SUAdmin_DeleteUsersButton.SetActive(isSUAdmin);
        SUAdmin_UpdateOrg.SetActive(isSUAdmin);
        // The billing widget also requires a configuration other than Offline.
        SUAdmin_Billing.SetActive(isSUAdmin && dataManager.UseConfigType != DataManager.ConfigType.Offline);

        // Adding users is allowed for super admins, or for the ORG_ADMIN role when the user info
        // permits adding end users. The flag sets both interactability and visibility.
        bool canAddUser = isSUAdmin || (dataManager.UserAuthData.role == "ORG_ADMIN" && userInfo.IsAbleToAddEndusers);

        SUAdmin_AddNewUser.interactable = canAddUser;
        SUAdmin_AddNewUser.gameObject.SetActive(canAddUser);

        Header_Username.text ="Welcome, " + CreateUserName();

        ApplyStyling();

        if (dataManager.AdminUserAuthData != null) {
            Header_Menu_BackToOrgButton.gameObject.SetActive(true);
        }

        //skip showing perks + endusers with correct page if coming back to the dashboard from a different dashboard page 
        bool isShouldLoadTables = true;
        // The previous page is restored only when AdminUserAuthData is null. For the Organization
        // page, LoadTables is handed to OrgTableSelector as a callback, and the flag stops it from
        // also running below, so the tables load once.
        if (dataManager.AdminUserAuthData == null) {
            Pages_TabSelector.SwitchPage(dataManager.PreviousOrgDashPage);

            if (dataManager.PreviousOrgDashPage == OrgDashboardPage.Organization) {
                isShouldLoadTables = false;
                OrgTableSelector.SelectOrgTable(dataManager.PreviousOrgDashOrgSectionPage, dataManager.PreviousOrgDashOrgSectionFilters, LoadTables);
            } else if (dataManager.PreviousOrgDashPage == OrgDashboardPage.QuestionnaireList) {
                ProgramCreationManager.ChangeSelectionPage(2);
            }
        }

        ShowOrgStats();

        if (isShouldLoadTables) {
            LoadTables();
        }

        // UseFakeStatsData only changes on a "Success" result. For example, Data 0 keeps fake
        // stats, while Data 3 switches to real stats and triggers EnableStatsPage.
        dataManager.RunCoroutine(APIUtils.GET_API_Call(dataManager, "Stats/GetTotalUsersWithBaselineInOrg",
            (GenericIntResponse response) => {
                if (response.Result == "Success") {
                    //the requirement is a study having more than 0 users with a valid baseline in order to show statistics
                    //so if response data is less than 1 for a study the statistics will be hidden otherwise they will be shown 
                    UseFakeStatsData = response.Data < 1;
                    if (!UseFakeStatsData) {
                        SyleRio.Onboarding.EventSequenceManager.TriggerEvent(new(SyleRio.Onboarding.SequenceTrigger.EnableStatsPage));
                    }
                }
            }
        ));

        // When LoadAdmin closes, an organisation not opted into the leaderboard gets an
        // UnlockFeature step. Its secondary button sets opt-in to false before advancing.
        // Otherwise the leaderboard_admin sequence is marked as seen. Both branches end in
        // ShowNewFeaturesOnboarding, and the return below keeps the second branch from also
        // running.
        SyleRio.Onboarding.EventSequenceManager.TriggerEvent(
            new(SyleRio.Onboarding.SequenceTrigger.LoadAdmin) { OnClose = (bool isNew) => {
                if (!dataManager.OrganizationInfo.OrgDetails.IsOptInLeaderboard) {
                    SyleRio.Onboarding.EventSequenceManager.TriggerEvent(
                        new(SyleRio.Onboarding.SequenceTrigger.UnlockFeature) {
                            Parameters = new() { { "name", "leaderboard admin" } },
                            PrimaryButton = (SyleRio.Onboarding.OnboardingManager.OnboardingEvents onboarding) => {
                                onboarding.GoToNextStep.Invoke();
                            },
                            SecondaryButton = (SyleRio.Onboarding.OnboardingManager.OnboardingEvents onboarding) => {
                            
                                dataManager.RunCoroutine(Singleton<DataEditManager>.Instance.SetIsOptInLeaderboard(false, (bool isSuccess) => {
                                    onboarding.GoToNextStep.Invoke();
                                }));
                            },
                            OnClose = isNew => {
                                ShowNewFeaturesOnboarding();
                            }
                        }
                    );
                    return;
                }
                dataManager.RunCoroutine(Singleton<DataEditManager>.Instance.SetOnboardingSequenceAsSeen("leaderboard_admin"));

                ShowNewFeaturesOnboarding();
            }}
        );

        //Show user guide part
        if (!string.IsNullOrEmpty(dataManager.AllUserInfo.Data.UserGuideURL) && dataManager.AllUserInfo.Data.UserGuideURL[0] == '{') {
            // Only reached when UserGuideURL is non-empty and starts with '{'.
            Help_HelpSquares.SetSquares(dataManager.AllUserInfo.Data.UserGuideURL, "admin");
        }

        // The alert is shown for upfront payment with a quantity below 16. For example, 15 shows
        // it and 16 hides it.
        BillingAlertNotification.SetState(
            dataManager.Licenses.Full.PaymentType == "upfront" && dataManager.Licenses.Full.Quantity < 16
        );
    }

    /// <summary>
    /// Runs directly from Start or as the OrgTableSelector callback. The admins table loads only
    /// for super admins.
    /// </summary>
    private void LoadTables() {
        TableUsers.Init();
        TableGroups.Init();

        if (dataManager.IsSuperAdmin()) {
            TableAdmins.Init();
        }
    }

    private void ShowNewFeaturesOnboarding() {
        // Needs IsShowNewFeatures and a non-blank last_login. Two NewFeature sequences run back to
        // back. The second adds isAdvancedAdmin, and the flag is cleared only when that second
        // sequence closes.
        if (Singleton<DataManager>.Instance.IsShowNewFeatures && !string.IsNullOrWhiteSpace(dataManager.UserAuthData.last_login)) {
            SyleRio.Onboarding.EventSequenceManager.TriggerEvent(
                new(SyleRio.Onboarding.SequenceTrigger.NewFeature) {
                    IsBypassCount = true,
                    Parameters = new() { { "userType", dataManager.IsSuperAdmin() ? "suadmin" : "trainer" }, { "dateCompareLess", dataManager.UserAuthData.last_login } },
                    OnClose = (bool _) => {
                        SyleRio.Onboarding.EventSequenceManager.TriggerEvent(
                            new(SyleRio.Onboarding.SequenceTrigger.NewFeature) {
                                IsBypassCount = true,
                                Parameters = new() { { "userType", dataManager.IsSuperAdmin() ? "suadmin" : "trainer" }, { "isAdvancedAdmin", dataManager.AllUserInfo.Data.AdvancedAdmin }, { "dateCompareLess", dataManager.UserAuthData.last_login } },
                                OnClose = (bool isNew) => {
                                    Singleton<DataManager>.Instance.IsShowNewFeatures = false;
                                }
                            }
                        );
                    }
                }
            );
        }
    }

    public void ShowOrgStats() {
        if (dataManager == null) {
            dataManager = Singleton<DataManager>.Instance;
        }

        foreach (TextMeshProUGUI orgName in Menu_OrgNames) {
            orgName.text = dataManager.OrganizationInfo.OrgDetails.OrgName;
        }

        // For non-super-admins the tab shows the single group's name when NumGroups is 1, and "My
        // Groups" otherwise. Super admins keep the existing text.
        if (!dataManager.IsSuperAdmin()) {
            if (dataManager.OrganizationInfo.OrgDetails.NumGroups == 1) {
                Menu_OrgTab.text = dataManager.OrganizationInfo.OrgGroups[0].GroupName;
            } else {
                Menu_OrgTab.text = "My Groups";
            }
        }
    }

    public void ShowNewsArticles() {
        // Each WhatsNewArticles component gets the same article list from the response.
        dataManager.RunCoroutine(APIUtils.GET_API_Call<NewsArticleData>(dataManager, "Admin/GetNewsArticles", (result) => {
            foreach(WhatsNewArticles article in WhatsNewArticles) {
                article.SetupArticles(result.Data.Articles);
            }
        }));
    }

    /// <summary>
    /// Passes the transfer users to the popup only on a "Success" result.
    /// </summary>
    public void LoadB2B2CRequests() {
        dataManager.RunCoroutine(APIUtils.GET_API_Call<B2B2CRequestData>(dataManager, "admin/GetOrgUserTransfers", (result) => {
            if (result.Result == "Success") {
                PopupB2B2CRequest.SetUsers(result.Data.Users);
            }
        }));
    }

    public void StartDemoSession() {
        // The button stays disabled until the scene changes, so repeated clicks cannot start more
        // requests.
        Home_DemoButton.interactable = false;

        dataManager.TrainingSceneType = TrainingSceneType.WarmUp;

        dataManager.RunCoroutine(APIUtils.GET_API_Call<ExerciseTipInfo>(dataManager,
            endPoint: "Account/GetTip",
            callback: (ExerciseTipInfo value) => {
                dataManager.ExerciseTip = value.Data;
                dataManager.PreviousOrgDashPage = OrgDashboardPage.Home;
                SceneManager.LoadScene("Scenes/TrainingScene");
            }
         ));
    }


    /// <summary>
    /// Recolours every UIGradient, including disabled ones, except those marked
    /// IgnoreAutomaticRecolor. Each colour is applied only if its HTML colour string parses, so a
    /// bad value leaves the old colour in place. The angle is always applied.
    /// </summary>
    private void ApplyStyling() {
        List<UIGradient> allGradients = MiscHelper.FindObjectsOfTypeIncludingDisabled<UIGradient>();

        if (ColorUtility.TryParseHtmlString(dataManager.DashboardStylingData.GradientColor1, out Color gradientColor1)) {
            foreach (UIGradient gradient in allGradients) {
                if (!gradient.IgnoreAutomaticRecolor) {
                    gradient.m_color1 = gradientColor1;
                }
            }
        }
        if (ColorUtility.TryParseHtmlString(dataManager.DashboardStylingData.GradientColor2, out Color gradientColor2)) {
            foreach (UIGradient gradient in allGradients) {
                if (!gradient.IgnoreAutomaticRecolor) {
                    gradient.m_color2 = gradientColor2;
                }
            }
        }
        foreach (UIGradient gradient in allGradients) {
            if (!gradient.IgnoreAutomaticRecolor) {
                gradient.m_angle = dataManager.DashboardStylingData.GradientAngle;
            }
        }
    }

    private string CreateUserName() {
        if (dataManager == null || dataManager.AllUserInfo == null || dataManager.AllUserInfo.Data == null) {
            // Returned when the user data is not loaded.
            return "TEST USER";
        }

        string name = dataManager.AllUserInfo.Data.sFirstName.ToUpper().Trim();
        const int maxNameCharacters = 30;
        // Truncate max 30 characters with an elipsis at the end if
        // name is longer than max characters
        if (name.Length > maxNameCharacters) {
            // A 35-character name becomes its first 30 characters plus "...", which is 33
            // characters in total.
            return name[..maxNameCharacters] + "...";
        }

        return name;
    }

    public void RefreshDashboard() {
        foreach (OrganizationHomeStats stat in OrganizationHomeStats) {
            // Passes the current OrganizationStats to each home stats widget.
            stat.RefreshDashboard(Singleton<DataManager>.Instance.OrganizationStats);
        }
    }

    /// <summary>
    /// Starts true and stays true until the baseline stats call in Start reports at least one user.
    /// </summary>
    [HideInInspector] public bool UseFakeStatsData = true;
}
