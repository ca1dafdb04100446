/*
 * Drives the trainee's session statistics and the organisation's statistics widgets through their
 * UI and checks what they show, store and save. Each test seeds past sessions, trials,
 * questionnaire answers or trainer comments into Server.Store under its lock, then logs a role in
 * and builds the screen with SceneBuilder. It then acts by invoking buttons, toggles, pointer
 * handlers and chart events. The scene builders at the end add the named children, templates,
 * chart categories, sprites and materials the components look up, and Replace and LinkAll point
 * component fields at the shared parts. After each action the test lets pending work run with
 * RunUntilIdle or FrameLoop, then asserts on displayed text, chart points, stored server state, or
 * PDF files written under the test's home folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ChartAndGraph;
using SyleRioServer;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xunit;

namespace SyleRio.Tests
{
    /// <summary>
    /// Issue 11, second half: individual session stats and their calendar, the questionnaire PDF,
    /// trainer comments, achievements, the leaderboard, the weekly goal, the progress report, and
    /// the organisation's statistics graphs with their filters and reports (J101–J113).
    /// </summary>
    public class StatsTests : AppTest
    {
        /// <summary>
        /// Logins of the three roles the tests sign in as: the trainee whose own stats, comments,
        /// goal and leaderboard rank are shown, the trainer who comments and also ranks on the
        /// leaderboard, and the organisation admin who views the organisation widgets.
        /// </summary>
        private const string EndUser = "user@example.com";
        private const string Trainer = "trainer@example.com";
        private const string Admin = "admin@example.com";
        /// <summary>
        /// Home folder of this test instance; expected report paths are built as its Downloads
        /// subfolder, and one test deletes that subfolder to reach the fallback location.
        /// </summary>
        private readonly string _home;

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets a home folder of its own
        /// and reports from one test cannot collide with another's.
        /// </summary>
        public StatsTests()
        {
            // Reports are saved to ~/Downloads.
            _home = HomeOfItsOwn();
        }

        // ---- J101: one session's statistics ----

        [Fact]
        public void J101_IndividualStatsShowTheSessionsScoresRadarTrialsResponseTimesAchievementsAndAnswers()
        {
            // The older session, 3 days ago, is session 1, so the one run a day ago is session 2,
            // which is opened below.
            PastSession(EndUser, 1.10f, 3, Trial(true, 4, 1.0, 0.8f), Trial(true, 4, 1.1, 0.9f));
            // Four trials: two successes, a near miss with 3 of 4 targets right and a miss with 1.
            // Response times 0.6 + 1.4 + 2.2 + 0.8 = 5.0 over 4 trials give the 1.25 s average.
            // The fastest success speed is 1.2, and the lowest failed speed is 0.8 (failures at
            // 1.0 and 0.8).
            string id = PastSession(EndUser, 1.25f, 1, Trial(true, 4, 1.2, 0.6f), Trial(false, 3, 1.0, 1.4f), Trial(false, 1, 0.8, 2.2f), Trial(true, 4, 1.2, 0.8f));
            // Wellbeing answers for that session: the sleep option "7" is shown as a number and
            // the mood option "1" as its text, as the block assertions below expect.
            Answers(EndUser, id, "{\"q-sleep\":\"7\",\"q-mood\":\"1\"}");
            Login(EndUser);
            IndividualStats stats = IndividualStatsScreen();

            // Session numbers count from 1 in date order, so 2 asks for the newer session.
            stats.GetSessionStats(2);
            RunUntilIdle();

            // Once the request is answered the loader is hidden; the info lines reflect the
            // session's exercise, its 4 targets and its 8-second trial duration.
            Assert.False(Get<GameObject>(stats, "_loader").activeSelf);
            Assert.Equal("Core", SceneBuilder.Text(stats, "_infoName"));
            Assert.Equal("4 targets", SceneBuilder.Text(stats, "_infoTargets"));
            Assert.Equal("8 seconds", SceneBuilder.Text(stats, "_infoDuration"));
            Assert.Equal("Score: <b>1.25</b>", SceneBuilder.Text(stats, "_altStatsScore"));
            Assert.Equal("1.20", SceneBuilder.Text(stats, "_altStatsFastestSuccess"));
            Assert.Equal("0.80", SceneBuilder.Text(stats, "_altStatsLowestFailure"));
            // The three meters count successes, near misses and misses: 2, 1 and 1 for the four
            // trials above.
            Assert.Equal(new[] { 2, 1, 1 }, Get<TrialSuccessMeter[]>(stats, "_trialSuccessMeters").Select(m => int.Parse(Get<TMP_Text>(m, "_value").text)));
            Assert.Equal(new[] { 0.6f, 1.4f, 2.2f, 0.8f }, Points(Get<PopulateGraphResponseTime>(stats, "_graphExerciseResponseTime"), "ResponseTime0"));
            Assert.Equal("Average 1.25s", SceneBuilder.Text(stats, "_exerciseAverageResponseText"));

            // Turning on the near-miss filter keeps only the 3-of-4 trial, so the average becomes
            // its own 1.4 s and the filtered category holds that single point.
            Get<Toggle>(stats, "_nearMissesToggle").isOn = true;
            Assert.Equal("Average 1.40s", SceneBuilder.Text(stats, "_exerciseAverageResponseText"));
            Assert.Equal(new[] { 1.4f }, Points(Get<PopulateGraphResponseTime>(stats, "_graphExerciseResponseTime"), "ResponseTimeFiltered"));

            // The first tile is filled with this session's achievement while the third tile's
            // title stays hidden.
            AchievementBox[] boxes = Get<AchievementBox[]>(stats, "_achievementBoxes");
            Assert.Equal("Personal Best", SceneBuilder.Text(boxes[0], "_title"));
            Assert.False(Get<TMP_Text>(boxes[2], "_title").gameObject.activeSelf);
            // Block 0 holds the sleep answer as a number and block 1 the mood answer as text; with
            // answers present the PDF download is offered.
            Transform blocks = Get<Transform>(stats, "_questionnaireBlockContainer");
            Assert.Equal("7", SceneBuilder.Text(blocks.GetChild(0).GetComponent<IndividualStatsQuestionnaireBlock>(), "_answerNumber"));
            Assert.Equal("Tired", SceneBuilder.Text(blocks.GetChild(1).GetComponent<IndividualStatsQuestionnaireBlock>(), "_answerText"));
            Assert.True(Get<GameObject>(stats, "_questionnaireDownload").activeSelf);
            AssertNoException();
        }

        [Fact]
        public void J101_ADualTaskSessionShowsItsResponseTimesAndSuccessRate()
        {
            // One session a day ago with the +React dual task. PastSession gives each trial react
            // times of 0.4 s and 0.6 s, so every trial's dual-task average is 0.5 s. Its react
            // success flags follow the trials, 3 of 4, hence 75%.
            PastSession(EndUser, 1.2f, DateTime.UtcNow.AddDays(-1), "+React", Trial(true, 4, 1.2, 0.6f), Trial(false, 2, 1.0, 1.0f), Trial(true, 4, 1.1, 0.7f), Trial(true, 4, 1.1, 0.9f));
            Login(EndUser);
            IndividualStats stats = IndividualStatsScreen();

            // A click on the session's point of the progression graph.
            stats.SwitchPageAndLoadStats(new GraphChartBase.GraphEventArgs(0, Vector3.zero, new DoubleVector2(1, 1.2), 10, "Baseline1"));
            RunUntilIdle();

            // The event's data point (1, 1.2) is session 1 with its 1.2 score, the only session,
            // so its stats load with the dual-task section switched on.
            Assert.True(Get<GameObject>(stats, "_dualTaskSection").activeSelf);
            Assert.Equal("+React", SceneBuilder.Text(stats, "_infoDualTask"));
            Assert.Equal("75% success", SceneBuilder.Text(stats, "_dualTaskSuccessRateText"));
            Assert.Equal("Average 0.50s", SceneBuilder.Text(stats, "_dualTaskAverageResponseText"));
            Assert.Equal(new[] { 0.5f }, Points(Get<PopulateGraphResponseTime>(stats, "_graphDualTaskResponseTime"), "ResponseTime0"));
            Assert.Equal(new[] { 0.5f, 0.5f }, Points(Get<PopulateGraphResponseTime>(stats, "_graphDualTaskResponseTime"), "ResponseTime1"));
            AssertNoException();
        }

        [Fact]
        public void J101_OnlyTheNewestOfTwoQuickRequestsIsShown()
        {
            // Two sessions: the newer one, a day ago with score 1.3, is session 2.
            PastSession(EndUser, 1.1f, 2, Trial(true, 4, 1.0, 0.8f));
            PastSession(EndUser, 1.3f, 1, Trial(true, 4, 1.3, 0.7f));
            Login(EndUser);
            IndividualStats stats = IndividualStatsScreen();

            // Both requests are sent before either is answered. Only the later one's score may
            // show, and the loader must end hidden, so the earlier response must neither overwrite
            // the page nor leave the loader on.
            stats.GetSessionStats(1);
            stats.GetSessionStats(2);
            RunUntilIdle();

            Assert.Equal("1.30", SceneBuilder.Text(stats, "_statsScore"));
            Assert.False(Get<GameObject>(stats, "_loader").activeSelf);
        }

        [Fact]
        public void J101_TheCalendarSelectsADaysOnlySessionOrListsSeveralToChooseFrom()
        {
            // Sessions go into last month so the calendar has to step back one month; days 10 and
            // 12 exist in every month.
            DateTime month = DateTime.Now.AddMonths(-1);
            // Sessions are numbered in date order: the 10th is session 1, the 12th at 09:00
            // session 2 and the 12th at 18:00 session 3.
            PastSession(EndUser, 1.1f, new DateTime(month.Year, month.Month, 10, 9, 0, 0), "", Trial(true, 4, 1.0, 0.8f));
            PastSession(EndUser, 1.2f, new DateTime(month.Year, month.Month, 12, 9, 0, 0), "", Trial(true, 4, 1.0, 0.8f));
            PastSession(EndUser, 1.3f, new DateTime(month.Year, month.Month, 12, 18, 0, 0), "", Trial(true, 4, 1.0, 0.8f));
            Login(EndUser);
            IndividualStatsCalendar calendar = CalendarScreen();
            // One frame runs first so the calendar has started before ChangeMonth steps back.
            FrameLoop.Run(1);
            calendar.Calendar.ChangeMonth(-1);
            // Matching the month as well as the day keeps a cell with the same day number from
            // another month out; Single fails the test if none or several cells match.
            IndividualStatsCalendarItem Day(int day) => (IndividualStatsCalendarItem)calendar.Calendar.ItemList.Single(i => i.Date.Month == month.Month && i.Date.Day == day);
            GameObject chooser = Get<GameObject>(calendar, "_selectSessionTooltip");

            // A day with one session picks it straight away: its number goes into the input and
            // the day gets the tick.
            Day(10).OnPointerClick();
            Assert.Equal("1", Get<TMP_InputField>(calendar, "_input").text);
            Assert.True(Get<Image>(Day(10), "_checkmark").gameObject.activeSelf);

            // A day with two sessions opens the chooser listing both instead of picking one.
            Day(12).OnPointerClick();
            Assert.True(chooser.activeSelf);
            Assert.Equal(new[] { "S-2", "S-3" }, Rows(chooser.transform));
            // Chooser rows are named Item- followed by the session number, so Item-3 is the
            // evening session.
            calendar.ClickSelectSession(chooser.transform.Find("Item-3").GetComponent<Button>());

            // Picking from the chooser fills the input, closes the chooser and moves the tick from
            // the 10th to the 12th.
            Assert.Equal("3", Get<TMP_InputField>(calendar, "_input").text);
            Assert.False(chooser.activeSelf);
            Assert.True(Get<Image>(Day(12), "_checkmark").gameObject.activeSelf);
            Assert.False(Get<Image>(Day(10), "_checkmark").gameObject.activeSelf);
            AssertNoException();
        }

        // ---- J102: the questionnaire PDF ----

        [Fact]
        public void J102_TheSessionsQuestionnaireAnswersAreSavedAsAPdfInDownloadsAndOpened()
        {
            // Session 1, run a day ago, with the answered questionnaire already loaded on the
            // page.
            IndividualStats stats = AnsweredSessionStats();

            stats.DownloadQuestionnairePDF();
            RunUntilIdle();

            // The file name carries the session's run date, one day before now in UTC, as
            // month-day-year, after the session number.
            string date = DateTime.UtcNow.AddDays(-1).ToString("MM-dd-yyyy");
            string file = Path.Combine(_home, "Downloads", "VELVOLIO-Questionnaire-Session-1-" + date + ".pdf");
            // The saved file is the last entry of Application.OpenedURLs, the list of what was
            // opened.
            Assert.Equal(file, Application.OpenedURLs.Last());
            // The PDF is read as plain text and searched for the report kind and the request's
            // data fields, such as the user's name and both answers.
            string pdf = File.ReadAllText(file);
            Assert.StartsWith("%PDF", pdf);
            Assert.Contains("VELVOLIO report: Questionnaires", pdf);
            Assert.Contains("data.header.name: Eve User", pdf);
            Assert.Contains("data.questions[0].answers[0].selectedOption: 7", pdf);
            Assert.Contains("data.questions[1].answer: Tired", pdf);
            Assert.Equal("The questionnaire PDF has been saved to your Downloads folder.", NotificationsManager.Notifications.Last().Message);

            // A second download for the same session must not overwrite the first file: its name
            // gets a -1 suffix before the extension.
            stats.DownloadQuestionnairePDF();
            RunUntilIdle();
            Assert.Equal(file.Replace(".pdf", "-1.pdf"), Application.OpenedURLs.Last());
            AssertNoException();
        }

        [Fact]
        public void J102_WhenTheReportServiceCannotBeReachedTheButtonComesBack()
        {
            IndividualStats stats = AnsweredSessionStats();
            // An empty outside-hosts URL leaves the report service out of reach, so the PDF
            // request fails.
            UnityWebRequest.OutsideHostsURL = "";
            Button button = Get<Button>(stats, "_downloadPdfButton");
            // The button and loader are put into their busy state by hand, as a download in
            // progress leaves them, to check that the failure restores both.
            button.interactable = false;
            Get<GameObject>(stats, "_downloadPdfLoader").SetActive(true);

            stats.DownloadQuestionnairePDF();
            RunUntilIdle();

            // After the failure nothing is opened and the last notification is an error.
            Assert.True(button.interactable);
            Assert.False(Get<GameObject>(stats, "_downloadPdfLoader").activeSelf);
            Assert.Empty(Application.OpenedURLs);
            Assert.Equal(NotificationType.ERROR, NotificationsManager.Notifications.Last().Type);
        }

        /// <summary>
        /// The end user's individual stats showing a session answered with the wellbeing
        /// questionnaire (7 hours of sleep, tired).
        /// </summary>
        private IndividualStats AnsweredSessionStats()
        {
            // The returned id ties the questionnaire answers to this session before the page is
            // opened on session 1.
            string id = PastSession(EndUser, 1.25f, 1, Trial(true, 4, 1.2, 0.6f), Trial(false, 3, 1.0, 1.4f));
            Answers(EndUser, id, "{\"q-sleep\":\"7\",\"q-mood\":\"1\"}");
            Login(EndUser);
            IndividualStats stats = IndividualStatsScreen();
            stats.GetSessionStats(1);
            RunUntilIdle();
            return stats;
        }

        // ---- J103: the trainer's comment on a session ----

        [Fact]
        public void J103_TheTrainerAddsHidesAndDeletesACommentOnATraineesSession()
        {
            string id = PastSession(EndUser, 1.2f, 1, Trial(true, 4, 1.2, 0.6f));
            // The trainer opens the trainee's dashboard on its stats page; the scene switch and
            // its API calls must finish within the bound of 20 given to RunUntil.
            DataManager data = Login(Trainer);
            data.LoadOtherUserEnduserDashboard("user-end", OrgDashboardPage.Stats);
            Assert.True(FrameLoop.RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "EndUserDashBoardScene" && APIUtils.RunningAPICalls == 0, 20));
            IndividualStats stats = IndividualStatsScreen();
            stats.GetSessionStats(1);
            RunUntilIdle();
            // Before any comment exists the label invites one and the arrow is off.
            PopupEditTrainerComment popup = Get<PopupEditTrainerComment>(stats, "_trainerCommentPopup");
            Assert.Equal("Leave a comment", SceneBuilder.Text(stats, "_trainerCommentLabel"));
            Assert.False(Get<GameObject>(stats, "_trainerCommentArrow").activeSelf);

            // Saving as visible to the user stores the comment as unread for the trainee; the
            // popup closes, the label switches to editing and a saved notice is shown.
            WriteComment(stats, "Great focus today.", "_visibleToUserButton");
            Assert.Equal(("Great focus today.", "unread"), StoredComment(id));
            Assert.Equal("Modify your comment", SceneBuilder.Text(stats, "_trainerCommentLabel"));
            Assert.Equal("Comment has been saved.", NotificationsManager.Notifications.Last().Message);
            Assert.False(popup.gameObject.activeSelf);

            // Saving the same text as hidden changes only the stored state, and the icon sprite
            // follows it.
            WriteComment(stats, "Great focus today.", "_hiddenToUserButton");
            Assert.Equal(("Great focus today.", "hidden"), StoredComment(id));
            Assert.Equal("hidden", Get<Image>(stats, "_trainerCommentIcon").sprite.name);

            // Whitespace-only text with no visibility pick deletes the comment: text and state are
            // both stored empty and the label invites a new comment.
            WriteComment(stats, "  ", null);
            Assert.Equal(("", ""), StoredComment(id));
            Assert.Equal("Leave a comment", SceneBuilder.Text(stats, "_trainerCommentLabel"));
            Assert.Equal("Comment has been deleted.", NotificationsManager.Notifications.Last().Message);
            AssertNoException();
        }

        [Fact]
        public void J103_TheTraineeReadsTheCommentAndOpeningItMarksItRead()
        {
            string id = PastSession(EndUser, 1.2f, 1, Trial(true, 4, 1.2, 0.6f));
            // Left as shown to the user, which LeaveComment stores as unread.
            LeaveComment(id, "Keep your eyes on the centre.", true);
            Login(EndUser);
            IndividualStats stats = IndividualStatsScreen();
            stats.GetSessionStats(1);
            RunUntilIdle();

            Assert.Equal("Trainer Comment", SceneBuilder.Text(stats, "_trainerCommentLabel"));
            Assert.Equal("Keep your eyes on the centre.", SceneBuilder.Text(stats, "_trainerCommentPanelText"));
            Assert.Equal("unread", Get<Image>(stats, "_trainerCommentIcon").sprite.name);

            // Opening the comment panel marks the comment read on the server as well as in the
            // icon.
            Get<Button>(stats, "_trainerCommentButton").onClick.Invoke();
            RunUntilIdle();
            Assert.True(Get<GameObject>(Get<TogglePanel>(stats, "_trainerCommentTogglePanel"), "_panel").activeSelf);
            Assert.Equal("read", Get<Image>(stats, "_trainerCommentIcon").sprite.name);
            Assert.Equal(("Keep your eyes on the centre.", "read"), StoredComment(id));
        }

        [Fact]
        public void J103_AHiddenCommentIsNotShownToTheTrainee()
        {
            string id = PastSession(EndUser, 1.2f, 1, Trial(true, 4, 1.2, 0.6f));
            // A comment not shown to the user is stored as hidden, so the trainee's page leaves
            // the whole comment section off.
            LeaveComment(id, "Notes for myself.", false);
            Login(EndUser);
            IndividualStats stats = IndividualStatsScreen();
            stats.GetSessionStats(1);
            RunUntilIdle();

            Assert.False(Get<GameObject>(stats, "_trainerCommentSection").activeSelf);
        }

        /// <summary>
        /// Opens the comment popup from the stats page, types the comment, picks who sees it and
        /// saves.
        /// </summary>
        private static void WriteComment(IndividualStats stats, string comment, string visibilityButton)
        {
            // The popup is fetched before the button is pressed; one frame lets it open before its
            // input is filled.
            PopupEditTrainerComment popup = Get<PopupEditTrainerComment>(stats, "_trainerCommentPopup");
            Get<Button>(stats, "_trainerCommentButton").onClick.Invoke();
            FrameLoop.Run(1);
            Assert.True(popup.gameObject.activeSelf);
            Get<TMP_InputField>(popup, "_comment").text = comment;
            // With no button named no visibility is picked, which the deletion step relies on.
            if (visibilityButton != null)
            {
                Get<Button>(popup, visibilityButton).onClick.Invoke();
            }
            popup.SubmitButton.onClick.Invoke();
            RunUntilIdle();
        }

        private (string, string) StoredComment(string sessionId)
        {
            // Read under the store lock so the text and state come from the same moment of the
            // stored session.
            lock (Server.Store.Lock)
            {
                SessionData session = Server.Store.FindSession(sessionId).Data;
                return (session.TrainerComment, session.TrainerCommentState);
            }
        }

        /// <summary>
        /// A comment the trainer left earlier on a session, shown to the trainee or not.
        /// </summary>
        private void LeaveComment(string sessionId, string comment, bool isShownToUser, int minutesAgo = 0)
        {
            // Writes straight into the stored session under its lock, as if the trainer had saved
            // the comment earlier.
            lock (Server.Store.Lock)
            {
                StoredSession session = Server.Store.FindSession(sessionId);
                session.Data.TrainerComment = comment;
                // The state mirrors the visibility, unread when shown and hidden otherwise, and
                // the shown flag on the stored session is kept in step.
                session.Data.TrainerCommentState = isShownToUser ? "unread" : "hidden";
                session.IsTrainerCommentShown = isShownToUser;
                session.TrainerId = "user-trainer";
                // Dated minutesAgo before now; one test passes 60 so that an older comment sorts
                // after a newer one.
                session.TrainerCommentDate = Store.ToApiDate(DateTime.UtcNow.AddMinutes(-minutesAgo));
            }
        }

        // ---- J104: the trainee's list of trainer comments ----

        [Fact]
        public void J104_TheHeaderListsTheCommentsAndOneJumpsToItsSessionOnTheGraphAndMarksItRead()
        {
            // Sessions 3, 2 and 1 days ago become sessions 1 to 3; the first and third get
            // comments.
            string first = PastSession(EndUser, 1.1f, 3, Trial(true, 4, 1.0, 0.8f));
            PastSession(EndUser, 1.2f, 2, Trial(true, 4, 1.1, 0.8f));
            string third = PastSession(EndUser, 1.3f, 1, Trial(true, 4, 1.3, 0.7f));
            // The first comment is an hour old and already read; the third is new and unread, so
            // one new comment is counted.
            LeaveComment(first, "Good start.", true, 60);
            MarkRead(first);
            LeaveComment(third, "Try the next level.", true);
            Login(EndUser);
            PopulateEndUserDashboard dash = EndUserDashboard();
            TrainerCommentManager comments = HeaderComments(dash);
            RunUntilIdle();
            FrameLoop.Run(150);

            Assert.Equal("1 New Comment", SceneBuilder.Text(comments, "_trainerCommentLabel"));
            Assert.True(Get<AlertChild>(comments, "_alert").IsActive);
            HeaderTrainerCommentItem[] items = Get<Transform>(comments, "_trainerCommentSubItemContainer").GetComponentsInChildren<HeaderTrainerCommentItem>();
            // Newest comment first: session 3's from now before session 1's from an hour ago, and
            // only the first is unread.
            Assert.Equal(new[] { "In Session #3", "In Session #1" }, items.Select(i => SceneBuilder.Text(i, "_label")));
            Assert.Equal(new[] { false, true }, items.Select(i => i.IsRead));

            // The dashboard is moved to the Help page so the jump back to the graph can be seen.
            dash.Pages_TabSelector.SwitchPage(EnduserDashboardPage.Help);
            Get<Button>(items[0], "_button").onClick.Invoke();
            RunUntilIdle();

            // Tab 1 is Home in the order EndUserDashboard sets; the session tooltip opens on the
            // trainer-comment tab, index 3 of the four sections HeaderComments builds.
            Assert.Equal(1, dash.Pages_TabSelector.CurrentTab);
            SessionTooltip tooltip = Get<SessionTooltip>(comments, "_sessionTooltip");
            Assert.True(tooltip.gameObject.activeSelf);
            Assert.Equal("Try the next level.", tooltip.TrainerComment.text);
            Assert.True(tooltip.TrainerCommentTab.activeSelf && tooltip.TabSectionItems[3].Section.activeSelf);
            // Opening the comment marks it read on the server and in the list, leaving no unread
            // comment: the label loses its count and the alert goes off.
            Assert.Equal(("Try the next level.", "read"), StoredComment(third));
            Assert.True(items[0].IsRead);
            Assert.Equal("Trainer Comments", SceneBuilder.Text(comments, "_trainerCommentLabel"));
            Assert.False(Get<AlertChild>(comments, "_alert").IsActive);
            AssertNoException();
        }

        [Fact]
        public void J104_WithoutCommentsTheHeaderEntryIsHidden()
        {
            // A trainee with a session but no comment; the comment manager is built on its own
            // with no parent.
            PastSession(EndUser, 1.1f, 1, Trial(true, 4, 1.0, 0.8f));
            Login(EndUser);
            TrainerCommentManager comments = CommentManager(null);
            RunUntilIdle();

            Assert.False(Get<Toggle>(comments, "_trainerCommentToggle").gameObject.activeSelf);
        }

        private void MarkRead(string sessionId)
        {
            // Sets a stored comment's state to read under the store lock, as the trainee opening
            // it would.
            lock (Server.Store.Lock)
            {
                Server.Store.FindSession(sessionId).Data.TrainerCommentState = "read";
            }
        }

        // ---- J105: achievement tiles ----

        [Fact]
        public void J105_LargeTilesShowTheSessionsAchievementsWithTheirIconsAndDimTheRest()
        {
            // Four sessions 6 to 3 days ago score 1.0, 1.1, 1.2 and 1.3, making 1.3 the best;
            // session 5, a day ago, then scores 1.28.
            for (int i = 0; i < 4; i++)
            {
                PastSession(EndUser, 1.0f + i * 0.1f, 6 - i, Trial(true, 4, 1.0, 0.8f));
            }
            PastSession(EndUser, 1.28f, 1, Trial(true, 4, 1.0, 0.8f));
            Login(EndUser);
            IndividualStats stats = IndividualStatsScreen();

            // Session 5 fits all three tiles: 1.28 is within 5% of 1.30 (1.30 × 0.95 = 1.235), its
            // only trial succeeds and it is the fifth session.
            stats.GetSessionStats(5);
            RunUntilIdle();

            AchievementBox[] boxes = Get<AchievementBox[]>(stats, "_achievementBoxes");
            Assert.Equal(new[] { "Personal Best", "Perfect Session", "5 Sessions" }, boxes.Select(b => SceneBuilder.Text(b, "_title")));
            Assert.Equal("Within 5% of your best score of 1.30.", SceneBuilder.Text(boxes[0], "_description"));
            Assert.Equal(new[] { "personal_best", "perfect_session", "sessions" }, boxes.Select(b => Get<Image>(b, "_icon").sprite.name));

            // Session 2 fills only two tiles: the third shows no icon and a faint 0.1-alpha
            // background.
            stats.GetSessionStats(2);
            RunUntilIdle();
            Assert.Equal(new[] { true, true, false }, boxes.Select(b => Get<GameObject>(b, "_iconContainer").activeSelf));
            Assert.Equal(new Color(0, 0, 0, 0.1f), Get<Image>(boxes[2], "_background").color);
        }

        [Fact]
        public void J105_ASmallTileShowsANearAchievementsHintOrItsTitleWithTheDescriptionOnHover()
        {
            // Small tiles are built with no parent and shown straight from Achievement objects,
            // with no session loaded.
            Login(EndUser);
            AchievementBoxSmall near = AchievementTile<AchievementBoxSmall>(null);
            AchievementBoxSmall reached = AchievementTile<AchievementBoxSmall>(null);

            // A near achievement shows its hint text and the near icon in place of its own icon,
            // with the gradient turned 180 degrees.
            near.Show(new Achievement { Name = "5 Sessions", Description = "One session to go.", Icon = "sessions", IsNear = true });
            reached.Show(new Achievement { Name = "Personal Best", Description = "New best score: 1.30 (previous 1.20).", Icon = "personal_best" });

            Assert.Equal("One session to go.", SceneBuilder.Text(near, "_label"));
            Assert.True(Get<GameObject>(near, "_nearIcon").activeSelf && !Get<Image>(near, "_icon").gameObject.activeSelf);
            Assert.Equal(180f, Get<UIGradient>(near, "_backgroundGradient").transform.localRotation.eulerAngles.z, 1);
            Assert.Equal("Personal Best", SceneBuilder.Text(reached, "_label"));
            Assert.Equal("personal_best", Get<Image>(reached, "_icon").sprite.name);
            // Hover swaps the title for the description and darkens the gradient; leaving restores
            // the title. Null pointer data is passed since the handlers here don't read it.
            reached.OnPointerEnter(null);
            Assert.Equal("New best score: 1.30 (previous 1.20).", SceneBuilder.Text(reached, "_label"));
            Assert.Equal(new Color(0, 0, 0, 0.5f), Get<UIGradient>(reached, "_backgroundGradient").m_color1);
            reached.OnPointerExit(null);
            Assert.Equal("Personal Best", SceneBuilder.Text(reached, "_label"));
        }

        // ---- J106: the leaderboard ----

        [Fact]
        public void J106_TheLeaderboardRanksTheOrgByTypeAndPeriodRemembersThePeriodAndExpandsOrCollapses()
        {
            lock (Server.Store.Lock)
            {
                // Opts the organisation into the leaderboard before anyone logs in.
                Server.Store.Orgs[0].IsOptInLeaderboard = true;
            }
            // The trainee's best this month is 1.3; the trainer's single 1.5 session, 20 days old,
            // lies inside the month but outside the week.
            PastSession(EndUser, 1.1f, 3, Trial(true, 4, 1.0, 0.8f));
            PastSession(EndUser, 1.3f, 2, Trial(true, 4, 1.3, 0.8f));
            PastSession(EndUser, 1.2f, 1, Trial(true, 4, 1.2, 0.8f));
            PastSession(Trainer, 1.5f, 20, Trial(true, 4, 1.5, 0.8f));
            Login(EndUser);
            PopulateEndUserDashboard dash = EndUserDashboard();
            RunUntilIdle();
            Leaderboard board = dash.Home_Leaderboard;
            LeaderboardRow[] rows = Get<LeaderboardRow[]>(board, "_leaderboardRows");

            // Month view: the trainer first with 1.50, the trainee second with the best 1.30, and
            // an unfilled third row shown as ---.
            Assert.Equal(new[] { "Tom T.", "Eve U.", "---" }, rows.Take(3).Select(r => SceneBuilder.Text(r, "_user")));
            Assert.Equal(new[] { "<b>1.50</b>", "<b>1.30</b>" }, rows.Take(2).Select(r => SceneBuilder.Text(r, "_score")));
            // The difficulty text matches the session's 4 targets and 8-second trial duration.
            Assert.Equal("4T / 8S", SceneBuilder.Text(rows[0], "_difficulty"));
            // Only the signed-in trainee's row is marked as self.
            Assert.True(rows[1]._selfRow.activeSelf && !rows[0]._selfRow.activeSelf);
            Assert.Equal("month", PeriodTabs(board).Tabs[PeriodTabs(board).GetSelectedIndex()].name);

            // Switching to week drops the 20-day-old session, leaving the trainee alone, and
            // writes the period to LeaderboardState.txt in the persistent data folder.
            PressTab(PeriodTabs(board), "week");
            Assert.Equal(new[] { "Eve U.", "---" }, rows.Take(2).Select(r => SceneBuilder.Text(r, "_user")));
            Assert.Equal("week", File.ReadAllText(Path.Combine(PersistentDataPath, "LeaderboardState.txt")));

            // Frequency ranks by session count, the trainee's 3 sessions, and hides the score
            // header.
            PressTab(TabManager(board, "_typeTabs"), "frequency");
            Assert.Equal("<b>3</b>   <color=#ffffffbf>Sessions</color>", SceneBuilder.Text(rows[0], "_score"));
            Assert.False(Get<GameObject>(board, "_headerScore").activeSelf);

            // Collapse and expand each store the board's state on the server user, as
            // show_collapse and show_expand.
            Get<Button>(board, "_collapseButton").onClick.Invoke();
            RunUntilIdle();
            Assert.True(Get<GameObject>(board, "_collapsedView").activeSelf && !Get<GameObject>(board, "_expandedView").activeSelf);
            Assert.Equal("show_collapse", Server.Store.FindUserByEmail(EndUser).LeaderboardState);
            Get<Button>(board, "_expandButton").onClick.Invoke();
            RunUntilIdle();
            Assert.True(Get<GameObject>(board, "_expandedView").activeSelf && !Get<GameObject>(board, "_collapsedView").activeSelf);
            Assert.Equal("show_expand", Server.Store.FindUserByEmail(EndUser).LeaderboardState);
            AssertNoException();
        }

        [Fact]
        public void J106_TheRememberedPeriodIsAskedForFirstAndUnderThreeSessionsTheBoardIsLocked()
        {
            // Only two sessions: under three the board shows locked and collapsed, with no arrow
            // to open it.
            PastSession(EndUser, 1.1f, 3, Trial(true, 4, 1.0, 0.8f));
            PastSession(EndUser, 1.3f, 2, Trial(true, 4, 1.3, 0.8f));
            // A period remembered from an earlier visit, written before login.
            File.WriteAllText(Path.Combine(PersistentDataPath, "LeaderboardState.txt"), "year");
            Login(EndUser);
            PopulateEndUserDashboard dash = EndUserDashboard();
            RunUntilIdle();

            Assert.True(Get<GameObject>(dash.Home_Leaderboard, "_collapsedLock").activeSelf);
            Assert.False(Get<GameObject>(dash.Home_Leaderboard, "_collapsedArrow").activeSelf);
            Assert.True(Get<GameObject>(dash.Home_Leaderboard, "_collapsedView").activeSelf);

            // A third session unlocks the board; FrameLoop is reset before signing in and building
            // the dashboard again.
            PastSession(EndUser, 1.2f, 1, Trial(true, 4, 1.2, 0.8f));
            FrameLoop.Reset();
            Login(EndUser);
            dash = EndUserDashboard();
            RunUntilIdle();
            // The remembered year tab is selected and the trainee heads the board.
            Assert.Equal("year", PeriodTabs(dash.Home_Leaderboard).Tabs[PeriodTabs(dash.Home_Leaderboard).GetSelectedIndex()].name);
            Assert.Equal("Eve U.", SceneBuilder.Text(Get<LeaderboardRow[]>(dash.Home_Leaderboard, "_leaderboardRows")[0], "_user"));
        }

        private static TabActionManager PeriodTabs(Leaderboard board)
        {
            return TabManager(board, "_periodTabs");
        }

        /// <summary>
        /// Presses the tab of that name and waits for the rows it loads.
        /// </summary>
        private static void PressTab(TabActionManager tabs, string name)
        {
            // Single fails the test if the name matches no tab or several.
            Get<Button>(tabs.Tabs.Single(t => t.name == name), "_button").onClick.Invoke();
            RunUntilIdle();
        }

        // ---- J107: the weekly goal ----

        [Fact]
        public void J107_TheWeeklyGoalShowsThisWeeksProgressAndTheStreakAndANewGoalIsSaved()
        {
            // Monday of last week; days 1 to 3 add Tuesday, Wednesday and Thursday at 10:00, three
            // sessions that meet last week's goal of 3.
            DateTime lastWeek = DateTime.UtcNow.Date.StartOfWeek(DayOfWeek.Monday).AddDays(-7);
            for (int day = 1; day <= 3; day++)
            {
                PastSession(EndUser, 1.1f, lastWeek.AddDays(day).AddHours(10), "", Trial(true, 4, 1.0, 0.8f));
            }
            // One session this week, a minute ago, giving 1 of 3.
            PastSession(EndUser, 1.2f, DateTime.UtcNow.AddMinutes(-1), "", Trial(true, 4, 1.0, 0.8f));
            Login(EndUser);
            SyleRio.WeeklyGoal.WeeklyGoal goal = WeeklyGoalScreen();
            FrameLoop.Run(1);

            // Progress 1 of 3 fills a third of the meter, and last week's three sessions make the
            // streak 1.
            Assert.Equal("<color=#3266B7>1</color> / 3", SceneBuilder.Text(goal, "_progressHeaderText"));
            Assert.Equal(1 / 3f, Get<Image>(goal, "_progressMeter").fillAmount, 3);
            Assert.Equal("Keep at it!\nYou are nearly at your training goal!", SceneBuilder.Text(goal, "_progressDescription"));
            Assert.Equal("1", SceneBuilder.Text(goal, "_streakText"));
            Assert.False(Get<GameObject>(goal, "_streakFrozenBody").activeSelf);
            Assert.Equal("Congratulations, you are off to a great start! Keep it up!", SceneBuilder.Text(goal, "_streakDescription"));
            Assert.Equal("progress", Get<Image>(goal, "_progressHeaderIcon").sprite.name);

            // The toggle opens the goal options; Steady sets the goal to 6, which the server
            // stores, the meter then reads 1 / 6 and the toggle closes.
            Get<Toggle>(goal, "_toggle").isOn = true;
            Get<SyleRio.WeeklyGoal.WeeklyGoalOption>(goal, "_optionSteady").Button.onClick.Invoke();
            RunUntilIdle();

            Assert.Equal(6, Server.Store.FindUserByEmail(EndUser).WeeklyGoalTotal);
            Assert.Equal("<color=#3266B7>1</color> / 6", SceneBuilder.Text(goal, "_progressMeterText"));
            Assert.Equal("Great start!\nKeep training to stay on track and meet this week's goal!", SceneBuilder.Text(goal, "_progressDescription"));
            Assert.False(Get<Toggle>(goal, "_toggle").isOn);
            AssertNoException();
        }

        [Fact]
        public void J107_ALowerGoalMetThisWeekCountsTheWeekAndAHigherOneTakesItBack()
        {
            // Four sessions this week against a stored goal of 6: not met, so the streak starts at
            // 0.
            for (int i = 0; i < 4; i++)
            {
                PastSession(EndUser, 1.1f, DateTime.UtcNow.AddMinutes(-1 - i), "", Trial(true, 4, 1.0, 0.8f));
            }
            lock (Server.Store.Lock)
            {
                Server.Store.FindUserByEmail(EndUser).WeeklyGoalTotal = 6;
            }
            Login(EndUser);
            SyleRio.WeeklyGoal.WeeklyGoal goal = WeeklyGoalScreen();
            FrameLoop.Run(1);
            Assert.Equal("0", SceneBuilder.Text(goal, "_streakText"));

            // Casual lowers the goal to 3, which the four sessions meet: this week counts and the
            // streak becomes 1.
            Get<SyleRio.WeeklyGoal.WeeklyGoalOption>(goal, "_optionCasual").Button.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("1", SceneBuilder.Text(goal, "_streakText"));
            Assert.Equal("Great work!\nYou have achieved your weekly goal!", SceneBuilder.Text(goal, "_progressDescription"));
            Assert.Equal("done", Get<Image>(goal, "_progressHeaderIcon").sprite.name);

            // Determined raises it to 10, so the week no longer counts and the streak is back to
            // 0.
            Get<SyleRio.WeeklyGoal.WeeklyGoalOption>(goal, "_optionDetermined").Button.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("0", SceneBuilder.Text(goal, "_streakText"));
            Assert.Equal(10, Server.Store.FindUserByEmail(EndUser).WeeklyGoalTotal);
        }

        [Fact]
        public void J107_WithoutAGoalThePickerShowsUntilOneIsChosen()
        {
            lock (Server.Store.Lock)
            {
                // A goal of 0 makes the first-goal picker header show in place of the main one.
                Server.Store.FindUserByEmail(EndUser).WeeklyGoalTotal = 0;
            }
            Login(EndUser);
            SyleRio.WeeklyGoal.WeeklyGoal goal = WeeklyGoalScreen();
            FrameLoop.Run(1);
            Assert.True(Get<GameObject>(goal, "_initialGoalHeader").activeSelf);
            Assert.False(Get<GameObject>(goal, "_mainGoalHeader").activeSelf);

            // Choosing Casual saves a goal of 3 and switches to the main header with its starting
            // text.
            Get<SyleRio.WeeklyGoal.WeeklyGoalOption>(goal, "_optionCasual").Button.onClick.Invoke();
            RunUntilIdle();

            Assert.True(Get<GameObject>(goal, "_mainGoalHeader").activeSelf && !Get<GameObject>(goal, "_initialGoalHeader").activeSelf);
            Assert.Equal("Get started on your weekly training goal!", SceneBuilder.Text(goal, "_progressDescription"));
            Assert.Equal(3, Server.Store.FindUserByEmail(EndUser).WeeklyGoalTotal);
        }

        /// <summary>
        /// The weekly goal panel with its main parts hidden as the scene starts, and its three
        /// progress icons.
        /// </summary>
        private static SyleRio.WeeklyGoal.WeeklyGoal WeeklyGoalScreen()
        {
            // The main header and toggle area start hidden; the three header icon sprites are
            // named start, progress and done for the icon checks.
            return SceneBuilder.Screen<SyleRio.WeeklyGoal.WeeklyGoal>(g =>
            {
                Get<GameObject>(g, "_mainGoalHeader").SetActive(false);
                Get<GameObject>(g, "_mainToggleArea").SetActive(false);
                SceneBuilder.Set(g, "_progressHeaderIconSprites", new[] { Sprite("start"), Sprite("progress"), Sprite("done") });
            });
        }

        // ---- J108: the progress report ----

        [Fact]
        public void J108_MyProgressReportWithTheStatsAndTheGraphPointsIsSavedAndOpened()
        {
            // Two sessions scoring 1.1 then 1.3: the last score is 1.30 and 2 are completed.
            PastSession(EndUser, 1.1f, 3, Trial(true, 4, 1.0, 0.8f));
            PastSession(EndUser, 1.3f, 1, Trial(true, 4, 1.3, 0.7f));
            Login(EndUser);
            PopulateEndUserDashboard dash = EndUserDashboard();
            RunUntilIdle();
            Assert.Equal("1.30", dash.Home_Text_LastScore.text);
            Assert.Equal("2", dash.Home_Text_CompletedSessions.text);

            dash.DownloadGraph();
            RunUntilIdle();

            // The name carries today's local date with the full month name.
            string file = Path.Combine(_home, "Downloads", "VELVOLIO-UserProgress-" + DateTime.Now.ToString("yyyy-MMMM-dd") + ".pdf");
            Assert.Equal(file, Application.OpenedURLs.Last());
            string pdf = File.ReadAllText(file);
            Assert.Contains("VELVOLIO report: UserProgression", pdf);
            Assert.Contains("data.name: Eve User", pdf);
            Assert.Contains("data.stats.lastScore: 1.30", pdf);
            Assert.Contains("data.stats.completedSessions: 2", pdf);
            // Graph points are session-number and score pairs: [1, 1.1] and [2, 1.3].
            Assert.Contains("data.sessions: [[1,1.1],[2,1.3]]", pdf);
            Assert.Equal("The report has been saved to your Downloads folder.", NotificationsManager.Notifications.Last().Message);
            AssertNoException();
        }

        [Fact]
        public void J108_WhenTheReportServiceCannotBeReachedTheButtonComesBack()
        {
            PastSession(EndUser, 1.1f, 3, Trial(true, 4, 1.0, 0.8f));
            Login(EndUser);
            PopulateEndUserDashboard dash = EndUserDashboard();
            RunUntilIdle();
            // With the report service out of reach the button and loader must come back from their
            // busy state, and nothing is opened.
            UnityWebRequest.OutsideHostsURL = "";
            dash.Home_Download_Button.interactable = false;
            dash.Home_Download_Loader.SetActive(true);

            dash.DownloadGraph();
            RunUntilIdle();

            Assert.True(dash.Home_Download_Button.interactable);
            Assert.False(dash.Home_Download_Loader.activeSelf);
            Assert.Empty(Application.OpenedURLs);
        }

        // ---- J109: the organisation's statistics, filtered ----

        [Fact]
        public void J109_TheOrgProgressionIsFilteredByTimeGenderAndGroupAndShowsTheChosenUsersSorted()
        {
            // Three org users: the trainee scoring 1.0, 1.2, 1.4 (40, 20, 2 days ago), the male
            // Evening Group member 1.5, 1.7 (10, 1 days ago) and the female one 0.8, 1.3 (30, 25
            // days ago).
            OrgWithUsers();
            Login(Admin);
            SessionsGraph graph = SessionsWidget();
            // Built with real data, so no sample-data blocker.
            StatsLock(graph, false);
            RunUntilIdle();

            // Rows are sorted by latest score, high to low: 1.7, 1.4, 1.3.
            Assert.Equal(new[] { "Bob Baker", "Eve User", "Cara Cole" }, UserRows(graph));
            Assert.Equal("3 users", graph.OrgDataUsersCount.text);

            // The panel is opened and two frames run before any toggle is chosen.
            graph.Filters.gameObject.SetActive(true);
            FrameLoop.Run(2);
            Choose(graph.Filters.TimeFilterToggleGroup, "Last two weeks");
            Choose(graph.Filters.GenderToggleGroup, "Female");
            Choose(graph.Filters.OrgDataToggleGroup, "Evening Group");
            // The panel's summary lines update as toggles are chosen, before anything is applied.
            Assert.Equal("• LAST TWO WEEKS", graph.Filters.TimeFilterDisplay.text);
            Assert.Equal("• FEMALE + ALL AGES", graph.Filters.NormalizedDataDisplay.text);
            Assert.Equal("• Evening Group", graph.Filters.OrgDataDisplay.text);
            // Apply closes the panel and carries the group and gender into the widget header.
            graph.Filters.Apply();
            RunUntilIdle();

            Assert.False(graph.Filters.gameObject.activeSelf);
            Assert.Equal("Evening Group", graph.OrgDataDisplay.text);
            // 2 users is the Evening Group's member count.
            Assert.Equal("2 users", graph.OrgDataUsersCount.text);
            Assert.Equal("FEMALE + ALL AGES", graph.NormalizedDataText.text);
            // The time filter keeps the last 14 days: the male member's sessions at 10 and 1 days
            // (1.5, 1.7) and only the trainee's newest (1.4). The female member's 30- and 25-day
            // sessions drop out.
            Assert.Equal(new[] { 1.5f, 1.7f }, Points(graph.Graph, "User1"));
            Assert.Equal(new[] { 1.4f }, Points(graph.Graph, "User2"));

            // Picking the Evening Group lists its two members under an ALL entry, while the chosen
            // users are still the three from before.
            graph.UserFilters.gameObject.SetActive(true);
            RunUntilIdle();
            Press(graph.UserFilters.GroupListWrapper, "Evening Group");
            RunUntilIdle();
            Assert.Equal(new[] { "ALL ", "Bob Baker", "Cara Cole" }, Labels(graph.UserFilters.UserListWrapper));
            Assert.Equal(new[] { "Bob Baker", "Eve User", "Cara Cole" }, Labels(graph.UserFilters.UserSelectedWrapper));
            // ALL replaces those chips with one group chip: 1 of the 10-item selection limit used,
            // 9 left.
            Press(graph.UserFilters.UserListWrapper, "ALL ");
            Assert.Equal(" 1 GROUPS SELECTED • 9 LEFT", graph.UserFilters.SelectedUsersCount.text);
            Assert.Equal(new[] { "Evening Group" }, Labels(graph.UserFilters.UserSelectedWrapper));
            // Applying the user choice leaves the group's two members in the list.
            graph.UserFilters.Apply();
            RunUntilIdle();
            Assert.Equal(new[] { "Bob Baker", "Cara Cole" }, UserRows(graph));

            // Child 4 of the sort wrapper is ZToA in the order SortButtons adds them (Open,
            // HighToLow, LowToHigh, AToZ, ZToA).
            graph.DropdownSortUsersWrapper.GetChild(4).GetComponent<Button>().onClick.Invoke();
            Assert.Equal(new[] { "Cara Cole", "Bob Baker" }, UserRows(graph));
            Assert.Equal("Z TO A", graph.DropdownSortUsersWrapper.parent.Find("TitleText").GetComponent<TMP_Text>().text);
            AssertNoException(StatsClasses);
        }

        [Fact]
        public void J109_ClosingTheFiltersWithoutApplyingDropsTheChanges()
        {
            OrgWithUsers();
            Login(Admin);
            SessionsGraph graph = SessionsWidget();
            StatsLock(graph, false);
            RunUntilIdle();
            graph.Filters.gameObject.SetActive(true);
            FrameLoop.Run(2);

            // Male and This month are chosen, then the panel is closed without Apply.
            Choose(graph.Filters.GenderToggleGroup, "Male");
            Choose(graph.Filters.TimeFilterToggleGroup, "This month");
            graph.Filters.gameObject.SetActive(false);

            // The stored filter values stay at their defaults, gender a and no lower time bound,
            // and the summaries go back to all.
            Assert.Equal("a", graph.Filters.SelectedGender);
            Assert.Equal(DateTime.MinValue, graph.Filters.SelectedTimeMin);
            Assert.Equal("• ALL GENDERS + ALL AGES", graph.Filters.NormalizedDataDisplay.text);
            Assert.Equal("• ALL TIME", graph.Filters.TimeFilterDisplay.text);
            AssertNoException(StatsClasses);
        }

        [Fact]
        public void J109_FiltersClosedBeforeTheOrgHasLoadedGetTheGroupsOnceItHas()
        {
            OrgWithUsers();
            Login(Admin);
            // Clears the loaded organisation info through its backing field, so the filter panel
            // opens before the organisation is known.
            SceneBuilder.Set(DataManager, "<OrganizationInfo>k__BackingField", null);
            SessionsGraph graph = SessionsWidget();
            graph.Filters.gameObject.SetActive(true);
            FrameLoop.Run(2);
            // Opening and closing with no organisation must log no exception.
            graph.Filters.gameObject.SetActive(false);
            AssertNoException(StatsClasses);

            // Once the organisation loads, reopening the panel offers its groups.
            DataManager.LoadOrganizationInfo();
            RunUntilIdle();
            graph.Filters.gameObject.SetActive(true);
            FrameLoop.Run(2);
            Choose(graph.Filters.OrgDataToggleGroup, "Evening Group");
            Assert.Equal("• Evening Group", graph.Filters.OrgDataDisplay.text);
            AssertNoException(StatsClasses);
        }

        [Fact]
        public void J109_ACustomPeriodPickedOnTheCalendarsLimitsTheSessions()
        {
            OrgWithUsers();
            Login(Admin);
            SessionsGraph graph = SessionsWidget();
            StatsLock(graph, false);
            RunUntilIdle();
            graph.Filters.gameObject.SetActive(true);
            FrameLoop.Run(2);

            // Custom time period shows the row holding the date inputs.
            Choose(graph.Filters.TimeFilterToggleGroup, "Custom time period");
            Assert.True(graph.Filters.CalendarFromInput.transform.parent.gameObject.activeSelf);
            // From 22 to 5 days ago: the male member keeps only his 10-day session (1.5) and the
            // trainee only her 20-day one (1.2). The female member's 30- and 25-day sessions fall
            // outside.
            DateTime from = DateTime.Today.AddDays(-22), to = DateTime.Today.AddDays(-5);
            graph.Filters.CalendarRangeFrom.ClickDate(0, from.Year, from.Month, from.Day, SceneBuilder.Screen<CalendarDateItem>());
            graph.Filters.CalendarRangeTo.ClickDate(1, to.Year, to.Month, to.Day, SceneBuilder.Screen<CalendarDateItem>());
            Assert.Equal("• " + from.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + " - " + to.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), graph.Filters.TimeFilterDisplay.text);
            graph.Filters.Apply();
            RunUntilIdle();

            Assert.Equal(new[] { 1.5f }, Points(graph.Graph, "User1"));
            Assert.Equal(new[] { 1.2f }, Points(graph.Graph, "User2"));
            AssertNoException(StatsClasses);
        }

        [Fact]
        public void J109_AtMostTenUsersCanBeChosen()
        {
            lock (Server.Store.Lock)
            {
                // Eleven extra members of group-1, added under the store lock as OrgUser expects.
                for (int i = 0; i < 11; i++)
                {
                    OrgUser("user-" + i, "Member" + i, "Test", "group-1", "F", "1990-01-01");
                }
            }
            Login(Admin);
            SessionsGraph graph = SessionsWidget();
            graph.UserFilters.gameObject.SetActive(true);
            RunUntilIdle();
            Press(graph.UserFilters.GroupListWrapper, "All Users");

            for (int i = 0; i < 11; i++)
            {
                // Eleven presses against a limit of ten: the last press is refused.
                Press(graph.UserFilters.UserListWrapper, "Member" + i + " Test");
            }

            Assert.Equal(" 10 USERS SELECTED • 0 LEFT", graph.UserFilters.SelectedUsersCount.text);
            Assert.DoesNotContain("Member10 Test", Labels(graph.UserFilters.UserSelectedWrapper));
            AssertNoException(StatsClasses);
        }

        [Fact]
        public void J109_PressingAllUsersBeforeTheUsersHaveArrivedDoesNotBreakTheList()
        {
            OrgWithUsers();
            Login(Admin);
            SessionsGraph graph = SessionsWidget();
            graph.UserFilters.gameObject.SetActive(true);
            // Pressed once before the users request is answered, then again after it.
            Press(graph.UserFilters.GroupListWrapper, "All Users");
            RunUntilIdle();

            Press(graph.UserFilters.GroupListWrapper, "All Users");
            // The list holds ALL and the three users exactly once each.
            Assert.Equal(new[] { "ALL ", "Bob Baker", "Eve User", "Cara Cole" }, Labels(graph.UserFilters.UserListWrapper));
            AssertNoException(StatsClasses);
        }

        [Fact]
        public void J109_WithoutAnyBaselineTheGraphsShowSampleDataBehindABlocker()
        {
            Login(Admin);
            SessionsGraph graph = SessionsWidget();
            // With UseFakeStatsData set the blocker covers sample data: 1,234 users, five rows, a
            // 30-point line and a shown horizontal scrollbar.
            StatsGraphLock statsLock = StatsLock(graph, true);
            RunUntilIdle();

            Assert.True(statsLock.Blocker.activeSelf);
            Assert.Equal("1,234 users", graph.OrgDataUsersCount.text);
            Assert.Equal(5, UserRows(graph).Length);
            Assert.Equal(30, Points(graph.Graph, "User1").Length);
            Assert.True(graph.HorizontalScrollbar.gameObject.activeSelf);
            AssertNoException(StatsClasses);
        }

        // ---- J112: the organisation's progression graph ----

        [Fact]
        public void J112_TheProgressionShowsEachUserTheAverageTheGroupAndTheNormativeBandsAndExportsAReport()
        {
            OrgWithUsers();
            Login(Admin);
            SessionsGraph graph = SessionsWidget();
            StatsLock(graph, false);
            RunUntilIdle();

            // Lines keep the response order: User1 is the male member and User2 the trainee.
            Assert.Equal(new[] { 1.5f, 1.7f }, Points(graph.Graph, "User1"));
            Assert.Equal(new[] { 1.0f, 1.2f, 1.4f }, Points(graph.Graph, "User2"));
            // Average per session index: (1.5 + 1.0 + 0.8) / 3 = 1.1, then (1.7 + 1.2 + 1.3) / 3 =
            // 1.4, then the trainee's third session alone, 1.4. AllGroups matches with no group
            // filter.
            Assert.Equal(new[] { 1.1f, 1.4f, 1.4f }, Points(graph.Graph, "Average"));
            Assert.Equal(new[] { 1.1f, 1.4f, 1.4f }, Points(graph.Graph, "AllGroups"));
            Assert.Equal(new[] { 0.9f, 1.25f, 1.4f }, Points(graph.Graph, "NormalizedBottom"));
            Assert.Equal(new[] { 1.25f, 1.5f, 1.4f }, Points(graph.Graph, "NormalizedTop"));
            Assert.Equal("1 trainers", graph.OrgDataTrainersCount.text);

            // Child 2 of the users list is the second user row, the trainee, since child 0 is the
            // row template; her line is selected and the others dimmed.
            graph.UsersListContainer.GetChild(2).GetComponent<HoverEvents>().PointerClick.Invoke();
            Assert.Equal(new[] { "UserLineDimmed", "UserLineSelected", "UserLineDimmed" }, new[] { "User1", "User2", "User3" }.Select(c => graph.Graph.DataSource.GetCategoryData(c).LineMaterial.name));
            // Hovering her second session at (2, 1.2) shows the tooltip and the selection circle
            // with that score.
            graph.Graph.PointToWorldSpace(out Vector3 second, 2, 1.2);
            Input.SetMousePosition(second);
            FrameLoop.Run(2);
            Assert.True(graph.tooltip.gameObject.activeSelf && graph.SelectedPointCircle.activeSelf);
            Assert.Equal("Score:  <b>1.20", graph.tooltip.Score.text);
            // Turning off her eye toggle disables her line category.
            graph.UsersListContainer.GetChild(2).Find("EyeIcon").GetComponent<Toggle>().isOn = false;
            Assert.False(graph.Graph.DataSource.GetCategoryData("User2").Enabled);

            // The progression report lists session indexes 1 to 3 and each user's series, the
            // trainee second at index 1.
            graph.DownloadGraph();
            RunUntilIdle();
            string pdf = File.ReadAllText(Application.OpenedURLs.Last());
            Assert.StartsWith(Path.Combine(_home, "Downloads", "VELVOLIO-Progression-"), Application.OpenedURLs.Last());
            Assert.Contains("VELVOLIO report: ProgressionWidget", pdf);
            Assert.Contains("data.filter: All Time", pdf);
            Assert.Contains("data.sessionIndexes: [1,2,3]", pdf);
            Assert.Contains("data.sessions[1].name: Eve User", pdf);
            Assert.Contains("data.sessions[1].series: [1.0,1.2,1.4]", pdf);
            AssertNoException(StatsClasses);
        }

        [Fact]
        public void J112_ClickingAUsersLineSelectsHisRowAndHoveringEachOfHisPointsShowsHisScoresWhereverTheListPutsHim()
        {
            OrgWithUsers();
            // A session today scoring 1.0 becomes this member's latest score, so sorting by latest
            // puts him third while his line stays User1.
            PastSession("bob@example.com", 1.0f, 0, Trial(true, 4, 1.0, 0.8f));
            Login(Admin);
            SessionsGraph graph = SessionsWidget();
            StatsLock(graph, false);
            RunUntilIdle();
            // High to low lists Bob last; the response, and so the lines, hold him first.
            Assert.Equal("Bob", graph.RenderedUsers[2].FirstName);
            Assert.Equal(new[] { 1.5f, 1.7f, 1.0f }, Points(graph.Graph, "User1"));

            // (1.5, 1.6) lies halfway between his first two points, (1, 1.5) and (2, 1.7), so it
            // is on his line; the press then selects him.
            graph.Graph.PointToWorldSpace(out Vector3 onHisLine, 1.5, 1.6);
            Input.SetMousePosition(onHisLine);
            FrameLoop.Run(1);
            Input.PressKey(KeyCode.Mouse0);
            FrameLoop.Run(2);
            Assert.Equal(new[] { "UserLineSelected", "UserLineDimmed", "UserLineDimmed" }, new[] { "User1", "User2", "User3" }.Select(c => graph.Graph.DataSource.GetCategoryData(c).LineMaterial.name));
            // His row is child 3: the template, then the two users listed above him.
            Assert.Equal(graph.SelectedUserColor, graph.UsersListContainer.GetChild(3).GetComponent<TextMeshProUGUI>().color);

            // His first and last sessions lie on the view's edges: the mouse goes a pixel from each
            // point towards the middle, inside the chart.
            foreach ((int session, double score, string shown) in new[] { (1, 1.5, "1.50"), (2, 1.7, "1.70"), (3, 1.0, "1.00") })
            {
                graph.Graph.PointToWorldSpace(out Vector3 point, session, score);
                Input.SetMousePosition(point + new Vector3(session == 3 ? -1 : 1, 0, 0));
                FrameLoop.Run(2);
                Assert.True(graph.tooltip.gameObject.activeSelf);
                Assert.Equal("Score:  <b>" + shown, graph.tooltip.Score.text);
            }
        }

        [Fact]
        public void J112_BeyondTheNormativeTableTheBandsFollowItsLogarithmicTrend()
        {
            // Two more sessions give the male member four, one more than the female normative
            // table covers.
            OrgWithUsers();
            PastSession("bob@example.com", 1.8f, 1, Trial(true, 4, 1.8, 0.8f));
            PastSession("bob@example.com", 1.9f, 1, Trial(true, 4, 1.9, 0.8f));
            Login(Admin);
            SessionsGraph graph = SessionsWidget();
            StatsLock(graph, false);
            RunUntilIdle();
            graph.Filters.gameObject.SetActive(true);
            FrameLoop.Run(2);
            // Female selects the female normative table for the bands.
            Choose(graph.Filters.GenderToggleGroup, "Female");
            graph.Filters.Apply();
            RunUntilIdle();

            // The female table covers three sessions; the fourth follows value = b + a ln(session).
            float[] bottom = Points(graph.Graph, "NormalizedBottom");
            // Least-squares fit of the three table points against ln(session): x = 0, 0.693, 1.099
            // with mean 0.597. Slope a = Σ(x−x̄)(y−ȳ)/Σ(x−x̄)² and intercept ȳ − a·x̄. The fourth
            // band point must equal intercept + a·ln 4 to 3 decimals.
            double[] x = { Math.Log(1), Math.Log(2), Math.Log(3) };
            double meanX = x.Average(), meanY = bottom.Take(3).Average();
            double a = x.Select((v, i) => (v - meanX) * (bottom[i] - meanY)).Sum() / x.Sum(v => (v - meanX) * (v - meanX));
            Assert.Equal(4, bottom.Length);
            Assert.Equal(meanY - a * meanX + a * Math.Log(4), bottom[3], 3);
        }

        // ---- J110: initial against current baselines ----

        [Fact]
        public void J110_TheBaselineScatterPlacesEachUserWithTheAveragesAndSelectsAUser()
        {
            OrgWithUsers();
            Login(Admin);
            BaselineGraph graph = BaselineWidget();
            StatsLock(graph, false);
            RunUntilIdle();

            // Baseline rows are numbered in the same latest-score order.
            Assert.Equal(new[] { "1. Bob Baker", "2. Eve User", "3. Cara Cole" }, UserRows(graph));
            // Averages: initial baseline (1.5 + 1.0 + 0.8) / 3 = 1.10 and current baseline (1.7 +
            // 1.4 + 1.3) / 3 ≈ 1.47, filling the legend's %1% and %2%.
            Assert.Equal("Users: 1.10 to 1.47", graph.SelectedUsersLegend.text);
            Assert.Equal("All groups: 1.10 to 1.47", graph.AllGroupsLegend.text);
            Assert.Equal("ALL GROUPS", graph.OrgDataDisplay.text);
            // AverageIB is a horizontal line at 1.1 and AverageCB a vertical one at x ≈ 1.467, so
            // the current baseline runs along x and the initial along y.
            Assert.Equal(new[] { 1.1f, 1.1f }, Points(graph.Graph, "AverageIB"));
            Assert.Equal(1.467f, (float)graph.Graph.DataSource.GetCategoryData("AverageCB").Data[0].x, 3);
            // The trainee's point sits at (1.4, 1.0), her latest and first scores, labelled with
            // her list number 2.
            Vector2 second = graph.UserPointsContainer.Find("UserPoint2").GetComponent<RectTransform>().anchoredPosition;
            Assert.True(Vector2.Distance(ChartPosition(graph.Graph, 1.4, 1.0), second) < 0.01f);
            Assert.Equal("2", graph.UserPointsContainer.Find("UserPoint2/Label").GetComponent<TMP_Text>().text);

            // Selecting her colours her point and draws the crosshair through x 1.4, with labels
            // 1.40 and 1.00.
            graph.UsersListContainer.GetChild(2).GetComponent<HoverEvents>().PointerClick.Invoke();
            Assert.Equal(graph.UserPointsSelectedColor, graph.UserPointsContainer.Find("UserPoint2/Background").GetComponent<Image>().color);
            Assert.Equal(new[] { 1.4f, 1.4f }, graph.Graph.DataSource.GetCategoryData("HoverPointX").Data.Select(p => (float)p.x));
            Assert.Equal("1.40", graph.LabelHoverPointX.text);
            Assert.Equal("1.00", graph.LabelHoverPointY.text);

            // Child 1 is the first user row; its eye toggle hides UserPoint1.
            graph.UsersListContainer.GetChild(1).Find("EyeIcon").GetComponent<Toggle>().isOn = false;
            Assert.False(graph.UserPointsContainer.Find("UserPoint1").gameObject.activeSelf);
            AssertNoException(StatsClasses);
        }

        [Fact]
        public void J110_ApplyingFiltersAfterSelectingAUserClearsTheSelectedColourAndCrosshair()
        {
            OrgWithUsers();
            Login(Admin);
            BaselineGraph graph = BaselineWidget();
            StatsLock(graph, false);
            RunUntilIdle();

            // A user is selected, then the filters are applied unchanged.
            graph.UsersListContainer.GetChild(2).GetComponent<HoverEvents>().PointerClick.Invoke();
            graph.Filters.Apply();
            RunUntilIdle();

            Assert.DoesNotContain(graph.UserPointsContainer.Cast<Transform>(), p => p.Find("Background").GetComponent<Image>().color == graph.UserPointsSelectedColor);
            Assert.Empty(graph.Graph.DataSource.GetCategoryData("HoverPointX").Data);
            AssertNoException(StatsClasses);
        }

        [Fact]
        public void J110_HoveringTheAverageLineShowsItsValues()
        {
            OrgWithUsers();
            Login(Admin);
            BaselineGraph graph = BaselineWidget();
            StatsLock(graph, false);
            RunUntilIdle();

            // (1.467, 1.3) lies on the vertical current-baseline average; hovering swaps its
            // material and shows x 1.47 with the initial average 1.10 as y.
            graph.Graph.PointToWorldSpace(out Vector3 onAverage, 1.467, 1.3);
            Input.SetMousePosition(onAverage);
            FrameLoop.Run(2);

            Assert.Equal("UsersHover", graph.Graph.DataSource.GetCategoryData("AverageCB").LineMaterial.name);
            Assert.True(graph.LabelHoverX.gameObject.activeSelf);
            Assert.Equal("1.47", graph.LabelHoverX.text);
            Assert.Equal("1.10", graph.LabelHoverY.text);
        }

        /// <summary>
        /// The baseline widget: its chart with the crosshair categories, the numbered point
        /// template and the legend captions.
        /// </summary>
        private static BaselineGraph BaselineWidget()
        {
            return StatsWidget<BaselineGraph>(g =>
            {
                foreach (string category in new[] { "AllGroupsIB", "AllGroupsCB", "AverageIB", "AverageCB", "HoverPointX", "HoverPointY" })
                {
                    // IB and CB categories of one series share a material: dropping the last two
                    // letters leaves AllGroups, Average or HoverPoint.
                    g.Graph.DataSource.AddCategory(category, Material(category.Substring(0, category.Length - 2)), 2, new MaterialTiling(), null, false, null, 0);
                }
                // One category per user slot, switched with the user's eye toggle.
                for (int i = 0; i < 10; i++)
                {
                    // Ten user slots, one per user the selection limit allows.
                    g.Graph.DataSource.AddCategory("User" + i, Material("User"), 0, new MaterialTiling(), null, false, null, 0);
                }
                g.Graph.GetComponent<RectTransform>().sizeDelta = new Vector2(900, 400);
                // Each user point is a copy of this template with a Background image and a Label
                // text.
                Transform point = Container(g.UserPointsContainer, "UserPoint");
                SceneBuilder.Child<Image>(point, "Background");
                SceneBuilder.Child<TextMeshProUGUI>(point, "Label");
                // Legend templates whose %1% and %2% take the range ends, e.g. 1.10 and 1.47.
                g.SelectedUsersLegend.text = "Users: %1% to %2%";
                g.AllGroupsLegend.text = "All groups: %1% to %2%";
                g.UserPointsSelectedColor = new Color(1f, 0.8f, 0.2f);
                g.UsersMaterialHover = Material("UsersHover");
                g.AllGroupsMaterialHover = Material("AllGroupsHover");
                g.UserMaterialHover = Material("UserHover");
            });
        }

        /// <summary>
        /// A data point's position in the chart's local space, compared with the user points'
        /// anchored positions.
        /// </summary>
        private static Vector2 ChartPosition(GraphChartBase chart, double x, double y)
        {
            chart.PointToLocalSpace(out Vector3 position, x, y);
            return position;
        }

        // ---- J111: improvement by user ----

        [Fact]
        public void J111_TheImprovementBarsShowEachUserWithTheAverageAndGroupLinesAndAUserCanBeSelectedHoveredOrHidden()
        {
            OrgWithUsers();
            Login(Admin);
            ImprovementGraph graph = ImprovementWidget();
            StatsLock(graph, false);
            RunUntilIdle();
            FrameLoop.Run(3);

            Assert.Equal(new[] { "Bob Baker", "Eve User", "Cara Cole" }, UserRows(graph));
            // Improvement is the rise from first to latest score as a percentage: (1.7 − 1.5) /
            // 1.5 = 13.3%, (1.4 − 1.0) / 1.0 = 40%, (1.3 − 0.8) / 0.8 = 62.5%.
            Assert.Equal(new[] { 13.3, 40.0, 62.5 }, new[] { "Bar0", "Bar1", "Bar2" }.Select(b => Math.Round(graph.Bar.DataSource.GetValue(b, "All"), 1)));
            Assert.Equal(new[] { "13.3%", "40.0%", "62.5%" }, Labels(graph.BarValuesWrapper));
            // Name labels put first and last name on two lines.
            Assert.Equal(new[] { "Bob\nBaker", "Eve\nUser", "Cara\nCole" }, Labels(graph.BarLegendsWrapper));
            // The average (13.33 + 40 + 62.5) / 3 = 38.61%, also drawn as the Average line.
            Assert.Equal("Users: 38.6%", graph.SelectedUsersLegend.text);
            Assert.Equal("All groups: 38.6%", graph.AllGroupsLegend.text);
            Assert.Equal(new[] { 38.61f, 38.61f }, Points(graph.Graph, "Average").Select(v => (float)Math.Round(v, 2)));
            ChartBarPointerHandler[] bars = graph.Bar.GetComponentsInChildren<ChartBarPointerHandler>();
            Assert.Equal(3, bars.Length);

            // Selecting the trainee, the second row, gives bar 1 the selected material and colours
            // the second value label, child 2 after the template.
            graph.UsersListContainer.GetChild(2).GetComponent<HoverEvents>().PointerClick.Invoke();
            Assert.Equal("BarSelected", bars[1].GetComponent<Image>().material.name);
            Assert.Equal(graph.SelectedUserColor, graph.BarValuesWrapper.GetChild(2).GetComponent<TMP_Text>().color);
            // Hover swaps bar 0 to the hover material, and leaving restores the plain one.
            bars[0].OnPointerEnter(null);
            Assert.Equal("BarHover", bars[0].GetComponent<Image>().material.name);
            bars[0].OnPointerExit(null);
            Assert.Equal("Bar", bars[0].GetComponent<Image>().material.name);

            // Hiding the third user leaves two bars and two value labels after three frames.
            graph.UsersListContainer.GetChild(3).Find("EyeIcon").GetComponent<Toggle>().isOn = false;
            FrameLoop.Run(3);
            Assert.Equal(new[] { "13.3%", "40.0%" }, Labels(graph.BarValuesWrapper));
            Assert.Equal(2, graph.Bar.GetComponentsInChildren<ChartBarPointerHandler>().Length);

            graph.DownloadGraph();
            RunUntilIdle();
            string pdf = File.ReadAllText(Application.OpenedURLs.Last());
            Assert.Contains("VELVOLIO report: ImprovementWidget", pdf);
            Assert.Contains("data.sessions[2].name: Cara Cole", pdf);
            // The pattern accepts either 62.5 or 62.49 for the third user's value.
            Assert.Matches(@"data\.sessions\[2\]\.value: 62\.(5|49)", pdf);
            AssertNoException(StatsClasses);
        }

        [Fact]
        public void J111_ARefetchAfterScrollingAndSelectingTheLastBarShowsTheBarsFromTheStartAndEachStaysSelectable()
        {
            OrgWithUsers();
            // Three more members, each with a 1.0 session 10 days ago and a 1.1 + i one 5 days
            // ago; six users make the bar area scroll, offset −130 at its far end.
            for (int i = 0; i < 3; i++)
            {
                lock (Server.Store.Lock)
                {
                    OrgUser("user-" + i, "Member" + i, "Test", "group-1", "F", "1990-01-01");
                }
                PastSession("member" + i + "@example.com", 1.0f, 10, Trial(true, 4, 1.0, 0.8f));
                PastSession("member" + i + "@example.com", 1.1f + i, 5, Trial(true, 4, 1.1 + i, 0.8f));
            }
            Login(Admin);
            ImprovementGraph graph = ImprovementWidget();
            StatsLock(graph, false);
            RunUntilIdle();
            FrameLoop.Run(3);
            RectTransform area = graph.Bar.transform.parent.GetComponent<RectTransform>();
            graph.HorizontalScrollbar.value = 1f;
            Assert.Equal(-130f, area.offsetMin.x);
            // Child 6 is the sixth user row, the last listed one, whose bar is selected.
            graph.UsersListContainer.GetChild(6).GetComponent<HoverEvents>().PointerClick.Invoke();
            string last = UserRows(graph).Last();
            // That user is removed from the store before the refetch, so the selected user no
            // longer exists.
            lock (Server.Store.Lock)
            {
                Server.Store.Users.RemoveAll(u => u.FullName == last);
            }

            // After the refetch the area is back at offset 0 and the first row still selects bar
            // 0.
            graph.FetchData();
            RunUntilIdle();
            FrameLoop.Run(3);
            Assert.Equal(0f, area.offsetMin.x);
            graph.UsersListContainer.GetChild(1).GetComponent<HoverEvents>().PointerClick.Invoke();
            Assert.Equal("BarSelected", graph.Bar.GetComponentsInChildren<ChartBarPointerHandler>()[0].GetComponent<Image>().material.name);
            AssertNoException(StatsClasses);
        }

        /// <summary>
        /// The improvement widget: the line chart with the zero, average and group lines, the bar
        /// chart with its one group and its bar item (which reports hover and press), and the
        /// value and name label templates.
        /// </summary>
        private static ImprovementGraph ImprovementWidget()
        {
            return StatsWidget<ImprovementGraph>(g =>
            {
                foreach (string category in new[] { "ZeroBaseline", "Average", "AllGroups" })
                {
                    g.Graph.DataSource.AddCategory(category, Material(category), 2, new MaterialTiling(), null, false, null, 0);
                }
                g.Bar.DataSource.AddGroup("All");
                g.Bar.gameObject.AddComponent<ItemLabels>();
                g.Bar.GetComponent<RectTransform>().sizeDelta = new Vector2(650, 300);
                GameObject prefabs = new GameObject("Prefabs");
                prefabs.SetActive(false);
                GameObject bar = new GameObject("Bar", typeof(RectTransform));
                bar.transform.SetParent(prefabs.transform, false);
                bar.AddComponent<Image>();
                bar.AddComponent<ChartBarPointerHandler>();
                SceneBuilder.Set(g.Bar, "barPrefab", bar);
                Container(g.BarValuesWrapper, "Value").gameObject.AddComponent<TextMeshProUGUI>();
                Container(g.BarLegendsWrapper, "Name").gameObject.AddComponent<TextMeshProUGUI>();
                g.SelectedUsersLegend.text = "Users: %1%";
                g.AllGroupsLegend.text = "All groups: %1%";
                g.BarMaterial = Material("Bar");
                g.BarMaterialInverted = Material("BarInverted");
                g.BarMaterialHover = Material("BarHover");
                g.BarMaterialHoverInverted = Material("BarHoverInverted");
                g.BarMaterialSelected = Material("BarSelected");
                g.BarMaterialSelectedInverted = Material("BarSelectedInverted");
                g.SelectedUserColor = new Color(1f, 0.8f, 0.2f);
            });
        }

        // ---- J113: a statistics report ----

        [Fact]
        public void J113_AStatsReportIsSavedAsAPdfInDownloadsAndOpened()
        {
            OrgWithUsers();
            Login(Admin);
            BaselineGraph graph = BaselineWidget();
            StatsLock(graph, false);
            RunUntilIdle();
            // Busy state set by hand; a successful save must restore it too.
            graph.DownloadButton.interactable = false;
            graph.DownloadLoader.SetActive(true);

            graph.DownloadGraph();
            RunUntilIdle();

            string file = Application.OpenedURLs.Last();
            Assert.Equal(Path.Combine(_home, "Downloads"), Path.GetDirectoryName(file));
            // The name holds the local date with the full month name followed by three two-digit
            // time fields.
            Assert.Matches(@"^VELVOLIO-Baselines-" + DateTime.Now.ToString("yyyy-MMMM-dd") + @"-\d\d-\d\d-\d\d\.pdf$", Path.GetFileName(file));
            string pdf = File.ReadAllText(file);
            Assert.Contains("VELVOLIO report: BaselineWidget", pdf);
            Assert.Contains("data.name: Ada Admin", pdf);
            Assert.Contains("data.orgData.name: ALL GROUPS", pdf);
            Assert.Contains("data.sessions[1].name: Eve User", pdf);
            // The trainee's initial baseline 1 and current baseline 1.4.
            Assert.Contains("data.sessions[1].ib: 1", pdf);
            Assert.Contains("data.sessions[1].cb: 1.4", pdf);
            Assert.Equal("The report has been saved to your Downloads folder.", NotificationsManager.Notifications.Last().Message);
            Assert.True(graph.DownloadButton.interactable);
            Assert.False(graph.DownloadLoader.activeSelf);
            AssertNoException(StatsClasses);
        }

        [Fact]
        public void J113_WithoutADownloadsFolderTheReportIsKeptInTheAppsDataFolder()
        {
            OrgWithUsers();
            // Without a Downloads folder the report is saved in the app's persistent data folder
            // instead.
            Directory.Delete(Path.Combine(_home, "Downloads"));
            Login(Admin);
            BaselineGraph graph = BaselineWidget();
            StatsLock(graph, false);
            RunUntilIdle();

            graph.DownloadGraph();
            RunUntilIdle();

            Assert.Equal(PersistentDataPath, Path.GetDirectoryName(Application.OpenedURLs.Last()));
            Assert.StartsWith("%PDF", File.ReadAllText(Application.OpenedURLs.Last()));
        }

        [Fact]
        public void J113_WhenTheReportServiceCannotBeReachedTheButtonComesBack()
        {
            OrgWithUsers();
            Login(Admin);
            BaselineGraph graph = BaselineWidget();
            StatsLock(graph, false);
            RunUntilIdle();
            UnityWebRequest.OutsideHostsURL = "";
            graph.DownloadButton.interactable = false;
            graph.DownloadLoader.SetActive(true);

            graph.DownloadGraph();
            RunUntilIdle();

            Assert.True(graph.DownloadButton.interactable);
            Assert.False(graph.DownloadLoader.activeSelf);
            Assert.Empty(Application.OpenedURLs);
        }

        // ---- Org statistics: users, scenes and helpers ----

        private static readonly string[] StatsClasses = { "StatsGraph", "StatsFilters", "StatsUsers", "StatsGraphLock", "SessionsGraph", "BaselineGraph", "ImprovementGraph", "ChartBarPointerHandler" };

        /// <summary>
        /// Three end users of the organisation, with their sessions: Eve (Morning Group), and
        /// Bob and Cara (Evening Group).
        /// </summary>
        private void OrgWithUsers()
        {
            // The Evening Group and its two members are written under the store lock, as every
            // direct store write here is.
            lock (Server.Store.Lock)
            {
                Server.Store.Groups.Add(new Group { Instance = "group-2", OrgId = "org-1", Name = "Evening Group", Description = "", OwnerId = "user-admin" });
                OrgUser("user-bob", "Bob", "Baker", "group-2", "M", "2000-03-01");
                OrgUser("user-cara", "Cara", "Cole", "group-2", "F", "1985-07-01");
            }
            // First and latest scores per user drive the orderings and percentages: trainee 1.0 to
            // 1.4, male member 1.5 to 1.7, female member 0.8 to 1.3.
            PastSession(EndUser, 1.0f, 40, Trial(true, 4, 1.0, 0.8f));
            PastSession(EndUser, 1.2f, 20, Trial(true, 4, 1.2, 0.8f));
            PastSession(EndUser, 1.4f, 2, Trial(true, 4, 1.4, 0.8f));
            PastSession("bob@example.com", 1.5f, 10, Trial(true, 4, 1.5, 0.8f));
            PastSession("bob@example.com", 1.7f, 1, Trial(true, 4, 1.7, 0.8f));
            PastSession("cara@example.com", 0.8f, 30, Trial(true, 4, 0.8, 0.8f));
            PastSession("cara@example.com", 1.3f, 25, Trial(true, 4, 1.3, 0.8f));
        }

        /// <summary>
        /// Adds an end user straight to the store; callers hold Server.Store.Lock. The email is the
        /// lower-cased first name, the form PastSession's callers use, and the password is Password
        /// hashed with Store.Sha1.
        /// </summary>
        private void OrgUser(string instance, string firstName, string lastName, string groupId, string gender, string dob)
        {
            Server.Store.Users.Add(new User
            {
                Instance = instance, OrgId = "org-1", Email = firstName.ToLowerInvariant() + "@example.com", FirstName = firstName, LastName = lastName,
                Password = Store.Sha1(Password), Role = "END_USER", GroupId = groupId, AdminId = "user-admin", UserPackage = "full", Gender = gender, DOB = dob,
                Package = new UserPackageInfo { GoalSettingAccess = true, IndividualStatsAccess = true }, RegDate = "2024-02-01T09:00:00", AcceptedTerms = true,
                Programs = new List<string> { "ntp-foundations" }, iCurNTp = 1,
            });
        }

        /// <summary>
        /// The progression widget: its chart with the average, band, organisation and user
        /// template categories, and the organisation count captions.
        /// </summary>
        private static SessionsGraph SessionsWidget()
        {
            SessionsGraph graph = StatsWidget<SessionsGraph>(g =>
            {
                // User0 is the template line for users; the others are the shared series.
                foreach (string category in new[] { "Average", "NormalizedBottom", "NormalizedTop", "AllGroups", "User0" })
                {
                    g.Graph.DataSource.AddCategory(category, Material(category), 2, new MaterialTiling(), Material(category + "Fill"), false, Material(category + "Point"), 8);
                }
                g.UserLineNormal = Material("UserLineNormal");
                g.UserLineDimmed = Material("UserLineDimmed");
                g.UserLineHighlight = Material("UserLineHighlight");
                g.UserLineSelected = Material("UserLineSelected");
                g.Graph.GetComponent<RectTransform>().sizeDelta = new Vector2(900, 400);
                // The chart's hover events are wired to the widget's handlers by hand.
                g.Graph.LineHovered.AddListener(g.OnLineHovered);
                g.Graph.NonHovered.AddListener(g.OnLineUnhovered);
                // Count captions whose %1% the widget fills.
                g.OrgDataUsersCount.text = "%1% users";
                g.OrgDataGroupsCount.text = "%1% groups";
                g.OrgDataTrainersCount.text = "%1% trainers";
                // Drops the tooltip's stand-alone graph reference, leaving it null.
                Replace(g.tooltip, "PopulateGraph", null);
            });
            // One frame lets the widget start before the test uses it.
            FrameLoop.Run(1);
            return graph;
        }

        /// <summary>
        /// The stats page's lock: the sample-data blocker over the graphs, shown as the
        /// organisation dashboard decided (no user with a baseline yet).
        /// </summary>
        private static StatsGraphLock StatsLock(StatsGraph graph, bool useFakeStatsData)
        {
            // The dashboard sits on an inactive object so it doesn't start on its own; the lock
            // reads its UseFakeStatsData flag.
            GameObject holder = new GameObject("OrganizationDashboard");
            holder.SetActive(false);
            PopulateOrganizationDashboard dashboard = holder.AddComponent<PopulateOrganizationDashboard>();
            dashboard.UseFakeStatsData = useFakeStatsData;
            return SceneBuilder.Screen<StatsGraphLock>(l =>
            {
                l.OrgDashboard = dashboard;
                l.Graphs = new[] { graph };
            });
        }

        /// <summary>
        /// Switches on the toggle of that label in a filter group.
        /// </summary>
        private static void Choose(ToggleGroup group, string label)
        {
            // Children without a Toggle are skipped; Single throws if no toggle or several carry
            // the label, so a misspelt label fails the test.
            group.transform.Cast<Transform>().Select(t => t.GetComponent<Toggle>()).Single(t => t != null && t.GetComponentInChildren<Text>().text == label).isOn = true;
        }

        /// <summary>
        /// Presses the shown item of that label in a list.
        /// </summary>
        private static void Press(Transform list, string label)
        {
            // Only active items count, so hidden templates never match; Single fails on none or
            // duplicates.
            list.Cast<Transform>().Single(t => t.gameObject.activeSelf && t.GetComponentInChildren<TMP_Text>().text == label).GetComponent<Button>().onClick.Invoke();
        }

        private static string[] Labels(Transform list)
        {
            // Texts of the shown items in child order, templates left out by their inactive state.
            return list.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.GetComponentInChildren<TMP_Text>().text).ToArray();
        }

        /// <summary>
        /// The names in a widget's users list, in their order.
        /// </summary>
        private static string[] UserRows(StatsGraph graph)
        {
            // Skip(1) drops child 0, the row template that Container adds, and hidden rows are
            // left out.
            return graph.UsersListContainer.Cast<Transform>().Skip(1).Where(t => t.gameObject.activeSelf).Select(t => t.GetComponent<TMP_Text>().text).ToArray();
        }

        // ---- Scenes ----

        /// <summary>
        /// The end-user dashboard: its pages in tab order, and the home graph with its categories
        /// and parts.
        /// </summary>
        private static PopulateEndUserDashboard EndUserDashboard()
        {
            // The graph sits earlier in the scene than the dashboard that fills it, so it has
            // started by then.
            PopulateGraphSession graph = HomeGraph();
            FrameLoop.Run(1);
            return SceneBuilder.Screen<PopulateEndUserDashboard>(d =>
            {
                TabSelector tabs = d.Pages_TabSelector;
                // Tab order matters: index 1 is Home, 3 Help and 8 LiteHome, positions the mode
                // references and the comment-jump test rely on.
                tabs.TabGameObjects = new[] { "UpdateProfile", "Home", "Billing", "Help", "FamilyAccount", "IndividualStats", "OpenTraining", "Coach", "LiteHome", "LiteHelp" }
                    .Select(n => SceneBuilder.Child<RectTransform>(tabs, n).gameObject).ToArray();
                // The dashboard and its mode point at the graph built above instead of copies of
                // their own.
                Replace(d, "Home_PopulateGraph", graph);
                DashboardModeEnduser mode = SceneBuilder.Screen<DashboardModeEnduser>(m =>
                {
                    Replace(m, "_tabSelector", tabs);
                    Replace(m, "_standardHome", tabs.TabGameObjects[1].transform);
                    Replace(m, "_liteHome", tabs.TabGameObjects[8].transform);
                    Replace(m, "_helpPage", tabs.TabGameObjects[3].transform);
                    Replace(m, "_graph", graph.transform);
                }, d.transform);
                // Both carousels get a slide template with title, subtitle and a slider whose
                // overlay holds a text.
                foreach (Carousel carousel in new[] { Get<ProgramPhaseCarouselManager>(d, "Home_Carousel_ProgramPhases").ProgramCarousel, Get<ProgramPhaseCarouselManager>(d, "Home_Carousel_ProgramPhases").PhaseCarousel })
                {
                    carousel.gameObject.AddComponent<HorizontalLayoutGroup>();
                    Transform slide = Container(carousel.transform, "Slide");
                    slide.gameObject.AddComponent<Canvas>();
                    SceneBuilder.Child<TextMeshProUGUI>(slide, "Title");
                    SceneBuilder.Child<TextMeshProUGUI>(slide, "SubTitle");
                    SceneBuilder.Child<TextMeshProUGUI>(SceneBuilder.Child<RectTransform>(SceneBuilder.Child<RectTransform>(SceneBuilder.Child<Slider>(slide, "Slider"), "SliderMask"), "Overlay"), "Text");
                }
                Transform square = Container(d.Help_HelpSquares.ContentParent, "Square");
                SceneBuilder.Child<Image>(square, "Icon");
                SceneBuilder.Child<TextMeshProUGUI>(square, "Text");
                SceneBuilder.Child<Button>(square, "Button");
                // Builds the leaderboard's tabs and rows.
                Leaderboard(d.Home_Leaderboard);
                d.DashboardMode = mode;
                graph.DashboardMode = mode;
                // Scripts under the dashboard still pointing at a separate graph or chart of the
                // same type are relinked to these.
                LinkAll(d, graph);
                LinkAll(d, graph.GetComponent<GraphChart>());
            });
        }

        /// <summary>
        /// The home progression graph: the chart with its two baseline categories and the
        /// highlight template.
        /// </summary>
        private static PopulateGraphSession HomeGraph()
        {
            return SceneBuilder.Screen<PopulateGraphSession>(g =>
            {
                GraphChart chart = g.gameObject.AddComponent<GraphChart>();
                // Baseline0 and Baseline1 categories; the dual-task test clicks a point of
                // Baseline1.
                chart.DataSource.AddCategory("Baseline0", Material("Line0"), 2, new MaterialTiling(), Material("Fill0"), false, Material("Point0"), 20);
                chart.DataSource.AddCategory("Baseline1", Material("Line1"), 2, new MaterialTiling(), Material("Fill1"), false, Material("Point1"), 20);
                SceneBuilder.Child<RectTransform>(g.HighlightedPointTemplate.transform, "Circle");
                // Highlight columns Targets, Exercise and Phase, each with an item button holding
                // a label.
                SceneBuilder.Set(g.HighlightSelector, "_categoryContents", new[] { "Targets", "Exercise", "Phase" }.Select(n =>
                {
                    Transform column = SceneBuilder.Child<RectTransform>(g.HighlightSelector, n);
                    SceneBuilder.Child<TextMeshProUGUI>(SceneBuilder.Child<Button>(column, "Item"), "Label");
                    return column;
                }).ToArray());
                // LinkAll(g, g) points the graph's child scripts at the graph itself.
                LinkAll(g, g);
                LinkAll(g, chart);
            });
        }

        /// <summary>
        /// The leaderboard's type and period tabs (the period tabs under one manager) and its
        /// five rows.
        /// </summary>
        private static void Leaderboard(Leaderboard board)
        {
            // TabKeyItem is a private nested type, so items are made through reflection, each
            // pairing a key string with a TabActionItem named after it.
            Type keyType = typeof(Leaderboard).GetNestedType("TabKeyItem", BindingFlags.NonPublic);
            Func<TabActionManager, string[], Array> tabs = (manager, keys) =>
            {
                Array items = Array.CreateInstance(keyType, keys.Length);
                for (int i = 0; i < keys.Length; i++)
                {
                    object item = Activator.CreateInstance(keyType);
                    keyType.GetField("Key").SetValue(item, keys[i]);
                    keyType.GetField("TabItem").SetValue(item, SceneBuilder.Screen<TabActionItem>(t => t.name = keys[i], manager.transform));
                    items.SetValue(item, i);
                }
                // The manager's tabs are the same items in key order, so tab names equal the keys
                // PressTab and the selected-index checks look up.
                manager.Tabs = items.Cast<object>().Select(t => (TabActionItem)keyType.GetField("TabItem").GetValue(t)).ToArray();
                return items;
            };
            SceneBuilder.Set(board, "_typeTabs", tabs(SceneBuilder.Child<TabActionManager>(board, "TypeTabs"), new[] { "performance", "frequency", "improvement" }));
            SceneBuilder.Set(board, "_periodTabs", tabs(SceneBuilder.Child<TabActionManager>(board, "PeriodTabs"), new[] { "week", "month", "year", "alltime" }));
            // Five rows under the table; rows past the ranked users show ---.
            SceneBuilder.Set(board, "_leaderboardRows", Enumerable.Range(0, 5).Select(i => SceneBuilder.Screen<LeaderboardRow>(null, Get<GameObject>(board, "_table").transform)).ToArray());
        }

        /// <summary>
        /// A list whose children are its items: the parts built under it move beside it (the
        /// scene keeps them elsewhere), and its item template becomes its first child.
        /// </summary>
        private static Transform Container(Transform list, string templateName)
        {
            // Children are copied to an array first because reparenting changes the list while it
            // is being walked; the template then becomes the first child.
            foreach (Transform part in list.Cast<Transform>().ToArray())
            {
                part.SetParent(list.parent, false);
            }
            return SceneBuilder.Child<RectTransform>(list, templateName);
        }

        /// <summary>
        /// Links every reference of the scripts under root that the scene points at the one
        /// part (the graph, say) to that part, in place of a stand-alone copy built for it.
        /// </summary>
        private static void LinkAll(Component root, Component part)
        {
            // Passing true includes inactive objects, so templates and closed panels are relinked
            // too.
            foreach (MonoBehaviour script in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Walks every class from the script's own type up to MonoBehaviour, since
                // DeclaredOnly returns only each class's own fields.
                for (Type type = script.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Relinked only if the field can hold the part, isn't typed as plain
                        // MonoBehaviour or Component, and holds another object of exactly the
                        // part's type, e.g. a separately built PopulateGraphSession.
                        if (field.FieldType.IsAssignableFrom(part.GetType()) && field.FieldType != typeof(MonoBehaviour) && field.FieldType != typeof(Component)
                            && field.GetValue(script) is Component other && other != part && other.GetType() == part.GetType())
                        {
                            Replace(script, field.Name, part);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A statistics widget: the graph with its users list (row template, the "all" and
        /// average toggles, the sort buttons), and its filter and user-selection panels, closed.
        /// </summary>
        private static T StatsWidget<T>(Action<T> setup) where T : StatsGraph
        {
            return SceneBuilder.Screen<T>(g =>
            {
                // Filter and user panels come first, then the list row template with its eye
                // toggle and stats button.
                FilterPanel(g.Filters);
                UsersPanel(g.UserFilters);
                Transform row = Container(g.UsersListContainer, "Row");
                row.gameObject.AddComponent<TextMeshProUGUI>();
                row.gameObject.AddComponent<HoverEvents>();
                SceneBuilder.Child<Toggle>(row, "EyeIcon");
                SceneBuilder.Child<Button>(row, "StatsIcon");
                // The widget's sort label is a TitleText sibling under the dropdown.
                SortButtons(g.DropdownSortUsersWrapper, "TitleText");
                Transform header = SceneBuilder.Child<RectTransform>(g, "UsersHeader");
                SceneBuilder.Child<Toggle>(header, "All");
                // The users title moves under the header beside the All toggle.
                g.UsersTitle.transform.SetParent(header, false);
                SceneBuilder.Child<Toggle>(g.UsersSubtitle, "Average");
                // Widget-specific setup runs last, after the shared parts exist.
                setup(g);
            });
        }

        /// <summary>
        /// The filter panel: the gender, age, time and group toggles (the group list's template
        /// being "all groups"), the custom dates under their own row.
        /// </summary>
        private static void FilterPanel(StatsFilters filters)
        {
            Toggles(filters.GenderToggleGroup, "All", "Female", "Male");
            Toggles(filters.AgeToggleGroup, "All", "<16", "16-18", "19-21", "22-35", "35-65", ">65");
            Toggles(filters.TimeFilterToggleGroup, "All time", "This week", "Last two weeks", "This month", "Custom time period");
            Toggles(filters.OrgDataToggleGroup, "All groups");
            // The date inputs move under one CustomDates row, which the custom period shows.
            Transform custom = SceneBuilder.Child<RectTransform>(filters, "CustomDates");
            filters.CalendarFromInput.transform.SetParent(custom, false);
            filters.CalendarToInput.transform.SetParent(custom, false);
            // Closed until a test opens it.
            filters.gameObject.SetActive(false);
        }

        private static void Toggles(ToggleGroup group, params string[] labels)
        {
            foreach (string label in labels)
            {
                // Each toggle's label is a Text child, which Choose matches; only the first label
                // starts on.
                Toggle toggle = SceneBuilder.Child<Toggle>(group, label);
                SceneBuilder.Child<Text>(toggle, "Label").text = label;
                toggle.isOn = label == labels[0];
                toggle.group = group;
            }
        }

        /// <summary>
        /// The user-selection panel: the group, user, chip and suggestion lists with their
        /// templates, and the sort buttons under their label.
        /// </summary>
        private static void UsersPanel(StatsUsers users)
        {
            // Each item's text is on the item itself: the lists set it while the copy is still
            // hidden.
            foreach (Transform list in new[] { users.GroupListWrapper, users.UserListWrapper })
            {
                Transform item = Container(list, "Item");
                item.gameObject.AddComponent<TextMeshProUGUI>();
                item.gameObject.AddComponent<Button>();
                item.gameObject.AddComponent<HoverStyling>();
            }
            // Selected chips and autocomplete options get their own templates.
            Transform chip = Container(users.UserSelectedWrapper, "Chip");
            chip.gameObject.AddComponent<TextMeshProUGUI>();
            chip.gameObject.AddComponent<Button>();
            Transform option = Container(users.AutoCompleteWrapper, "Option");
            option.gameObject.AddComponent<TextMeshProUGUI>();
            SceneBuilder.Child<Button>(option, "Button");
            // The panel's sort label is the Sort text itself.
            SortButtons(users.DropdownSortUsersWrapper, null);
            users.gameObject.SetActive(false);
        }

        /// <summary>
        /// A sort dropdown: its open button then the four sorts, under the label showing the sort
        /// (the label being the wrapper's parent, or its sibling of the given name).
        /// </summary>
        private static void SortButtons(Transform wrapper, string labelName)
        {
            Transform parent = wrapper.parent;
            // With no label name the dropdown is itself a text object named Sort that shows the
            // sort; otherwise it is a plain Sort holder with a label child of that name.
            Transform dropdown = labelName == null ? SceneBuilder.Child<TextMeshProUGUI>(parent, "Sort").transform : SceneBuilder.Child<RectTransform>(parent, "Sort");
            wrapper.SetParent(dropdown, false);
            if (labelName != null)
            {
                SceneBuilder.Child<TextMeshProUGUI>(dropdown, labelName);
            }
            // This order fixes the child indexes: 0 Open, 1 HighToLow, 2 LowToHigh, 3 AToZ, 4
            // ZToA.
            foreach (string sort in new[] { "Open", "HighToLow", "LowToHigh", "AToZ", "ZToA" })
            {
                SceneBuilder.Child<Button>(wrapper, sort);
            }
        }

        /// <summary>
        /// The session calendar: its month grid built from the day-tile prefab, and the chooser
        /// with its three fixed children and its row template.
        /// </summary>
        private static IndividualStatsCalendar CalendarScreen()
        {
            return SceneBuilder.Screen<IndividualStatsCalendar>(c =>
            {
                // The day tile prefab is linked to this calendar and page, hidden, and handed to
                // the grid as the item it copies.
                IndividualStatsCalendarItem day = SceneBuilder.Screen<IndividualStatsCalendarItem>(d =>
                {
                    Replace(d, "_calendar", c.Calendar);
                    Replace(d, "_individualStatsCalendar", c);
                }, c.transform);
                day.gameObject.SetActive(false);
                Replace(c.Calendar, "_dayItem", day.transform);
                // The grid's children are its day cells: the month label and arrow sit beside it.
                Get<TMP_Text>(c.Calendar, "_monthLabel").transform.SetParent(c.transform, false);
                Get<Button>(c.Calendar, "_arrowRightBtn").transform.SetParent(c.transform, false);
                GameObject chooser = Get<GameObject>(c, "_selectSessionTooltip");
                // The three fixed children come before the Item row template, which is why Rows
                // filters on the Item- name prefix.
                foreach (string part in new[] { "Title", "Close", "Separator" })
                {
                    SceneBuilder.Child<RectTransform>(chooser.transform, part);
                }
                SceneBuilder.Child<TextMeshProUGUI>(SceneBuilder.Child<Button>(chooser.transform, "Item"), "Label");
            });
        }

        /// <summary>
        /// The individual stats page as the end-user dashboard holds it: three achievement tiles,
        /// the trial meters and radar sliders, the questionnaire block template, the response-time
        /// charts with their categories and highlight line, and the caption templates.
        /// </summary>
        private IndividualStats IndividualStatsScreen(TrainerCommentManager comments = null)
        {
            return SceneBuilder.Screen<IndividualStats>(s =>
            {
                // Without a given manager one is built under the page; the page and its comment
                // popup share the same one.
                comments = comments ?? CommentManager(s.transform);
                Replace(s, "_trainerCommentManager", comments);
                Replace(Get<PopupEditTrainerComment>(s, "_trainerCommentPopup"), "_trainerCommentManager", comments);
                // Three achievement tiles and three trial meters, each meter's slider given a
                // fill.
                SceneBuilder.Set(s, "_achievementBoxes", Enumerable.Range(0, 3).Select(i => AchievementTile<AchievementBox>(s.transform)).ToArray());
                SceneBuilder.Set(s, "_trialSuccessMeters", Enumerable.Range(0, 3).Select(i => SceneBuilder.Screen<TrialSuccessMeter>(m =>
                {
                    Slider slider = Get<Slider>(m, "_slider");
                    slider.fillRect = SceneBuilder.Child<Image>(slider, "Fill").rectTransform;
                }, s.transform)).ToArray());
                // The questionnaire block template is hidden, so the copies are what the tests
                // read.
                SceneBuilder.Screen<IndividualStatsQuestionnaireBlock>(null, Get<Transform>(s, "_questionnaireBlockContainer")).gameObject.SetActive(false);
                Radar(Get<CustomRadarGraph>(s, "_radarGraph"));
                ResponseTimeChart(Get<PopulateGraphResponseTime>(s, "_graphExerciseResponseTime"));
                ResponseTimeChart(Get<PopulateGraphResponseTime>(s, "_graphDualTaskResponseTime"));
                // %VALUE% placeholders that the page fills, e.g. 1.25 into Average %VALUE%s.
                Get<TMP_Text>(s, "_exerciseAverageResponseText").text = "Average %VALUE%s";
                Get<TMP_Text>(s, "_dualTaskSuccessRateText").text = "%VALUE%% success";
                Get<TMP_Text>(s, "_dualTaskAverageResponseText").text = "Average %VALUE%s";
                // The comment panel starts closed; the icon sprites are named hidden, read and
                // unread for the icon checks.
                Get<GameObject>(Get<TogglePanel>(s, "_trainerCommentTogglePanel"), "_panel").SetActive(false);
                SceneBuilder.Set(s, "_trainerCommentSpriteHidden", Sprite("hidden"));
                SceneBuilder.Set(s, "_trainerCommentSpriteRead", Sprite("read"));
                SceneBuilder.Set(s, "_trainerCommentSpriteUnread", Sprite("unread"));
            });
        }

        /// <summary>
        /// The end-user dashboard's header comment list joined to the home graph: the session
        /// tooltip on the graph with its four tabs, and the blocker that opens it on a point click.
        /// </summary>
        private static TrainerCommentManager HeaderComments(PopulateEndUserDashboard dash)
        {
            GraphChart chart = dash.Home_PopulateGraph.GetComponent<GraphChart>();
            if (Camera.main == null)
            {
                new GameObject("Main Camera").AddComponent<Camera>().tag = "MainCamera";
            }
            dash.gameObject.AddComponent<CanvasScaler>();
            SessionTooltip tooltip = null;
            TrainerCommentManager comments = SceneBuilder.Screen<TrainerCommentManager>(m =>
            {
                SceneBuilder.Screen<HeaderTrainerCommentItem>(null, Get<Transform>(m, "_trainerCommentSubItemContainer"));
                Replace(m, "_graphChart", chart);
                Replace(m, "_pages", dash.Pages_TabSelector);
                tooltip = Get<SessionTooltip>(m, "_sessionTooltip");
                // The tooltip's graph references go to the dashboard's home graph and chart.
                Replace(tooltip, "PopulateGraph", dash.Home_PopulateGraph);
                Replace(tooltip, "Graph", chart);
                Replace(tooltip, "TrainerCommentManager", m);
                TabActionManager tabs = SceneBuilder.Child<TabActionManager>(tooltip, "Tabs");
                // Four sections in this order; index 3 is the trainer comment that a header jump
                // opens.
                tooltip.TabSectionItems = new[] { "Questionnaire", "UserComment", "Info", "TrainerComment" }.Select(n => new SessionTooltip.TabSectionItem
                {
                    TabItem = SceneBuilder.Screen<TabActionItem>(null, tabs.transform),
                    Section = SceneBuilder.Child<RectTransform>(tooltip, n).gameObject,
                    ScrollRect = SceneBuilder.Child<ScrollRect>(tooltip, n + "Scroll"),
                }).ToArray();
                tabs.Tabs = tooltip.TabSectionItems.Select(t => t.TabItem).ToArray();
            }, dash.transform);
            GraphTooltipBgBlocker blocker = SceneBuilder.Screen<GraphTooltipBgBlocker>(b =>
            {
                Replace(b, "SessionTooltip", tooltip);
                Replace(b, "Graph", chart);
            }, dash.transform);
            // Chart point clicks are routed to the blocker's PointClicked.
            chart.PointClicked.AddListener(blocker.PointClicked);
            return comments;
        }

        /// <summary>
        /// The header's trainer-comment list: its item template and the parts it jumps through.
        /// </summary>
        private static TrainerCommentManager CommentManager(Transform parent)
        {
            return SceneBuilder.Screen<TrainerCommentManager>(m =>
            {
                // Item template under the sub-item container, and a tooltip left with no graph.
                SceneBuilder.Screen<HeaderTrainerCommentItem>(null, Get<Transform>(m, "_trainerCommentSubItemContainer"));
                Replace(Get<SessionTooltip>(m, "_sessionTooltip"), "PopulateGraph", null);
                Replace(Get<SessionTooltip>(m, "_sessionTooltip"), "TrainerCommentManager", m);
            }, parent);
        }

        private static T AchievementTile<T>(Transform parent) where T : MonoBehaviour
        {
            return SceneBuilder.Screen<T>(t =>
            {
                // Each tile gets its own icon table, with sprites named after the icon keys so
                // tests can check sprite.name.
                AchievementIcon icons = ScriptableObject.CreateInstance<AchievementIcon>();
                icons.Data = new[] { "default", "personal_best", "perfect_session", "sessions" }.Select(n => new AchievementIconData { Name = n, Image = Sprite(n) }).ToArray();
                SceneBuilder.Set(t, "_achievementIcons", icons);
            }, parent);
        }

        /// <summary>
        /// The radar's nine handles (high, threshold and low of each trial outcome) with their
        /// tooltips.
        /// </summary>
        private static void Radar(CustomRadarGraph radar)
        {
            // PointData is private and nested, so its entries are built by reflection, each naming
            // its field and slider.
            Type pointType = typeof(CustomRadarGraph).GetNestedType("PointData", BindingFlags.NonPublic);
            string[] fields = { "PTHigh", "PTThreshold", "PTLow", "NMHigh", "NMThreshold", "NMLow", "SMHigh", "SMThreshold", "SMLow" };
            Array points = Array.CreateInstance(pointType, fields.Length);
            for (int i = 0; i < fields.Length; i++)
            {
                object point = Activator.CreateInstance(pointType);
                Slider slider = SceneBuilder.Child<Slider>(radar, fields[i]);
                slider.handleRect = SceneBuilder.Child<RectTransform>(slider, "Handle");
                // Each handle gets a tooltip hover item.
                slider.handleRect.gameObject.AddComponent<SyleRio.Tooltip.TooltipHoverItem>();
                pointType.GetField("FieldName").SetValue(point, fields[i]);
                pointType.GetField("Slider").SetValue(point, slider);
                points.SetValue(point, i);
            }
            SceneBuilder.Set(radar, "_pointData", points);
        }

        /// <summary>
        /// A response-time chart: the graph with its template and filtered categories, and one
        /// highlight line.
        /// </summary>
        private static void ResponseTimeChart(PopulateGraphResponseTime chart)
        {
            GraphChart graph = chart.gameObject.AddComponent<GraphChart>();
            // ResponseTime has lines of width 2 and points of size 10; ResponseTimeFiltered has
            // line width 0, points only, of size 12.
            graph.DataSource.AddCategory("ResponseTime", null, 2, new MaterialTiling(),  null, false, Material("Point"), 10);
            graph.DataSource.AddCategory("ResponseTimeFiltered", null, 0, new MaterialTiling(),  null, false, Material("Point"), 12);
            // One highlight line with a Value text.
            SceneBuilder.Child<GraphHighlight>(Get<Transform>(chart, "HighlightLinesParent"), "Highlight").Value = SceneBuilder.Child<TextMeshProUGUI>(chart, "Value");
        }

        // ---- Past sessions, as the server holds them ----

        private static (bool success, int correct, double speed, float responseTime) Trial(bool success, int correct, double speed, float responseTime)
        {
            return (success, correct, speed, responseTime);
        }

        /// <summary>
        /// A session the user ran on the "Core" exercise (4 targets, 8 s) some days ago, with its
        /// trials, as the training scene posts them; returns its id.
        /// </summary>
        private string PastSession(string email, float score, int daysAgo, params (bool success, int correct, double speed, float responseTime)[] trials)
        {
            // Runs daysAgo days before now in UTC, with no dual task.
            return PastSession(email, score, DateTime.UtcNow.AddDays(-daysAgo), "", trials);
        }

        private string PastSession(string email, float score, DateTime runOn, string dualTask, params (bool success, int correct, double speed, float responseTime)[] trials)
        {
            lock (Server.Store.Lock)
            {
                // The user must exist under that email; the trials and the session share one new
                // id.
                User user = Server.Store.FindUserByEmail(email);
                string id = Store.NewId();
                for (int i = 0; i < trials.Length; i++)
                {
                    // Trials are recorded before the session, each with its index and 4 targets.
                    // For +React each also carries react results with its success flag and two
                    // times, 0.4 and 0.6 s, averaging 0.5 s; any other dual task leaves them
                    // empty.
                    Server.Store.RecordTrial(user, new TrialData
                    {
                        SessionID = id, iTrialIndex = i, iTargets = 4, bIsSuccess = trials[i].success, iNumberOfCorrectSelections = trials[i].correct,
                        fDifficultySpeed = trials[i].speed, fResponseTime = trials[i].responseTime, sNTe = "nte-core",
                        ReactResults = dualTask == "+React" ? "{\"bIsSuccess\":" + (trials[i].success ? "true" : "false") + ",\"Data\":[{\"fResponseTime\":0.4},{\"fResponseTime\":0.6}]}" : "",
                    });
                }
                // The session stores the given value as both norm and score, the trial count from
                // the array and the summed correct selections, e.g. 4 + 3 = 7 for two trials.
                Server.Store.RecordSession(user, new CapturedData
                {
                    Session = new SessionTrialData
                    {
                        SessionID = id, dDateRun = Store.ToApiDate(runOn), sNTP = "ntp-foundations", sNTe = "nte-core", sDualTask = dualTask, iTargets = 4, iTrials = trials.Length,
                        fTrialDuration = 8, fNormAt4 = score, fScore = score, iNumberOfCorrectSelections = trials.Sum(t => t.correct),
                    }
                });
                return id;
            }
        }

        /// <summary>
        /// The wellbeing questionnaire answered before the session.
        /// </summary>
        private void Answers(string email, string sessionId, string answers)
        {
            lock (Server.Store.Lock)
            {
                // Tied to the session by its id; the answers string maps question ids to chosen
                // options.
                Server.Store.RecordEadResult(Server.Store.FindUserByEmail(email), new EADResults { Instance = "ead-wellbeing", SessionId = sessionId, Answers = answers });
            }
        }

        // ---- Helpers ----

        /// <summary>
        /// No exception was logged from a frame or a request callback.
        /// </summary>
        private void AssertNoException(params string[] classNames)
        {
            // The class names go to LoggedExceptions; with none given it gets an empty array.
            Assert.Empty(LoggedExceptions(classNames));
        }

        /// <summary>
        /// Points a reference at the part the scene links it to, in place of the stand-alone one
        /// built for it (that one is removed before it wakes).
        /// </summary>
        private static void Replace(object target, string field, Component part)
        {
            // The reference the scene built for the field, which may be a component or a
            // GameObject.
            object built = Get<object>(target, field);
            GameObject builtObject = built is Component c ? c.gameObject : built as GameObject;
            // A field is written as a GameObject when declared as one or currently holding one;
            // then the part's GameObject is stored rather than the component.
            bool isGameObject = target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.FieldType == typeof(GameObject)
                || (built is GameObject);
            // The built object is destroyed unless it is the part's own object, so a reference
            // already at the part is kept; with a null part it is removed and the field set to
            // null.
            if (builtObject != null && builtObject != (part != null ? part.gameObject : null))
            {
                UnityEngine.Object.DestroyImmediate(builtObject);
            }
            SceneBuilder.Set(target, field, isGameObject && part != null ? (object)part.gameObject : part);
        }

        /// <summary>
        /// The labels of a list's shown rows (the template and fixed children left out).
        /// </summary>
        private static string[] Rows(Transform list)
        {
            // Rows are the active children named Item-, each label read from the row's first
            // child.
            return list.Cast<Transform>().Where(r => r.gameObject.activeSelf && r.name.StartsWith("Item-")).Select(r => r.GetChild(0).GetComponent<TMP_Text>().text).ToArray();
        }

        private static float[] Points(Component chart, string category)
        {
            List<DoubleVector3> data = chart.GetComponent<GraphChartBase>().DataSource.GetCategoryData(category).Data;
            bool curve = chart.GetComponent<GraphChartBase>().DataSource.GetCategoryData(category).IsBezierCurve;
            // For a Bezier category only every third entry, from index 0, is kept, e.g. indexes 0,
            // 3 and 6 of seven; y values are rounded to 3 decimals to compare with float literals.
            return data.Where((p, i) => !curve || i % 3 == 0).Select(p => (float)Math.Round(p.y, 3)).ToArray();
        }


        private static T Get<T>(object target, string field)
        {
            return SceneBuilder.Get<T>(target, field);
        }

        /// <summary>
        /// The manager holding the tabs of a leaderboard tab list (its items' common parent).
        /// </summary>
        private static TabActionManager TabManager(Leaderboard board, string field)
        {
            // Each tab item sits under its manager, so the first one's parent holds it.
            object tab = Get<Array>(board, field).GetValue(0);
            return ((TabActionItem)tab.GetType().GetField("TabItem").GetValue(tab)).transform.parent.GetComponent<TabActionManager>();
        }

        private static Sprite Sprite(string name)
        {
            // A 1×1 sprite; only its name matters to the assertions.
            Sprite sprite = UnityEngine.Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
            sprite.name = name;
            return sprite;
        }

        private static Material Material(string name)
        {
            // Materials on UI/Default, named so that material checks can compare names.
            return new Material(Shader.Find("UI/Default")) { name = name };
        }
    }
}
