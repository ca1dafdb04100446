/*
 * Drives the end-user and organisation dashboards through user journeys against an in-memory
 * server store, checking both what the screens show and what the store records. This covers their
 * graph, time filters, tooltips, carousels, news cards and tab navigation. A test seeds
 * Server.Store with sessions, files or flags, logs in as a seeded user and builds its screen with
 * the helpers at the bottom. It then advances frames with FrameLoop or RunUntilIdle before
 * asserting. The helpers assemble a screen the way the scene holds it: SceneBuilder makes the
 * component with default parts, then Use or Swap replace those parts with shared ones. That way
 * the graph, the time filter, the pre/post selector and the tooltips all act on the same
 * PopulateGraphSession. AddSession and Answer write to the store under Server.Store.Lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SyleRioServer;
using TMPro;
using ChartAndGraph;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace SyleRio.Tests
{
    /// <summary>
    /// Most facts seed the store before Login and before the screen is built, since the screen
    /// reads the logged-in user's data as it starts. Where data changes afterwards, the fact calls
    /// the screen's own reload method, such as UpdateProgramQueue or LoadB2B2CRequests, before it
    /// asserts.
    /// </summary>
    public class DashboardTests : AppTest
    {
        /// <summary>
        /// A 1×1 PNG image.
        /// </summary>
        protected const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

        [Fact]
        public void J91_AdminDashboardShowsOrgWidgetsNewsAndTransfersAndStartsTheWarmUp()
        {
            // One pending transfer request on the first org. The popup text checked after
            // LoadB2B2CRequests counts it, which gives "1 request" in bold.
            Server.Store.Orgs[0].TransferRequests.Add(new B2B2CRequestUser { Instance = "user-x", FirstName = "Xavi", LastName = "Moved", Email = "xavi@example.com" });
            // The admin account sees the billing widget, the add-user button and the admin table;
            // the trainer fact below sees these hidden.
            DataManager data = Login("admin@example.com");
            UIGradient gradient = null;
            WhatsNewArticles news = null;
            // The callback runs while the screen is being built, so it can keep the news carousel
            // and the header gradient for inspection after the dashboard has started.
            PopulateOrganizationDashboard dash = OrgDashboard(d =>
            {
                news = d.WhatsNewArticles[0];
                gradient = SceneBuilder.Child<UIGradient>(d, "Header");
            });
            // Lets the dashboard's requests to the store complete before any label is read.
            RunUntilIdle();

            Assert.Equal("Demo Organisation", dash.Menu_OrgNames[0].text);
            Assert.Equal("Welcome, ADA", dash.Header_Username.text);
            // Tab 2 is the Home page in OrgPages' order, which is also the tab OrgPages starts on.
            Assert.Equal(2, dash.Pages_TabSelector.CurrentTab);
            Assert.True(dash.SUAdmin_Billing.activeSelf && dash.SUAdmin_AddNewUser.interactable && dash.AdminTableTab.activeSelf);
            Assert.True(dash.BillingAlertNotification.IsActive);
            // No session has been recorded for anyone here, and the org stats use sample data. The
            // opt-in fact adds one session and sees this flag turn false.
            Assert.True(dash.UseFakeStatsData);
            // The users table's first name cell shows the seeded end user, read through the
            // column's private _texts array.
            Assert.Equal("Eve User", SceneBuilder.Get<TMP_Text[]>(dash.TableUsers.TableColumnName, "_texts")[0].text);
            Assert.Equal("Group statistics", SceneBuilder.Get<TMP_Text>(news, "_articleTitle").text);
            Assert.Equal(new Color(0x1B / 255f, 0x3A / 255f, 0x5C / 255f), gradient.m_color1);
            Assert.Equal(90f, gradient.m_angle);

            // Loading the requests again after idle is what fills the popup. The bold count comes
            // from the single request added at the top of the fact.
            dash.LoadB2B2CRequests();
            RunUntilIdle();
            Assert.Contains("<b>1</b> request", SceneBuilder.Get<TMP_Text>(dash.PopupB2B2CRequest, "_description").text);

            // The demo button is disabled at once, before any frame runs. The scene change and the
            // warm-up scene type only follow during the frames RunUntil steps.
            dash.StartDemoSession();
            Assert.False(dash.Home_DemoButton.interactable);
            // RunUntil steps frames until the predicate holds or its limit is reached; a false
            // result fails the assert.
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "TrainingScene", 10));
            // The warm-up path sets the scene type and also fetches the exercise tip before the
            // training scene is shown.
            Assert.Equal(TrainingSceneType.WarmUp, data.TrainingSceneType);
            Assert.NotNull(data.ExerciseTip);
            // Fails if either class logged an exception from any frame run in this fact.
            AssertNoExceptionIn("PopulateOrganizationDashboard", "WhatsNewArticles");
        }

        [Fact]
        public void J88_DashboardShowsTheStatsProgramAndNextSessionThenStartsTheSession()
        {
            // Two sessions, three days and one day ago. AddSession puts its score argument into
            // fNormAt4 and its speed argument into fScore. So the baseline texts read 2.50 and
            // 2.90, while the last and best score texts read 2.40, the second session's fScore.
            // Highest speed 3.60 is the larger of the two fDifficultySpeed values.
            AddSession("user@example.com", 3, 2.5f, 2.1f, s => s.fDifficultySpeed = 3.2);
            AddSession("user@example.com", 1, 2.9f, 2.4f, s => s.fDifficultySpeed = 3.6);
            DataManager data = Login("user@example.com");
            UIGradient gradient = null;
            PopulateEndUserDashboard dash = EnduserDashboard(d => gradient = SceneBuilder.Child<UIGradient>(d, "Background"));
            RunUntilIdle();

            Assert.Equal("Welcome, EVE", dash.Misc_Text_Username.text);
            // 16% agrees with the rise of the score baseline: (2.90 − 2.50) / 2.50 = 0.16. The
            // completed count is the two recorded sessions.
            Assert.Equal(new[] { "16%", "2.40", "2.40", "3.60", "2" }, new[] { dash.Home_Text_ImprovementPercentage, dash.Home_Text_LastScore, dash.Home_Text_BestScore, dash.Home_Text_HighestSpeed, dash.Home_Text_CompletedSessions }.Select(t => t.text));
            Assert.Equal("Initial Baseline:  2.50", dash.Home_Text_InitialBaseline.text);
            Assert.Equal("Current Baseline:  2.90", dash.Home_Text_CurrentBaseline.text);
            Assert.True(dash.Home_GameObject_AssessmentResults.activeSelf);
            Assert.Equal("Selective Attention:<indent=70%><b>4 targets</b></indent>\nSustained Attention:<indent=70%><b>8 seconds</b></indent>\nOptimal Starting Speed:<indent=70%><b>2.24</b></indent>", dash.Home_Tooltip_AssessmentResults.Text);
            // With real sessions the graph's lock overlay stays hidden; the new-user fact below
            // sees it shown.
            Assert.False(dash.Home_Graph_LockState.activeSelf);
            // The score line holds one point per session in date order, rounded to two decimals by
            // Points.
            Assert.Equal(new[] { 2.5, 2.9 }, Points(dash.Home_PopulateGraph, "Baseline1"));
            ProgramPhaseCarouselManager carousels = SceneBuilder.Get<ProgramPhaseCarouselManager>(dash, "Home_Carousel_ProgramPhases");
            Assert.Equal(new[] { "FOUNDATIONS" }, Slides(carousels.ProgramCarousel));
            // The assessment phase reads Completed and the core phase lists its remaining
            // sessions. The phase carousel opens on slide 1, the phase that is not yet complete.
            Assert.Equal(new[] { "ASSESSMENT: Completed", "CORE TRAINING: 9 sessions remaining" }, Slides(carousels.PhaseCarousel, true));
            Assert.Equal(1, carousels.PhaseCarousel.CurrentSlide);
            // The label carries rich-text colour tags, which are compared as they stand.
            Assert.Equal("<color=#FFDB99>YOUR CHOICE OF EXERCISE</color>", dash.Home_Text_CurrentSession.text);
            Assert.Equal("Start Exercise", dash.Home_GetStartTexts[0].text);
            Assert.False(dash.LockStartExercises[0].gameObject.activeSelf);
            Assert.Equal(new Color(0x1B / 255f, 0x3A / 255f, 0x5C / 255f), gradient.m_color1);

            // For a user with sessions, the first start button goes straight to the training
            // scene. For a new user, the first click opens an onboarding popup instead.
            dash.Home_GetStartButtons[0].onClick.Invoke();
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "TrainingScene", 10));
            Assert.Equal(TrainingSceneType.Training, data.TrainingSceneType);
            AssertNoExceptionIn("PopulateEndUserDashboard", "PopulateGraphSession", "ProgramPhaseCarouselManager", "Carousel");
        }

        [Fact]
        public void J88_ANewUserSeesSampleStatsTheWelcomeAndFamilyRemindersAndStartsWithTheIntroDemo()
        {
            // Two sub-account seats make the family tab and the family popup appear, and the popup
            // text quotes the seat count.
            Server.Store.FindUserByEmail("user@example.com").SubAccountSeats = 2;
            DataManager data = Login("user@example.com");
            // Built before the dashboard. The welcome popup and the first-session popup checked
            // below are both read from this manager's _popup.
            SyleRio.Onboarding.OnboardingManager onboarding = Onboarding();
            // The sub-account popup needs its field prefab. It is set from a SceneBuilder prefab
            // under the dashboard before the dashboard starts.
            PopulateEndUserDashboard dash = EnduserDashboard(d => SceneBuilder.Set(d.PopupSubAccounts, "_subAccountFieldPrefab", SceneBuilder.Prefab<SubAccountField>(d.transform)));
            RunUntilIdle();
            // With no dashboard mode stored, the mode popup is open after start-up. Submitting it
            // writes "standard" to the user in the store, and after that the welcome sequence is
            // active.
            PopupDashboardMode modes = SceneBuilder.Get<PopupDashboardMode>(dash.DashboardMode, "_dashboardModePopup");
            Assert.True(modes.gameObject.activeSelf);
            modes.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("standard", Server.Store.FindUserByEmail("user@example.com").DashboardModeEnduser);
            Assert.True(onboarding.IsSequenceActive);
            Assert.Equal("Welcome to VELVOLIO", SceneBuilder.Get<TextMeshProUGUI>(Popup(onboarding), "_title").text);
            // The primary button ends the welcome sequence and adds its instance to the user's
            // seen sequences in the store.
            SceneBuilder.Get<Button>(Popup(onboarding), "_primaryButton").onClick.Invoke();
            RunUntilIdle();
            Assert.False(onboarding.IsSequenceActive);
            Assert.Contains("onb-welcome-enduser", Server.Store.FindUserByEmail("user@example.com").SeenSequences);
            Assert.True(dash.Home_Menu_FamilyAccountTab.activeSelf);
            Assert.True(dash.PopupSubAccounts.gameObject.activeSelf);
            Assert.Equal("With the Family Pack you can invite 2 other users to train.", SceneBuilder.Get<TMP_Text>(dash.PopupSubAccounts, "_description").text);

            // With no session, the graph is covered by its lock overlay with a prompt but still
            // plots sample data: 19 score points, 110% and 30 sessions. None of these come from
            // the store.
            Assert.True(dash.Home_Graph_LockState.activeSelf);
            Assert.Equal("Complete a session to see\nyour progression", dash.Home_ProgressionWidget_Text.text);
            Assert.Equal(new[] { "110%", "30" }, new[] { dash.Home_Text_ImprovementPercentage.text, dash.Home_Text_CompletedSessions.text });
            Assert.Equal(19, Points(dash.Home_PopulateGraph, "Baseline1").Length);
            // With no assessment done, the start button reads Start Assessment and the session
            // label reads ASSESSMENT.
            Assert.Equal("Start Assessment", dash.Home_GetStartTexts[0].text);
            Assert.Equal("<color=#FFDB99>ASSESSMENT</color>", dash.Home_Text_CurrentSession.text);
            Assert.True(dash.OpenTrainingLockState.activeSelf && dash.IndividualStatsLockState.activeSelf);

            // The first start opens the "Your first session" popup instead of loading a scene. Its
            // primary button then loads the training scene as a demo.
            dash.Home_GetStartButtons[0].onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("Your first session", SceneBuilder.Get<TextMeshProUGUI>(Popup(onboarding), "_title").text);
            SceneBuilder.Get<Button>(Popup(onboarding), "_primaryButton").onClick.Invoke();
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "TrainingScene", 10));
            Assert.Equal(TrainingSceneType.Demo, data.TrainingSceneType);
        }

        [Fact]
        public void J88_UnderTheFreePlanStartWaitsForTheNextSessionThenUnlocks()
        {
            AddSession("user@example.com", 1, 2.5f, 2.1f);
            // The next session opens 20 seconds from now, written in the API's date format. Until
            // then the lock covers the start button.
            Server.Store.FindUserByEmail("user@example.com").NextSessionAvailableOn = Store.ToApiDate(DateTime.UtcNow.AddSeconds(20));
            Login("user@example.com");
            PopulateEndUserDashboard dash = EnduserDashboard();
            // Only two frames run, so little time has passed. The pattern accepts any remaining
            // time from 00:00:00 to 00:00:19.
            FrameLoop.Run(2);

            Assert.True(dash.LockStartExercises[0].gameObject.activeSelf);
            Assert.Equal("The next session will become available under the free plan", dash.LockStartExercises[0].Text);
            Assert.Matches("^Start Exercise • 00:00:[01][0-9]$", dash.Home_GetStartTexts[0].text);
            // With one second per frame, 25 frames pass the 20-second mark. The label loses its
            // countdown, the lock hides and the button becomes interactable.
            FrameLoop.DeltaTime = 1f;
            FrameLoop.Run(25);
            Assert.Equal("Start Exercise", dash.Home_GetStartTexts[0].text);
            Assert.False(dash.LockStartExercises[0].gameObject.activeSelf);
            Assert.True(dash.Home_GetStartButtons[0].interactable);
        }

        [Fact]
        public void J88_TheCountdownShowsDaysAboveOneDayAndTheTimeBelow()
        {
            AddSession("user@example.com", 1, 2.5f, 2.1f);
            // One day and 20 seconds ahead, so the 60 one-second frames of the loop are enough to
            // cross below one day.
            Server.Store.FindUserByEmail("user@example.com").NextSessionAvailableOn = Store.ToApiDate(DateTime.UtcNow.AddSeconds(86400 + 20));
            Login("user@example.com");
            PopulateEndUserDashboard dash = EnduserDashboard();
            FrameLoop.DeltaTime = 1f;
            List<string> labels = new List<string>();
            // Collects each new countdown label in the order it appears, stopping at three labels
            // or after 60 frames. A label equal to the last one kept is skipped. The expected list
            // shows whole days (2 days, then 1 day) while a day or more remains, and an
            // hour:minute:second clock once under a day.
            for (int i = 0; i < 60 && labels.Count < 3; i++)
            {
                FrameLoop.Step();
                string label = dash.Home_GetStartTexts[0].text;
                if (label.StartsWith("Start Exercise •") && labels.LastOrDefault() != label)
                {
                    labels.Add(label);
                }
            }
            Assert.Equal(new[] { "Start Exercise • 2 days", "Start Exercise • 1 day", "Start Exercise • 23:59:59" }, labels);
        }

        [Fact]
        public void J88_HeaderShowsTheOrgLogoSavesTheVoiceAndLeaderboardTogglesAndLocksFeaturesByPackage()
        {
            // Three sessions, three, two and one day ago, added oldest first.
            for (int i = 3; i > 0; i--)
            {
                AddSession("user@example.com", i, 2.5f, 2.1f);
            }
            // The org's logo URL and the stored file the service returns for its path. The
            // dashboard shows a sprite from it and saves a copy under
            // PersistentDataPath/Media/OrgLogo, named from the file with -Logo appended: org-1.png
            // becomes org-1-Logo.png.
            Server.Store.Orgs[0].LogoUrl = "https://media-storage.example/public/logos/org-1.png";
            Server.Store.Files.Add(new StoredFile { Path = "public/logos/org-1.png", ContentType = "image/png", Base64 = Png });
            DataManager data = Login("user@example.com");
            PopulateEndUserDashboard dash = EnduserDashboard();
            RunUntilIdle();
            User user = Server.Store.FindUserByEmail("user@example.com");

            Assert.True(dash.Header_Menu_OrgLogo.transform.parent.gameObject.activeSelf);
            Assert.NotNull(dash.Header_Menu_OrgLogo.sprite);
            Assert.True(File.Exists(Path.Combine(PersistentDataPath, "Media", "OrgLogo", "org-1-Logo.png")));
            // The leaderboard toggle's holder is shown and the toggle starts on. Starting the
            // dashboard writes show_expand as the user's leaderboard state.
            Assert.True(dash.Header_Menu_Leaderboard.transform.parent.gameObject.activeSelf && dash.Header_Menu_Leaderboard.IsOn);
            Assert.Equal("show_expand", user.LeaderboardState);

            // Pressing each toggle's inner button flips it. Voice recognition turns on both in the
            // store and in the cached user info, and the leaderboard state becomes hide.
            SceneBuilder.Get<Button>(dash.Header_Menu_VoiceRecognition, "_toggleButton").onClick.Invoke();
            SceneBuilder.Get<Button>(dash.Header_Menu_Leaderboard, "_toggleButton").onClick.Invoke();
            RunUntilIdle();
            Assert.True(user.IsVoiceRecognitionEnabled && data.AllUserInfo.Data.IsVoiceRecognitionEnabled);
            Assert.Equal("hide", user.LeaderboardState);

            // With the seeded package, open training, both 3D modes and the coach dashboard are
            // locked, while weekly goal and individual stats are open. The open-training and coach
            // tabs are hidden. The upgrade button is hidden while HasUpgrade is unset; the next
            // fact sets it and the button shows.
            Assert.True(dash.LockOpenTraining.gameObject.activeSelf && dash.LockAnaglyph3d.gameObject.activeSelf && dash.LockActive3d.gameObject.activeSelf && dash.LockCoachDashboard.gameObject.activeSelf);
            Assert.False(dash.LockWeeklyGoal.gameObject.activeSelf || dash.LockIndividualStats.gameObject.activeSelf);
            Assert.False(dash.Home_Tab_OpenTraining.activeSelf || dash.Home_Tab_Coach.activeSelf || dash.Header_Menu_Upgrade.gameObject.activeSelf);
        }

        [Fact]
        public void J88_AnUpgradablePackageOpensItsUpgradePageAndTheAnaglyphSettingsOpen()
        {
            AddSession("user@example.com", 1, 2.5f, 2.1f);
            User user = Server.Store.FindUserByEmail("user@example.com");
            // HasUpgrade shows the header's upgrade button. A click opens PackageUpgradeURL, shows
            // the confirm popup and posts a click_upgrade event.
            user.Package.HasUpgrade = true;
            user.PackageUpgradeURL = "https://store.example/upgrade/user-end";
            DataManager data = Login("user@example.com");
            PopulateEndUserDashboard dash = EnduserDashboard();
            RunUntilIdle();

            Assert.True(dash.Header_Menu_Upgrade.gameObject.activeSelf);
            dash.Header_Menu_Upgrade.onClick.Invoke();
            RunUntilIdle();
            Assert.Contains("https://store.example/upgrade/user-end", Application.OpenedURLs);
            Assert.True(dash.PopupConfirm.gameObject.activeSelf);
            // The analytics call is not counted among the running requests, so its arrival is awaited.
            Assert.True(FrameLoop.RunUntil(() => { lock (Server.Store.Lock) { return Server.Store.LoggedEvents.Any(e => e.UserId == "user-end" && e.Type == "click_upgrade"); } }, 10));

            // The anaglyph settings button also leaves through the training scene, tagged with its
            // own scene type.
            dash.Header_Menu_AnaglyphSettings.onClick.Invoke();
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "TrainingScene", 10));
            Assert.Equal(TrainingSceneType.AnaglyphSettings, data.TrainingSceneType);
        }

        [Fact]
        public void J89_ExpandingAWidgetCollapsesTheOpenOneAndCollapsingBringsBackTheMainWidget()
        {
            Login("user@example.com");
            LiteWidget main = null, leaderboard = null, goal = null;
            // A HomeDashboard with three widgets under its layout. The main one starts expanded
            // and the other two collapsed, and only the weekly goal is marked fill-space.
            HomeDashboard home = SceneBuilder.Screen<HomeDashboard>(h =>
            {
                RectTransform content = SceneBuilder.Get<RectTransform>(h, "_layoutRectTransform");
                main = Widget(content, "Progression", true, false);
                leaderboard = Widget(content, "Leaderboard", false, false);
                goal = Widget(content, "WeeklyGoal", false, true);
                SceneBuilder.Set(h, "_mainLiteWidget", main);
                SceneBuilder.Set(h, "_otherLiteWidgets", new List<LiteWidget> { leaderboard, goal });
            });
            // One frame lets the home dashboard start before any button is pressed.
            FrameLoop.Run(1);
            ScrollRect scroll = SceneBuilder.Get<ScrollRect>(home, "_layoutScrollRect");
            CanvasGroup group = SceneBuilder.Get<CanvasGroup>(home, "_canvasGroupMain");

            // Expanding turns the main canvas group non-interactable at once. After 30 frames the
            // goal widget is first in the layout and the only one expanded, and the group is
            // interactable and fully opaque again.
            SceneBuilder.Get<Button>(goal, "_expandButton").onClick.Invoke();
            Assert.False(group.interactable);
            FrameLoop.Run(30);
            Assert.Equal(0, goal.transform.GetSiblingIndex());
            Assert.True(Expanded(goal) && !Expanded(main) && !Expanded(leaderboard));
            Assert.False(scroll.enabled);
            // With the fill-space widget expanded, the layout's right padding is 35 and scrolling
            // is off. With the main widget back in place the padding is 170, and with a non-fill
            // widget expanded scrolling stays on.
            Assert.Equal(35, SceneBuilder.Get<VerticalLayoutGroup>(home, "_layoutVerticalLayoutGroup").padding.right);
            Assert.True(group.interactable && group.alpha == 1f);

            // Expanding another widget collapses the open one. Collapsing the only expanded widget
            // brings the main widget back, expanded and moved to the top.
            SceneBuilder.Get<Button>(leaderboard, "_expandButton").onClick.Invoke();
            FrameLoop.Run(30);
            Assert.True(Expanded(leaderboard) && !Expanded(goal) && !Expanded(main));
            Assert.True(scroll.enabled);

            SceneBuilder.Get<Button>(leaderboard, "_collapseButton").onClick.Invoke();
            FrameLoop.Run(30);
            Assert.True(Expanded(main) && !Expanded(leaderboard) && !Expanded(goal));
            Assert.Equal(0, main.transform.GetSiblingIndex());
            Assert.Equal(170, SceneBuilder.Get<VerticalLayoutGroup>(home, "_layoutVerticalLayoutGroup").padding.right);
        }

        [Fact]
        public void J90_CarouselsShowTheFirstProgramAndWrapBetweenPrograms()
        {
            Login("user@example.com");
            // The manager's carousels are replaced by Carousel-built ones, each set in the place
            // the original held.
            ProgramPhaseCarouselManager carousels = SceneBuilder.Screen<ProgramPhaseCarouselManager>(m =>
            {
                m.ProgramCarousel = Swap(m.ProgramCarousel, Carousel(m.transform, "PROGRAM"));
                m.PhaseCarousel = Swap(m.PhaseCarousel, Carousel(m.transform, "PHASE"));
            });
            FrameLoop.Run(1);

            // Phases are (title, done, total). Assessment 1 of 1 reads Completed; Core Training 3
            // of 10 reads 7 sessions remaining; Sprint 0 of 5 reads 5 sessions remaining. Titles
            // appear upper-cased on the slides.
            carousels.AddProgram("Foundations", "Start here.", Phases(("Assessment", 1, 1), ("Core Training", 3, 10)));
            carousels.AddProgram("Focus", "", Phases(("Sprint", 0, 5)));
            Assert.Equal(new[] { "FOUNDATIONS", "FOCUS" }, Slides(carousels.ProgramCarousel));
            Assert.Equal(new[] { "ASSESSMENT: Completed", "CORE TRAINING: 7 sessions remaining" }, Slides(carousels.PhaseCarousel, true));

            // NextProgram moves to program 1 and swaps in its phases. A second Next wraps back to
            // 0, and Previous from 0 wraps to 1.
            carousels.NextProgram();
            Assert.Equal(1, carousels.ProgramCarousel.CurrentSlide);
            Assert.Equal(new[] { "SPRINT: 5 sessions remaining" }, Slides(carousels.PhaseCarousel, true));
            carousels.NextProgram();
            Assert.Equal(0, carousels.ProgramCarousel.CurrentSlide);
            carousels.PreviousProgram();
            Assert.Equal(1, carousels.ProgramCarousel.CurrentSlide);
            // SetProgram(0, 1) lands on program 0 with phase slide 1 selected.
            carousels.SetProgram(0, 1);
            Assert.Equal(1, carousels.PhaseCarousel.CurrentSlide);
        }

        [Fact]
        public void J88_WithoutAUserGuideTheDashboardStillFetchesTheTip()
        {
            // An empty user guide: the exercise tip is still fetched and the dashboard logs no
            // exception.
            Server.Store.Orgs[0].UserGuide = "";
            DataManager data = Login("user@example.com");
            EnduserDashboard();
            RunUntilIdle();

            Assert.NotNull(data.ExerciseTip);
            AssertNoExceptionIn("PopulateEndUserDashboard");
        }

        [Fact]
        public void J91_WithoutAUserGuideTheAdminDashboardStillShowsTheBillingAlert()
        {
            // Same empty guide on the admin side: the billing alert still shows and nothing is
            // logged.
            Server.Store.Orgs[0].UserGuide = "";
            Login("admin@example.com");
            PopulateOrganizationDashboard dash = OrgDashboard();
            RunUntilIdle();

            Assert.True(dash.BillingAlertNotification.IsActive);
            AssertNoExceptionIn("PopulateOrganizationDashboard");
        }

        [Fact]
        public void J91_ATrainerSeesItsGroupWithoutTheAdminWidgets()
        {
            Login("trainer@example.com");
            PopulateOrganizationDashboard dash = OrgDashboard();
            RunUntilIdle();

            // A trainer's tab shows the group's name.
            Assert.Equal("Morning Group", dash.Menu_OrgTab.text);
            Assert.False(dash.AdminTableTab.activeSelf || dash.SUAdmin_Billing.activeSelf || dash.SUAdmin_UpdateOrg.activeSelf || dash.SUAdmin_DeleteUsersButton.activeSelf);
            Assert.True(dash.SUAdmin_AddNewUser.gameObject.activeSelf);
            Assert.Equal("Eve User", SceneBuilder.Get<TMP_Text[]>(dash.TableUsers.TableColumnName, "_texts")[0].text);
            // For a trainer, the admin widgets are hidden and the admins table's first name cell
            // stays empty, while the users table still lists the end user.
            Assert.Equal("", SceneBuilder.Get<TMP_Text[]>(dash.TableAdmins.TableColumnName, "_texts")[0].text);
        }

        [Fact]
        public void J91_AnOptedInOrgMarksTheLeaderboardOfferSeenAndABaselinedUserEnablesStats()
        {
            // The opt-in flag leads the admin dashboard to record its leaderboard sequence as
            // seen. One session two days ago makes a baselined user, and the org stats stop using
            // sample data.
            Server.Store.Orgs[0].IsOptInLeaderboard = true;
            AddSession("user@example.com", 2, 2.5f, 2.1f);
            Login("admin@example.com");
            PopulateOrganizationDashboard dash = OrgDashboard();
            RunUntilIdle();

            Assert.Contains("leaderboard_admin", Server.Store.FindUserByEmail("admin@example.com").SeenSequences);
            Assert.False(dash.UseFakeStatsData);
        }

        [Fact]
        public void J92_HomeStatsShowActivityCardsAndMilestonesAndLeadToTheUsersAndTheirDashboard()
        {
            AddSession("user@example.com", 1, 2.5f, 2.1f);
            DataManager data = Login("admin@example.com");
            OrganizationHomeStats stats = null;
            // The dashboard's list of home stats is replaced by one HomeStats-built panel, which
            // shares the dashboard's own tab and table selectors.
            PopulateOrganizationDashboard dash = OrgDashboard(d => d.OrganizationHomeStats = new[] { stats = HomeStats(d) });
            RunUntilIdle();

            // One user with one session yesterday: the ring total is 1, the count at index 1 is 1
            // and segment 1 is full at fill 1, while the other counts are 0.
            OrgHomeTorus torus = SceneBuilder.Get<OrgHomeTorus>(stats, "Torus");
            Assert.Equal("1", SceneBuilder.Get<TMP_Text>(torus, "_total").text);
            Assert.Equal(new[] { "0", "1", "0", "0", "0" }, SceneBuilder.Get<TMP_Text[]>(torus, "_counts").Select(t => t.text));
            Assert.Equal(1f, SceneBuilder.Get<Image[]>(torus, "_segments")[1].fillAmount);
            OrgStatCard[] cards = SceneBuilder.Get<OrgStatCard[]>(stats, "OrgStatCards");
            // Three of the four cards are active, and each is read as "label: value".
            Assert.Equal(new[] { "Sessions in the last 30 days: 1", "Organization users: 1", "Average improvement: 0%" },
                cards.Where(c => c.gameObject.activeSelf).Select(c => SceneBuilder.Get<TMP_Text>(c, "_label").text + ": " + SceneBuilder.Get<TMP_Text>(c, "_value").text));
            // A single milestone row is visible, pairing the session count 1 with the user's first
            // session.
            UserMilestoneWidgetRow row = Rows<UserMilestoneWidgetRow>(stats).Single();
            Assert.Equal(("1", "Eve User has completed their 1st session"), (row.Count.text, row.Text.text));

            // The first card switches to the Organization page, tab 0, and sets the users table's
            // Activity filter to the values 1, 2 and 3.
            SceneBuilder.Get<Button>(cards[0], "_button").onClick.Invoke();
            Assert.Equal(0, dash.Pages_TabSelector.CurrentTab);
            Assert.Equal(new[] { "1", "2", "3" }, dash.TableUsers.Filters["Activity"]);

            // The arrow opens the row's users. The session, one day old, is dated Yesterday.
            row.ArrowBtn.onClick.Invoke();
            UserMilestoneWidgetSubRow user = Rows<UserMilestoneWidgetSubRow>(stats).Single();
            Assert.Equal(("Eve User", "Yesterday"), (user.Username.text, user.Date.text));
            // The user's dashboard button loads the end-user scene as that user. It keeps the
            // admin's auth data and records Home as the org page to return to. The wait lasts
            // until that scene is active and no API call is running.
            user.DashboardButton.onClick.Invoke();
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene" && APIUtils.RunningAPICalls == 0, 20));
            Assert.Equal("user@example.com", data.AllUserInfo.Data.sEmail);
            Assert.NotNull(data.AdminUserAuthData);
            Assert.Equal(OrgDashboardPage.Home, data.PreviousOrgDashPage);
        }

        [Fact]
        public void J93_MyTrainingShowsTheAdminsLastSessionProgramAndGroupAndRefreshesTheQueue()
        {
            // The admin's session two days ago is shown as MMM dd, yyyy in invariant culture, with
            // a count of 1 and no program yet.
            AddSession("admin@example.com", 2, 2.5f, 2.1f);
            DataManager data = Login("admin@example.com");
            OrgMyTraining card = SceneBuilder.Screen<OrgMyTraining>();
            Assert.Equal(DateTime.UtcNow.AddDays(-2).ToString("MMM dd, yyyy", System.Globalization.CultureInfo.InvariantCulture), SceneBuilder.Get<TMP_Text>(card, "_lastSessionDate").text);
            Assert.Equal("1", SceneBuilder.Get<TMP_Text>(card, "_sessionCount").text);
            Assert.Equal("", SceneBuilder.Get<TMP_Text>(card, "_program").text);

            User admin = Server.Store.FindUserByEmail("admin@example.com");
            // After the admin gets a program and iCurNTp is set to 1, UpdateProgramQueue and idle
            // show the program's title. NextSessionInfo is then null and the current program
            // instance is cached in UserProgramInfo.
            admin.Programs.Add("ntp-foundations");
            admin.iCurNTp = 1;
            card.UpdateProgramQueue();
            RunUntilIdle();
            Assert.Equal("Foundations", SceneBuilder.Get<TMP_Text>(card, "_program").text);
            Assert.Null(data.NextSessionInfo);
            Assert.Equal("ntp-foundations", data.UserProgramInfo.Data.sCurrentNTp);
        }

        [Fact]
        public void J94_SwitchingTabsShowsOnePageHighlightsItsTabAndStartsThePagesTour()
        {
            // A copy of the stats tour made by a JSON round trip, so renaming it leaves the stored
            // stats entry as it was. The copy is stored as the "my organization" tour with its own
            // instance.
            OnboardingSequenceEntry tour = JsonUtility.FromJson<OnboardingSequenceEntry>(JsonUtility.ToJson(Server.Store.OnboardingSequences.First(e => e.Name == "stats")));
            tour.Name = "my organization";
            tour.Sequence.Instance = "onb-my-organization";
            Server.Store.OnboardingSequences.Add(tour);
            Login("admin@example.com");
            SyleRio.Onboarding.OnboardingManager onboarding = Onboarding();
            List<int> switched = new List<int>();
            // The pages come from OrgPages, with one outline per page, a cyan selected colour and
            // a callback that records each page index switched to.
            TabSelector tabs = SceneBuilder.Screen<TabSelector>(t =>
            {
                OrgPages(t);
                t.OutlineSelectedColor = new Color(0f, 1f, 1f);
                t.Outlines = t.TabGameObjects.Select(p => SceneBuilder.Screen<CustomOutline>(null, t.transform)).ToArray();
                t.OnSwitchPage = switched.Add;
            });
            FrameLoop.Run(1);
            // The selector starts on tab 2, Home, with only that page shown.
            Assert.True(tabs.TabGameObjects[2].activeSelf && !tabs.TabGameObjects[0].activeSelf);

            // Switching to Organization shows page 0 alone and gives its outline the selected
            // colour. It also starts the organization tour; closing the popup's content records
            // the tour as seen.
            tabs.SwitchPage(OrgDashboardPage.Organization);
            RunUntilIdle();
            Assert.Equal(0, tabs.CurrentTab);
            Assert.Equal(new[] { 0 }, tabs.TabGameObjects.Select((p, i) => p.activeSelf ? i : -1).Where(i => i >= 0));
            Assert.Equal(new Color(0f, 1f, 1f), SceneBuilder.Get<Graphic>(tabs.Outlines[0], "_outline").color);
            Assert.NotEqual(new Color(0f, 1f, 1f), SceneBuilder.Get<Graphic>(tabs.Outlines[2], "_outline").color);
            Assert.True(onboarding.IsSequenceActive);
            SceneBuilder.Get<Button>(Popup(onboarding), "_closeButtonContent").onClick.Invoke();
            RunUntilIdle();
            Assert.Contains("onb-my-organization", Server.Store.FindUserByEmail("admin@example.com").SeenSequences);

            tabs.SwitchPage(OrgDashboardPage.Stats);
            tabs.SwitchPage(OrgDashboardPage.Help);
            // Organization, Stats and Help are pages 0, 4 and 7 in OrgPages' order, and the
            // callback got each index once.
            Assert.Equal(new[] { 0, 4, 7 }, switched);
            Assert.True(tabs.TabGameObjects[7].activeSelf && !tabs.TabGameObjects[4].activeSelf);
        }

        [Fact]
        public void J94_TabMovesFocusThroughTheFormFieldsBothWaysAndEscapeClearsIt()
        {
            Login("user@example.com");
            TMP_InputField first = null, second = null;
            Button submit = null;
            // Three selectables in tab order: two input fields, then the submit button.
            TabNavigation navigation = SceneBuilder.Screen<TabNavigation>(n =>
            {
                first = SceneBuilder.Child<TMP_InputField>(n, "FirstName");
                second = SceneBuilder.Child<TMP_InputField>(n, "LastName");
                submit = SceneBuilder.Child<Button>(n, "Submit");
                n.selectables = new List<Selectable> { first, second, submit };
            });
            UnityEngine.EventSystems.EventSystem events = UnityEngine.EventSystems.EventSystem.current;
            first.Select();
            // The field's text ends in a typed tab character. Moving focus with Tab strips it from
            // the field.
            first.text = "Eve\t";

            Input.PressKey(KeyCode.Tab);
            FrameLoop.Run(2);
            Assert.Equal(second.gameObject, events.currentSelectedGameObject);
            Assert.Equal("Eve", first.text);
            // Two more Tabs go second, submit, then back to first, wrapping at the end. Shift+Tab
            // from the first wraps back to submit, and Escape clears the selection.
            Input.PressKey(KeyCode.Tab);
            FrameLoop.Run(2);
            Input.PressKey(KeyCode.Tab);
            FrameLoop.Run(2);
            Assert.Equal(first.gameObject, events.currentSelectedGameObject);
            Input.PressKey(KeyCode.LeftShift);
            Input.PressKey(KeyCode.Tab);
            FrameLoop.Run(2);
            Assert.Equal(submit.gameObject, events.currentSelectedGameObject);
            Input.PressKey(KeyCode.Escape);
            FrameLoop.Run(2);
            Assert.Null(events.currentSelectedGameObject);
        }

        [Fact]
        public void J95_ANewsCardReadsTheBlogPagesTitleLinkAndImageAndOpensTheLink()
        {
            // Stores the blog listing page and its first post's image under the news paths.
            Blog();
            Login("admin@example.com");
            bool isShown = false;
            NewsArticle card = SceneBuilder.Screen<NewsArticle>(n => SceneBuilder.Get<GameObject>(n, "_thumbnail").AddComponent<Image>());
            // A blog article whose title, description, media and visit text are empty is filled
            // from the listing page: its first post's title, link and image, and "Read more >" as
            // visit text. The callback passed to Init sets isShown.
            card.Init(new NewsArticleInfo { Type = "SyleRio Blog", URL = "https://news.example/public/news/blog", Title = "", Description = "", MediaURL = "", VisitText = "" }, () => isShown = true);
            RunUntilIdle();

            Assert.True(isShown);
            Assert.Equal("Focus training for teams", SceneBuilder.Get<TextMeshProUGUI>(card, "_title").text);
            Assert.Equal("Read more >", SceneBuilder.Get<TextMeshProUGUI>(card, "_visitText").text);
            Assert.NotNull(SceneBuilder.Get<GameObject>(card, "_thumbnail").GetComponent<Image>().sprite);
            SceneBuilder.Get<Button>(card, "_articleButton").onClick.Invoke();
            // The opened link is the first post's relative href resolved against the news host.
            Assert.Contains("https://news.example/blog/focus-training", Application.OpenedURLs);
        }

        [Fact]
        public void J95_WhatsNewShowsTheBlogThenCyclesTheArticlesByArrowCircleAndTime()
        {
            Blog();
            // A blog article for admins, inserted at Seq 0 ahead of the store's other articles;
            // the carousel opens on it.
            Server.Store.NewsArticles.Insert(0, new NewsArticleEntry { Audience = "admin", Article = new NewsArticleInfo { Seq = 0, Type = "SyleRio Blog", URL = "https://news.example/public/news/blog", Title = "", Description = "", MediaURL = "", VisitText = "" } });
            Login("admin@example.com");
            PopulateOrganizationDashboard dash = OrgDashboard();
            RunUntilIdle();
            WhatsNewArticles news = dash.WhatsNewArticles[0];
            Func<string> title = () => SceneBuilder.Get<TMP_Text>(news, "_articleTitle").text;

            Assert.Equal("Focus training for teams", title());
            Assert.Equal("How teams train attention together.", SceneBuilder.Get<TMP_Text>(news, "_articleDescription").text);
            // Three step circles, one for each article the carousel shows.
            Assert.Equal(3, SceneBuilder.Get<Transform>(news, "_stepCircleContainer").childCount);
            Assert.True(SceneBuilder.Get<Button>(news, "_articleNext").gameObject.activeSelf);
            SceneBuilder.Get<Button>(news, "_articleButton").onClick.Invoke();
            Assert.Contains("https://news.example/blog/focus-training", Application.OpenedURLs);

            // 330 frames move the carousel on by itself. The arrows step forward and back: two
            // Previous from the third article land on the first. Clicking the second step circle
            // followed by 330 frames shows the second article.
            FrameLoop.Run(330);
            Assert.Equal("Group statistics", title());
            SceneBuilder.Get<Button>(news, "_articleNext").onClick.Invoke();
            FrameLoop.Run(10);
            Assert.Equal("Questionnaires in programs", title());
            SceneBuilder.Get<Button>(news, "_articlePrevious").onClick.Invoke();
            SceneBuilder.Get<Button>(news, "_articlePrevious").onClick.Invoke();
            FrameLoop.Run(10);
            Assert.Equal("Focus training for teams", title());
            SceneBuilder.Get<Transform>(news, "_stepCircleContainer").GetChild(1).GetComponentInChildren<Button>(true).onClick.Invoke();
            FrameLoop.Run(330);
            Assert.Equal("Group statistics", title());
        }

        [Fact]
        public void J96_TheProgressGraphFiltersByDateAndProgramHighlightsPointsAndHidesTheSpeedLine()
        {
            // Four sessions: 40 days ago in the assessment phase, 10 days ago, 3 days ago in the
            // copied focus program, and yesterday with 3 targets and the top speed.
            SecondProgram();
            AddSession("user@example.com", 40, 2.0f, 1.8f, s => s.sNTPPh = "ph-assessment");
            AddSession("user@example.com", 10, 2.4f, 2.0f);
            AddSession("user@example.com", 3, 2.6f, 2.2f, s => s.sNTP = "ntp-focus");
            AddSession("user@example.com", 1, 3.2f, 3.6f, s => s.iTargets = 3);
            Login("user@example.com");
            PopulateGraphSession graph = EnduserDashboard().Home_PopulateGraph;
            RunUntilIdle();
            GraphChart chart = graph.GetComponent<GraphChart>();

            Assert.Equal(new[] { 2.0, 2.4, 2.6, 3.2 }, Points(graph, "Baseline1"));
            Assert.Equal(new[] { 1.8, 2.0, 2.2, 3.6 }, Points(graph, "Baseline0"));
            // The program dropdown lists ALL PROGRAMS first, then the two programs the sessions
            // use, upper-cased.
            Assert.Equal(new[] { "ALL PROGRAMS", "FOUNDATIONS", "FOCUS" }, graph.ProgramsDropdown.options.Select(o => o.text));
            // Items come column by column (targets, exercises, phases), with each column's
            // template left out by HighlightItems.
            Assert.Equal(new[] { "4 TARGETS", "3 TARGETS", "CORE 4T 8S", "CORE 3T 8S", "ASSESSMENT", "CORE TRAINING" }, HighlightItems(graph).Select(i => i.GetComponentInChildren<TMP_Text>().text));

            // Clicking 3 TARGETS shows two circles, and adding CORE TRAINING raises this to six. A
            // second click on CORE TRAINING leaves none shown.
            HighlightItems(graph)[1].GetComponentInChildren<Button>().onClick.Invoke();
            Assert.Equal(2, Circles(graph));
            HighlightItems(graph)[5].GetComponentInChildren<Button>().onClick.Invoke();
            Assert.Equal(6, Circles(graph));
            HighlightItems(graph)[5].GetComponentInChildren<Button>().onClick.Invoke();
            Assert.Equal(0, Circles(graph));

            // The window from today minus 13 to today drops the session from 40 days ago. The
            // vertical view size stays 4.
            graph.FilterPointsByDate(DateTime.Today.AddDays(-13), DateTime.Today);
            Assert.Equal(new[] { 2.4, 2.6, 3.2 }, Points(graph, "Baseline1"));
            Assert.Equal(4, chart.DataSource.VerticalViewSize);
            // Filtering by the FOCUS option leaves the single session from 3 days ago. An empty
            // program name with the full date range brings back all four points.
            graph.FilterPointsByProgram(graph.ProgramsDropdown.options[2].text);
            Assert.Equal(new[] { 2.6 }, Points(graph, "Baseline1"));
            graph.FilterPointsByProgram("");
            graph.FilterPointsByDate(DateTime.MinValue, DateTime.MaxValue);
            Assert.Equal(4, Points(graph, "Baseline1").Length);

            // Hiding the speed line sets its thickness to 0 and leaves the vertical view at 4.
            // Showing it restores the thickness of 2 it was added with in SessionGraph.
            graph.ToggleLine(false);
            Assert.True(graph.IsBaselineHidden(0));
            Assert.Equal(0, chart.DataSource.GetCategoryData("Baseline0").LineThickness);
            Assert.Equal(4, chart.DataSource.VerticalViewSize);
            graph.ToggleLine(true);
            Assert.Equal(2, chart.DataSource.GetCategoryData("Baseline0").LineThickness);
        }

        [Fact]
        public void J96_AHighlightStaysOnWhenTheGraphIsFilteredByDate()
        {
            AddSession("user@example.com", 10, 2.4f, 2.0f);
            AddSession("user@example.com", 1, 3.2f, 3.6f, s => s.iTargets = 3);
            Login("user@example.com");
            PopulateGraphSession graph = EnduserDashboard().Home_PopulateGraph;
            RunUntilIdle();

            // The 3 TARGETS highlight is set before the filter. Both sessions fall in the 30-day
            // window, and the two circles are still there after the graph redraws.
            HighlightItems(graph)[1].GetComponentInChildren<Button>().onClick.Invoke();
            Assert.Equal(2, Circles(graph));
            graph.FilterPointsByDate(DateTime.Today.AddDays(-30), DateTime.Today);
            Assert.Equal(2, Points(graph, "Baseline1").Length);
            Assert.Equal(2, Circles(graph));
        }

        [Fact]
        public void J96_HoveringAPointShowsItsSessionAnswersAndCommentUnlessSomethingCoversTheGraph()
        {
            AddSession("user@example.com", 3, 2.5f, 2.1f);
            // The second session carries a comment, a dual task and the Stamina trial mode; the
            // tooltip shows a dual-task line and a stamina rating for it.
            StoredSession session = AddSession("user@example.com", 1, 2.9f, 2.4f, s =>
            {
                s.sComment = "Felt sharp today.";
                s.sDualTask = "+React";
                s.sTrialMode = "Stamina";
            });
            // Answers are keyed by question instance and hold the chosen value: mood 1 reads
            // Tired, and sleep 7 reads 7.
            Answer(session, "{\"q-sleep\":\"7\",\"q-mood\":\"1\"}");
            Login("user@example.com");
            PointTooltipSessionQuestionnaire tooltip = null;
            PointTooltipValue value = null;
            // Both tooltips use the dashboard's graph and chart and listen to its hover and
            // unhover events, all wired before the dashboard starts. The questionnaire tooltip's
            // own builder-made graph is destroyed by Use.
            PopulateEndUserDashboard dash = EnduserDashboard(d =>
            {
                GraphChart chart = d.Home_PopulateGraph.GetComponent<GraphChart>();
                tooltip = SceneBuilder.Screen<PointTooltipSessionQuestionnaire>(t =>
                {
                    t.PopulateGraph = Use(t.PopulateGraph, d.Home_PopulateGraph);
                    t.Graph = chart;
                    t.QuestionnaireTexts = new TMP_Text[] { SceneBuilder.Child<TextMeshProUGUI>(t, "Answer1"), SceneBuilder.Child<TextMeshProUGUI>(t, "Answer2") };
                }, d.transform);
                value = SceneBuilder.Screen<PointTooltipValue>(v => v.Graph = chart, d.transform);
                chart.PointHovered.AddListener(tooltip.OpenTooltip);
                chart.PointHovered.AddListener(value.GraphPointHover);
                chart.NonHovered.AddListener(tooltip.CloseTooltip);
                chart.NonHovered.AddListener(value.GraphPointUnhover);
            });
            RunUntilIdle();
            GraphChart graph = dash.Home_PopulateGraph.GetComponent<GraphChart>();

            // Hovering the second point (x 2, score 2.9) opens both tooltips. The value tooltip
            // shows the score. The session tooltip lists score, speed, targets, program, phase,
            // dual task and stamina rating, the two answers, and the comment in the bottom
            // section.
            Hover(graph, 2, 2.9);
            Assert.True(tooltip.gameObject.activeSelf && value.gameObject.activeSelf);
            Assert.Equal("2.90", value.Value.text);
            Assert.Equal(new[] { "Score:  <b>2.90", "Speed:  <b>2.40", "Targets:  <b>4", "Program:  <b>Foundations", "Phase:  <b>Core Training", "Dual Task:  <b>+React", "Stamina Rating:  <b>58.00" },
                new[] { tooltip.Score, tooltip.OrigScore, tooltip.Targets, tooltip.Program, tooltip.ProgramPhase, tooltip.DualTask, tooltip.StaminaRating }.Select(t => t.text));
            Assert.Equal(new[] { "How many hours did you sleep last night?:  <b>7 </b>", "How do you feel?:  <b>Tired </b>" }, tooltip.QuestionnaireTexts.Select(t => t.text));
            Assert.Equal("Felt sharp today.", tooltip.CommentTextBottom.text);
            Assert.True(tooltip.CommentSectionBottom.activeSelf && !tooltip.CommentSectionTop.activeSelf);

            // A position at x 1 far below that session's score of 2.5 counts as no hover and
            // closes both tooltips. Once the blocker's overlay is active, even a hover exactly on
            // the first point leaves them closed.
            Hover(graph, 1, 0.2);
            Assert.False(tooltip.gameObject.activeSelf || value.gameObject.activeSelf);
            Assert.True(graph.GetComponent<GraphBlocker>().HasBlockers() == false);
            SceneBuilder.Get<GameObject[]>(graph.GetComponent<GraphBlocker>(), "_blockersActive")[0].SetActive(true);
            Hover(graph, 1, 2.5);
            Assert.False(tooltip.gameObject.activeSelf || value.gameObject.activeSelf);
        }

        [Fact]
        public void J97_APresetOrACustomRangeFromTheCalendarsFiltersTheGraph()
        {
            // Sessions 40, 20, 10 and 1 days ago, with scores rising from 2.0 to 2.6.
            AddSession("user@example.com", 40, 2.0f, 1.8f);
            AddSession("user@example.com", 20, 2.2f, 2.0f);
            AddSession("user@example.com", 10, 2.4f, 2.1f);
            AddSession("user@example.com", 1, 2.6f, 2.3f);
            Login("user@example.com");
            PopulateEndUserDashboard dash = EnduserDashboard();
            DropdownCalendarManager filter = TimeFilter(dash);
            RunUntilIdle();
            Dropdown dropdown = filter.GetComponent<Dropdown>();

            // Option 2, last 14 days, keeps the sessions 10 and 1 days ago. Option 3, last 30
            // days, adds the one 20 days ago.
            dropdown.value = 2;
            Assert.Equal(new[] { 2.4, 2.6 }, Points(dash.Home_PopulateGraph, "Baseline1"));
            dropdown.value = 3;
            Assert.Equal(new[] { 2.2, 2.4, 2.6 }, Points(dash.Home_PopulateGraph, "Baseline1"));

            // Choosing the custom option opens the calendars and moves the value to a sixth option
            // at index 5. That option is labelled SELECT CUSTOM TIME PERIOD until a range is
            // picked.
            dropdown.value = 4;
            Assert.True(filter.Calendar.activeSelf);
            Assert.Equal(5, dropdown.value);
            Assert.Equal("SELECT CUSTOM TIME PERIOD", dropdown.options[5].text);
            FrameLoop.Run(2);
            // From 25 to 5 days ago covers the sessions 20 and 10 days ago. Each end is formatted
            // MMM dd, with ", yy" added only when its year differs from the current one. The two
            // ends are joined by " - " and upper-cased, and the result becomes both the dropdown
            // label and option 5.
            DateTime from = DateTime.Today.AddDays(-25), to = DateTime.Today.AddDays(-5);
            PickDay(filter.Calendar.GetComponentsInChildren<CalendarController>()[0], from);
            PickDay(filter.Calendar.GetComponentsInChildren<CalendarController>()[1], to);
            filter.CalendarRange.UpdateDates();
            filter.Calendar.SetActive(false);
            string label = (from.ToString(from.Year != DateTime.Now.Year ? "MMM dd, yy" : "MMM dd") + " - " + to.ToString(to.Year != DateTime.Now.Year ? "MMM dd, yy" : "MMM dd")).ToUpper();
            Assert.Equal(label, filter.DropdownLabel.text);
            Assert.Equal(label, dropdown.options[5].text);
            Assert.Equal(new[] { 2.2, 2.4 }, Points(dash.Home_PopulateGraph, "Baseline1"));

            // Going back to all sessions removes the sixth option and brings back all four points.
            dropdown.value = 0;
            Assert.Equal(5, dropdown.options.Count);
            Assert.Equal(4, Points(dash.Home_PopulateGraph, "Baseline1").Length);
        }

        [Fact]
        public void J97_TheStatsTimeDropdownTurnsAPresetOrTheCalendarIntoADateRangeAndACancelRevertsIt()
        {
            Login("admin@example.com");
            CalendarTimeDropdown time = SceneBuilder.Screen<CalendarTimeDropdown>(t =>
            {
                t.gameObject.AddComponent<Dropdown>().options = new[] { "ALL TIME", "THIS WEEK", "LAST 14 DAYS", "THIS MONTH", "CUSTOM" }.Select(o => new Dropdown.OptionData(o)).ToList();
                t.Calendar.gameObject.SetActive(false);
            });
            FrameLoop.Run(1);
            Dropdown dropdown = time.GetComponent<Dropdown>();

            // Option 2 becomes today minus 13 through today, fourteen days with today counted.
            dropdown.value = 2;
            Assert.Equal((DateTime.Today.AddDays(-13), DateTime.Today), (time.calendarFrom, time.calendarTo));
            // Custom opens the calendar, moves to option 5 and sets a default range of today minus
            // 7 through today. That range fills the label and the from field, which is written as
            // MM/dd/yyyy.
            dropdown.value = 4;
            Assert.True(time.Calendar.gameObject.activeSelf);
            Assert.Equal(5, dropdown.value);
            Assert.Equal((DateTime.Today.AddDays(-7), DateTime.Today), (time.calendarFrom, time.calendarTo));
            string label = (DateTime.Today.AddDays(-7).ToString(DateTime.Today.AddDays(-7).Year != DateTime.Now.Year ? "MMM dd, yy" : "MMM dd") + " - " + DateTime.Today.ToString("MMM dd")).ToUpper();
            Assert.Equal(label, time.DropdownLabel.text);
            Assert.Equal(DateTime.Today.AddDays(-7).ToString("MM/dd/yyyy"), time.Calendar.InputFrom.text);

            // Hiding the calendar without applying a range cancels it. The value returns to option
            // 2, the added option is removed and the 14-day range comes back.
            time.Calendar.gameObject.SetActive(false);
            Assert.Equal(2, dropdown.value);
            Assert.Equal(5, dropdown.options.Count);
            Assert.Equal((DateTime.Today.AddDays(-13), DateTime.Today), (time.calendarFrom, time.calendarTo));
        }

        [Fact]
        public void J97_PresetsHoldingASessionStayEnabled()
        {
            // A session today falls inside all three presets, so each can be picked.
            AddSession("user@example.com", 0, 2.0f, 1.8f);
            Login("user@example.com");
            DropdownCalendarManager filter = TimeFilter(EnduserDashboard());
            RunUntilIdle();
            Assert.Equal(new[] { true, true, true }, OpenPresets(filter));
        }

        [Fact]
        public void J97_PresetsWithoutASessionAreGreyedOut()
        {
            // A session 25 days ago is outside week to date and the last 14 days but inside the
            // last 30 days, so only the last preset can be picked.
            AddSession("user@example.com", 25, 2.0f, 1.8f);
            Login("user@example.com");
            DropdownCalendarManager filter = TimeFilter(EnduserDashboard());
            RunUntilIdle();
            Assert.Equal(new[] { false, false, true }, OpenPresets(filter));
        }

        [Fact]
        public void J98_ChoosingAQuestionShowsItsAnswersOnTheirSessionsPoints()
        {
            // Only the second session has answers. The dropdown lists SHOW NONE first, then each
            // answered question upper-cased.
            AddSession("user@example.com", 3, 2.5f, 2.1f);
            Answer(AddSession("user@example.com", 1, 2.9f, 2.4f), "{\"q-sleep\":\"7\",\"q-mood\":\"1\"}");
            Login("user@example.com");
            PopulateEndUserDashboard dash = EnduserDashboard();
            PrePostDropdownManager overlay = PrePost(dash);
            RunUntilIdle();
            Dropdown dropdown = overlay.GetComponent<Dropdown>();

            Assert.Equal(new[] { "PRE-POST RESULTS: SHOW NONE", "HOW MANY HOURS DID YOU SLEEP LAST NIGHT?", "HOW DO YOU FEEL?" }, dropdown.options.Select(o => o.text));
            // Choosing a question shows its answer over the answered session's point: mood 1 as
            // Tired, sleep as 7. A window from 5 to 2 days ago leaves out that session from
            // yesterday, so no label shows. The full range brings it back, and option 0 clears the
            // labels.
            dropdown.value = 2;
            Assert.Equal(new[] { "Tired" }, Labels(dash.Home_PopulateGraph));
            dropdown.value = 1;
            Assert.Equal(new[] { "7" }, Labels(dash.Home_PopulateGraph));
            dash.Home_PopulateGraph.FilterPointsByDate(DateTime.Today.AddDays(-5), DateTime.Today.AddDays(-2));
            Assert.Empty(Labels(dash.Home_PopulateGraph));
            dash.Home_PopulateGraph.FilterPointsByDate(DateTime.MinValue, DateTime.MaxValue);
            Assert.Equal(new[] { "7" }, Labels(dash.Home_PopulateGraph));
            dropdown.value = 0;
            Assert.Empty(Labels(dash.Home_PopulateGraph));
        }

        [Fact]
        public void J98_WithoutAnsweredQuestionsTheSelectorIsHidden()
        {
            // With no questionnaire answered, the selector hides itself once the graph has loaded.
            AddSession("user@example.com", 1, 2.9f, 2.4f);
            Login("user@example.com");
            PrePostDropdownManager overlay = PrePost(EnduserDashboard());
            RunUntilIdle();
            Assert.False(overlay.gameObject.activeSelf);
        }

        [Fact]
        public void J99_TheSessionTooltipShowsAnswersAndCommentsMarksTheTrainersCommentReadAndOpensTheStats()
        {
            AddSession("user@example.com", 3, 2.5f, 2.1f);
            StoredSession session = AddSession("user@example.com", 1, 2.9f, 2.4f, s => s.sComment = "Felt sharp today.");
            // An unread trainer comment on the second session. Opening its tab in the tooltip
            // writes read back to this stored record.
            session.Data.TrainerComment = "Great focus, keep the pace.";
            session.Data.TrainerCommentState = "unread";
            Answer(session, "{\"q-mood\":\"0\"}");
            Login("user@example.com");
            SessionTooltip tooltip = null;
            SelectSession select = null;
            PopulateEndUserDashboard dash = EnduserDashboard(d =>
            {
                select = SceneBuilder.Screen<SelectSession>(null, d.Pages_TabSelector.TabGameObjects[5].transform);
                tooltip = SessionTooltip(d, select);
            });
            FrameLoop.Run(150);
            RunUntilIdle();
            GraphChart graph = dash.Home_PopulateGraph.GetComponent<GraphChart>();

            // After the hover and ten frames, the tooltip shows the session with mood 0 as Rested
            // and the user's comment. All three extra tabs are shown, and the alert marks the
            // unread trainer comment.
            Hover(graph, 2, 2.9);
            FrameLoop.Run(10);
            Assert.True(tooltip.gameObject.activeSelf);
            Assert.Equal("Score:  <b>2.90", tooltip.Score.text);
            Assert.Equal("How do you feel?:  <b>Rested </b>", tooltip.QuestionnaireTexts[0].text);
            Assert.Equal("Felt sharp today.", tooltip.UserComment.text);
            Assert.True(tooltip.QuestionnaireTab.activeSelf && tooltip.UserCommentTab.activeSelf && tooltip.TrainerCommentTab.activeSelf);
            Assert.Equal("Great focus, keep the pace.", tooltip.TrainerComment.text);
            Assert.True(tooltip.TrainerCommentButtonAlert.activeSelf);

            // The pointer leaves the point for the tooltip, which stays open.
            Hover(graph, 1, 0.2);
            tooltip.OnPointerEnter(null);
            FrameLoop.Run(60);
            Assert.True(tooltip.gameObject.activeSelf);
            // Selecting tab 3 shows only the trainer comment section, hides the alert and stores
            // the comment as read.
            tooltip.TabSectionItems[3].TabItem.Select();
            RunUntilIdle();
            Assert.True(tooltip.TabSectionItems[3].Section.activeSelf && !tooltip.TabSectionItems[1].Section.activeSelf);
            Assert.False(tooltip.TrainerCommentButtonAlert.activeSelf);
            Assert.Equal("read", session.Data.TrainerCommentState);

            // The stats button closes the tooltip and moves to the IndividualStats page, tab 5 in
            // EnduserPages' order. It also selects the hovered session, number 2.
            tooltip.IndividualStatsButton.onClick.Invoke();
            RunUntilIdle();
            Assert.False(tooltip.gameObject.activeSelf);
            Assert.Equal(5, dash.Pages_TabSelector.CurrentTab);
            Assert.Equal("Showing session # 2", SceneBuilder.Get<TMP_Text>(select, "_dropdownText").text);
        }

        [Fact]
        public void J100_TheLatestOrATypedSessionIsShownAndANumberOutOfRangeIsClamped()
        {
            AddSession("user@example.com", 3, 2.5f, 2.1f);
            AddSession("user@example.com", 1, 2.9f, 2.4f);
            Login("user@example.com");
            PopulateEndUserDashboard dash = EnduserDashboard();
            // The session selector sits on the IndividualStats page. The jump helper uses the
            // dashboard's page selector and this selector instead of its own.
            SelectSession select = SceneBuilder.Screen<SelectSession>(null, dash.Pages_TabSelector.TabGameObjects[5].transform);
            SwitchPageAndLoadStats jump = SceneBuilder.Screen<SwitchPageAndLoadStats>(j =>
            {
                SceneBuilder.Set(j, "_tabSelector", Use(SceneBuilder.Get<TabSelector>(j, "_tabSelector"), dash.Pages_TabSelector));
                SceneBuilder.Set(j, "_selectSession", Use(SceneBuilder.Get<SelectSession>(j, "_selectSession"), select));
            }, dash.transform);
            FrameLoop.Run(1);
            dash.Pages_TabSelector.SwitchPage(EnduserDashboardPage.IndividualStats);
            RunUntilIdle();
            TMP_Text shown = SceneBuilder.Get<TMP_Text>(select, "_dropdownText");
            TMP_InputField number = SceneBuilder.Get<TMP_InputField>(select, "_chooseSessionInput");

            // On entering the page the latest session, number 2 of 2, is shown. The placeholder
            // states the valid range and the stats component holds session number 2.
            Assert.Equal("Showing last session (session # 2)", shown.text);
            Assert.Equal("From 1 to 2", SceneBuilder.Get<TextMeshProUGUI>(select, "_latestSessionPlaceholder").text);
            Assert.Equal(2, SceneBuilder.Get<int>(SceneBuilder.Get<IndividualStats>(select, "_individualStats"), "_sessionNumber"));

            SceneBuilder.Get<Button>(select, "_dropdown").onClick.Invoke();
            Assert.True(SceneBuilder.Get<GameObject>(select, "_content").activeSelf);
            // Typing 1 and pressing choose shows session 1, closes the list and passes number 1 to
            // the stats component.
            number.text = "1";
            SceneBuilder.Get<Button>(select, "_chooseSessionButton").onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("Showing session # 1", shown.text);
            Assert.False(SceneBuilder.Get<GameObject>(select, "_content").activeSelf);
            Assert.Equal(1, SceneBuilder.Get<int>(SceneBuilder.Get<IndividualStats>(select, "_individualStats"), "_sessionNumber"));

            // Submitting 40 clamps to the highest number, 2, and rewrites the field with it. Text
            // that is not a number leaves the shown session unchanged.
            number.text = "40";
            number.onSubmit.Invoke(number.text);
            Assert.Equal("Showing session # 2", shown.text);
            Assert.Equal("2", number.text);
            number.text = "two";
            SceneBuilder.Get<Button>(select, "_chooseSessionButton").onClick.Invoke();
            Assert.Equal("Showing session # 2", shown.text);

            dash.Pages_TabSelector.SwitchPage(EnduserDashboardPage.Home);
            // LoadStats from the Home page switches to tab 5 and shows the requested session.
            jump.LoadStats(1);
            Assert.Equal(5, dash.Pages_TabSelector.CurrentTab);
            Assert.Equal("Showing session # 1", shown.text);
            RunUntilIdle();
        }

        // ---- The scene's parts, as its file holds them ----

        /// <summary>
        /// The organisation dashboard as its scene holds it: pages, tables, help tiles, the org
        /// name labels, a news carousel and the transfer-request popup's row prefab.
        /// </summary>
        protected static PopulateOrganizationDashboard OrgDashboard(Action<PopulateOrganizationDashboard> beforeAwake = null)
        {
            // beforeAwake runs last in the builder callback, after the standard parts are set, so
            // a caller can read or replace any of them.
            return SceneBuilder.Screen<PopulateOrganizationDashboard>(d =>
            {
                OrgPages(d.Pages_TabSelector);
                Tables(d);
                HelpTiles(d.Help_HelpSquares);
                d.Menu_OrgNames = new[] { SceneBuilder.Child<TextMeshProUGUI>(d, "OrgName") };
                d.WhatsNewArticles = new[] { News(d.transform) };
                // The transfer popup makes its rows from this prefab, one per request.
                SceneBuilder.Set(d.PopupB2B2CRequest, "_requestPrefab", SceneBuilder.Prefab<PopupB2B2CRequestItem>(d.transform));
                // The groups tab holds its separator.
                TabActionItem groupsTab = SceneBuilder.Screen<TabActionItem>(null, d.transform);
                d.GroupTableTabSeparator.transform.SetParent(groupsTab.transform, false);
                SceneBuilder.Set(groupsTab, "_separator", d.GroupTableTabSeparator);
                beforeAwake?.Invoke(d);
            });
        }

        /// <summary>
        /// The home statistics: the ring's five segments and counts, four stat cards and the
        /// milestone list (the row template and the users' sub-list with its template, side by side).
        /// </summary>
        protected static OrganizationHomeStats HomeStats(PopulateOrganizationDashboard dash)
        {
            // Built under the dashboard's transform. Its page and table selectors are the
            // dashboard's own, so a card click switches the dashboard's page and filters its users
            // table.
            return SceneBuilder.Screen<OrganizationHomeStats>(h =>
            {
                SceneBuilder.Set(h, "PagesTabSelector", Use(SceneBuilder.Get<TabSelector>(h, "PagesTabSelector"), dash.Pages_TabSelector));
                SceneBuilder.Set(h, "OrgTableSelector", Use(SceneBuilder.Get<OrgTableSelector>(h, "OrgTableSelector"), dash.OrgTableSelector));
                OrgHomeTorus torus = SceneBuilder.Get<OrgHomeTorus>(h, "Torus");
                // Five segment images and five counts, Segment0 to Segment4 and Count0 to Count4,
                // indexed in the ring's order.
                SceneBuilder.Set(torus, "_segments", Enumerable.Range(0, 5).Select(i => SceneBuilder.Child<Image>(torus, "Segment" + i)).ToArray());
                SceneBuilder.Set(torus, "_counts", Enumerable.Range(0, 5).Select(i => (TMP_Text)SceneBuilder.Child<TextMeshProUGUI>(torus, "Count" + i)).ToArray());
                SceneBuilder.Set(h, "OrgStatCards", Enumerable.Range(0, 4).Select(i => SceneBuilder.Screen<OrgStatCard>(null, h.transform)).ToArray());
                OrgHomeMilestones milestones = SceneBuilder.Get<OrgHomeMilestones>(h, "Milestones");
                GameObject row = SceneBuilder.Get<GameObject>(milestones, "PlaceholderRow");
                GameObject subRows = SceneBuilder.Get<GameObject>(milestones, "SubRowList");
                // The builder's placeholder row and sub-row are destroyed and replaced by real row
                // components. The row template goes beside the sub-row list at sibling index 0,
                // and the sub-row template goes inside the list.
                UnityEngine.Object.DestroyImmediate(row);
                UnityEngine.Object.DestroyImmediate(SceneBuilder.Get<GameObject>(milestones, "PlaceholderSubRow"));
                SceneBuilder.Set(milestones, "PlaceholderRow", SceneBuilder.Screen<UserMilestoneWidgetRow>(null, subRows.transform.parent).gameObject);
                SceneBuilder.Get<GameObject>(milestones, "PlaceholderRow").transform.SetSiblingIndex(0);
                SceneBuilder.Set(milestones, "PlaceholderSubRow", SceneBuilder.Screen<UserMilestoneWidgetSubRow>(null, subRows.transform).gameObject);
            }, dash.transform);
        }

        /// <summary>
        /// The milestone rows (or users) the list shows.
        /// </summary>
        protected static T[] Rows<T>(OrganizationHomeStats stats) where T : Component
        {
            // includeInactive reaches rows under inactive parents, then activeInHierarchy keeps
            // only those shown on screen. That is why a single visible row can be taken with
            // Single even though its template also exists.
            return stats.GetComponentsInChildren<T>(true).Where(r => r.gameObject.activeInHierarchy).ToArray();
        }

        /// <summary>
        /// A session the user finished earlier, as the service stored it when it was posted.
        /// </summary>
        protected StoredSession AddSession(string email, int daysAgo, float score, float speed, Action<SessionTrialData> more = null)
        {
            // Defaults: the foundations program in its core phase and exercise, 2D, fixed mode, 4
            // targets, and 20 trials of 8 seconds. These are what the "Targets: 4" tooltip line
            // and the CORE 4T 8S highlight show. The session is dated daysAgo days before now, so
            // 0 means now. The score argument goes to fNormAt4 and the speed argument to fScore.
            SessionTrialData session = new SessionTrialData
            {
                dDateRun = Store.ToApiDate(DateTime.UtcNow.AddDays(-daysAgo)),
                sNTP = "ntp-foundations",
                sNTPPh = "ph-core",
                sNTe = "nte-core",
                sRenderingMode = "2D",
                sTrialMode = "Fixed",
                iTargets = 4,
                iTrials = 20,
                fTrialDuration = 8,
                fNormAt4 = score,
                fScore = speed,
            };
            // more runs after the defaults, so it can override any field before the session is
            // recorded.
            more?.Invoke(session);
            // RecordSession runs under the store's lock and returns the stored record, which
            // callers use to add answers or a trainer comment.
            lock (Server.Store.Lock)
            {
                return Server.Store.RecordSession(Server.Store.FindUserByEmail(email), new CapturedData { NTeTemplate = "core", Session = session });
            }
        }

        /// <summary>
        /// The end-user dashboard as its scene holds it: pages, the session graph, the program and
        /// phase carousels, the dashboard mode and the help tiles.
        /// </summary>
        protected static PopulateEndUserDashboard EnduserDashboard(Action<PopulateEndUserDashboard> beforeAwake = null)
        {
            // The graph is made first: in the scene its Start runs before the dashboard's.
            PopulateGraphSession graph = SessionGraph(null);
            return SceneBuilder.Screen<PopulateEndUserDashboard>(d =>
            {
                EnduserPages(d.Pages_TabSelector);
                d.Home_PopulateGraph = Swap(d.Home_PopulateGraph, graph);
                // The dashboard's graph tooltip is the graph's first point tooltip, which
                // SessionGraph has already pointed at this graph.
                d.Home_Graph_Tooltip = graph.TooltipSession1;
                DashboardModeEnduser mode = SceneBuilder.Screen<DashboardModeEnduser>(m =>
                {
                    SceneBuilder.Set(m, "_tabSelector", d.Pages_TabSelector);
                    SceneBuilder.Set(m, "_graph", graph.transform);
                }, d.transform);
                // One DashboardModeEnduser is shared by the dashboard and the graph, and it uses
                // the page selector and the graph's transform.
                d.DashboardMode = graph.DashboardMode = mode;
                // The leaderboard widget reads the same chart as the graph.
                SceneBuilder.Set(d.Home_Leaderboard, "_graphChart", graph.GetComponent<GraphChart>());
                ProgramPhaseCarouselManager carousels = SceneBuilder.Get<ProgramPhaseCarouselManager>(d, "Home_Carousel_ProgramPhases");
                carousels.ProgramCarousel = Carousel(carousels.transform, "PROGRAM");
                carousels.PhaseCarousel = Carousel(carousels.transform, "PHASE");
                HelpTiles(d.Help_HelpSquares);
                // The header's toggles and logo each sit in their own holder, which the dashboard shows or hides.
                foreach (Component item in new Component[] { d.Header_Menu_Leaderboard, d.Header_Menu_VoiceRecognition, d.Header_Menu_OrgLogo })
                {
                    // Each item is moved under a child named after it plus "Holder". The header
                    // fact checks the item's parent, this holder, for visibility.
                    item.transform.SetParent(SceneBuilder.Child<RectTransform>(d, item.name + "Holder"), false);
                }
                // One start button, its label, and the hover lock whose selectables are that
                // button.
                d.Home_GetStartButtons = new[] { SceneBuilder.Child<Button>(d, "StartButton") };
                d.Home_GetStartTexts = new TMP_Text[] { SceneBuilder.Child<TextMeshProUGUI>(d.Home_GetStartButtons[0], "Text") };
                d.LockStartExercises = new[] { SceneBuilder.Screen<SyleRio.Tooltip.TooltipHoverLock>(l => SceneBuilder.Set(l, "_selectables", new Selectable[] { d.Home_GetStartButtons[0] }), d.transform) };
                beforeAwake?.Invoke(d);
            });
        }

        /// <summary>
        /// The scene's onboarding manager with its popup.
        /// </summary>
        protected static SyleRio.Onboarding.OnboardingManager Onboarding()
        {
            // The popup's secondary button gets HoverStyling over an Image on the same object, and
            // its radio group is a RadioGroupText. The step-circle container gets a CanvasGroup.
            return SceneBuilder.Screen<SyleRio.Onboarding.OnboardingManager>(o =>
            {
                SceneBuilder.Set(o, "_stepCirclePrefab", SceneBuilder.Prefab<StepCircle>(o.transform));
                SceneBuilder.Get<Transform>(o, "_stepCircleContainer").gameObject.AddComponent<CanvasGroup>();
                SyleRio.Onboarding.SequenceStepPopupUI popup = SceneBuilder.Get<SyleRio.Onboarding.SequenceStepPopupUI>(o, "_popup");
                SceneBuilder.Set(popup, "_radioGroup", SceneBuilder.Screen<RadioGroupText>(null, popup.transform));
                Button secondary = SceneBuilder.Get<Button>(popup, "_secondaryButton");
                secondary.gameObject.AddComponent<HoverStyling>().GraphicsToTransition = new[] { new HoverStyling.GraphicStyling { Graphic = secondary.gameObject.AddComponent<Image>() } };
            });
        }

        protected static SyleRio.Onboarding.SequenceStepPopupUI Popup(SyleRio.Onboarding.OnboardingManager onboarding)
        {
            // The step popup whose title and buttons the onboarding assertions read.
            return SceneBuilder.Get<SyleRio.Onboarding.SequenceStepPopupUI>(onboarding, "_popup");
        }

        /// <summary>
        /// The values of a line of the session graph, as its chart holds them.
        /// </summary>
        protected static double[] Points(PopulateGraphSession graph, string line)
        {
            // Values are rounded to two decimals so that float inputs compare with literals. For
            // example, 2.9f read as a double is about 2.9000001, which rounds to 2.9.
            return graph.GetComponent<GraphChart>().DataSource.GetCategoryData(line).Data.Select(p => Math.Round(p.y, 2)).ToArray();
        }

        /// <summary>
        /// The graph's time filter: the dropdown (all sessions, week to date, last 14 days, last 30
        /// days, custom) with its option list template, and the range picker with its two month
        /// calendars, hidden until the custom period is chosen.
        /// </summary>
        protected static DropdownCalendarManager TimeFilter(PopulateEndUserDashboard dash)
        {
            // Options 0 to 4 are the presets in order. The Template/Content/Item/Item Label
            // children give Unity's Dropdown the toggle item with a text label it needs to build
            // its list, and the template is left inactive. Any value change calls
            // OnDropdownValueChanged.
            return SceneBuilder.Screen<DropdownCalendarManager>(m =>
            {
                Dropdown dropdown = m.gameObject.AddComponent<Dropdown>();
                dropdown.options = new[] { "ALL SESSIONS", "WEEK TO DATE", "LAST 14 DAYS", "LAST 30 DAYS", "CUSTOM TIME PERIOD" }.Select(o => new Dropdown.OptionData(o)).ToList();
                RectTransform template = SceneBuilder.Child<RectTransform>(m, "Template");
                SceneBuilder.Child<Text>(SceneBuilder.Child<Toggle>(SceneBuilder.Child<RectTransform>(template, "Content"), "Item"), "Item Label");
                template.gameObject.SetActive(false);
                dropdown.template = template;
                dropdown.onValueChanged.AddListener(value => m.OnDropdownValueChanged());
                // The filter acts on the dashboard's graph. DeactivateEmptySessionsFilters is on,
                // so presets with no session in range are greyed out, as the preset facts check.
                m.Graph = Use(m.Graph, dash.Home_PopulateGraph);
                m.DeactivateEmptySessionsFilters = true;
                m.Calendar = m.CalendarRange.gameObject;
                m.CalendarRange.CalendarManager = m;
                // Two calendars, ID 0 and 1, which the custom-range fact uses as the from and to
                // months. calendarId copies the loop variable, so each callback sees its own ID
                // and not whatever id holds when the callback runs.
                for (int id = 0; id < 2; id++)
                {
                    int calendarId = id;
                    SceneBuilder.Screen<CalendarController>(c =>
                    {
                        c.CalendarID = calendarId;
                        c.Range = Use(c.Range, m.CalendarRange);
                        c.LimitAtSessionDates = true;
                        c.Item = SceneBuilder.Screen<CalendarDateItem>(Cell, SceneBuilder.Child<RectTransform>(c, "Days")).gameObject;
                    }, m.Calendar.transform);
                }
                // Hidden until the custom option opens it.
                m.Calendar.SetActive(false);
            }, dash.transform);
        }

        /// <summary>
        /// A day cell: the label and the button on the cell, its background behind.
        /// </summary>
        private static void Cell(CalendarDateItem cell)
        {
            // The builder's separate button and label objects are destroyed, and both components
            // are put on the cell itself. PickDay then finds the day number with
            // GetComponentInChildren<Text> on the cell and clicks the cell's own button.
            UnityEngine.Object.DestroyImmediate(SceneBuilder.Get<Button>(cell, "_button").gameObject);
            UnityEngine.Object.DestroyImmediate(SceneBuilder.Get<Text>(cell, "_label").gameObject);
            SceneBuilder.Set(cell, "_label", cell.gameObject.AddComponent<Text>());
            SceneBuilder.Set(cell, "_button", cell.gameObject.AddComponent<Button>());
        }

        /// <summary>
        /// Clicks a day of a month calendar, turning its months to reach it.
        /// </summary>
        protected static void PickDay(CalendarController calendar, DateTime day)
        {
            // Months compare as year × 12 + month, so every month of one year sorts below every
            // month of the next: month 1 of year 10 gives 121, month 12 of year 9 gives 120. The
            // loop only turns backwards, so a day in a later month than the one shown is not
            // reached.
            while (calendar.CurrentDate.Year * 12 + calendar.CurrentDate.Month > day.Year * 12 + day.Month)
            {
                calendar.MonthPrev();
            }
            // Only active cells whose label equals the day number count. First throws
            // InvalidOperationException when no cell matches.
            GameObject cell = calendar.DateItems.First(c => c.activeSelf && c.GetComponentInChildren<Text>().text == day.Day.ToString());
            SceneBuilder.Get<Button>(cell.GetComponent<CalendarDateItem>(), "_button").onClick.Invoke();
        }

        /// <summary>
        /// Opens the time filter's list, as a click on it does, and tells which presets (week to
        /// date, last 14 days, last 30 days) can be picked.
        /// </summary>
        protected static bool[] OpenPresets(DropdownCalendarManager filter)
        {
            // The dropdown's own click builds its list, then the manager's click handler runs on
            // it. The list sits under its own Canvas, and its first toggle is the inactive item
            // template, so week to date, last 14 days and last 30 days are toggles 2, 3 and 4.
            filter.GetComponent<Dropdown>().OnPointerClick(null);
            filter.OnPointerClick(null);
            Toggle[] items = filter.GetComponentInChildren<Canvas>().GetComponentsInChildren<Toggle>(true);
            return new[] { items[2].interactable, items[3].interactable, items[4].interactable };
        }

        /// <summary>
        /// The graph's pre/post questionnaire selector: a dropdown that shows the chosen question's
        /// answers over the graph.
        /// </summary>
        protected static PrePostDropdownManager PrePost(PopulateEndUserDashboard dash)
        {
            return SceneBuilder.Screen<PrePostDropdownManager>(p =>
            {
                // Value changes go to OnValueChanged, and the selector draws on the dashboard's
                // graph in place of its own.
                p.gameObject.AddComponent<Dropdown>().onValueChanged.AddListener(p.OnValueChanged);
                p.PopulateGraph = Use(p.PopulateGraph, dash.Home_PopulateGraph);
            }, dash.transform);
        }

        /// <summary>
        /// The answers the graph shows over its points.
        /// </summary>
        protected static string[] Labels(PopulateGraphSession graph)
        {
            // GetComponentsInChildren without includeInactive returns only active labels, so an
            // empty array means no answer is shown over the graph.
            return graph.HighlightQuestionnaireParent.GetComponentsInChildren<GraphHighlight>().Select(h => h.Value.text).ToArray();
        }

        /// <summary>
        /// The clickable session tooltip of the graph: its tabs (session, questionnaire, comment,
        /// trainer comment) under their manager, opened by the graph's hovers through the
        /// background blocker, and its stats button jumping to the session's page.
        /// </summary>
        protected static SessionTooltip SessionTooltip(PopulateEndUserDashboard dash, SelectSession select)
        {
            // Tabs 0 to 3 are session, questionnaire, user comment and trainer comment. The last
            // three are assigned as the tabs the tooltip shows or hides.
            GraphChart chart = dash.Home_PopulateGraph.GetComponent<GraphChart>();
            SessionTooltip tooltip = SceneBuilder.Screen<SessionTooltip>(t =>
            {
                t.PopulateGraph = Use(t.PopulateGraph, dash.Home_PopulateGraph);
                t.Graph = chart;
                t.QuestionnaireTexts = new TMP_Text[] { SceneBuilder.Child<TextMeshProUGUI>(t, "Answer1") };
                TabActionManager manager = SceneBuilder.Screen<TabActionManager>(null, t.TabSection.transform);
                manager.Tabs = Enumerable.Range(0, 4).Select(i => SceneBuilder.Screen<TabActionItem>(null, manager.transform)).ToArray();
                t.TabSectionItems = manager.Tabs.Select(tab => new SessionTooltip.TabSectionItem { TabItem = tab, Section = SceneBuilder.Child<RectTransform>(t, "Section").gameObject, ScrollRect = SceneBuilder.Child<ScrollRect>(t, "Scroll") }).ToArray();
                t.QuestionnaireTab = manager.Tabs[1].gameObject;
                t.UserCommentTab = manager.Tabs[2].gameObject;
                t.TrainerCommentTab = manager.Tabs[3].gameObject;
                // The stats button's jump helper uses the dashboard's page selector and the given
                // session selector. That is how it lands on the IndividualStats page with the
                // tooltip's session.
                SceneBuilder.Set(t.SwitchPageAndLoadStats, "_tabSelector", Use(SceneBuilder.Get<TabSelector>(t.SwitchPageAndLoadStats, "_tabSelector"), dash.Pages_TabSelector));
                SceneBuilder.Set(t.SwitchPageAndLoadStats, "_selectSession", Use(SceneBuilder.Get<SelectSession>(t.SwitchPageAndLoadStats, "_selectSession"), select));
            }, dash.transform);
            // The trainer comment manager is built after the tooltip because it refers back to it.
            // It gets one header item, the same chart and the dashboard's page selector.
            tooltip.TrainerCommentManager = Use(tooltip.TrainerCommentManager, SceneBuilder.Screen<TrainerCommentManager>(m =>
            {
                SceneBuilder.Screen<HeaderTrainerCommentItem>(null, SceneBuilder.Get<Transform>(m, "_trainerCommentSubItemContainer"));
                SceneBuilder.Set(m, "_graphChart", Use(SceneBuilder.Get<GraphChart>(m, "_graphChart"), chart));
                SceneBuilder.Set(m, "_sessionTooltip", Use(SceneBuilder.Get<SessionTooltip>(m, "_sessionTooltip"), tooltip));
                SceneBuilder.Set(m, "_pages", Use(SceneBuilder.Get<TabSelector>(m, "_pages"), dash.Pages_TabSelector));
            }, dash.transform));
            // The background blocker gets the tooltip and chart, and receives the chart's click,
            // hover, unhover and pan events.
            GraphTooltipBgBlocker background = SceneBuilder.Screen<GraphTooltipBgBlocker>(b =>
            {
                b.SessionTooltip = Use(b.SessionTooltip, tooltip);
                b.Graph = Use(b.Graph, chart);
            }, dash.transform);
            chart.PointClicked.AddListener(background.PointClicked);
            chart.PointHovered.AddListener(background.PointHover);
            chart.NonHovered.AddListener(background.PointUnhover);
            chart.MousePan.AddListener(background.MousePan);
            return tooltip;
        }

        /// <summary>
        /// The items of the graph's highlight columns (targets, exercises, phases), in order.
        /// </summary>
        protected static GameObject[] HighlightItems(PopulateGraphSession graph)
        {
            // Child 0 of each column is the Item template SessionGraph made, so counting starts at
            // 1 and inactive items are dropped. Each column holds that template, so childCount − 1
            // is never negative.
            return SceneBuilder.Get<Transform[]>(graph.HighlightSelector, "_categoryContents")
                .SelectMany(c => Enumerable.Range(1, c.childCount - 1).Select(i => c.GetChild(i).gameObject)).Where(i => i.activeSelf).ToArray();
        }

        /// <summary>
        /// How many highlight circles the graph shows.
        /// </summary>
        protected static int Circles(PopulateGraphSession graph)
        {
            // Child 0 is the Circle template image; only active circles after it are counted.
            Transform circles = graph.HighlightedPointTemplate.transform;
            return Enumerable.Range(1, circles.childCount - 1).Count(i => circles.GetChild(i).gameObject.activeSelf);
        }

        /// <summary>
        /// Moves the mouse onto a value of the graph, as the user hovers it.
        /// </summary>
        protected static void Hover(GraphChart graph, double x, double y)
        {
            // Converts a graph value to a world position and puts the mouse there. Two frames then
            // run before the caller checks the tooltips.
            graph.PointToWorldSpace(out Vector3 position, x, y);
            Input.SetMousePosition(position);
            FrameLoop.Run(2);
        }

        /// <summary>
        /// A second program in the store, built like the first.
        /// </summary>
        protected void SecondProgram()
        {
            // A deep copy of the foundations program made by a JSON round trip, given the instance
            // ntp-focus and the title Focus. Sessions whose sNTP is ntp-focus then resolve to it.
            StoredNTp focus = JsonUtility.FromJson<StoredNTp>(JsonUtility.ToJson(Server.Store.FindNTp("ntp-foundations")));
            focus.Item.Instance = "ntp-focus";
            focus.Item.sTitle = "Focus";
            Server.Store.NTps.Add(focus);
        }

        /// <summary>
        /// The questionnaire answers given with a session, as the service stored them.
        /// </summary>
        protected void Answer(StoredSession session, string answers)
        {
            lock (Server.Store.Lock)
            {
                // Records a questionnaire result for the session's own ID and user under the
                // store's lock. answers is JSON mapping question instances to the chosen values,
                // with an empty trial ID.
                Server.Store.RecordEadResult(Server.Store.FindUser(session.UserId), new EADResults { Instance = "ead-wellbeing", Title = "Wellbeing", SessionId = session.Data.SessionID, TrialId = "", Answers = answers });
            }
        }

        /// <summary>
        /// Points a reference at the scene's shared part instead of the one SceneBuilder made.
        /// </summary>
        protected static T Use<T>(T made, T part) where T : Component
        {
            // Destroys the object the builder made for a reference and returns the shared part to
            // assign in its place. The made object is destroyed at once, so the returned part has
            // to take over every use of it.
            UnityEngine.Object.DestroyImmediate(made.gameObject);
            return part;
        }

        /// <summary>
        /// Puts the scene's own part in place of the one SceneBuilder made.
        /// </summary>
        protected static T Swap<T>(T made, T part) where T : Component
        {
            // The part is first moved under the made one's parent, keeping its local layout since
            // worldPositionStays is false, so it takes the made one's place in the hierarchy.
            part.transform.SetParent(made.transform.parent, false);
            UnityEngine.Object.DestroyImmediate(made.gameObject);
            return part;
        }

        /// <summary>
        /// The session graph: the chart with its two lines (Baseline0 the speed, Baseline1 the
        /// score), the highlight circle and questionnaire label templates, the highlight columns.
        /// </summary>
        protected static PopulateGraphSession SessionGraph(Transform parent)
        {
            // A 1000 by 400 graph with its edges at −500 and 500, half the width on either side of
            // the centre.
            return SceneBuilder.Screen<PopulateGraphSession>(g =>
            {
                ((RectTransform)g.transform).sizeDelta = new Vector2(1000f, 400f);
                GraphChart chart = g.gameObject.AddComponent<GraphChart>();
                // Baseline0, the speed line, has thickness 2; Baseline1, the score line, has
                // thickness 3. The last argument is the point size.
                chart.DataSource.AddCategory("Baseline0", null, 2, new MaterialTiling(), null, false, null, 10);
                chart.DataSource.AddCategory("Baseline1", null, 3, new MaterialTiling(), null, false, null, 12);
                SceneBuilder.Child<Image>(g.HighlightedPointTemplate.transform, "Circle");
                g.GraphEdgeLeft.anchoredPosition = new Vector2(-500f, 0f);
                g.GraphEdgeRight.anchoredPosition = new Vector2(500f, 0f);
                // Nothing may cover the graph for its tooltips to open: here a popup overlay.
                GameObject overlay = SceneBuilder.Child<RectTransform>(g, "PopupOverlay").gameObject;
                // Inactive at start. A fact activates it through _blockersActive to check that
                // hovers no longer open tooltips.
                overlay.SetActive(false);
                SceneBuilder.Set(g.gameObject.AddComponent<GraphBlocker>(), "_blockersActive", new[] { overlay });
                SceneBuilder.Set(g.GetComponent<GraphBlocker>(), "_blockersDropdown", new Dropdown[0]);
                // The graph's three point tooltips drop their builder-made graph and are pointed
                // at this graph and its chart.
                foreach (PointTooltipSession tooltip in new[] { g.TooltipSession1, g.TooltipSession2a, g.TooltipSession2b })
                {
                    UnityEngine.Object.DestroyImmediate(tooltip.PopulateGraph.gameObject);
                    tooltip.PopulateGraph = g;
                    tooltip.Graph = chart;
                }
                // The answer label template under the questionnaire parent, with its Value text
                // that Labels reads.
                GraphHighlight label = SceneBuilder.Child<GraphHighlight>(g.HighlightQuestionnaireParent, "Answer");
                label.Value = SceneBuilder.Child<TextMeshProUGUI>(label, "Value");
                // Three columns in order: targets, exercise, phase. Each has an Item button
                // template as child 0, which is the order HighlightItems returns.
                SceneBuilder.Set(g.HighlightSelector, "_categoryContents", new[] { "Targets", "Exercise", "Phase" }.Select(name =>
                {
                    RectTransform column = SceneBuilder.Child<RectTransform>(g.HighlightSelector, name);
                    SceneBuilder.Child<TextMeshProUGUI>(SceneBuilder.Child<Button>(column, "Item"), "Text");
                    return (Transform)column;
                }).ToArray());
            }, parent);
        }

        /// <summary>
        /// A carousel with its slide template (title, subtitle, progress slider) as child 0.
        /// </summary>
        protected static Carousel Carousel(Transform parent, string title)
        {
            return SceneBuilder.Screen<Carousel>(c =>
            {
                // Slides are laid out in a row. Child 0 is the template slide with Title, SubTitle
                // and a slider whose Overlay text holds the progress, the paths Slides reads.
                c.gameObject.AddComponent<HorizontalLayoutGroup>();
                c.Title = title;
                // Only slides sit under the carousel; its arrows and popup are beside it.
                foreach (Component part in new Component[] { c.LeftArrow, c.RightArrow, c.PopupDetails })
                {
                    part.transform.SetParent(parent, false);
                }
                RectTransform slide = SceneBuilder.Child<RectTransform>(c, "Slide");
                slide.transform.SetSiblingIndex(0);
                slide.sizeDelta = new Vector2(400f, 100f);
                slide.gameObject.AddComponent<Canvas>();
                SceneBuilder.Child<TextMeshProUGUI>(slide, "Title");
                SceneBuilder.Child<TextMeshProUGUI>(slide, "SubTitle");
                Slider slider = SceneBuilder.Child<Slider>(slide, "Slider");
                SceneBuilder.Child<TextMeshProUGUI>(SceneBuilder.Child<RectTransform>(SceneBuilder.Child<RectTransform>(slider, "SliderMask"), "Overlay"), "Text");
            }, parent);
        }

        /// <summary>
        /// A widget of the Lite home page, shown expanded or collapsed as the scene starts it.
        /// </summary>
        protected static LiteWidget Widget(Transform parent, string name, bool isExpanded, bool isFillSpace)
        {
            // The collapsed and expanded contents are set opposite to each other, which is the
            // pair Expanded checks.
            LiteWidget widget = SceneBuilder.Screen<LiteWidget>(w =>
            {
                w.name = name;
                w.IsFillSpace = isFillSpace;
                SceneBuilder.Get<GameObject>(w, "_collapsedContent").SetActive(!isExpanded);
                SceneBuilder.Get<GameObject>(w, "_expandedContent").SetActive(isExpanded);
            }, parent);
            return widget;
        }

        protected static bool Expanded(LiteWidget widget)
        {
            // Both conditions must hold, so a widget with both contents active counts as not
            // expanded.
            return SceneBuilder.Get<GameObject>(widget, "_expandedContent").activeSelf && !SceneBuilder.Get<GameObject>(widget, "_collapsedContent").activeSelf;
        }

        protected static List<ProgramPhaseCarouselManager.CarouselPhase> Phases(params (string title, int done, int total)[] phases)
        {
            // Descriptions are empty. The remaining count shown is total minus done, so (3, 10)
            // reads 7 sessions remaining.
            return phases.Select(p => new ProgramPhaseCarouselManager.CarouselPhase { Title = p.title, Description = "", SessionsComplete = p.done, SessionsTotal = p.total }).ToList();
        }

        /// <summary>
        /// The subtitles of the carousel's shown slides, with their progress text when asked.
        /// </summary>
        protected static string[] Slides(Carousel carousel, bool withProgress = false)
        {
            List<string> slides = new List<string>();
            // Starts at 1 to skip the template slide at child 0, and skips inactive slides. When
            // asked, the overlay's progress text follows a colon.
            for (int i = 1; i < carousel.transform.childCount; i++)
            {
                Transform slide = carousel.transform.GetChild(i);
                if (slide.gameObject.activeSelf)
                {
                    slides.Add(slide.Find("SubTitle").GetComponent<TMP_Text>().text + (withProgress ? ": " + slide.Find("Slider/SliderMask/Overlay/Text").GetComponent<TMP_Text>().text : ""));
                }
            }
            return slides.ToArray();
        }

        /// <summary>
        /// The end-user dashboard's pages in tab order.
        /// </summary>
        protected static void EnduserPages(TabSelector tabs)
        {
            // Home is index 1 and IndividualStats 5, the values CurrentTab and the facts use.
            Pages(tabs, "UpdateProfile", "Home", "Billing", "Help", "OpenTraining", "IndividualStats", "Coach", "FamilyAccount", "LiteHome", "LiteHelp");
            tabs.CurrentTab = 1;
        }

        /// <summary>
        /// The blog's listing page and its first post's image, on the news host.
        /// </summary>
        protected void Blog()
        {
            // Two list items, and only the first has an image and a paragraph. Its link is
            // relative, and its image URL sits HTML-escaped inside a style attribute.
            string page = "<html><body><div class=\"blog-list\">"
                + "<div role=\"listitem\" class=\"blog-item\"><a href=\"/blog/focus-training\" class=\"blog-link\"><div class=\"blog-image\" style=\"background-image:url(&quot;https://news.example/public/news/focus.png&quot;)\"></div>"
                + "<div class=\"blog-title\">Focus training for teams</div><p class=\"features-paragraph\">How teams train attention together.</p></a></div>"
                + "<div role=\"listitem\" class=\"blog-item\"><a href=\"/blog/older\" class=\"blog-link\"><div class=\"blog-title small\">An older post</div></a></div>"
                + "</div></body></html>";
            // Stored as UTF-8 HTML, base64-encoded the way the store keeps its files.
            Server.Store.Files.Add(new StoredFile { Path = "public/news/blog", ContentType = "text/html", Base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(page)) });
            Server.Store.Files.Add(new StoredFile { Path = "public/news/focus.png", ContentType = "image/png", Base64 = Png });
        }

        /// <summary>
        /// The organisation dashboard's pages in tab order (the names the onboarding reads).
        /// </summary>
        protected static void OrgPages(TabSelector tabs)
        {
            // Organization is 0, Home 2, Stats 4 and Help 7. Starts on Home.
            Pages(tabs, "Organization", "Perks", "Home", "Account", "Stats", "QuestionnaireList", "Programs", "Help", "Billing", "LiteHome", "LiteOrganization", "LiteHelp");
            tabs.CurrentTab = 2;
        }

        /// <summary>
        /// The organisation page's tables as the scene holds them: each filter panel with its row
        /// template, the section selector pointing at the same tables.
        /// </summary>
        protected static void Tables(PopulateOrganizationDashboard dash)
        {
            // Walks each table's public fields by reflection. A field holding a Table is set to
            // the one of these three whose type equals the field type. A filter gets a Row toggle
            // with a Label. A column gets rows for one page of ItemsPerPage. First throws when
            // none of the three has that exact type.
            Table[] tables = { dash.TableUsers, dash.TableGroups, dash.TableAdmins };
            foreach (Table table in tables)
            {
                foreach (System.Reflection.FieldInfo field in table.GetType().GetFields())
                {
                    object part = field.GetValue(table);
                    if (part is Table)
                    {
                        field.SetValue(table, tables.First(t => t.GetType() == field.FieldType));
                    }
                    else if (part is TableFilter filter)
                    {
                        SceneBuilder.Child<TextMeshProUGUI>(SceneBuilder.Child<Toggle>(filter.Content, "Row"), "Label");
                    }
                    else if (part is TableColumn column)
                    {
                        SceneBuilder.ColumnRows(column, table, table.ItemsPerPage);
                    }
                }
            }
            // The section selector gets the same users and admins tables.
            SceneBuilder.Set(dash.OrgTableSelector, "_tableUsers", dash.TableUsers);
            SceneBuilder.Set(dash.OrgTableSelector, "_tableAdmins", dash.TableAdmins);
        }

        /// <summary>
        /// The help page's tile template (icon, text, button).
        /// </summary>
        protected static void HelpTiles(HelpSquares help)
        {
            // The help page's tile template: a Square with an icon, a text and a button.
            RectTransform tile = SceneBuilder.Child<RectTransform>(help.ContentParent, "Square");
            SceneBuilder.Child<Image>(tile, "Icon");
            SceneBuilder.Child<TextMeshProUGUI>(tile, "Text");
            SceneBuilder.Child<Button>(tile, "Button");
        }

        protected static void Pages(TabSelector tabs, params string[] names)
        {
            // One child page per name, in the given order, which is the index order TabGameObjects
            // and CurrentTab use.
            tabs.TabGameObjects = names.Select(n => SceneBuilder.Child<RectTransform>(tabs, n).gameObject).ToArray();
        }

        /// <summary>
        /// The news carousel with its step-circle prefab.
        /// </summary>
        protected static WhatsNewArticles News(Transform parent)
        {
            return SceneBuilder.Screen<WhatsNewArticles>(w =>
            {
                // The news carousel makes its step circles from this prefab.
                SceneBuilder.Set(w, "_stepCirclePrefab", SceneBuilder.Prefab<StepCircle>(w.transform));
            }, parent);
        }



        /// <summary>
        /// No exception was logged from a frame of the named classes.
        /// </summary>
        protected void AssertNoExceptionIn(params string[] classNames)
        {
            // LoggedExceptions gathers the exceptions logged from frames of the named classes; the
            // assert passes when there are none.
            Assert.Empty(LoggedExceptions(classNames));
        }
    }
}
