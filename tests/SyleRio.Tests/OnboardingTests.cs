/*
 * Drives the onboarding tours, the debug panel, the tour video player and the analytics calls
 * against the test server's store. Tests add tours with Tour and Step, which edit
 * Server.Store.OnboardingSequences under its lock. They then log in, build the onboarding manager
 * with Manager, and start a tour through StatsLock's page, a debug button or ShowSequence
 * directly. Settle lets requests and popup delays finish before each check, and Seen and Events
 * read back from the store what the app marked as seen and logged. Dispose resets the global time
 * scale, which an open highlight popup sets to zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyleRio.Onboarding;
using SyleRioServer;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

namespace SyleRio.Tests
{
    /// <summary>
    /// Onboarding tours (J132), the debug panel (J133), the video player of the tour popups (J134)
    /// and the analytics events (J135).
    /// </summary>
    public class OnboardingTests : AppTest
    {
        private const string Admin = "admin@example.com";
        private const string EndUser = "user@example.com";
        /// <summary>
        /// Holds the entries this test added, so that a later Tour call for the same trigger and
        /// name keeps them and removes only the seed's entries.
        /// </summary>
        private readonly List<OnboardingSequenceEntry> _tours = new List<OnboardingSequenceEntry>();

        public override void Dispose()
        {
            // Time.timeScale is global to the engine, and a test that ends with a highlight popup
            // open would otherwise leave later tests frozen at 0.
            Time.timeScale = 1f;
            base.Dispose();
        }

        // ---- J132: server-driven onboarding tours ----

        [Fact]
        public void J132_TheStatsPageTourShowsOnceIsMarkedSeenAndSendsItsAnalytics()
        {
            Login(Admin);
            OnboardingManager onboarding = Manager();
            // Building the stats lock is what asks the server for the stats page's tour; no Tour
            // call is made, so the seed's tour for that page shows.
            StatsLock();
            Settle();

            Assert.True(onboarding.IsSequenceActive);
            SequenceStepPopupUI popup = Popup(onboarding);
            Assert.Equal("Your users' statistics", SceneBuilder.Text(popup, "_title"));
            Assert.Equal("Compare baselines, improvement and sessions of the users you pick.", SceneBuilder.Text(popup, "_description"));
            Assert.Equal(1f, SceneBuilder.Get<CanvasGroup>(popup, "_canvasGroup").alpha);
            Button close = SceneBuilder.Get<Button>(popup, "_closeButtonContent");
            Assert.True(close.gameObject.activeSelf);
            close.onClick.Invoke();
            Settle();

            Assert.False(onboarding.IsSequenceActive);
            Assert.False(popup.gameObject.activeSelf);
            Assert.Contains("onb-stats-admin", Seen(Admin));
            // Exactly one Open and one Close are logged, both for step 0, because the tour has a
            // single step.
            Assert.Equal(new[] { "{\"Trigger\":\"onb-stats-admin\",\"Action\":\"Open\",\"Step\":0}", "{\"Trigger\":\"onb-stats-admin\",\"Action\":\"Close\",\"Step\":0}" }, Events("user-admin", "onboarding"));

            // Starting the page again shows nothing, because the tour is now in the admin's seen
            // list.
            StatsLock();
            Settle();
            Assert.False(onboarding.IsSequenceActive);
            AssertNoException();
        }

        [Fact]
        public void J132_AHighlightTourPulsesOnItsTargetOpensItsPopupOnClickAndIsSeenAfterNext()
        {
            // A "highlight" tour shows no popup at first; it only marks the target whose Id
            // matches the step's HighlightId.
            Tour("LoadPage", "stats", "highlight", "onb-stats-highlight", Step("highlight", "Pick your users", "stats-users"));
            Login(Admin);
            OnboardingManager onboarding = Manager();
            OnboardingHighlightTarget target = Target("stats-users");
            StatsLock();
            Settle();

            Button pulse = SceneBuilder.Get<Button>(target, "Button");
            Assert.True(pulse.gameObject.activeSelf);
            Assert.Equal("onb-stats-highlight", target.SequenceId);
            pulse.onClick.Invoke();
            // A few frames let the highlight popup open after the click, without waiting for
            // requests.
            FrameLoop.Run(3);
            SequenceStepHighlight highlight = SceneBuilder.Get<SequenceStepHighlight>(onboarding, "_highlight");
            Assert.Equal("Pick your users", SceneBuilder.Text(highlight, "_title"));
            Assert.True(SceneBuilder.Get<Canvas>(highlight, "_popupCanvas").gameObject.activeSelf);
            Assert.False(pulse.gameObject.activeSelf);
            // While the highlight popup is open the game time is paused, and pressing next
            // restores it.
            Assert.Equal(0f, Time.timeScale);

            SceneBuilder.Get<Button[]>(highlight, "_nextButtons")[0].onClick.Invoke();
            Settle();
            Assert.Equal(1f, Time.timeScale);
            Assert.False(SceneBuilder.Get<Canvas>(highlight, "_popupCanvas").gameObject.activeSelf);
            Assert.Contains("onb-stats-highlight", Seen(Admin));
            AssertNoException();
        }

        [Fact]
        public void J132_AHighlightPopupTourRunsItsStepsFromThePulseAndAnAutoCompletedTargetIsMarkedSeen()
        {
            // Both tours use LoadPage and "stats". The second Tour call keeps the first one
            // because it is already in _tours, so both exist at once.
            Tour("LoadPage", "stats", "highlight_popup", "onb-stats-hp", Step("popup", "Your users", "stats-users"), Step("popup", "Their progress"));
            Tour("LoadPage", "stats", "highlight", "onb-org-page", Step("highlight", "Add users", "org-page"));
            Login(Admin);
            OnboardingManager onboarding = Manager();
            OnboardingHighlightTarget target = Target("stats-users");
            OnboardingHighlightTarget orgPage = Target("org-page");
            StatsLock();
            Settle();

            // A highlight_popup tour waits for its target's pulse, so loading the page alone
            // leaves no sequence active.
            Assert.False(onboarding.IsSequenceActive);
            SceneBuilder.Get<Button>(target, "Button").onClick.Invoke();
            Settle();
            SequenceStepPopupUI popup = Popup(onboarding);
            Assert.True(onboarding.IsSequenceActive);
            Assert.Equal("Your users", SceneBuilder.Text(popup, "_title"));
            // One step circle is created for each of the tour's two steps.
            Assert.Equal(2, onboarding._stepCircles.Count);
            SceneBuilder.Get<Button>(popup, "_nextButton").onClick.Invoke();
            Settle();
            Assert.Equal("Their progress", SceneBuilder.Text(popup, "_title"));
            Assert.True(SceneBuilder.Get<Button>(popup, "_previousButton").gameObject.activeSelf);
            SceneBuilder.Get<Button>(popup, "_closeButton").onClick.Invoke();
            Settle();
            Assert.Contains("onb-stats-hp", Seen(Admin));

            // The organisation already has users: its page's tour completes as soon as it shows.
            Assert.Equal("onb-org-page", orgPage.SequenceId);
            // The setup callback points the component at the org-page target before it starts, so
            // it can complete that target's tour.
            AutoCompleteOrgPage auto = SceneBuilder.Screen<AutoCompleteOrgPage>(a => SceneBuilder.Set(a, "HighlightTarget", orgPage));
            Settle();
            Assert.False(orgPage.IsActive);
            Assert.False(SceneBuilder.Get<Button>(orgPage, "Button").gameObject.activeSelf);
            Assert.Contains("onb-org-page", Seen(Admin));
            AssertNoException();
        }

        [Fact]
        public void J132_ATourRunsItsPopupNewFeatureAndActionStepsInOrderAndRemembersTheChosenOption()
        {
            SequenceStep choice = Step("popup", "How do you train?");
            choice.RadioOptions = new[] { new MultiLanguageText("Alone"), new MultiLanguageText("With a coach") };
            SequenceStep feature = Step("new feature", "Leaderboards");
            // Reuses the bytes of the store's first file as the picture's content, so the download
            // returns image data.
            feature.MediaURL = PublicFile("onboarding/leaderboard.png", "image/png", Convert.FromBase64String(Server.Store.Files[0].Base64));
            feature.BackgroundURL = PublicFile("onboarding/background.png", "image/png", Convert.FromBase64String(Server.Store.Files[0].Base64));
            SequenceStep last = Step("popup", "All set");
            last.MediaType = "video";
            // Mp4(3, 90) writes a header whose mvhd duration is 3000 in a timescale of 1000, which
            // is why GetDuration reports 3.0 below.
            last.MediaURL = PublicFile("onboarding/all-set.mp4", "video/mp4", Mp4(3, 90));
            Sequence tour = Tour("LoadPage", "stats", "popup", "onb-steps", choice, feature, Step("action", ""), last);
            Login(Admin);
            OnboardingManager onboarding = Manager();
            List<string> calls = new List<string>();
            FrameLoop.Run(1);
            // The action callback moves on by itself through Events.GoToNextStep; without that,
            // the action step would not advance in this test.
            onboarding.StartCoroutine(onboarding.ShowSequence(tour, true, () => calls.Add("shown"), seen => calls.Add("closed"),
                onOptionSelect: i => calls.Add("option " + i), onActionList: () => { calls.Add("action"); onboarding.Events.GoToNextStep(); }));
            Settle();

            SequenceStepPopupUI popup = Popup(onboarding);
            Assert.Equal("How do you train?", SceneBuilder.Text(popup, "_title"));
            Toggle[] options = SceneBuilder.Get<RadioGroupText>(popup, "_radioGroup").GetComponentsInChildren<Toggle>();
            Assert.Equal(new[] { "Alone", "With a coach" }, options.Select(o => o.GetComponentInChildren<TextMeshProUGUI>().text));
            // Choosing the second option before Next is what makes the option callback report
            // index 1.
            options[1].isOn = true;
            SceneBuilder.Get<Button>(popup, "_nextButton").onClick.Invoke();
            Settle();
            SequenceStepPopupUINewFeature news = SceneBuilder.Get<SequenceStepPopupUINewFeature>(onboarding, "_newFeature");
            Assert.True(news.gameObject.activeSelf && !popup.gameObject.activeSelf);
            Assert.Equal("Leaderboards", SceneBuilder.Text(news, "_title"));
            Assert.NotNull(SceneBuilder.Get<Image>(news, "_backgroundImage").sprite);
            Assert.Equal(1f, SceneBuilder.Get<CanvasGroup>(news, "_canvasGroup").alpha);
            SceneBuilder.Get<Button>(news, "_closeButton").onClick.Invoke();
            Settle();
            Assert.Equal("All set", SceneBuilder.Text(popup, "_title"));
            Assert.True(SceneBuilder.Get<Graphic>(onboarding, "_fadeBackground").gameObject.activeSelf);
            StreamVideo video = SceneBuilder.Get<StreamVideo>(popup, "_video");
            Assert.True(video.gameObject.activeSelf && !video.isPaused);
            Assert.Equal(3.0, video.GetDuration());
            // The media address is stored under a local Media/Onboarding path, which the player's
            // url ends with.
            Assert.EndsWith("Media/Onboarding/all-set.mp4", video.GetComponent<VideoPlayer>().url);
            // Previous from the last step lands on the action step, which runs its callback and
            // moves forward again.
            SceneBuilder.Get<Button>(popup, "_previousButton").onClick.Invoke();
            Settle();
            Assert.Contains("action", calls);

            // The first step circle jumps back to step 0, where the option chosen earlier must
            // still be selected.
            onboarding._stepCircles[0].GetComponentInChildren<Button>().onClick.Invoke();
            Settle();
            Assert.Equal("How do you train?", SceneBuilder.Text(popup, "_title"));
            Assert.True(SceneBuilder.Get<RadioGroupText>(popup, "_radioGroup").GetComponentsInChildren<Toggle>()[1].isOn);
            onboarding.ClosePopup();
            Settle();
            Assert.Equal(new[] { "shown", "option 0", "option 1" }, calls.Take(3));
            Assert.Equal("closed", calls.Last());
            // Closing early with ClosePopup, before the last step, leaves the tour out of the seen
            // list.
            Assert.DoesNotContain("onb-steps", Seen(Admin));
            // The action step moves on at once and logs no Open of its own; going back to it opens step 3 again.
            Assert.Equal(new[] { 0, 1, 3, 3 }, Events("user-admin", "onboarding").Take(4).Select(e => JsonUtility.FromJson<AnalyticsEvents.OnboardingEvent>(e).Step));
            AssertNoException();
        }

        [Fact]
        public void J132_ATourEndingOnAnActionStepWithoutACallbackClosesAfterItsLastPopup()
        {
            Sequence tour = Tour("LoadPage", "stats", "popup", "onb-last-action", Step("popup", "One more thing"), Step("action", ""));
            Login(Admin);
            OnboardingManager onboarding = Manager();
            List<string> calls = new List<string>();
            FrameLoop.Run(1);
            // No action callback is given, so the Next press on the only popup step ends the tour
            // instead of waiting on the action step.
            onboarding.StartCoroutine(onboarding.ShowSequence(tour, false, null, seen => calls.Add("closed")));
            Settle();

            SceneBuilder.Get<Button>(Popup(onboarding), "_nextButton").onClick.Invoke();
            Settle();
            Assert.Equal(new[] { "closed" }, calls);
            Assert.Contains("onb-last-action", Seen(Admin));
            AssertNoException();
        }

        [Fact]
        public void J132_AStepWhoseMediaCannotBeDownloadedStillShowsWithoutIt()
        {
            SequenceStep step = Step("popup", "Your users' progress");
            // This address has no file in the store, so the media download fails and the popup has
            // to show without it.
            step.MediaURL = "https://media.example/public/onboarding/missing.png";
            Sequence tour = Tour("LoadPage", "stats", "popup", "onb-missing-media", step);
            Login(Admin);
            OnboardingManager onboarding = Manager();
            FrameLoop.Run(1);
            onboarding.StartCoroutine(onboarding.ShowSequence(tour));

            // The wait is on the popup's fade reaching full opacity, which shows the popup opened
            // after the failed download.
            Assert.True(FrameLoop.RunUntil(() => SceneBuilder.Get<CanvasGroup>(Popup(onboarding), "_canvasGroup").alpha == 1f, 10));
            Assert.Equal("Your users' progress", SceneBuilder.Text(Popup(onboarding), "_title"));
        }

        [Fact]
        public void J132_ATourWithOptionsFromAPageTriggerShowsAndKeepsTheChoiceWithoutACallback()
        {
            SequenceStep choice = Step("popup", "What brings you here?");
            choice.RadioOptions = new[] { new MultiLanguageText("Focus"), new MultiLanguageText("Memory") };
            Tour("LoadPage", "stats", "popup", "onb-purpose", choice);
            Login(Admin);
            OnboardingManager onboarding = Manager();
            StatsLock();
            Settle();

            SequenceStepPopupUI popup = Popup(onboarding);
            Assert.Equal("What brings you here?", SceneBuilder.Text(popup, "_title"));
            Assert.Equal(1f, SceneBuilder.Get<CanvasGroup>(popup, "_canvasGroup").alpha);
            SceneBuilder.Get<RadioGroupText>(popup, "_radioGroup").GetComponentsInChildren<Toggle>()[1].isOn = true;
            SceneBuilder.Get<Button>(popup, "_closeButton").onClick.Invoke();
            Settle();
            Assert.Contains("onb-purpose", Seen(Admin));
            AssertNoException();
        }

        [Fact]
        public void J132_AFailedTourRequestShowsAnErrorAndTheNextTourStillShows()
        {
            Login(Admin);
            OnboardingManager onboarding = Manager();
            string url = DataManager.ConfigData.WebserviceURL;
            // Points the web service somewhere that does not answer, so the tour request fails and
            // raises the error notification.
            DataManager.ConfigData.WebserviceURL = "http://127.0.0.1:1";
            StatsLock();
            Settle();
            Assert.False(onboarding.IsSequenceActive);
            Assert.Contains(NotificationsManager.Notifications, n => n.Message == "Oops, something went wrong. Please try again later.");

            // With the address restored, the same page trigger must show its tour; the failed
            // request must not block the next one.
            DataManager.ConfigData.WebserviceURL = url;
            StatsLock();
            Settle();
            Assert.Equal("Your users' statistics", SceneBuilder.Text(Popup(onboarding), "_title"));
        }

        [Fact]
        public void J132_ATourRequestPendingAtAReLoginDoesNotHoldBackTheNextTour()
        {
            DataManager dataManager = Login(Admin);
            // Only the next tour request is slowed, so it is still pending when the logout and the
            // second login happen.
            Server.SlowNextAnswer["/Account/GetOnboardingSequence"] = TimeSpan.FromSeconds(2.5);
            StatsLock();
            // StartsWith is used here instead of an exact match, so an entry with more text after
            // the endpoint name still counts.
            Assert.True(FrameLoop.RunUntil(() => APIUtils.RunningAPICallsDict.Values.Any(v => v.StartsWith("Account/GetOnboardingSequence")), 10));

            // The login screen the logout opens types the same e-mail and password again at once.
            new GameObject("LogoutHelper").AddComponent<LogoutHelper>().Logout();
            Assert.True(FrameLoop.RunUntil(() => dataManager.LoginCount == 2, 10));
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "OrganizationDashBoardScene", 10));
            // Lets the slow request from before the logout finish before the new manager is built,
            // so that old answer cannot hold back the new tour.
            RunUntilIdle();

            OnboardingManager onboarding = Manager();
            StatsLock();
            Settle();
            Assert.Equal("Your users' statistics", SceneBuilder.Text(Popup(onboarding), "_title"));
            AssertNoException();
        }

        // ---- J133: the debug panel ----

        [Fact]
        public void J133_TheDebugPanelReplaysASeenTourByHandAndClearsTheUsersProgress()
        {
            lock (Server.Store.Lock)
            {
                // Marks the stats tour as seen before login, so only the debug button can show it
                // in this test.
                Server.Store.FindUserByEmail(Admin).SeenSequences.Add("onb-stats-admin");
            }
            Login(Admin);
            OnboardingManager onboarding = Manager();
            DebugTrigger panel = SceneBuilder.Screen<DebugTrigger>();
            panel.SetActive(true);
            // The button is placed in the panel's container and fires LoadPage with name "stats",
            // the same trigger the stats page uses.
            DebugTriggerButton button = DebugButton(panel, SequenceTrigger.LoadPage, ("name", "stats"));
            FrameLoop.Run(1);

            button.GetComponent<Button>().onClick.Invoke();
            Settle();
            // Triggering a tour from the panel closes the panel and shows the button's status
            // text.
            Assert.False(panel.IsActive);
            Assert.True(SceneBuilder.Get<GameObject>(button, "_statusText").activeSelf);
            Assert.Equal("Your users' statistics", SceneBuilder.Text(Popup(onboarding), "_title"));
            onboarding.ClosePopup();

            Button clear = SceneBuilder.Get<Button>(panel, "_clearUserProgress");
            GameObject status = SceneBuilder.Get<GameObject>(panel, "_clearUserProgressStatus");
            Assert.False(status.activeSelf);
            clear.onClick.Invoke();
            Settle();
            Assert.True(status.activeSelf);
            // Clearing the user's progress empties the admin's seen list on the server.
            Assert.Empty(Seen(Admin));
            SceneBuilder.Get<Button>(panel, "_closeWindow").onClick.Invoke();
            Assert.False(panel.IsActive);
        }

        [Fact]
        public void J133_TheLeaderboardTourSavesTheOrganisationsChoiceFromEitherButton()
        {
            SequenceStep ask = Step("popup", "Join the leaderboard?");
            ask.SecondaryButton = new MultiLanguageText("Not now");
            // The first step keeps the seed step's "Got it" primary button and adds a secondary
            // button labelled "Not now".
            Tour("UnlockFeature", "leaderboard admin", "popup", "leaderboard_admin", ask, Step("popup", "Done"));
            Login(Admin);
            OnboardingManager onboarding = Manager();
            DebugTrigger panel = SceneBuilder.Screen<DebugTrigger>();
            DebugTriggerButton button = DebugButton(panel, SequenceTrigger.UnlockFeature, ("name", "leaderboard admin"));
            FrameLoop.Run(1);

            button.GetComponent<Button>().onClick.Invoke();
            Settle();
            SequenceStepPopupUI popup = Popup(onboarding);
            Assert.Equal("Got it", SceneBuilder.Get<TMP_Text>(popup, "_primaryButtonText").text);
            SceneBuilder.Get<Button>(popup, "_primaryButton").onClick.Invoke();
            Settle();
            // The primary button opts the organisation in to the leaderboard in the store, and the
            // tour then moves on to "Done".
            Assert.True(Server.Store.Orgs.Single(o => o.Instance == "org-1").IsOptInLeaderboard);
            Assert.Equal("Done", SceneBuilder.Text(popup, "_title"));
            onboarding.ClosePopup();

            // The same tour is replayed from the debug button to try the secondary button.
            button.GetComponent<Button>().onClick.Invoke();
            Settle();
            Assert.Equal("Not now", SceneBuilder.Get<TMP_Text>(popup, "_secondaryButtonText").text);
            SceneBuilder.Get<Button>(popup, "_secondaryButton").onClick.Invoke();
            Settle();
            // The secondary button sets the opt-in back to false and also moves on to "Done".
            Assert.False(Server.Store.Orgs.Single(o => o.Instance == "org-1").IsOptInLeaderboard);
            Assert.Equal("Done", SceneBuilder.Text(popup, "_title"));
            Assert.DoesNotContain("leaderboard_admin", Seen(Admin));
        }

        // ---- J134: the streamed video of the tour popups ----

        [Fact]
        public void J134_AVideoPlaysWithItsControlsSeeksFromTheBarPausesAndFadesOutAtItsEnd()
        {
            Login(EndUser);
            string path = Path.Combine(PersistentDataPath, "intro.mp4");
            // Mp4(2, 60) gives a 2 s header with 60 frames; stts stores 1000 * 2 / 60 = 33 per
            // frame in integer division.
            File.WriteAllBytes(path, Mp4(2, 60));
            StreamVideo video = Video();
            bool played = false;
            DataManager.RunCoroutine(video.PlayVideo(VideoSource.Url, path, fadeInDuration: 0.5f, fadeOutDuration: 0.5f, callback: () => played = true));
            Assert.True(FrameLoop.RunUntil(() => played, 10));

            Assert.True(video.Controls.activeSelf && video.PauseBtnImage.activeSelf && !video.PlayBtnImage.activeSelf && !video.LoadingIcon.activeSelf);
            Assert.Equal(2.0, video.GetDuration());
            FrameLoop.Run(36);
            Assert.Equal(1f, video.RawImage.color.a);
            // The expected times are checked with a range, not an exact value.
            Assert.InRange(video.GetTimestamp(), 0.55, 0.65);
            Assert.InRange(video.ProgressBar.fillAmount, 0.25f, 0.35f);

            // Pressing at x 25 on the 100-wide bar is expected to seek to about three quarters of
            // the video, 1.5 s of 2 s.
            video.VideoSliderControls.OnPointerDown(new PointerEventData(null) { position = new Vector2(25f, 0f) });
            FrameLoop.Run(1);
            Assert.InRange(video.GetTimestamp(), 1.5, 1.55);
            Assert.InRange(video.ProgressBar.fillAmount, 0.75f, 0.8f);

            video.ToggleVideoPause();
            double at = video.GetTimestamp();
            FrameLoop.Run(30);
            // While paused, the timestamp must not move at all across 30 frames.
            Assert.Equal(at, video.GetTimestamp());
            Assert.True(video.PlayBtnImage.activeSelf && !video.PauseBtnImage.activeSelf);
            video.ToggleVideoPause();
            FrameLoop.Run(60);
            // After resuming, playback runs to the 2 s end, pauses there, and the 0.5 s fade-out
            // leaves the image fully transparent.
            Assert.Equal(2.0, video.GetTimestamp());
            Assert.True(video.isPaused && video.PlayBtnImage.activeSelf);
            Assert.Equal(0f, video.RawImage.color.a);
        }

        [Fact]
        public void J134_ALoopingVideoRestartsAtItsEndAndAMissingFileNeverStarts()
        {
            Login(EndUser);
            string path = Path.Combine(PersistentDataPath, "loop.mp4");
            File.WriteAllBytes(path, Mp4(1, 30));
            StreamVideo video = Video();
            bool played = false;
            DataManager.RunCoroutine(video.PlayVideo(VideoSource.Url, path, true, true, callback: () => played = true));
            Assert.True(FrameLoop.RunUntil(() => played, 10));
            FrameLoop.Run(90);
            Assert.False(video.isPaused);
            // A 1 s video found at about 0.5 s, and still playing after 90 frames, shows it
            // restarted at its end.
            Assert.InRange(video.GetTimestamp(), 0.45, 0.55);

            played = false;
            DataManager.RunCoroutine(video.PlayVideo(VideoSource.Url, Path.Combine(PersistentDataPath, "missing.mp4"), enableControls: true, callback: () => played = true));
            // For a file that does not exist, the callback never fires and the loading icon stays
            // up, even after 400 frames.
            FrameLoop.Run(400);
            Assert.False(played);
            Assert.True(video.LoadingIcon.activeSelf && video.isPaused);
        }

        // ---- J135: analytics events ----

        [Fact]
        public void J135_AnalyticsEventsReachTheServerWithTheirTypeAndData()
        {
            Login(EndUser);
            AnalyticsManager.LogEvent("click_upgrade");
            AnalyticsManager.LogDevice();
            AnalyticsManager.LogOnboarding(new AnalyticsEvents.OnboardingEvent { Trigger = "onb-welcome-enduser", Action = "Open", Step = 0 });
            // The test waits only for the onboarding event, the last one logged; Settle then gives
            // the other two events time to reach the store.
            Assert.True(FrameLoop.RunUntil(() => Events("user-end", "onboarding").Length == 1, 10));
            Settle();

            // An event logged without data reaches the server with an empty JSON object as its
            // data.
            Assert.Equal(new[] { "{}" }, Events("user-end", "click_upgrade"));
            AnalyticsEvents.DeviceInfo device = JsonUtility.FromJson<AnalyticsEvents.DeviceInfo>(Events("user-end", "device_info").Single());
            Assert.Equal(Environment.ProcessorCount, device.processorCount);
            Assert.Equal(Screen.width, device.screenWidth);
            Assert.False(string.IsNullOrEmpty(device.operatingSystem));
            Assert.Equal("{\"Trigger\":\"onb-welcome-enduser\",\"Action\":\"Open\",\"Step\":0}", Events("user-end", "onboarding").Single());
        }

        [Fact]
        public void J135_AnEventWithoutATypeIsRefusedQuietly()
        {
            Login(EndUser);
            AnalyticsManager.LogEvent("");
            AnalyticsManager.LogEvent("click_upgrade");
            Assert.True(FrameLoop.RunUntil(() => Events("user-end", "click_upgrade").Length == 1, 10));
            FrameLoop.Run(10);
            lock (Server.Store.Lock)
            {
                // This counts every user's events in the store, so it also shows that the login
                // itself logged none and that the untyped event never arrived.
                Assert.Single(Server.Store.LoggedEvents);
            }
            // The refusal raises no notification for the user.
            Assert.Empty(NotificationsManager.Notifications);
        }

        // ---- helpers ----

        /// <summary>
        /// The dashboard's onboarding manager with its popup, new-feature popup and highlight, as
        /// the scene holds them, and the scene's main camera.
        /// </summary>
        private static OnboardingManager Manager()
        {
            // Adds a camera tagged MainCamera to the scene before the manager is created.
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            return SceneBuilder.Screen<OnboardingManager>(o =>
            {
                // The step circle prefab is built under the manager itself; each step circle is
                // made from it.
                SceneBuilder.Set(o, "_stepCirclePrefab", SceneBuilder.Prefab<StepCircle>(o.transform));
                SceneBuilder.Get<Transform>(o, "_stepCircleContainer").gameObject.AddComponent<CanvasGroup>();
                SequenceStepPopupUI popup = SceneBuilder.Get<SequenceStepPopupUI>(o, "_popup");
                // The options are the group's own children, which each step clears.
                RadioGroupText radio = SceneBuilder.Screen<RadioGroupText>(r =>
                {
                    SceneBuilder.Set(r, "_radioGroupOptionPrefab", SceneBuilder.Prefab<RadioGroupTextOption>(popup.transform));
                    SceneBuilder.Set(r, "_optionContainer", r.transform);
                }, popup.transform);
                SceneBuilder.Set(popup, "_radioGroup", radio);
                StreamVideo video = SceneBuilder.Get<StreamVideo>(popup, "_video");
                // The popup's video player gets slider controls created under it.
                video.VideoSliderControls = SceneBuilder.Screen<VideoSliderControls>(null, video.transform);
                Button secondary = SceneBuilder.Get<Button>(popup, "_secondaryButton");
                secondary.gameObject.AddComponent<HoverStyling>().GraphicsToTransition = new[] { new HoverStyling.GraphicStyling { Graphic = secondary.gameObject.AddComponent<Image>() } };
                SequenceStepHighlight highlight = SceneBuilder.Get<SequenceStepHighlight>(o, "_highlight");
                // The highlight gets one next button, which is the one the highlight tests press
                // at index 0.
                SceneBuilder.Set(highlight, "_nextButtons", new[] { SceneBuilder.Screen<Button>(null, highlight.transform) });
            });
        }

        /// <summary>
        /// Until the requests are answered and a popup without media has shown (after its media
        /// wait of 2 s).
        /// </summary>
        private static void Settle()
        {
            // Runs until no requests are pending, then 150 more frames to cover the popup's media
            // wait.
            RunUntilIdle();
            FrameLoop.Run(150);
        }

        private static SequenceStepPopupUI Popup(OnboardingManager onboarding)
        {
            return SceneBuilder.Get<SequenceStepPopupUI>(onboarding, "_popup");
        }

        private static OnboardingHighlightTarget Target(string id)
        {
            return SceneBuilder.Screen<OnboardingHighlightTarget>(t => t.Id = id);
        }

        /// <summary>
        /// The stats page's lock over real data, which asks for the page's tour when it starts.
        /// </summary>
        private static StatsGraphLock StatsLock()
        {
            // The dashboard's object is kept inactive, so adding the component does not start it;
            // the lock only needs the reference.
            GameObject holder = new GameObject("OrganizationDashboard");
            holder.SetActive(false);
            PopulateOrganizationDashboard dashboard = holder.AddComponent<PopulateOrganizationDashboard>();
            // Turning off the fake stats data makes the lock work with real data, which is what
            // asks for the page's tour.
            dashboard.UseFakeStatsData = false;
            return SceneBuilder.Screen<StatsGraphLock>(l => l.OrgDashboard = dashboard);
        }

        private static DebugTriggerButton DebugButton(DebugTrigger panel, SequenceTrigger trigger, params (string Key, string Value)[] parameters)
        {
            return SceneBuilder.Screen<DebugTriggerButton>(b =>
            {
                SceneBuilder.Set(b, "_trigger", trigger);
                // Each key and value pair becomes one TriggerParams entry of the button's trigger.
                SceneBuilder.Set(b, "_triggerParams", parameters.Select(p => new TriggerParams { Key = p.Key, Value = p.Value }).ToArray());
            }, SceneBuilder.Get<GameObject>(panel, "_container").transform);
        }

        private static StreamVideo Video()
        {
            return SceneBuilder.Screen<StreamVideo>(v =>
            {
                // Adds an AspectRatioFitter to the video's image; the bar width of 100 set below
                // is what the seek position in the J134 test is measured against.
                v.RawImage.gameObject.AddComponent<AspectRatioFitter>();
                v.ProgressBar.rectTransform.sizeDelta = new Vector2(100f, 10f);
            });
        }


        /// <summary>
        /// A tour the server offers the admins for trigger and name, in place of the seed's ones
        /// for the same trigger and name.
        /// </summary>
        private Sequence Tour(string trigger, string name, string type, string instance, params SequenceStep[] steps)
        {
            lock (Server.Store.Lock)
            {
                // Removes only entries with the same trigger and name that this test did not add.
                // If none exist, nothing is removed and the new tour is simply added.
                Server.Store.OnboardingSequences.RemoveAll(e => e.Trigger == trigger && e.Name == name && !_tours.Contains(e));
                Sequence sequence = new Sequence { Instance = instance, Type = type, Steps = steps };
                // Every tour added here has the audience "admin", so only the admin gets it.
                _tours.Add(new OnboardingSequenceEntry { Trigger = trigger, Name = name, Audience = "admin", Sequence = sequence });
                Server.Store.OnboardingSequences.Add(_tours.Last());
                return sequence;
            }
        }

        /// <summary>
        /// A step like the seed's (small, centred, "Got it"), with arrows.
        /// </summary>
        private SequenceStep Step(string type, string title, string highlightId = "")
        {
            // The JSON round trip copies the first step of the first entry named "stats", so the
            // changes below do not touch that entry. First throws if no entry with that name is
            // left.
            SequenceStep step = JsonUtility.FromJson<SequenceStep>(JsonUtility.ToJson(Server.Store.OnboardingSequences.First(e => e.Name == "stats").Sequence.Steps[0]));
            step.Type = type;
            step.Title = new MultiLanguageText(title);
            step.HighlightId = highlightId;
            // The arrows are turned on for every step made here, whatever the copied step had.
            step.IsDisableArrows = false;
            return step;
        }

        /// <summary>
        /// A file of the media storage's public part; its address as the tours give it.
        /// </summary>
        private string PublicFile(string path, string contentType, byte[] bytes)
        {
            lock (Server.Store.Lock)
            {
                // The store keeps the file under "public/" plus the path, with its bytes as
                // Base64.
                Server.Store.Files.Add(new StoredFile { Path = "public/" + path, ContentType = contentType, Base64 = Convert.ToBase64String(bytes) });
            }
            // Returns the media address built from the same path, which is the form the tours'
            // MediaURL and BackgroundURL use.
            return "https://media.example/public/" + path;
        }

        private string[] Seen(string email)
        {
            lock (Server.Store.Lock)
            {
                // Returns a copy taken under the lock, so the caller can check it after the lock
                // is released.
                return Server.Store.FindUserByEmail(email).SeenSequences.ToArray();
            }
        }

        private string[] Events(string userId, string type)
        {
            lock (Server.Store.Lock)
            {
                // Returns the data strings of the matching events in store order. A user or type
                // with no events gives an empty array.
                return Server.Store.LoggedEvents.Where(e => e.UserId == userId && e.Type == type).Select(e => e.Data).ToArray();
            }
        }


        private void AssertNoException()
        {
            string[] classes = { "Onboarding", "EventSequence", "StreamVideo", "VideoSlider", "Analytics", "DebugTrigger", "StatsGraphLock", "RadioGroup", "StepCircle" };
            // Fails only on logged exceptions whose text contains one of these names; other
            // exceptions are ignored.
            Assert.Empty(LoggedExceptions().Where(e => classes.Any(e.Contains)));
        }

        /// <summary>
        /// The header of an MP4 of that many seconds and video frames: ftyp, then moov with mvhd
        /// and one video track whose stts counts the frames.
        /// </summary>
        private static byte[] Mp4(int seconds, int frames)
        {
            byte[] Box(string type, params byte[][] body)
            {
                byte[] content = body.SelectMany(b => b).ToArray();
                // Each box starts with its total size, which is the content plus the 8 bytes of
                // size and type. Box("ftyp", "isom") gives 4 + 8 = 12.
                return Int(content.Length + 8).Concat(System.Text.Encoding.ASCII.GetBytes(type)).Concat(content).ToArray();
            }
            // Writes the value as four big-endian bytes, so 12 becomes 00 00 00 0C.
            byte[] Int(int value) => new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
            byte[] mvhd = Box("mvhd", new byte[12], Int(1000), Int(seconds * 1000), new byte[80]);
            byte[] hdlr = Box("hdlr", new byte[8], System.Text.Encoding.ASCII.GetBytes("vide"), new byte[13]);
            // The stts box has one entry: frames samples, each lasting 1000 * seconds / frames.
            // For Mp4(3, 90) that is 90 samples of 33.
            byte[] stts = Box("stts", new byte[4], Int(1), Int(frames), Int(1000 * seconds / frames));
            byte[] trak = Box("trak", Box("mdia", hdlr, Box("minf", Box("stbl", stts))));
            return Box("ftyp", System.Text.Encoding.ASCII.GetBytes("isom")).Concat(Box("moov", mvhd, trak)).ToArray();
        }
    }
}
