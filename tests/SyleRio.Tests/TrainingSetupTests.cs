/*
 * Tests that drive an end user through preparing and starting training, the training scene's
 * exercise and trials, and the four dual tasks. Each test first edits the in-memory server store
 * under its lock and then logs in, so the client reads the changed data. BuildTrainingScene and
 * its Part, Child and Wired helpers stand up the training scene's objects by hand. FrameLoop then
 * advances frames while Input presses keys and VoiceControl.Hear speaks. Results are read back
 * from the client objects and from what the server store received, such as posted trials and
 * sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Recognissimo.Components;
using SyleRio.Onboarding;
using SyleRio.Tooltip;
using SyleRioServer;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace SyleRio.Tests
{
    /// <summary>
    /// Issue 10, first half: preparing and starting training, the exercise scene and its trials,
    /// and the dual tasks (J58–J72).
    /// </summary>
    public class TrainingSetupTests : AppTest
    {
        /// <summary>
        /// The account the store lookups and most logins use; the preview tests log in with another
        /// account.
        /// </summary>
        private const string EndUser = "user@example.com";

        /// <summary>
        /// Every input to the upcoming exercise comes from a different source here: the dual task's
        /// defaults, the first target setting's background, the program's strategy and mode, the
        /// user's trial duration and the baseline.
        /// </summary>
        [Fact]
        public void J58_TheUpcomingExerciseTakesTheDualTaskDefaultsTheThemeAndTheProgramsTargetsDurationAndSpeed()
        {
            // Store changes are made under Server.Store.Lock and before Login, so the login
            // already sees them.
            lock (Server.Store.Lock)
            {
                // The defaults are strings: "3" becomes the exercise's word count, and an empty
                // default ends up as 0 (see the memory count below). The dual task's iTargets
                // default does not win over the program's targets.
                Server.Store.DualTasks.Add(new DualTask
                {
                    Instance = "dt-stroop",
                    sTitle = "+Stroop",
                    OpenTrainingJSON = new List<OpenTrainingCustomInput>
                    {
                        new OpenTrainingCustomInput { Name = "iStroopWordCount", Default = "3" },
                        new OpenTrainingCustomInput { Name = "iTargets", Default = "1" },
                        new OpenTrainingCustomInput { Name = "iMemoryCount", Default = "" },
                    }
                });
                // The background, its blurred form and the opacity are expected to be copied from
                // the first target setting whatever theme the program names.
                Server.Store.TargetSettings[0].BackgroundURL = new TargetSettingBackground { Url = "Themes/bg.png", Blur = "Themes/bg-blur.png", Opacity = 0.4f };
                GetOrgProgramsResponseNTe nte = Server.Store.FindNTe("nte-core").Item;
                // Differs in case from the stored instance "dt-stroop", yet ChosenDualTask
                // resolves to it, so the lookup is expected to ignore case.
                nte.sDualTask = "DT-Stroop";
                nte.sTrialMode = "Adaptive";
                nte.BlueTargets = "Selective";
                // Only the theme's instance is expected in CurrentSelectedData.TargetSetting; the
                // background fields come from the target setting set just above.
                nte.TargetSetting = new ThemeSetting { Instance = "theme-classic", IsShowTargetSkin = true, IsShowBackground = true };
                // The user's trial duration is expected to replace the exercise's, giving 10
                // seconds below.
                Server.Store.FindUserByEmail(EndUser).TrialDuration = 10;
                // A posted first session with a 4-target score of 1.0 moves the program past its
                // assessment, so the speed below is scaled from that baseline.
                GiveBaseline(1.0f);
            }
            DataManager dataManager = Login(EndUser);
            dataManager.TrainingSceneType = TrainingSceneType.Training;

            // The first option of the first session group of the next session, the same exercise
            // LoginToTrain picks.
            dataManager.SetUpcomingExercise(dataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe[0]);

            CurrentExerciseData data = dataManager.CurrentSelectedData;
            Assert.Equal("nte-core", dataManager.SelectedNTeInstance);
            Assert.Equal("dt-stroop", dataManager.ChosenDualTask.Instance);
            // Taken from the dual task's default "3", as the program's exercise sets no word count
            // of its own.
            Assert.Equal(3, data.iStroopWordCount);
            Assert.Equal(0, data.iMemoryCount);
            Assert.Equal("theme-classic", data.TargetSetting);
            Assert.Equal("Themes/bg.png", data.BackgroundURL);
            Assert.Equal("Themes/bg-blur.png", data.BackgroundBlurURL);
            Assert.Equal(0.4f, data.BackgroundOpacity);
            // The program's 4 targets less one for the selective strategy, its 10 seconds, and
            // the 1.0 baseline times 1.5 for three targets, at 70% for an adaptive session.
            Assert.Equal(3, data.iTargets);
            // From the user's TrialDuration of 10, not from the exercise.
            Assert.Equal(10f, data.fTrialDuration);
            // 1.0 × 1.5 = 1.5 for three targets, × 0.7 for the adaptive mode = 1.05, compared to
            // three places.
            Assert.Equal(1.05f, data.fInitial_Speed, 3);
        }

        /// <summary>
        /// One exercise goes through GetNTeTargetDurationSpeed under several trial modes, so each
        /// mode's rule for targets and speed is checked against the same inputs.
        /// </summary>
        [Fact]
        public void J58_FixedOverrideAndAssessmentsKeepTheExerciseValuesAndOtherModesScaleTheBaselineSpeed()
        {
            lock (Server.Store.Lock)
            {
                // The user's own target count of 2, which the adaptive mode is expected to use in
                // place of the exercise's 4.
                Server.Store.FindUserByEmail(EndUser).Target = 2;
                GiveBaseline(1.0f);
            }
            DataManager dataManager = Login(EndUser);
            dataManager.TrainingSceneType = TrainingSceneType.Training;
            // The exercise's own values; an empty BlueTargets means no selective or distribute
            // strategy changes the target count.
            NTe exercise = new NTe { iTargets = 4, fTrialDuration = 8, fInitial_Speed = 0.5f, BlueTargets = "" };

            // FixedOverride keeps the exercise's 4 targets, 8 seconds and 0.5 speed unchanged.
            Assert.Equal((4, 8f, 0.5f), Prepare(dataManager, exercise, "FixedOverride"));
            // Two targets from the user; the baseline at two targets is 2.25 (see the comment
            // further down), × 0.7 for adaptive = 1.575.
            Assert.Equal((2, 8f, 1.575f), Prepare(dataManager, exercise, "Adaptive"));
            // FixedOverload keeps the exercise's 4 targets and sets the speed to 1.0 × 1.1 = 1.1,
            // the baseline at four targets.
            Assert.Equal((4, 8f, 1.1f), Prepare(dataManager, exercise, "FixedOverload"));
            // Distribute needs two targets although the program asks for one: the stamina speed of
            // 2.25 × 1.1 is then scaled by 0.66 for the target added.
            exercise.BlueTargets = "distribute";
            // The program now asks for one target, the case where distribute has to add one.
            dataManager.NextSessionInfo.Data.CurrentProgramInfo.iNTarg = 1;
            // 2.25 × 1.1 = 2.475, × 0.66 = 1.6335, which Prepare's three-place rounding turns into
            // the expected 1.634.
            Assert.Equal((2, 8f, 1.634f), Prepare(dataManager, exercise, "Stamina"));
            // Stays set for the call below: an assessment is expected to keep the exercise's
            // values even in adaptive mode, so the last result matches FixedOverride.
            dataManager.NextSessionInfo.Data.CurrentProgramInfo.IsAssessment = true;
            // BlueTargets is still "distribute" from above, yet the assessment still gives back
            // the exercise's 4 targets unchanged.
            Assert.Equal((4, 8f, 0.5f), Prepare(dataManager, exercise, "Adaptive"));
        }

        private static (int, float, float) Prepare(DataManager dataManager, NTe exercise, string trialMode)
        {
            // Writes the mode onto the shared NTe, so earlier changes such as BlueTargets carry
            // over to later calls.
            exercise.sTrialMode = trialMode;
            dataManager.GetNTeTargetDurationSpeed(exercise, out int targets, out float duration, out float speed);
            // Rounded to three places so products such as 1.6335 compare exactly in the tuple
            // equality of the callers.
            return (targets, duration, (float)Math.Round(speed, 3));
        }

        /// <summary>
        /// A first session already posted by the end user with the given 4-target score, so their
        /// program has moved past the assessment and has a baseline.
        /// </summary>
        private void GiveBaseline(float normAt4)
        {
            // The caller must hold Server.Store.Lock; the session is added straight into the
            // store.
            User user = Server.Store.FindUserByEmail(EndUser);
            // SessionID "s-1" marks this baseline session; FinishSession skips that ID to find the
            // session a test posts.
            Server.Store.Sessions.Add(new StoredSession
            {
                UserId = user.Instance,
                Data = new SessionData { SessionID = "s-1", SessionNumber = 1, fNormAt4 = normAt4, dDateRun = "2026-01-05T10:00:00", sNTe = "nte-core", iTargets = 4 },
                Captured = new CapturedData()
            });
            // With one session done the program counts as past its first session; AddDualTaskPhase
            // and OpenPreTraining rely on this.
            user.ProgramSessionsDone = 1;
        }

        /// <summary>
        /// Submitting with dual tasks off is expected to save the preference, add the next phase
        /// that has no dual task, and reload the training scene once.
        /// </summary>
        [Fact]
        public void J59_PreferencesWithDualTasksOffAreStoredAndTrainingStartsInTheAlternativePhase()
        {
            lock (Server.Store.Lock)
            {
                // Puts the dual-task phase next, which makes the preference popup the first step
                // of training.
                AddDualTaskPhase();
            }
            DataManager dataManager = LoginAs(TrainingSceneType.AdvancedTrainingPreference);
            // The next session is in a phase marked dual_task, the case that calls for the
            // preference questions.
            Assert.Equal("dual_task", dataManager.NextSessionInfo.Data.CurrentProgramInfo.GuidedProgramPhaseType);
            // The exercise is left inactive, since the popup must come first.
            TrainingScene scene = OpenTrainingScene(false);
            AdvancedTrainingPreferencePopup popup = PreferencePopup(scene);
            // Two frames let the popup's start-up code run before its buttons are used.
            FrameLoop.Run(2);

            // Submitting with neither question answered is expected to only post a notification.
            SceneBuilder.Get<Button>(popup, "_submitButton").onClick.Invoke();
            Assert.Equal("Please select your preferences.", NotificationsManager.Notifications.Last().Message);
            SceneBuilder.Get<Button>(popup, "_nextPageArrowBtn").onClick.Invoke();
            // Thirty frames let the page change finish before the page objects are checked.
            FrameLoop.Run(30);
            Assert.True(SceneBuilder.Get<GameObject>(popup, "_page2").activeSelf);
            Assert.False(SceneBuilder.Get<GameObject>(popup, "_page1").activeSelf);

            // Counted before submitting, so the added phase can be checked as exactly one more.
            int phasesBefore = dataManager.UserProgramInfo.Data.Programs.Last().Phases.Count;
            // Counts only training-scene loads from this point on.
            Func<int> loads = CountTrainingSceneLoads();
            // The toggles are reached by the question-plus-answer field names that PreferencePopup
            // gave them.
            SceneBuilder.Get<ToggleHoverStyling>(popup, "VariedOn").isOn = true;
            SceneBuilder.Get<ToggleHoverStyling>(popup, "DualTaskOff").isOn = true;
            SceneBuilder.Get<Button>(popup, "_submitButton").onClick.Invoke();
            // Waits for the save and the follow-up requests to finish.
            RunUntilIdle();

            // What the server stored, as opposed to the client copy checked after it.
            AdvancedTrainingPreference stored = Server.Store.FindUserByEmail(EndUser).AdvancedTrainingPreference;
            Assert.False(stored.Varied.IsDisable);
            Assert.True(stored.DualTask.IsDisable);
            Assert.True(dataManager.AllUserInfo.Data.HasAdvancedTrainingPreference);
            Assert.True(dataManager.AllUserInfo.Data.AdvancedTrainingPreference.DualTask.IsDisable);
            // With dual tasks off, the current phase moves on to core training.
            Assert.Equal("ph-core", dataManager.NextSessionInfo.Data.CurrentProgramInfo.sCurrentNTPPh);
            Assert.Equal("Core Training", dataManager.UserProgramInfo.Data.Programs.Last().Phases.Last().sTitle);
            // The core phase is added as a new phase after the previous ones, not put in place of
            // one.
            Assert.Equal(phasesBefore + 1, dataManager.UserProgramInfo.Data.Programs.Last().Phases.Count);
            Assert.Equal(TrainingSceneType.Training, dataManager.TrainingSceneType);
            // Exactly one reload: the training scene opens again in the Training scene type.
            Assert.Equal(1, loads());
        }

        /// <summary>
        /// A server failure after the preference is saved must leave the popup usable.
        /// </summary>
        [Fact]
        public void J59_WithDualTasksOffAFailedMoveToTheAlternativePhaseLetsTheUserRetry()
        {
            // OpenPreferencePopup already logged in and opened the popup, so the store change
            // below only affects later requests.
            AdvancedTrainingPreferencePopup popup = OpenPreferencePopup(out _);
            // The program is taken off the user meanwhile, so the server cannot give a next session.
            lock (Server.Store.Lock)
            {
                // Without programs the server cannot return the next session, so the move to the
                // next phase fails.
                Server.Store.FindUserByEmail(EndUser).Programs.Clear();
            }
            Func<int> loads = CountTrainingSceneLoads();
            SceneBuilder.Get<ToggleHoverStyling>(popup, "VariedOn").isOn = true;
            SceneBuilder.Get<ToggleHoverStyling>(popup, "DualTaskOff").isOn = true;
            Button submit = SceneBuilder.Get<Button>(popup, "_submitButton");
            submit.onClick.Invoke();
            RunUntilIdle();

            Assert.Equal("Oops, something went wrong. Please try again later.", LastNotification());
            // The submit button is enabled again so the user can retry.
            Assert.True(submit.interactable);
            // The loader shown while saving is hidden again.
            Assert.False(SceneBuilder.Get<GameObject>(popup, "_submitLoader").activeSelf);
            // No reload happens when the move fails.
            Assert.Equal(0, loads());
        }

        /// <summary>
        /// With dual tasks on, a stopped server makes the save itself fail; the popup stays in
        /// place for a retry.
        /// </summary>
        [Fact]
        public void J59_WithDualTasksOnTheSessionGoesToTheDualTaskStepAndAFailedSaveLetsTheUserRetry()
        {
            AdvancedTrainingPreferencePopup popup = OpenPreferencePopup(out DataManager dataManager);
            SceneBuilder.Get<ToggleHoverStyling>(popup, "VariedOff").isOn = true;
            SceneBuilder.Get<ToggleHoverStyling>(popup, "DualTaskOn").isOn = true;
            Button submit = SceneBuilder.Get<Button>(popup, "_submitButton");

            // Stops the server before submitting, so the save request fails.
            Server.Stop();
            submit.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("Oops, something went wrong. Please try again later.", NotificationsManager.Notifications.Last().Message);
            Assert.True(submit.interactable);
            // The scene type stays on the preference step, so training does not go ahead.
            Assert.Equal(TrainingSceneType.AdvancedTrainingPreference, dataManager.TrainingSceneType);
        }

        /// <summary>
        /// "Remove this time" moves only this session on to the next phase; "remove always" also
        /// stores the phase as excluded on the server.
        /// </summary>
        [Fact]
        public void J60_ADualTaskPhaseIsSwappedOnceThenAlwaysAndTrainingStartsInTheOtherPhase()
        {
            lock (Server.Store.Lock)
            {
                AddDualTaskPhase();
                // Every core group now offers only the dual exercise, which makes the core phase
                // the one the remove-always step excludes below.
                foreach (GetOrgProgramsResponseNTPPhGroups group in Phase("ph-core").SessionGroups)
                {
                    group.Option1 = "nte-dual";
                    group.Option2 = "";
                }
            }
            // The pre-advanced-training scene type shows the popup that lets the user drop the
            // current phase.
            DataManager dataManager = LoginAs(TrainingSceneType.PreAdvancedTraining);
            // Empty preferences, so the excluded list starts empty and the exclusion below can be
            // added to it.
            dataManager.AllUserInfo.Data.AdvancedTrainingPreference = new AdvancedTrainingPreference
            {
                Varied = new AdvancedTrainingPreferenceData(),
                DualTask = new AdvancedTrainingPreferenceData()
            };
            TrainingScene scene = OpenTrainingScene(false);
            // The popup needs a change-exercise button with a label and a remove panel that starts
            // hidden.
            PreAdvancedTrainingPopup popup = Part<PreAdvancedTrainingPopup>(scene.Root.transform, p =>
            {
                p.gameObject.AddComponent<PopupScrollScaler>();
                SceneBuilder.Set(p, "_popupConfirm", scene.Confirm);
                // A label under the button, since the label text is expected to switch to "Return"
                // while the panel is open.
                Button change = Child(p.transform, "ChangeExercise").AddComponent<Button>();
                Child(change.transform, "Label").AddComponent<TextMeshProUGUI>();
                SceneBuilder.Set(p, "_showRemoveExercisePanelButton", change);
                GameObject panel = Child(p.transform, "RemoveExercisePanel");
                // Hidden at first; the change-exercise button opens it.
                panel.SetActive(false);
                SceneBuilder.Set(p, "_removeExercisePanel", panel);
            });
            FrameLoop.Run(2);
            // The popup shows the next phase's title, here the dual phase added by
            // AddDualTaskPhase.
            Assert.Equal("Dual Task", SceneBuilder.Get<TMP_Text>(popup, "_phaseTitle").text);

            Button change = SceneBuilder.Get<Button>(popup, "_showRemoveExercisePanelButton");
            // Opens the remove panel and renames the button.
            change.onClick.Invoke();
            Assert.True(SceneBuilder.Get<GameObject>(popup, "_removeExercisePanel").activeSelf);
            Assert.Equal("Return", change.GetComponentInChildren<TMP_Text>().text);
            // A one-time removal: the session moves to the next phase and nothing is stored as
            // excluded.
            SceneBuilder.Get<Button>(popup, "_removeThisTimeButton").onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("ph-core", dataManager.NextSessionInfo.Data.CurrentProgramInfo.sCurrentNTPPh);
            Assert.Equal("Core Training", SceneBuilder.Get<TMP_Text>(popup, "_phaseTitle").text);
            // The panel closes after the one-time removal.
            Assert.False(SceneBuilder.Get<GameObject>(popup, "_removeExercisePanel").activeSelf);
            // A one-time removal leaves the server's excluded phases empty.
            Assert.Empty(Server.Store.FindUserByEmail(EndUser).ExcludedPhases);

            Func<int> loads = CountTrainingSceneLoads();
            // Removes the now current core phase for good; this time the training scene is
            // reloaded.
            SceneBuilder.Get<Button>(popup, "_removeAlwaysButton").onClick.Invoke();
            RunUntilIdle();
            // The server keeps the excluded phase by instance.
            Assert.Equal(new[] { "ph-core" }, Server.Store.FindUserByEmail(EndUser).ExcludedPhases);
            // With the core phase excluded, the next session goes to the assessment phase.
            Assert.Equal("ph-assessment", dataManager.NextSessionInfo.Data.CurrentProgramInfo.sCurrentNTPPh);
            // The client copy of the preference is expected to list one exclusion, carrying the
            // phase's title.
            AdvancedTrainingExcludedItem excluded = Assert.Single(dataManager.AllUserInfo.Data.AdvancedTrainingPreference.DualTask.Exclude);
            Assert.Equal("Core Training", excluded.sTitle);
            Assert.Equal("ph-core", Server.Store.FindUserByEmail(EndUser).AdvancedTrainingPreference.DualTask.Exclude.Single().Instance);
            Assert.Equal(TrainingSceneType.Training, dataManager.TrainingSceneType);
            // One reload, with the scene type set to Training.
            Assert.Equal(1, loads());
        }

        /// <summary>
        /// Logs the end user in as the end-user dashboard sends them to the training scene with
        /// the given scene type.
        /// </summary>
        private DataManager LoginAs(TrainingSceneType sceneType)
        {
            DataManager dataManager = Login(EndUser);
            // Marks the end-user dashboard as the page training returns to.
            dataManager.PreviousDashPage = DashboardPage.Enduser;
            // The scene type decides which popup or step the training scene shows first.
            dataManager.TrainingSceneType = sceneType;
            return dataManager;
        }

        private static Func<int> CountTrainingSceneLoads()
        {
            // Captured by the handler and the returned function, so each call to the function
            // reads the running count.
            int count = 0;
            // Adds one per load of a scene named TrainingScene; loads of other scenes add nothing.
            SceneManager.sceneLoaded += (scene, mode) => count += scene.name == "TrainingScene" ? 1 : 0;
            return () =>
            {
                // Two frames first, so a scene load started just before is reported before the
                // count is read.
                FrameLoop.Run(2);
                return count;
            };
        }

        /// <summary>
        /// Logs in a user whose next phase is a dual-task phase and opens the preference popup on
        /// the training scene.
        /// </summary>
        private AdvancedTrainingPreferencePopup OpenPreferencePopup(out DataManager dataManager)
        {
            lock (Server.Store.Lock)
            {
                // Needs the store lock because it changes the stored program, phases and user.
                AddDualTaskPhase();
            }
            dataManager = LoginAs(TrainingSceneType.AdvancedTrainingPreference);
            // The training scene opens without starting the exercise, as the popup comes first.
            AdvancedTrainingPreferencePopup popup = PreferencePopup(OpenTrainingScene(false));
            // Lets the popup start before the caller uses its toggles.
            FrameLoop.Run(2);
            return popup;
        }

        private static AdvancedTrainingPreferencePopup PreferencePopup(TrainingScene scene)
        {
            // The popup is built under the scene root and uses the shared confirm popup of the
            // scene.
            return Part<AdvancedTrainingPreferencePopup>(scene.Root.transform, p =>
            {
                p.gameObject.AddComponent<PopupScrollScaler>();
                SceneBuilder.Set(p, "_popupConfirm", scene.Confirm);
                // Two step circles, one for each page of the popup.
                SceneBuilder.Set(p, "_stepCircles", new[] { Part<StepCircle>(p.transform), Part<StepCircle>(p.transform) });
                // Each question is a pair of toggles in a group, none on at first.
                foreach (string question in new[] { "Varied", "DualTask" })
                {
                    // One group per question holds its On and Off toggles.
                    ToggleGroup group = Child(p.transform, question).AddComponent<ToggleGroup>();
                    // allowSwitchOff lets both toggles of a question be off, which is how the
                    // popup starts and what the empty-submit check needs.
                    group.allowSwitchOff = true;
                    foreach (string answer in new[] { "On", "Off" })
                    {
                        // Stored under names such as VariedOn and DualTaskOff, the names the tests
                        // use to find the toggles.
                        SceneBuilder.Set(p, question + answer, Part<ToggleHoverStyling>(group.transform, t =>
                        {
                            // Gives each toggle a HoverStyling component with its parts made.
                            Wired<HoverStyling>(t.gameObject);
                            t.group = group;
                        }));
                    }
                }
            });
        }

        /// <summary>
        /// A guided end user past their assessment, whose program goes on with a dual-task phase
        /// (each session runs +React) before core training.
        /// </summary>
        private void AddDualTaskPhase()
        {
            // A JSON round trip copies the core exercise, so the changes below leave "nte-core" as
            // it was.
            GetOrgProgramsResponseNTe dual = JsonUtility.FromJson<GetOrgProgramsResponseNTe>(JsonUtility.ToJson(Server.Store.FindNTe("nte-core").Item));
            // A new instance, so the copy is stored as a second exercise and not as a twin of the
            // core one.
            dual.Instance = "nte-dual";
            dual.sTitle = "Core +React";
            dual.sDualTask = "dt-react";
            // A +React exposure value is set along with the dual task.
            dual.iReactExposure = 3;
            // Added as a preset exercise, like the phase below.
            Server.Store.NTes.Add(new StoredNTe { IsPreset = true, Item = dual });
            // One group of five sessions, whose only option is the dual exercise.
            Server.Store.Phases.Add(new StoredPhase
            {
                IsPreset = true,
                Item = new GetOrgProgramsResponseNTPPh
                {
                    Instance = "ph-dual",
                    sTitle = "Dual Task",
                    sLDesc = "Track the targets while reacting to the cube.",
                    SessionGroups = new[] { new GetOrgProgramsResponseNTPPhGroups { Seq = 1, NumSessions = 5, Option1 = "nte-dual" } }
                }
            });
            // The dual phase sits between the assessment and core training, so after the baseline
            // below it is the next phase.
            Server.Store.FindNTp("ntp-foundations").Item.NTPPh = new[] { "ph-assessment", "ph-dual", "ph-core" };
            // Only guided users are moved through the program's phases.
            Server.Store.FindUserByEmail(EndUser).IsGuidedProgram = true;
            // Calls GiveBaseline, so callers must not add a baseline session of their own as well.
            GiveBaseline(1.0f);
        }

        /// <summary>
        /// Logs in a user with a baseline and a pre-session questionnaire and opens the pre-training
        /// popup on the training scene.
        /// </summary>
        private PreTraining OpenPreTraining(out DataManager dataManager, out TrainingScene scene)
        {
            lock (Server.Store.Lock)
            {
                // A baseline makes the next session a normal training session rather than the
                // assessment.
                GiveBaseline(1.0f);
                // Hangs the questionnaire on the first core session group, so the pre-training
                // popup gets its pages.
                AddPreSessionQuestionnaire();
            }
            dataManager = LoginAs(TrainingSceneType.Training);
            scene = OpenTrainingScene(false);
            PreTraining popup = PreTrainingPopup(scene);
            // Lets the popup build its first page before the test reads it.
            FrameLoop.Run(2);
            return popup;
        }

        private GetOrgProgramsResponseNTPPh Phase(string instance)
        {
            // Store lookup by instance; the caller reads and edits the stored phase item directly.
            return Server.Store.FindPhase(instance).Item;
        }

        /// <summary>
        /// Walks the whole pre-training popup: choosing the exercise and the dual task, the
        /// questionnaire's required page, and skipping to the exercise.
        /// </summary>
        [Fact]
        public void J61_BeforeASessionTheUserPicksTheExerciseAndDualTaskAnswersTheQuestionnaireAndStarts()
        {
            PreTraining popup = OpenPreTraining(out DataManager dataManager, out TrainingScene scene);

            Assert.Equal("Your Exercise", SceneBuilder.Get<TMP_Text>(popup, "_headerText").text);
            // The exercises of the session group are offered in order: core first, then quick.
            Assert.Equal(new[] { "nte-core", "nte-quick" }, popup.ExercisesAvailableList.Select(e => e.Instance));
            // Before any choice, the first exercise is selected.
            Assert.Equal("nte-core", dataManager.SelectedNTeInstance);
            // Options returns the radio group holding the hidden template (child 0) and the shown
            // options after it.
            Transform sessions = Options(popup, "_sessionRadioGroup");
            Assert.Equal(new[] { "Core", "Quick Core" }, Labels(sessions));
            Transform dualTasks = Options(popup, "_dtRadioGroup");
            // "None" comes first, then the dual tasks the questionnaire's select question offers.
            Assert.Equal(new[] { "None", "+React" }, Labels(dualTasks));
            // Child 2 is the second shown option: Quick Core here, +React in the next line.
            sessions.GetChild(2).GetComponent<Toggle>().isOn = true;
            dualTasks.GetChild(2).GetComponent<Toggle>().isOn = true;
            Assert.Equal("nte-quick", dataManager.SelectedNTeInstance);
            // Selecting the quick exercise sets up its three targets at once.
            Assert.Equal(3, dataManager.CurrentSelectedData.iTargets);
            Assert.Equal("Continue to the Questionnaire", SceneBuilder.Get<TMP_Text>(popup, "_nextPageButtonText").text);

            Button next = SceneBuilder.Get<Button>(popup, "_nextPageButton");
            // The first press leaves the exercise page for the questionnaire's first page.
            next.onClick.Invoke();
            Assert.Equal("Your goal", SceneBuilder.Get<TMP_Text>(popup, "_headerText").text);
            // The goal question is required, so a press with an empty answer stays on the page and
            // shows the error.
            next.onClick.Invoke();
            Assert.Equal("Your goal", SceneBuilder.Get<TMP_Text>(popup, "_headerText").text);
            EADQuestionText goal = popup.GetComponentInChildren<EADQuestionText>();
            // The error label is the last text of the question, which PreTrainingPopup makes sure
            // of.
            Assert.Equal("Cannot be empty", goal.GetComponentsInChildren<TextMeshProUGUI>().Last().text);
            SceneBuilder.Get<TMP_InputField>(goal, "_answer").text = "Sharper focus";
            Assert.Equal("Skip to Exercise", SceneBuilder.Get<TMP_Text>(popup, "_skipButtonText").text);
            // Skips the optional rest of the questionnaire and starts the exercise.
            SceneBuilder.Get<Button>(popup, "_skipButton").onClick.Invoke();

            Assert.True(scene.Exercise.activeSelf);
            Assert.False(popup.gameObject.activeSelf);
            // The dual task chosen earlier is expected to be set by its name.
            Assert.Equal("+React", dataManager.ChosenDualTask.Instance);
            // The protocol gets a state once it has started.
            Assert.True(FrameLoop.RunUntil(() => scene.Protocol.CurrentState != null, 10));
            // The quick exercise's three targets reach the protocol.
            Assert.Equal(3, scene.Protocol.NumberOfTargets);
        }

        /// <summary>
        /// Going back must keep the chosen exercise and the state of its radio option.
        /// </summary>
        [Fact]
        public void J61_GoingBackFromTheQuestionnaireKeepsThePickedExercise()
        {
            PreTraining popup = OpenPreTraining(out DataManager dataManager, out _);
            // Picks Quick Core, the second shown option.
            Options(popup, "_sessionRadioGroup").GetChild(2).GetComponent<Toggle>().isOn = true;

            SceneBuilder.Get<Button>(popup, "_nextPageButton").onClick.Invoke();
            Assert.Equal("Your goal", SceneBuilder.Get<TMP_Text>(popup, "_headerText").text);
            SceneBuilder.Get<Button>(popup, "_previousPageArrowBtn").onClick.Invoke();
            // One frame for the exercise page to come back.
            FrameLoop.Run(1);

            Assert.Equal("Your Exercise", SceneBuilder.Get<TMP_Text>(popup, "_headerText").text);
            Assert.Equal("nte-quick", dataManager.SelectedNTeInstance);
            Transform sessions = Options(popup, "_sessionRadioGroup");
            // The first option, core, must not be turned back on when the page is built again.
            Assert.False(sessions.GetChild(1).GetComponent<Toggle>().isOn);
            Assert.True(sessions.GetChild(2).GetComponent<Toggle>().isOn);
        }

        /// <summary>
        /// A guided user without a baseline starts with the assessment, after four questions about
        /// themselves.
        /// </summary>
        [Fact]
        public void J61_AGuidedAssessmentAsksAboutTheUserFirstThenStartsItsExercise()
        {
            lock (Server.Store.Lock)
            {
                // No baseline is given, so the next session is the program's assessment.
                Server.Store.FindUserByEmail(EndUser).IsGuidedProgram = true;
            }
            DataManager dataManager = LoginAs(TrainingSceneType.Training);
            TrainingScene scene = OpenTrainingScene(false);
            PreTraining popup = PreTrainingPopup(scene);
            FrameLoop.Run(2);
            Button next = SceneBuilder.Get<Button>(popup, "_nextPageButton");
            // The recorder's user info collects each answer as it is given.
            RecordedDataManager.UserInfoData answers = scene.Recorder.UserInfo;

            Assert.Equal("Tell Us About Yourself", SceneBuilder.Get<TMP_Text>(popup, "_headerText").text);
            PreTrainingGuidedQuestionnairePurpose purpose = popup.GetComponentInChildren<PreTrainingGuidedQuestionnairePurpose>();
            SceneBuilder.Get<ToggleHoverStyling>(purpose, "_athlete").isOn = true;
            SceneBuilder.Get<ToggleHoverStyling>(purpose, "_wellness").isOn = true;
            // The purpose toggles have no group, so both stay on and are joined with a comma in
            // toggle order.
            Assert.Equal("Athlete,Wellness", answers.Purpose);
            next.onClick.Invoke();

            TMP_Dropdown year = SceneBuilder.Get<TMP_Dropdown>(popup.GetComponentInChildren<PreTrainingGuidedQuestionnaireBirthYear>(), "_birthYear");
            // The year list starts at 1990.
            Assert.Equal("1990", year.options[year.value].text);
            year.value = year.options.FindIndex(o => o.text == "1985");
            // The chosen year is expected to be stored as a full date of birth.
            Assert.Equal("1985-05-01", answers.DOB);
            next.onClick.Invoke();

            PreTrainingGuidedQuestionnaireGender gender = popup.GetComponentInChildren<PreTrainingGuidedQuestionnaireGender>();
            // Female is on before the user chooses.
            Assert.True(SceneBuilder.Get<ToggleHoverStyling>(gender, "_female").isOn);
            SceneBuilder.Get<ToggleHoverStyling>(gender, "_male").isOn = true;
            // Male is stored as "M".
            Assert.Equal("M", answers.Gender);
            next.onClick.Invoke();

            PreTrainingGuidedQuestionnaireCognition cognition = popup.GetComponentInChildren<PreTrainingGuidedQuestionnaireCognition>();
            SceneBuilder.Get<ToggleHoverStyling>(cognition, "_often").isOn = true;
            Assert.Equal("often", answers.Cognition);
            // The last question's next press starts the exercise without a further page.
            next.onClick.Invoke();

            Assert.True(scene.Exercise.activeSelf);
            Assert.Equal("nte-core", dataManager.SelectedNTeInstance);
            Assert.True(FrameLoop.RunUntil(() => scene.Protocol.CurrentState != null, 10));
            // The session runs as an assessment.
            Assert.True(scene.Protocol.IsAssessment);
        }

        /// <summary>
        /// Leaving the pre-training popup asks for confirmation; declining keeps the scene and
        /// accepting returns to the dashboard.
        /// </summary>
        [Fact]
        public void J61_CancellingAfterAConfirmationReturnsToTheDashboard()
        {
            lock (Server.Store.Lock)
            {
                // A baseline gives a normal session, so the popup opens on the exercise page.
                GiveBaseline(1.0f);
            }
            LoginAs(TrainingSceneType.Training);
            TrainingScene scene = OpenTrainingScene(false);
            PreTraining popup = PreTrainingPopup(scene);
            FrameLoop.Run(2);

            popup.ReturnToDashboard();
            Assert.Equal("Are you sure you want to cancel? Your answers will not be saved.", scene.Confirm.MessageText.text);
            // Declining closes the confirmation and leaves the training scene open.
            scene.Confirm.CancelButton.onClick.Invoke();
            FrameLoop.Run(2);
            Assert.Equal("TrainingScene", SceneManager.GetActiveScene().name);
            popup.ReturnToDashboard();
            // Confirming loads the end-user dashboard scene.
            scene.Confirm.SubmitButton.onClick.Invoke();
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene", 10));
        }

        /// <summary>
        /// The pre-training popup of the training scene, with the prefabs its steps are made of.
        /// </summary>
        private static PreTraining PreTrainingPopup(TrainingScene scene)
        {
            // The prefabs sit under the inactive holder, so the popup's templates never run as
            // live objects.
            Transform prefabs = scene.Prefabs;
            GameObject select = Part<PreTrainingExerciseSelect>(prefabs, s =>
            {
                // Each radio group holds a hidden option template as its first child.
                GameObject sessions = RadioGroup(s.transform, "Sessions");
                // The session group may have all options off.
                sessions.AddComponent<ToggleGroup>().allowSwitchOff = true;
                // The template's toggle is put in the group, so any copy made of it keeps the same
                // group.
                sessions.transform.GetChild(0).GetComponent<Toggle>().group = sessions.GetComponent<ToggleGroup>();
                SceneBuilder.Set(s, "_sessionRadioGroup", sessions);
                GameObject dualTasks = RadioGroup(s.transform, "DualTasks");
                // The dual-task group keeps allowSwitchOff off, so one of its options is on at a
                // time.
                dualTasks.AddComponent<ToggleGroup>();
                dualTasks.transform.GetChild(0).GetComponent<Toggle>().group = dualTasks.GetComponent<ToggleGroup>();
                SceneBuilder.Set(s, "_dtRadioGroup", dualTasks);
                // The info hover of a single session.
                SceneBuilder.Set(s, "_sessionSingleInfoHover", Part<TooltipHoverItem>(s.transform));
            }).gameObject;
            // The question-text prefab, used by the section prefab below.
            GameObject text = Part<EADQuestionText>(prefabs).gameObject;
            // Kept the last child, since the test reads the error as the question's last text.
            Child(text.transform, "Error").AddComponent<TextMeshProUGUI>().transform.SetAsLastSibling();
            SceneBuilder.Set(text.GetComponent<EADQuestionText>(), "_errorMessageUI", text.transform.Find("Error").GetComponent<TextMeshProUGUI>());
            // The section prefab refers to the question-text prefab.
            GameObject section = Part<EADSection>(prefabs, s => SceneBuilder.Set(s, "_eadQuestionText", text)).gameObject;
            GameObject circle = Part<StepCircle>(prefabs).gameObject;
            // Null group: the purpose toggles are not in a group, so several can be on together.
            GameObject purpose = Part<PreTrainingGuidedQuestionnairePurpose>(prefabs, q => Toggles(q, null, "_athlete", "_performance", "_wellness", "_other")).gameObject;
            GameObject birthYear = Part<PreTrainingGuidedQuestionnaireBirthYear>(prefabs).gameObject;
            // Gender and cognition toggles share a group, so choosing one clears the others.
            GameObject gender = Part<PreTrainingGuidedQuestionnaireGender>(prefabs, q => Toggles(q, "_toggleGroup", "_male", "_female", "_preferNotToSay")).gameObject;
            GameObject cognition = Part<PreTrainingGuidedQuestionnaireCognition>(prefabs, q => Toggles(q, "_toggleGroup", "_no", "_sometimes", "_often", "_preferNotToSay")).gameObject;

            // The popup is built in the root with references to the exercise, the confirm popup,
            // the recorder and each prefab made above.
            return Part<PreTraining>(scene.Root.transform, p =>
            {
                SceneBuilder.Set(p, "_exercise", scene.Exercise);
                SceneBuilder.Set(p, "_popupConfirm", scene.Confirm);
                SceneBuilder.Set(p, "_recordedDataManager", scene.Recorder);
                SceneBuilder.Set(p, "_preTrainingExerciseSelect", select);
                SceneBuilder.Set(p, "_eadSectionPrefab", section);
                SceneBuilder.Set(p, "_stepCirclePrefab", circle);
                SceneBuilder.Set(p, "_preTrainingAdaptiveQuestionnairePurpose", purpose);
                SceneBuilder.Set(p, "_preTrainingAdaptiveQuestionnaireBirthYear", birthYear);
                SceneBuilder.Set(p, "_preTrainingAdaptiveQuestionnaireGender", gender);
                SceneBuilder.Set(p, "_preTrainingAdaptiveQuestionnaireCognition", cognition);
                // The next button's styling is a HoverStyling component with its parts made.
                SceneBuilder.Set(p, "_nextPageButtonStyling", Wired<HoverStyling>(Child(p.transform, "NextStyling")));
            });
        }

        /// <summary>
        /// The answer toggles of a guided question, in the question's toggle group when it has
        /// one.
        /// </summary>
        private static void Toggles(MonoBehaviour question, string groupField, params string[] fields)
        {
            // Stays null when groupField is null, and toggle.group is then set to null below.
            ToggleGroup group = null;
            if (groupField != null)
            {
                // The group gets its own child object and is handed to the question under
                // groupField.
                group = Child(question.transform, "Group").AddComponent<ToggleGroup>();
                SceneBuilder.Set(question, groupField, group);
            }
            foreach (string field in fields)
            {
                // Each toggle gets its own child with a wired HoverStyling.
                ToggleHoverStyling toggle = Part<ToggleHoverStyling>(question.transform, t => Wired<HoverStyling>(t.gameObject));
                toggle.group = group;
                // Stored under the given field names, the names the tests use to find the answers.
                SceneBuilder.Set(question, field, toggle);
            }
        }

        /// <summary>
        /// A radio group whose first child is the hidden option template: a toggle with its label
        /// and info hover.
        /// </summary>
        private static GameObject RadioGroup(Transform parent, string name)
        {
            // The group's first child is the template, so the shown options start at index 1.
            GameObject group = Child(parent, name);
            GameObject option = Child(group.transform, "Option");
            // The template carries a toggle with a Label text and an InfoHover, as each shown
            // option does.
            option.AddComponent<Toggle>();
            Child(option.transform, "Label").AddComponent<TextMeshProUGUI>();
            Part<TooltipHoverItem>(option.transform).name = "InfoHover";
            return group;
        }

        private static Transform Options(PreTraining popup, string group)
        {
            // The named group object of the popup's exercise-select part.
            return SceneBuilder.Get<GameObject>(popup.GetComponentInChildren<PreTrainingExerciseSelect>(), group).transform;
        }

        private static string[] Labels(Transform group)
        {
            // Starts at child 1 to skip the template and keeps only active options; RadioGroup
            // always makes the template, so childCount - 1 is at least 0.
            return Enumerable.Range(1, group.childCount - 1).Select(i => group.GetChild(i))
                .Where(o => o.gameObject.activeSelf).Select(o => o.Find("Label").GetComponent<TMP_Text>().text).ToArray();
        }

        /// <summary>
        /// The program's core sessions are preceded by a questionnaire: a page with a required
        /// question, a page with an optional one, and the dual-task choice.
        /// </summary>
        private void AddPreSessionQuestionnaire()
        {
            // A preset questionnaire: a required text page, an optional text page and a DT page
            // with one select answer.
            Server.Store.EADs.Add(new StoredEAD
            {
                IsPreset = true,
                Item = new GetOrgProgramsResponseEAD
                {
                    Instance = "ead-pre",
                    Title = Text("Before you train"),
                    Items = new List<EADItem>
                    {
                        TextPage("Your goal", "q-goal", false),
                        TextPage("Anything else?", "q-note", true),
                        new EADItem
                        {
                            Type = "DT",
                            Title = Text("Dual task"),
                            Items = new List<EADSubItem> { new EADSubItem { Items = new List<EADQuestion> { new EADQuestion
                            {
                                // The DT page's select answers are the dual tasks offered: one
                                // answer, +React.
                                Instance = "q-dt",
                                AnswerTemplateKey = new AnswerTemplateKey { Type = "select", Items = new List<AnswerItem> { new AnswerItem { Sequence = 1, Text = Text("+React") } } }
                            } } } }
                        }
                    }
                }
            });
            // Shown before the sessions of the first core group.
            Phase("ph-core").SessionGroups[0].sEADIdPre = "ead-pre";
        }

        private static EADItem TextPage(string title, string question, bool isOptional)
        {
            // A QA page with one text question titled as the page; isOptional decides whether an
            // empty answer blocks the next press.
            return new EADItem
            {
                Type = "QA",
                Title = Text(title),
                Desc = Text(title + "?"),
                Items = new List<EADSubItem> { new EADSubItem { Title = Text(title), Items = new List<EADQuestion>
                {
                    new EADQuestion { Instance = question, Title = Text(title), IsOptional = isOptional, AnswerTemplateKey = new AnswerTemplateKey { Type = "text" } }
                } } }
            };
        }

        private static MultiLanguageText Text(string en)
        {
            // English text only; the other languages are empty.
            return new MultiLanguageText { en = en, fr = "", ja = "" };
        }

        /// <summary>
        /// A distribute session's how-to guide is expected to hold the exercise back until the
        /// guide is closed.
        /// </summary>
        [Fact]
        public void J62_TheFirstDistributeSessionShowsItsHowToGuideAndStartsTheExerciseWhenItCloses()
        {
            lock (Server.Store.Lock)
            {
                // A how-to guide for end users, one small popup step, named after the distribute
                // strategy.
                Server.Store.OnboardingSequences.Add(new OnboardingSequenceEntry
                {
                    Trigger = "HowTo",
                    Name = "distribute",
                    Audience = "enduser",
                    Sequence = new Sequence
                    {
                        Instance = "onb-howto-distribute",
                        Type = "popup",
                        Steps = new[] { new SequenceStep
                        {
                            // Empty button texts and no radio options, so the popup shows only a
                            // title and a description.
                            Type = "popup", Size = "small", Title = Text("Red and blue"), Description = Text("Follow the targets of both colours."),
                            PrimaryButton = Text(""), SecondaryButton = Text(""), RadioOptions = new MultiLanguageText[0]
                        } }
                    }
                });
            }
            // Two trials, with distribute in capitals; the protocol is expected to use it in lower
            // case.
            LoginToTrain(2, nte => nte.BlueTargets = "Distribute");
            TrainingScene scene = OpenTrainingScene(false);
            OnboardingManager onboarding = Onboarding(scene);
            // The session object is added inactive, so the check runs only when the test enables
            // it.
            GameObject session = SessionStart(scene);
            FrameLoop.Run(2);

            // Enabling the session object starts the how-to check.
            session.SetActive(true);
            RunUntilIdle();
            SequenceStepPopupUI guide = SceneBuilder.Get<SequenceStepPopupUI>(onboarding, "_popup");
            // The guide's title shows after its data is loaded, so this waits up to five seconds
            // for it.
            Assert.True(FrameLoop.RunUntil(() => SceneBuilder.Get<TextMeshProUGUI>(guide, "_title").text == "Red and blue", 5));
            // The exercise stays off while the guide is open.
            Assert.False(scene.Exercise.activeSelf);

            // Closing the guide is expected to turn the exercise on straight away.
            SceneBuilder.Get<Button>(guide, "_closeButton").onClick.Invoke();
            Assert.True(scene.Exercise.activeSelf);
            Assert.True(FrameLoop.RunUntil(() => scene.Protocol.CurrentState != null, 10));
            // The strategy reaches the protocol in lower case.
            Assert.Equal("distribute", scene.Protocol.BlueTargets);
        }

        /// <summary>
        /// No guide is shown when the strategy was used before, nor for a session with no strategy.
        /// </summary>
        [Fact]
        public void J62_AKindAlreadyTrainedOrWithoutAGuideStartsTheExerciseAtOnce()
        {
            lock (Server.Store.Lock)
            {
                GiveBaseline(1.0f);
                // The baseline session is marked as a distribute session, so this user has trained
                // distribute before.
                Server.Store.Sessions[0].Data.bDistribute = true;
            }
            DataManager dataManager = LoginToTrain(2, nte => nte.BlueTargets = "distribute");
            TrainingScene scene = OpenTrainingScene(false);
            GameObject session = SessionStart(scene);
            FrameLoop.Run(2);
            session.SetActive(true);
            // The exercise starts in the same frame the session object is enabled.
            Assert.True(scene.Exercise.activeSelf);

            // Clears the strategy and sets another mode, so no guide applies.
            dataManager.CurrentSelectedData.BlueTargets = "";
            dataManager.CurrentSelectedData.sTrialMode = "Stamina";
            // Disabling and enabling the session object runs the check again with the changed
            // exercise.
            session.SetActive(false);
            scene.Exercise.SetActive(false);
            session.SetActive(true);
            // Here the exercise does not start in the same frame; the test expects it only after
            // pending work has finished.
            Assert.False(scene.Exercise.activeSelf);
            RunUntilIdle();
            Assert.True(scene.Exercise.activeSelf);
        }

        /// <summary>
        /// The object that starts the session: it holds the how-to check, and the exercise stays
        /// off until the check lets it start.
        /// </summary>
        private static GameObject SessionStart(TrainingScene scene)
        {
            GameObject session = Child(scene.Root.transform, "Session");
            // Inactive until a test enables it; enabling it is what runs the check.
            session.SetActive(false);
            // The checker is given the exercise object to switch on once the check lets it.
            SceneBuilder.Set(session.AddComponent<OnboardingSessionChecker>(), "_exerciseContent", scene.Exercise);
            return session;
        }

        /// <summary>
        /// The onboarding manager of the scene with its popup, the one a how-to guide shows in.
        /// </summary>
        private static OnboardingManager Onboarding(TrainingScene scene)
        {
            // The step-circle prefab, placed under the inactive prefab holder.
            GameObject circle = Part<StepCircle>(scene.Prefabs).gameObject;
            return Part<OnboardingManager>(scene.Root.transform, m =>
            {
                // The manager gets a step-circle prefab and a container with a CanvasGroup for the
                // circles.
                SceneBuilder.Set(m, "_stepCirclePrefab", circle);
                GameObject circles = Child(m.transform, "StepCircles");
                circles.AddComponent<CanvasGroup>();
                SceneBuilder.Set(m, "_stepCircleContainer", circles.transform);
                // The popup the guide's steps show in: a scroll scaler, a video with slider
                // controls and a radio group.
                SceneBuilder.Set(m, "_popup", Part<SequenceStepPopupUI>(m.transform, p =>
                {
                    SceneBuilder.Set(p, "_popupScrollScaler", Wired<PopupScrollScaler>(p.gameObject));
                    SceneBuilder.Set(p, "_video", Part<StreamVideo>(p.transform, v => v.VideoSliderControls = Part<VideoSliderControls>(v.transform)));
                    SceneBuilder.Set(p, "_radioGroup", Part<RadioGroupText>(p.transform));
                }));
                // New-feature and highlight views, so the manager holds every view its steps can
                // need.
                SceneBuilder.Set(m, "_newFeature", Part<SequenceStepPopupUINewFeature>(m.transform));
                SceneBuilder.Set(m, "_highlight", Part<SequenceStepHighlight>(m.transform));
            });
        }

        /// <summary>
        /// Shows every part the instructions can have and checks how each is laid out, then checks
        /// that Submit calls the start callback.
        /// </summary>
        [Fact]
        public void J63_DualTaskInstructionsShowTheirTextPillsIconsAndCdnImageThenStartTheTask()
        {
            LoginToTrain(2);
            TrainingScene scene = OpenTrainingScene(false);
            PopupDualTaskInstructions popup = InstructionsPopup(scene);
            // The only icon sprite, the one an icon of type "keyboard" is expected to get.
            Sprite keyboard = SceneBuilder.Get<List<PopupDualTaskInstructions.IconList>>(popup, "_iconSpriteList")[0].Sprite;
            FrameLoop.Run(2);
            bool isStarted = false;

            // The callback given to ShowPopup is what Submit must call.
            popup.ShowPopup(new DualTaskInstructions
            {
                Name = "+React",
                InstructionText = "Press a key when the cube blinks.",
                ShowAnswerMethodTitle = true,
                AnswerMethodTitle = "How to answer",
                AnswerMethodText = "Any key",
                AnswerMethodTextAlignment = "Center",
                AnswerMethodPills = new[] { new DualTaskInstructionsAnswerPills { Color = "#FF0000", PillText = "Blink", Text = "Press now" } },
                AnswerMethodMatch = new[] { new DualTaskInstructionsAnswerMatch { Color = "green", Sprite = "match", PillText = "Blue", Description = "A match" } },
                AnswerMethodIcons = new[] { new DualTaskInstructionsAnswerIcons { Icon = "keyboard", Text = "Keyboard" }, new DualTaskInstructionsAnswerIcons { Icon = "gamepad", Text = "Gamepad" } },
                InstructionMediaType = "image",
                InstructionMediaUrl = "Themes/classic-icon.png"
            }, () => isStarted = true);
            // The image is fetched, so pending requests must finish first.
            RunUntilIdle();

            Assert.True(popup.gameObject.activeSelf);
            Assert.Equal("+React", SceneBuilder.Get<TextMeshProUGUI>(popup, "_dualTaskName").text);
            Assert.Equal("Press a key when the cube blinks.", SceneBuilder.Get<TextMeshProUGUI>(popup, "_instructions").text);
            Assert.Equal("How to answer", SceneBuilder.Get<TextMeshProUGUI>(popup, "_answerMethodTitle").text);
            // The alignment string "Center" is expected to set the text's alignment.
            Assert.Equal(TextAlignmentOptions.Center, SceneBuilder.Get<TextMeshProUGUI>(popup, "_textInstructions").alignment);
            // Child 0 of the pill parent is the template, so child 1 is the first pill made.
            Transform pill = SceneBuilder.Get<Transform>(popup, "_pill").parent.GetChild(1);
            // The pill's background takes the colour given as a string.
            Assert.Equal(Color.red, pill.GetChild(0).GetComponent<Image>().color);
            Assert.Equal("Press now", pill.GetChild(1).GetComponent<TextMeshProUGUI>().text);
            Transform match = SceneBuilder.Get<Transform>(popup, "_match").parent.GetChild(1);
            // The match's icon takes the popup's match sprite.
            Assert.Equal(SceneBuilder.Get<Sprite>(popup, "_pillMatchSprite"), match.GetChild(0).GetChild(0).GetComponent<Image>().sprite);
            // The icons' parent was hidden and is expected to be shown now.
            Transform icons = SceneBuilder.Get<Transform>(popup, "_methodIcon").parent;
            Assert.True(icons.gameObject.activeSelf);
            // The template plus one copy; the copy is expected to carry the keyboard sprite.
            Assert.Equal(2, icons.childCount);
            Assert.Equal(keyboard, icons.GetChild(1).GetChild(0).GetComponent<Image>().sprite);
            Image image = SceneBuilder.Get<Image>(popup, "_image");
            Assert.NotNull(image.sprite);
            // The image is shown at full colour once it has loaded.
            Assert.Equal(Color.white, image.color);
            // The black fade covers the scene while the popup is open.
            Assert.Equal(Color.black, SceneBuilder.Get<Image>(popup, "_blackFade").color);

            popup.SubmitButton.onClick.Invoke();
            // Submit calls the callback given to ShowPopup.
            Assert.True(isStarted);
            Assert.False(popup.gameObject.activeSelf);
            // The fade is cleared again when the popup closes.
            Assert.Equal(Color.clear, SceneBuilder.Get<Image>(popup, "_blackFade").color);
        }

        /// <summary>
        /// The video media type is played from the file store by URL, and cancelling asks whether
        /// to quit the exercise.
        /// </summary>
        [Fact]
        public void J63_AVideoIsFetchedFromTheCdnAndCancellingAsksToQuitTheExercise()
        {
            lock (Server.Store.Lock)
            {
                // The stored file behind the video path, served under the Media path checked
                // below.
                Server.Store.Files.Add(new StoredFile { Path = "DualTasks/react.mp4", ContentType = "video/mp4", Base64 = Convert.ToBase64String(new byte[] { 0, 0, 0, 24 }) });
            }
            LoginToTrain(2);
            TrainingScene scene = OpenTrainingScene(false);
            PopupDualTaskInstructions popup = InstructionsPopup(scene);
            FrameLoop.Run(2);

            // No answer method title is given, so its title is expected to stay hidden.
            popup.ShowPopup(new DualTaskInstructions { Name = "+React", InstructionMediaType = "video", InstructionMediaUrl = "DualTasks/react.mp4" }, () => { });
            RunUntilIdle();
            StreamVideo video = SceneBuilder.Get<StreamVideo>(popup, "_video");
            Assert.True(video.gameObject.activeSelf);
            // The video player is expected to get a URL ending in the Media path plus the given
            // path.
            Assert.EndsWith("Media/DualTasks/react.mp4", video.GetComponent<UnityEngine.Video.VideoPlayer>().url);
            Assert.False(SceneBuilder.Get<TextMeshProUGUI>(popup, "_answerMethodTitle").gameObject.activeSelf);

            // Cancelling asks to quit the whole exercise, with the quit button shown.
            popup.CancelButton.onClick.Invoke();
            Assert.Equal("Are you sure you want to quit? Your session will not be saved.", scene.Confirm.MessageText.text);
            Assert.True(scene.Confirm.QuitBtn.gameObject.activeSelf);
        }

        /// <summary>
        /// The dual-task instructions popup of the training scene: its pill, match and icon
        /// templates (hidden), and the icon sprites by answer method.
        /// </summary>
        private static PopupDualTaskInstructions InstructionsPopup(TrainingScene scene)
        {
            // The instructions popup shares the parent of the scene's confirm popup.
            Transform popups = scene.Confirm.PopupParent.transform;
            PopupDualTaskInstructions popup = Part<PopupDualTaskInstructions>(popups, p =>
            {
                p.PopupParent = popups.gameObject;
                // The popup refers to the scene's exercise manager.
                SceneBuilder.Set(p, "_exerciseManager", scene.Manager);
                SceneBuilder.Set(p, "_layoutHelper", Part<LayoutHelper>(p.transform));
                SceneBuilder.Set(p, "_video", Part<StreamVideo>(p.transform, v => v.VideoSliderControls = Part<VideoSliderControls>(v.transform)));
                // The video is off until a video instruction turns it on.
                SceneBuilder.Get<StreamVideo>(p, "_video").gameObject.SetActive(false);
                TextMeshProUGUI title = Child(Child(p.transform, "AnswerMethod").transform, "Title").AddComponent<TextMeshProUGUI>();
                // A layout group on the title's parent, which the popup is expected to work with.
                title.transform.parent.gameObject.AddComponent<VerticalLayoutGroup>();
                SceneBuilder.Set(p, "_answerMethodTitle", title);
                // The pill, match and icon templates are hidden children the popup copies.
                SceneBuilder.Set(p, "_pill", Template(Child(p.transform, "Pills").transform, "Pill", pill =>
                {
                    Child(Child(pill, "Background").AddComponent<Image>().transform, "Text").AddComponent<TextMeshProUGUI>();
                    Child(pill, "Text").AddComponent<TextMeshProUGUI>();
                }));
                SceneBuilder.Set(p, "_match", Template(Child(p.transform, "Matches").transform, "Match", match =>
                {
                    Transform background = Child(match, "Background").transform;
                    Child(background, "Icon").AddComponent<Image>();
                    Child(background, "Text").AddComponent<TextMeshProUGUI>();
                    Child(match, "Description").AddComponent<TextMeshProUGUI>();
                }));
                GameObject icons = Child(p.transform, "Icons");
                // The icons' parent starts hidden, so the test can see the popup turn it on.
                icons.SetActive(false);
                SceneBuilder.Set(p, "_methodIcon", Template(icons.transform, "Icon", icon =>
                {
                    Child(icon, "Image").AddComponent<Image>();
                    Child(icon, "Text").AddComponent<TextMeshProUGUI>();
                }));
                // Separate match and no-match sprites, so the test can tell which one a match got.
                SceneBuilder.Set(p, "_pillMatchSprite", NewSprite());
                SceneBuilder.Set(p, "_pillNoMatchSprite", NewSprite());
                // Only the keyboard icon has a sprite in the list.
                SceneBuilder.Set(p, "_iconSpriteList", new List<PopupDualTaskInstructions.IconList>
                {
                    new PopupDualTaskInstructions.IconList { Type = "keyboard", Sprite = NewSprite() }
                });
                Image fade = Child(popups, "BlackFade").AddComponent<Image>();
                // The fade starts clear, so the black checked later comes from the popup.
                fade.color = Color.clear;
                SceneBuilder.Set(p, "_blackFade", fade);
            });
            // Hidden until ShowPopup opens it.
            popup.gameObject.SetActive(false);
            return popup;
        }

        /// <summary>
        /// A hidden template child, its parts made by build.
        /// </summary>
        private static Transform Template(Transform parent, string name, Action<Transform> build)
        {
            GameObject template = Child(parent, name);
            // Built while still active, then hidden, so callers get a ready template.
            build(template.transform);
            template.SetActive(false);
            return template.transform;
        }

        private static Sprite NewSprite()
        {
            // A 1×1 sprite; different calls give different sprites, so the tests can tell them
            // apart.
            return Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
        }

        /// <summary>
        /// The HUD shows the exercise values, Escape pauses and resumes with the pause recorded,
        /// voice is turned on and saved, and quitting posts no session.
        /// </summary>
        [Fact]
        public void J64_ExerciseSceneShowsTheHudPausesWithEscTogglesVoiceAndQuitsToTheDashboard()
        {
            LoginToTrain(3);
            TrainingScene scene = OpenTrainingScene();
            ExecuteProtocol protocol = scene.Protocol;
            // Waits for the first trial to start showing its targets.
            Assert.True(FrameLoop.RunUntil(() => IsIn(protocol, protocol.PresentationState), 10));

            // The speed and duration on the HUD come from the stored core exercise.
            Assert.Equal("0.50", scene.Manager.SpeedText.text);
            Assert.Equal("8s", scene.Manager.DurationText.text);
            // One tracker per trial, made before the first trial is played.
            Assert.Equal(3, scene.TrialResults.transform.childCount);

            // Escape pauses: the pause menu shows and the time scale drops to 0.
            Input.PressKey(KeyCode.Escape);
            FrameLoop.Run(2);
            Assert.True(scene.Manager.IsPaused);
            Assert.True(scene.PauseMenu.activeSelf);
            Assert.Equal(0f, Time.timeScale);
            // 600 frames, about ten seconds, and the trial count stays at 0 while paused.
            FrameLoop.Run(600);
            Assert.Equal(0, protocol.CurrentTrialCount);
            Input.PressKey(KeyCode.Escape);
            FrameLoop.Run(2);
            Assert.False(scene.Manager.IsPaused);
            Assert.Equal(1f, Time.timeScale);
            // One pause of about ten seconds, matching the 600 frames at 60 frames a second.
            PauseData pause = Assert.Single(protocol.PauseData);
            Assert.InRange(pause.fResumeTime - pause.fPauseTime, 9.9f, 10.1f);

            // Voice is turned on in the scene and the protocol, and the setting is saved for the
            // user on the server.
            scene.Manager.ToggleVoiceRecognition();
            RunUntilIdle();
            Assert.True(scene.Voice.enabled);
            Assert.True(protocol.IsVoiceControlEnabled);
            Assert.True(Server.Store.FindUserByEmail(EndUser).IsVoiceRecognitionEnabled);

            // Quitting before the end asks first, then returns to the dashboard with voice off and
            // no session posted.
            scene.Manager.ExitExerciseIncomplete();
            Assert.Equal("Are you sure you want to quit? Your session will not be saved.", scene.Confirm.MessageText.text);
            scene.Confirm.SubmitButton.onClick.Invoke();
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene", 10));
            Assert.False(scene.Voice != null && scene.Voice.enabled);
            // The store held no sessions before this test, and quitting adds none.
            Assert.Empty(Server.Store.Sessions);
        }

        /// <summary>
        /// A one-trial session is expected to post its pause, and the dashboard's session list to
        /// refresh only when the user leaves.
        /// </summary>
        [Fact]
        public void J64_TheSessionIsPostedWithItsPauseAndLeavingRefreshesTheDashboardData()
        {
            DataManager dataManager = LoginToTrain(1);
            TrainingScene scene = OpenTrainingScene();
            ExecuteProtocol protocol = scene.Protocol;
            Assert.True(FrameLoop.RunUntil(() => IsIn(protocol, protocol.PresentationState), 10));
            // Half a second into the trial before pausing.
            FrameLoop.Run(30);
            Input.PressKey(KeyCode.Escape);
            // 180 frames, three seconds, of pause.
            FrameLoop.Run(60 * 3);
            Input.PressKey(KeyCode.Escape);
            PlayTrial(scene, () => { });

            StoredSession session = FinishSession(scene);
            // Pauses is a JSON array; with one pause, trimming the brackets leaves a single object
            // for JsonUtility.
            PauseData pause = JsonUtility.FromJson<PauseData>(session.Captured.Pauses.Trim('[', ']'));
            Assert.Equal(3f, pause.fResumeTime - pause.fPauseTime, 1);
            // The session template was shortened to one trial.
            Assert.Equal(1, session.Data.iTrials);
            // The client's session list is not refreshed as soon as the session is posted.
            Assert.Empty(dataManager.SessionsData.Sessions);

            // After the session ends, Escape is not expected to pause.
            Input.PressKey(KeyCode.Escape);
            FrameLoop.Run(2);
            Assert.False(scene.Manager.IsPaused);
            // Leaving refreshes the session list, which then holds the session just posted.
            scene.Manager.ExitApp();
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene", 10));
            Assert.Equal(session.Data.SessionID, dataManager.SessionsData.Sessions.Single().SessionID);
        }

        /// <summary>
        /// One trial: the targets show their halos, lose them while moving, stop for the answer,
        /// and the picks are scored.
        /// </summary>
        [Fact]
        public void J65_OneTrialShowsTheTargetsMovesThemAndScoresTheKeyPicks()
        {
            LoginToTrain(2);
            TrainingScene scene = OpenTrainingScene();
            ExecuteProtocol protocol = scene.Protocol;

            Assert.True(FrameLoop.RunUntil(() => IsIn(protocol, protocol.PresentationState), 10));
            // One more frame, so the halos match the state that has just begun.
            FrameLoop.Step();
            Target[] targets = protocol.Targets.Where(t => t.IsTarget).ToArray();
            // Eight objects with four targets, the core exercise's counts.
            Assert.Equal(8, protocol.Targets.Length);
            Assert.Equal(4, targets.Length);
            // Only the targets show a halo while they are presented.
            Assert.All(protocol.Targets, t => Assert.Equal(t.IsTarget, Halo(t).gameObject.activeSelf));

            Assert.True(FrameLoop.RunUntil(() => IsIn(protocol, protocol.MovementState), 10));
            FrameLoop.Step();
            // Moving targets are non-kinematic and have a velocity.
            Assert.All(protocol.Targets, t => Assert.False(t.RigBody.isKinematic));
            Assert.All(protocol.Targets, t => Assert.True(t.RigBody.velocity.sqrMagnitude > 0f));
            Assert.All(protocol.Targets, t => Assert.False(Halo(t).gameObject.activeSelf));
            Assert.Equal(1, protocol.CurrentTrialCount);

            // Three targets and one object that is not a target, four picks in all.
            AnswerWithKeys(protocol, targets.Take(3).Concat(protocol.Targets.Where(t => !t.IsTarget).Take(1)));
            Assert.Equal(4, protocol.ClickCounter);
            // The targets are stopped while the user answers.
            Assert.All(protocol.Targets, t => Assert.True(t.RigBody.isKinematic));
            // Return confirms the picks and ends the trial.
            Input.PressKey(KeyCode.Return);
            FrameLoop.Run(3);

            Target missed = targets[3];
            Target wrong = protocol.Targets.First(t => !t.IsTarget);
            // The missed target's halo turns red.
            Assert.Equal(Color.red, Halo(missed).color);
            Assert.True(Halo(missed).gameObject.activeSelf);
            Assert.True(Halo(wrong).gameObject.activeSelf);
            // The first tracker is expected to show trial sprite 2 for a trial with a missed
            // target.
            Assert.Equal(scene.TrialSprites[2].Sprite, scene.TrialResults.transform.GetChild(0).GetComponent<Image>().sprite);
            RunUntilIdle();
            // The trial whose post has finished; the test expects exactly one.
            SessionTrialData trial = Server.Store.Trials.Single(t => !t.InProgress).Data;
            Assert.Equal(3, trial.iNumberOfCorrectSelections);
            // One miss and one wrong pick make the trial fail.
            Assert.False(trial.bIsSuccess);
            Assert.Equal(4, trial.UserInput.Split(',').Length);
            // Each pick is recorded as the target's Id, the input kind and more, in order,
            // separated by commas.
            Assert.StartsWith(targets[0].Id + ":Keyboard:", trial.UserInput);
        }

        /// <summary>
        /// Once the answer state has begun, the user types the number of each pick, one key a
        /// frame.
        /// </summary>
        private static void AnswerWithKeys(ExecuteProtocol protocol, IEnumerable<Target> picks)
        {
            // Waits up to 30 seconds for the answer state.
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState == protocol.AnswerState, 30));
            // One frame into the state, so it takes input.
            FrameLoop.Step();
            foreach (Target pick in picks)
            {
                // Alpha0 + Id is the digit key of the target's number, which holds for Ids 0 to 9.
                Input.PressKey(KeyCode.Alpha0 + pick.Id);
                // Two frames per key, so each press lands in a frame of its own.
                FrameLoop.Run(2);
            }
        }

        private static bool IsIn(ExecuteProtocol protocol, IProtocolTrialStates state)
        {
            // The null check keeps a state that does not exist yet from matching a protocol that
            // has no state yet either.
            return state != null && protocol.CurrentState == state;
        }

        private static Light Halo(Target target)
        {
            // The halo light is a child named Halo, which TargetPrefab makes.
            return target.transform.Find("Halo").GetComponent<Light>();
        }

        /// <summary>
        /// A preview is loaded additively beside the organization dashboard, and it keeps moving
        /// with the mode the screen was given until the screen is hidden.
        /// </summary>
        [Fact]
        public void J66_APreviewLoadsTheTrainingSceneBesideTheScreenAndKeepsTheChosenModeMoving()
        {
            // A second account, used for the preview.
            DataManager dataManager = Login("admin@example.com");
            TrainingScene preview = null;
            // The scene's objects are built only for an additive load of the training scene, the
            // way a preview loads it.
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name == "TrainingScene" && mode == LoadSceneMode.Additive)
                {
                    preview = BuildTrainingScene();
                    preview.Root.SetActive(true);
                    preview.Exercise.SetActive(true);
                }
            };
            // The preview screen is made in a new object outside any scene part.
            TrainingPreview screen = Part<TrainingPreview>(new GameObject("SessionList", typeof(RectTransform)).transform);
            FrameLoop.Run(2);
            Button play = SceneBuilder.Get<Button>(screen, "_previewButton");
            Assert.True(play.interactable);
            Assert.Equal(TrainingSceneType.Preview, dataManager.TrainingSceneType);
            // Nothing is loaded before play is pressed.
            Assert.Null(preview);

            // The session list's mode, as the web service sends it.
            NTe mode = JsonUtility.FromJson<NTe>(JsonUtility.ToJson(Server.Store.FindNTe("nte-quick").Item));
            // Sets the quick exercise as the session list sends it, then tells the screen about
            // it.
            dataManager.SetUpcomingExercise(mode);
            screen.UpdatePreview();
            play.onClick.Invoke();
            // Waits until the preview is built and its targets move.
            Assert.True(FrameLoop.RunUntil(() => preview != null && IsIn(preview.Protocol, preview.Protocol.MovementState), 10));
            // The dashboard stays the active scene, as the preview is loaded beside it.
            Assert.Equal("OrganizationDashBoardScene", SceneManager.GetActiveScene().name);
            // The preview plays by itself.
            Assert.True(preview.Protocol.IsAutoplay);
            Assert.Equal(8, preview.Protocol.Targets.Length);
            Assert.Equal(3, preview.Protocol.Targets.Count(t => t.IsTarget));
            // Twenty seconds later the targets are still moving: the preview never moves on to
            // answering.
            FrameLoop.Run(1200);
            Assert.Equal(preview.Protocol.MovementState, preview.Protocol.CurrentState);
            Assert.All(preview.Protocol.Targets, t => Assert.False(t.RigBody.isKinematic));
            Assert.False(SceneBuilder.Get<GameObject>(screen, "_previewLoader").activeSelf);

            // A changed mode with five objects and one target must rebuild the preview's targets.
            mode.iObjects = 5;
            mode.iTargets = 1;
            dataManager.SetUpcomingExercise(mode);
            screen.UpdatePreview();
            Assert.True(FrameLoop.RunUntil(() => preview.Protocol.Targets.Length == 5 && IsIn(preview.Protocol, preview.Protocol.MovementState), 10));
            Assert.Equal(1, preview.Protocol.Targets.Count(t => t.IsTarget));

            screen.gameObject.SetActive(false);
            FrameLoop.Run(2);
            // Hiding the screen unloads the preview; a scene not loaded has buildIndex -1.
            Assert.Equal(-1, SceneManager.GetSceneByName("Scenes/TrainingScene").buildIndex);
        }

        /// <summary>
        /// A training scene left loaded must block the preview's play button, and hiding the screen
        /// must then log no exception.
        /// </summary>
        [Fact]
        public void J66_HidingTheScreenWhileATrainingSceneIsStillLoadedThrowsNothing()
        {
            Login("admin@example.com");
            // A training scene is loaded before the screen opens.
            SceneManager.LoadScene("Scenes/TrainingScene", LoadSceneMode.Additive);
            FrameLoop.Step();
            TrainingPreview screen = Part<TrainingPreview>(new GameObject("SessionList", typeof(RectTransform)).transform);
            FrameLoop.Run(2);
            // The preload waits for the loaded training scene to go.
            Assert.False(SceneBuilder.Get<Button>(screen, "_previewButton").interactable);

            screen.gameObject.SetActive(false);
            FrameLoop.Run(2);
            // No exception was logged from TrainingPreview.
            Assert.Empty(LoggedExceptions("TrainingPreview"));
        }

        /// <summary>
        /// The invalid-exercise warning raises its events: Return keeps it open, Try Again closes
        /// it with its parent.
        /// </summary>
        [Fact]
        public void J67_TheInvalidExerciseWarningRaisesReturnOrTryAgainAndTryAgainCloses()
        {
            GameObject popups = new GameObject("Popups", typeof(RectTransform));
            // The popup's parent is the popups object, which Try Again is expected to hide.
            PopupInvalidTraining popup = Part<PopupInvalidTraining>(popups.transform, p => p.PopupParent = popups);
            int returns = 0;
            int retries = 0;
            popup.OnReturn.AddListener(() => returns++);
            popup.OnTryAgain.AddListener(() => retries++);
            popup.ShowPopup();

            popup.Return();
            Assert.Equal((1, 0), (returns, retries));
            // Return leaves the popup open.
            Assert.True(popup.gameObject.activeSelf);
            popup.TryAgain();
            Assert.Equal((1, 1), (returns, retries));
            Assert.False(popup.gameObject.activeSelf);
            // Try Again hides the popup and its parent.
            Assert.False(popups.activeSelf);
        }

        /// <summary>
        /// With voice on, a user speaking when the movement ends makes the answer state wait up to
        /// the overtime of about two seconds, and not at all when silent.
        /// </summary>
        [Fact]
        public void J68_WithVoiceOnTheEndOfATrialWaitsWhileTheUserSpeaksButNoLongerThanTheOvertime()
        {
            lock (Server.Store.Lock)
            {
                Server.Store.FindUserByEmail(EndUser).IsVoiceRecognitionEnabled = true;
            }
            // Five Stroop words per trial, so there is voice input to wait for.
            LoginToTrain(2, nte => nte.iStroopWordCount = 5);
            TrainingScene scene = OpenTrainingScene();
            ExecuteProtocol protocol = scene.Protocol;

            // The user speaks at the end of the first trial, and the answer state comes about two
            // seconds later.
            Assert.Equal(2f, AnswerWaitAfterMovement(protocol, true), 1);
            AnswerWithKeys(protocol, protocol.Targets.Where(t => t.IsTarget).ToArray());
            Input.PressKey(KeyCode.Return);
            // The user is silent at the end of the second trial, and the answer comes within a
            // tenth of a second.
            Assert.InRange(AnswerWaitAfterMovement(protocol, false), 0f, 0.1f);
        }

        /// <summary>
        /// In a preview the Stroop words are shown by themselves while the targets keep moving, and
        /// no trial is posted.
        /// </summary>
        [Fact]
        public void J68_InAPreviewTheDualTaskPlaysByItselfAndNothingIsRecorded()
        {
            DataManager dataManager = LoginToTrain(2, nte => nte.iStroopWordCount = 3);
            // The scene type is set after LoginToTrain, which sets Training.
            dataManager.TrainingSceneType = TrainingSceneType.Preview;
            TrainingScene scene = OpenTrainingScene();
            TMP_Text label = SceneBuilder.Get<TMP_Text>(scene.Stroop, "_label");
            Assert.True(FrameLoop.RunUntil(() => IsIn(scene.Protocol, scene.Protocol.MovementState), 10));

            HashSet<int> shown = new HashSet<int>();
            string last = label.text;
            // 1200 frames, twenty seconds.
            for (int frame = 0; frame < 60 * 20; frame++)
            {
                FrameLoop.Step();
                // A new, non-empty word marks the second of its frame; frame / 60 puts it in that
                // second.
                if (label.text != last && label.text != "")
                {
                    shown.Add(frame / 60);
                    last = label.text;
                }
            }
            // About one new word every two seconds, so eight to eleven of the twenty seconds see
            // one.
            Assert.InRange(shown.Count, 8, 11);
            Assert.Equal(scene.Protocol.MovementState, scene.Protocol.CurrentState);
            RunUntilIdle();
            // Nothing is posted for a preview.
            Assert.Empty(Server.Store.Trials);
        }

        /// <summary>
        /// Lets the trial's movement run out with the user speaking or not, and returns how long
        /// the answer state then took to come.
        /// </summary>
        private static float AnswerWaitAfterMovement(ExecuteProtocol protocol, bool isSpeaking)
        {
            // Waits for the movement of the trial.
            Assert.True(FrameLoop.RunUntil(() => IsIn(protocol, protocol.MovementState), 30));
            // Set before the movement ends, so the protocol sees whether the user is speaking.
            protocol.IsUserSpeaking = isSpeaking;
            // The protocol has no state between the end of the movement and the answer state.
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState == null, 30));
            float movementEnd = Time.time;
            Assert.True(FrameLoop.RunUntil(() => IsIn(protocol, protocol.AnswerState), 10));
            // Seconds from the end of the movement to the answer state.
            return Time.time - movementEnd;
        }

        /// <summary>
        /// Stroop words are answered with key 1 to 3 by their ink colour, and scored per trial and
        /// for the session.
        /// </summary>
        [Fact]
        public void J69_StroopWordsAreAnsweredByTheirInkWithTheNumberKeysAndScoredPerTrialAndSession()
        {
            LoginToTrain(2, nte => nte.iStroopWordCount = 3);
            TrainingScene scene = OpenTrainingScene();
            TMP_Text label = SceneBuilder.Get<TMP_Text>(scene.Stroop, "_label");
            // The colour list of the scene's Stroop asset, in key order.
            StroopItemData[] colours = SceneBuilder.Get<StroopItem>(scene.Stroop, "_stroopItem").Data;

            PlayTrial(scene, () =>
            {
                for (int word = 0; word < 3; word++)
                {
                    int ink = NextStroopWord(label, colours);
                    // Alpha1 + ink: key 1 for the first colour.
                    Input.PressKey(KeyCode.Alpha1 + ink);
                }
            });
            RunUntilIdle();
            // Trials are ordered by index, so [0] is the first.
            StroopResultsTrialData first = JsonUtility.FromJson<StroopResultsTrialData>(PostedTrials()[0].StroopResults);
            Assert.True(first.bIsSuccess);
            Assert.Equal(3, first.iTotalCorrect);
            Assert.All(first.Data, w => Assert.Equal(w.sColor, w.sInput));
            // A trial with all words right shows trial sprite 5.
            Assert.Equal(scene.TrialSprites[5].Sprite, TrackerSprite(scene, 0));

            PlayTrial(scene, () =>
            {
                int ink = NextStroopWord(label, colours);
                // The wrong key: ink 0 gives key 2, ink 2 gives key 1; the second word is not
                // answered.
                Input.PressKey(KeyCode.Alpha1 + (ink + 1) % 3);
            });
            RunUntilIdle();
            StroopResultsTrialData second = JsonUtility.FromJson<StroopResultsTrialData>(PostedTrials()[1].StroopResults);
            Assert.False(second.bIsSuccess);
            // Two words shown, one answered, none right.
            Assert.Equal((2, 1, 0), (second.Data.Count, second.iTotalAnswered, second.iTotalCorrect));
            // The unanswered word has an empty input.
            Assert.Equal("", second.Data[1].sInput);
            // A failed Stroop trial shows trial sprite 1.
            Assert.Equal(scene.TrialSprites[1].Sprite, TrackerSprite(scene, 1));

            StroopResultsSessionData session = JsonUtility.FromJson<StroopResultsSessionData>(FinishSession(scene).Captured.StroopResults);
            // Six words over the session, from three per trial; four answered, three right.
            Assert.Equal((6, 4, 3), (session.iTotalWords, session.iTotalAnswered, session.iTotalCorrect));
            // The session's average response time is expected to equal the first trial's word
            // average.
            Assert.Equal(first.Data.Average(w => w.fResponseTime), session.fAverageResponseTime, 3);
            // The Stroop task is hidden after the session.
            Assert.False(scene.Stroop.gameObject.activeSelf);
        }

        /// <summary>
        /// Waits for the next Stroop word to show and returns the index of its ink among the
        /// colours, the key the user would press (1 for the first).
        /// </summary>
        private static int NextStroopWord(TMP_Text label, StroopItemData[] colours)
        {
            // Two frames first, so the last word's text has changed before the wait.
            FrameLoop.Run(2);
            // The word counts as shown once its text is not empty and its ink is at full alpha.
            Assert.True(FrameLoop.RunUntil(() => label.text != "" && label.color.a == 1f, 10));
            // The index of the ink in the colour list; -1 when none matches, which the callers
            // turn into key Alpha0.
            return Array.FindIndex(colours, c => c.Color == label.color);
        }

        /// <summary>
        /// Plays one trial as the user does: what they do while the targets move, then the number
        /// keys of the targets they followed and Enter.
        /// </summary>
        private static void PlayTrial(TrainingScene scene, Action duringMovement)
        {
            ExecuteProtocol protocol = scene.Protocol;
            // Waits for the movement of the next trial.
            Assert.True(FrameLoop.RunUntil(() => IsIn(protocol, protocol.MovementState), 30));
            duringMovement();
            // The user picks every target, so the trial's tracking part is right.
            AnswerWithKeys(protocol, protocol.Targets.Where(t => t.IsTarget).ToArray());
            Input.PressKey(KeyCode.Return);
            // Three frames for the trial to close before waiting on the post.
            FrameLoop.Run(3);
            RunUntilIdle();
        }

        /// <summary>
        /// Runs the last correction to the end of the session and returns the session the web
        /// service then holds.
        /// </summary>
        private StoredSession FinishSession(TrainingScene scene)
        {
            // Waits for the state after the last trial.
            Assert.True(FrameLoop.RunUntil(() => IsIn(scene.Protocol, scene.Protocol.PostEventsState), 10));
            // Lets the session post to the server finish.
            RunUntilIdle();
            // Skips GiveBaseline's "s-1"; Single throws unless exactly one other session of the
            // user is stored.
            return Server.Store.Sessions.Single(s => s.UserId == Server.Store.FindUserByEmail(EndUser).Instance && s.Data.SessionID != "s-1");
        }

        private List<SessionTrialData> PostedTrials()
        {
            // Only trials whose post has finished, in trial order.
            return Server.Store.Trials.Where(t => !t.InProgress).OrderBy(t => t.Data.iTrialIndex).Select(t => t.Data).ToList();
        }

        private static Sprite TrackerSprite(TrainingScene scene, int trial)
        {
            // The tracker of the given trial, children counting from 0.
            return scene.TrialResults.transform.GetChild(trial).GetComponent<Image>().sprite;
        }

        /// <summary>
        /// With voice on, the Stroop words are answered by speaking a colour word, including red's
        /// other word.
        /// </summary>
        [Fact]
        public void J69_SpokenColourWordsAnswerTheStroopWords()
        {
            lock (Server.Store.Lock)
            {
                Server.Store.FindUserByEmail(EndUser).IsVoiceRecognitionEnabled = true;
            }
            LoginToTrain(1, nte => nte.iStroopWordCount = 3);
            TrainingScene scene = OpenTrainingScene();
            TMP_Text label = SceneBuilder.Get<TMP_Text>(scene.Stroop, "_label");
            StroopItemData[] colours = SceneBuilder.Get<StroopItem>(scene.Stroop, "_stroopItem").Data;

            PlayTrial(scene, () =>
            {
                // One command per colour; red also takes its other word, joined with a bar.
                Assert.Equal(new[] { "Red|Crimson", "Green", "Blue" }, scene.Voice.Commands.Select(c => c.phrase));
                for (int word = 0; word < 3; word++)
                {
                    int ink = NextStroopWord(label, colours);
                    // Red is said with its other word, in lower case; the other colours with their
                    // own.
                    Assert.True(scene.Voice.Hear(ink == 0 ? "crimson" : colours[ink].Text));
                }
                // All words are answered, so the trial can end.
                Assert.True(scene.Protocol.IsReadyToEndTrial);
            });
            RunUntilIdle();

            StroopResultsTrialData trial = JsonUtility.FromJson<StroopResultsTrialData>(PostedTrials().Single().StroopResults);
            Assert.True(trial.bIsSuccess);
            Assert.Equal(3, trial.iTotalCorrect);
        }

        /// <summary>
        /// The math task asks whether voice should be turned on; accepted, it takes one sum by key
        /// and one by spoken number.
        /// </summary>
        [Fact]
        public void J70_MathAsksToTurnVoiceOnThenTakesSumsByNumberKeyOrSpokenNumber()
        {
            LoginToTrain(1, nte =>
            {
                nte.iMathOpCount = 2;
                // Two sums per trial, shown three seconds each.
                nte.iMathOpExposure = 3;
            });
            TrainingScene scene = OpenTrainingScene();
            // The confirm popup asks before the exercise starts.
            Assert.True(FrameLoop.RunUntil(() => scene.Confirm.gameObject.activeInHierarchy, 10));
            Assert.Equal("Voice recognition is preferred for +Math. Do you want to enable it now?", scene.Confirm.MessageText.text);
            FrameLoop.Run(60);
            // The protocol waits: no state after a second.
            Assert.Null(scene.Protocol.CurrentState);
            // Accepting turns voice on and saves it for the user.
            scene.Confirm.SubmitButton.onClick.Invoke();
            RunUntilIdle();
            Assert.True(Server.Store.FindUserByEmail(EndUser).IsVoiceRecognitionEnabled);
            // Ten voice commands for the math answers.
            Assert.Equal(10, scene.Voice.Commands.Count);
            TMP_Text label = SceneBuilder.Get<TMP_Text>(scene.MathOp, "_label");

            PlayTrial(scene, () =>
            {
                // The first sum by key: Alpha0 + the result, which works for results 0 to 9.
                Input.PressKey(KeyCode.Alpha0 + NextSum(label));
                // The second sum by voice: the result picks its number word, 1 at index 0.
                Assert.True(scene.Voice.Hear(new[] { "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine" }[NextSum(label) - 1]));
            });

            MathOpResultsTrialData trial = JsonUtility.FromJson<MathOpResultsTrialData>(PostedTrials().Single().MathOpResults);
            Assert.True(trial.bIsSuccess);
            // Each answer records how it was given.
            Assert.Equal(new[] { "keyboard", "voice" }, trial.Data.Select(d => d.sInputType));
            Assert.All(trial.Data, d => Assert.Equal((d.iLeft + d.iRight).ToString(), d.sInput));
            MathOpResultsSessionData session = JsonUtility.FromJson<MathOpResultsSessionData>(FinishSession(scene).Captured.MathOpResults);
            // Two sums, both answered and right, with three seconds of exposure.
            Assert.Equal((2, 2, 2, 3), (session.iTotalOps, session.iTotalAnswered, session.iTotalCorrect, session.iExposureTime));
        }

        /// <summary>
        /// Declining voice leaves it off, and a wrong sum plus an unanswered one fail the trial.
        /// </summary>
        [Fact]
        public void J70_WithoutVoiceAWrongOrMissingSumFailsTheTrial()
        {
            LoginToTrain(1, nte => nte.iMathOpCount = 3);
            TrainingScene scene = OpenTrainingScene();
            Assert.True(FrameLoop.RunUntil(() => scene.Confirm.gameObject.activeInHierarchy, 10));
            // Declining the prompt.
            scene.Confirm.CancelButton.onClick.Invoke();
            TMP_Text label = SceneBuilder.Get<TMP_Text>(scene.MathOp, "_label");

            // A wrong key on purpose: result % 9 + 1 turns 4 into 5 and 9 into 1, so results 1 to
            // 9 never match.
            PlayTrial(scene, () => Input.PressKey(KeyCode.Alpha0 + NextSum(label) % 9 + 1));

            Assert.False(scene.Protocol.IsVoiceControlEnabled);
            MathOpResultsTrialData trial = JsonUtility.FromJson<MathOpResultsTrialData>(PostedTrials().Single().MathOpResults);
            Assert.False(trial.bIsSuccess);
            // Two sums shown, one answered, none right.
            Assert.Equal((2, 1, 0), (trial.Data.Count, trial.iTotalAnswered, trial.iTotalCorrect));
            // The failed trial shows trial sprite 1.
            Assert.Equal(scene.TrialSprites[1].Sprite, TrackerSprite(scene, 0));
            // Declining keeps voice off for the user on the server.
            Assert.False(Server.Store.FindUserByEmail(EndUser).IsVoiceRecognitionEnabled);
        }

        /// <summary>
        /// Waits for the next sum to show and returns its result.
        /// </summary>
        private static int NextSum(TMP_Text label)
        {
            FrameLoop.Run(2);
            // The sum counts as shown once the label has text and turns white.
            Assert.True(FrameLoop.RunUntil(() => label.text != "" && label.color == Color.white, 10));
            // Adds the numbers around the plus signs, so "3+4" gives 7.
            return label.text.Split('+').Sum(int.Parse);
        }

        /// <summary>
        /// Memory shows a pool of shapes until the user skips, then shows shapes during each trial;
        /// the seen ones are answered by space, voice or a click.
        /// </summary>
        [Fact]
        public void J71_MemoryShowsThePoolThenSpreadsTheShapesOverTheTrialAndScoresTheSeenOnes()
        {
            lock (Server.Store.Lock)
            {
                Server.Store.FindUserByEmail(EndUser).IsVoiceRecognitionEnabled = true;
            }
            LoginToTrain(2, nte =>
            {
                nte.iMemoryCount = 3;
                // Each shape shows for 1000, the value expected back as the session's exposure
                // time.
                nte.iMemoryExposure = 1000;
                // Two shapes per trial.
                nte.iMemoryExposureCount = 2;
            });
            TrainingScene scene = OpenTrainingScene();
            Transform icons = SceneBuilder.Get<Transform>(scene.Memory, "_iconsWrapper");
            // The pool shows before the first trial.
            Assert.True(FrameLoop.RunUntil(() => icons.gameObject.activeSelf, 10));
            // The three pool sprites, used below to tell the seen shapes.
            Sprite[] pool = icons.GetComponentsInChildren<SpriteRenderer>().Select(r => r.sprite).ToArray();
            Assert.Equal(3, pool.Length);
            Assert.Equal("+MEMORY", SceneBuilder.Get<TextMeshProUGUI>(scene.Memory, "_modeTitle").text);
            // Space before the skip button shows does not hide the pool.
            Input.PressKey(KeyCode.Space);
            FrameLoop.Run(60);
            Assert.True(icons.gameObject.activeSelf);
            Assert.True(FrameLoop.RunUntil(() => SceneBuilder.Get<GameObject>(scene.Memory, "_skipButton").activeSelf, 10));
            // With the skip button shown, space hides the pool.
            Input.PressKey(KeyCode.Space);
            FrameLoop.Run(2);
            Assert.False(icons.gameObject.activeSelf);

            // Shapes of the pool are confirmed with space, then "Yes", then a click; there are at
            // least two of them among the four shown.
            Queue<KeyCode> answers = new Queue<KeyCode>(new[] { KeyCode.Space, KeyCode.None, KeyCode.Mouse0, KeyCode.Space });
            for (int trial = 0; trial < 2; trial++)
            {
                PlayTrial(scene, () =>
                {
                    float start = Time.time;
                    for (int shape = 0; shape < 2; shape++)
                    {
                        // Waits for the shape to appear.
                        Assert.True(FrameLoop.RunUntil(() => icons.gameObject.activeSelf, 10));
                        // Each shape comes a third of the 7 seconds after the start delay later.
                        Assert.Equal(1f + (shape + 1) * 7f / 3f + shape * 1.3f, Time.time - start, 0);
                        // A shape counts as seen when its sprite is in the pool.
                        bool isSeen = pool.Contains(icons.GetComponentsInChildren<SpriteRenderer>().Single().sprite);
                        // A third of a second of the shape before answering.
                        FrameLoop.Run(20);
                        KeyCode answer = isSeen ? answers.Dequeue() : KeyCode.None;
                        if (isSeen && answer == KeyCode.None)
                        {
                            // The answer for a seen shape is spoken.
                            Assert.True(scene.Voice.Hear("Yes"));
                        }
                        else if (isSeen)
                        {
                            Input.PressKey(answer);
                        }
                        // Waits for the shape to go before the next.
                        Assert.True(FrameLoop.RunUntil(() => !icons.gameObject.activeSelf, 10));
                    }
                });
            }

            List<MemoryResultsTrialData> trials = PostedTrials().Select(t => JsonUtility.FromJson<MemoryResultsTrialData>(t.MemoryResults)).ToList();
            Assert.All(trials, t => Assert.True(t.bIsSuccess));
            // Two shapes per trial.
            Assert.All(trials, t => Assert.Equal(2, t.Data.Count));
            MemoryResultsSessionData session = JsonUtility.FromJson<MemoryResultsSessionData>(FinishSession(scene).Captured.MemoryResults);
            // Four shapes over the session, all right, from a pool of three, with 1000 exposure.
            Assert.Equal((4, 4, 3, 1000), (session.iTotalShapes, session.iTotalCorrect, session.iShapeCount, session.iExposureTime));
            // Each answer used from the queue is one answered shape.
            Assert.Equal(4 - answers.Count, session.iTotalAnswered);
            // At least one answer was given by voice.
            Assert.Contains(trials.SelectMany(t => t.Data), d => d.sInputType == "voice");
        }

        /// <summary>
        /// The impulse task takes a key or "go" only on the go colour, and gives trial and session
        /// results.
        /// </summary>
        [Fact]
        public void J72_ImpulseTakesAKeyOrGoOnTheGoBlinksOnlyAndGivesTrialAndSessionResults()
        {
            lock (Server.Store.Lock)
            {
                Server.Store.FindUserByEmail(EndUser).IsVoiceRecognitionEnabled = true;
            }
            LoginToTrain(2, nte =>
            {
                nte.iImpulseExposure = 3;
                // A rate of "50", given as a string and expected back as one.
                nte.sImpulseRate = "50";
            });
            TrainingScene scene = OpenTrainingScene();
            Image circle = SceneBuilder.Get<Image>(scene.Impulse, "_circle");
            // The colour of a go blink.
            Color go = SceneBuilder.Get<Color>(scene.Impulse, "_colorGo");
            List<bool> secondTrialBlinks = new List<bool>();

            // First trial: the user answers each go blink, by key then by voice, and holds back on
            // the others.
            int goBlinks = 0;
            PlayTrial(scene, () =>
            {
                for (int blink = 0; blink < 3; blink++)
                {
                    // The blink shows by turning on the circle's parent.
                    Assert.True(FrameLoop.RunUntil(() => circle.transform.parent.gameObject.activeSelf, 10));
                    // Ten frames, about 0.17 s, before answering.
                    FrameLoop.Run(10);
                    // Even go blinks are answered by key, odd ones by voice; other blinks are left
                    // alone.
                    if (circle.color == go && goBlinks++ % 2 == 0)
                    {
                        Input.PressKey(KeyCode.Space);
                    }
                    else if (circle.color == go)
                    {
                        Assert.True(scene.Voice.Hear("go"));
                    }
                    // Waits for the blink to go before the next.
                    Assert.True(FrameLoop.RunUntil(() => !circle.transform.parent.gameObject.activeSelf, 10));
                }
            });
            ImpulseResultsTrialData first = JsonUtility.FromJson<ImpulseResultsTrialData>(PostedTrials()[0].ImpulseResults);
            Assert.True(first.bIsSuccess);
            Assert.Equal(3, first.Data.Count);
            // Only go blinks expect an answer.
            Assert.Equal(goBlinks, first.Data.Count(d => d.bIsExpectInput));
            // Each go answer took about 0.17 s.
            Assert.All(first.Data.Where(d => d.bIsExpectInput), d => Assert.InRange(d.fResponseTime, 0.1f, 0.3f));
            // 0.17 s is shown as 0.2; with no go blinks the text stays empty.
            Assert.Equal(goBlinks > 0 ? "Response Time: 0.2 sec." : "", scene.Manager.ResponseTimeText.text);

            // Second trial: the user presses on every blink.
            PlayTrial(scene, () =>
            {
                // Three blinks, each pressed, the go and the other blinks alike.
                for (int blink = 0; blink < 3; blink++)
                {
                    Assert.True(FrameLoop.RunUntil(() => circle.transform.parent.gameObject.activeSelf, 10));
                    // Notes whether each blink was a go blink.
                    secondTrialBlinks.Add(circle.color == go);
                    Input.PressKey(KeyCode.Space);
                    Assert.True(FrameLoop.RunUntil(() => !circle.transform.parent.gameObject.activeSelf, 10));
                }
            });
            ImpulseResultsTrialData second = JsonUtility.FromJson<ImpulseResultsTrialData>(PostedTrials()[1].ImpulseResults);
            // A press on any other blink fails the trial, so it passes only if all three were go
            // blinks.
            Assert.Equal(secondTrialBlinks.All(b => b), second.bIsSuccess);
            // Only presses on go blinks count as answered.
            Assert.Equal(secondTrialBlinks.Count(b => b), second.iTotalAnswered);

            ImpulseResultsSessionData session = JsonUtility.FromJson<ImpulseResultsSessionData>(FinishSession(scene).Captured.ImpulseResults);
            // Three exposures per trial over two trials make six; the rate comes back as set.
            Assert.Equal((6, "50"), (session.iTotalExposures, session.sExposuresRate));
            // The session's answered count is the sum of the two trials'.
            Assert.Equal(first.iTotalAnswered + second.iTotalAnswered, session.iTotalAnswered);
        }

        #region Training scene

        /// <summary>
        /// Logs the end user in and starts a session of their program's first option, as the
        /// end-user dashboard and the pre-training popup do: the dashboard marks where training
        /// returns to and the scene type, and the chosen exercise is set up. The stored session
        /// template is shortened to the given number of trials first.
        /// </summary>
        protected DataManager LoginToTrain(int trials, Action<GetOrgProgramsResponseNTe> change = null)
        {
            lock (Server.Store.Lock)
            {
                // The change is made to the stored core exercise, before login.
                GetOrgProgramsResponseNTe nte = Server.Store.FindNTe("nte-core").Item;
                nte.iTrials = trials;
                // Runs after the trial count, so a change can override it too.
                change?.Invoke(nte);
            }
            DataManager dataManager = Login(EndUser);
            // Marks the end-user dashboard as where training returns to.
            dataManager.PreviousDashPage = DashboardPage.Enduser;
            dataManager.TrainingSceneType = TrainingSceneType.Training;
            // The first option of the first session group of the next session.
            dataManager.SetUpcomingExercise(dataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe[0]);
            return dataManager;
        }


        /// <summary>
        /// What the training scene holds, built as the scene file would: the exercise (protocol,
        /// HUD, targets in their container, the dual tasks and voice control), the recorder and
        /// the shared confirm popup.
        /// </summary>
        protected sealed class TrainingScene
        {
            /// <summary>
            /// The scene's top object; inactive while built, activated by OpenTrainingScene.
            /// </summary>
            public GameObject Root;
            /// <summary>
            /// Prefabs of the scene, kept under an inactive holder.
            /// </summary>
            public Transform Prefabs;
            /// <summary>
            /// Holds the protocol, the manager, the dual tasks and voice; off until the exercise
            /// starts.
            /// </summary>
            public GameObject Exercise;
            public ExecuteProtocol Protocol;
            public ExerciseManager Manager;
            public RecordedDataManager Recorder;
            public PopupConfirm Confirm;
            /// <summary>
            /// Off until voice is turned on.
            /// </summary>
            public VoiceControl Voice;
            public NTTAManager Ntta;
            /// <summary>
            /// The parent the targets are placed in.
            /// </summary>
            public Transform Container;
            /// <summary>
            /// The pause menu the manager made in BuildTrainingScene.
            /// </summary>
            public GameObject PauseMenu;
            /// <summary>
            /// The parent of the trial trackers, made by the manager.
            /// </summary>
            public GameObject TrialResults;
            /// <summary>
            /// Seven sprites; the tests check indices 1, 2 and 5 on the trackers.
            /// </summary>
            public ExerciseManager.TrialSprite[] TrialSprites;
            public StroopTest Stroop;
            public MathOpTest MathOp;
            public MemoryTest Memory;
            public ImpulseTest Impulse;
        }

        /// <summary>
        /// Loads the training scene as the dashboard does and builds its objects once it is
        /// active; with startExercise the exercise starts at once, as it does when no
        /// questionnaire or guide comes first.
        /// </summary>
        protected TrainingScene OpenTrainingScene(bool startExercise = true)
        {
            SceneManager.LoadScene("Scenes/TrainingScene");
            // Waits up to ten seconds for the scene to become active.
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "TrainingScene", 10));
            // Built only after the scene is active, so the objects sit in the training scene.
            TrainingScene scene = BuildTrainingScene();
            // Activating the root starts the scene's components with their references set.
            scene.Root.SetActive(true);
            if (startExercise)
            {
                // Without a questionnaire or guide the exercise starts at once.
                scene.Exercise.SetActive(true);
            }
            return scene;
        }

        private static TrainingScene BuildTrainingScene()
        {
            TrainingScene scene = new TrainingScene();
            scene.Root = new GameObject("TrainingScene", typeof(RectTransform));
            // Inactive while built, so no component runs its start-up until the root is activated.
            scene.Root.SetActive(false);

            scene.Prefabs = Child(scene.Root.transform, "Prefabs").transform;
            // Prefabs are kept under an inactive holder.
            scene.Prefabs.gameObject.SetActive(false);
            scene.Recorder = Part<RecordedDataManager>(scene.Root.transform);
            GameObject popups = Child(scene.Root.transform, "Popups");
            // The confirm popup uses the popups object as its parent.
            scene.Confirm = Part<PopupConfirm>(popups.transform, c => c.PopupParent = popups);
            scene.Confirm.gameObject.SetActive(false);
            // The popups are off until a popup is shown.
            popups.SetActive(false);

            scene.Exercise = Child(scene.Root.transform, "Exercise");
            // Off until the exercise starts.
            scene.Exercise.SetActive(false);
            Transform exercise = scene.Exercise.transform;
            scene.Container = Child(exercise, "Container").transform;
            scene.Ntta = Part<NTTAManager>(exercise);
            scene.Voice = Part<VoiceControl>(exercise);
            // Voice starts off.
            scene.Voice.enabled = false;

            // Seven sprites, each new, so each index can be told apart.
            scene.TrialSprites = Enumerable.Range(0, 7).Select(i => new ExerciseManager.TrialSprite { Sprite = NewSprite() }).ToArray();
            // The tracker prefab, an image the manager copies per trial.
            GameObject trackerPrefab = Child(scene.Root.transform, "TrialResultPrefab");
            trackerPrefab.AddComponent<Image>();
            GameObject pause = Child(exercise, "Pause");
            // A background with a text under the pause object.
            Child(Child(pause.transform, "Background").transform, "Text");
            // The background gets an image.
            pause.transform.GetChild(0).gameObject.AddComponent<Image>();

            // The Stroop task gets the three-colour asset.
            scene.Stroop = DualTask<StroopTest>(exercise, t => SceneBuilder.Set(t, "_stroopItem", StroopColours()));
            scene.MathOp = DualTask<MathOpTest>(exercise);
            scene.Memory = DualTask<MemoryTest>(exercise, t =>
            {
                // Eight icons, from which the memory pool is drawn.
                SceneBuilder.Set(t, "_allIcons", Enumerable.Range(0, 8).Select(i => NewSprite()).ToArray());
                // Two rows of four shape slots.
                Transform wrapper = Child(t.transform, "Icons").transform;
                // Two rows of four slots under the icons' wrapper.
                for (int row = 0; row < 2; row++)
                {
                    Transform slots = Child(wrapper, "Row").transform;
                    for (int slot = 0; slot < 4; slot++)
                    {
                        Child(slots, "Shape").AddComponent<SpriteRenderer>();
                    }
                }
                // The wrapper starts hidden; showing it shows the pool or a shape.
                wrapper.gameObject.SetActive(false);
                SceneBuilder.Set(t, "_iconsWrapper", wrapper);
                GameObject skip = Child(t.transform, "Skip");
                // The skip button starts hidden; its showing is what the memory test waits for.
                skip.SetActive(false);
                SceneBuilder.Set(t, "_skipButton", skip);
            });
            scene.Impulse = DualTask<ImpulseTest>(exercise, t =>
            {
                // The blink starts hidden; showing it shows a blink.
                GameObject blink = Child(t.transform, "Blink");
                blink.SetActive(false);
                SceneBuilder.Set(t, "_circle", Child(blink.transform, "Circle").AddComponent<Image>());
            });

            // The protocol is given the dual tasks, the recorder, the target prefab, the
            // container, the confirm popup and voice.
            scene.Protocol = Part<ExecuteProtocol>(exercise, p =>
            {
                SceneBuilder.Set(p, "_stroopTest", scene.Stroop);
                SceneBuilder.Set(p, "_mathOpTest", scene.MathOp);
                SceneBuilder.Set(p, "_memoryTest", scene.Memory);
                SceneBuilder.Set(p, "_impulseTest", scene.Impulse);
                SceneBuilder.Set(p, "_recordedDataManager", scene.Recorder);
                SceneBuilder.Set(p, "_targetPrefab", TargetPrefab(scene.Root.transform));
                SceneBuilder.Set(p, "_containerTransform", scene.Container);
                SceneBuilder.Set(p, "_popupConfirm", scene.Confirm);
                SceneBuilder.Set(p, "_voiceControl", scene.Voice);
            });
            // The manager is given the confirm popup, the protocol, the NTTA manager, the tracker
            // prefab, the pause object and the trial sprites.
            scene.Manager = Part<ExerciseManager>(exercise, m =>
            {
                SceneBuilder.Set(m, "_popupConfirm", scene.Confirm);
                SceneBuilder.Set(m, "_protocol", scene.Protocol);
                SceneBuilder.Set(m, "_nttaManager", scene.Ntta);
                SceneBuilder.Set(m, "_trialResultPrefab", trackerPrefab);
                SceneBuilder.Set(m, "_pauseObject", pause);
                SceneBuilder.Set(m, "_trialSprites", scene.TrialSprites);
            });
            // Set after the manager exists, since the protocol was built before it.
            SceneBuilder.Set(scene.Protocol, "_exerciseManager", scene.Manager);
            // The math, memory and impulse tasks are given the manager here.
            foreach (MonoBehaviour task in new MonoBehaviour[] { scene.MathOp, scene.Memory, scene.Impulse })
            {
                SceneBuilder.Set(task, "_exerciseManager", scene.Manager);
            }
            // Read back from the manager after its parts are made.
            scene.PauseMenu = SceneBuilder.Get<GameObject>(scene.Manager, "_pauseMenu");
            scene.TrialResults = SceneBuilder.Get<GameObject>(scene.Manager, "_trialResultContainer");
            return scene;
        }

        /// <summary>
        /// A dual task of the exercise, off until the protocol starts it.
        /// </summary>
        private static T DualTask<T>(Transform exercise, Action<T> given = null) where T : DualTaskTest
        {
            // Built active so its start-up runs, then turned off.
            T task = Part<T>(exercise, given);
            task.gameObject.SetActive(false);
            return task;
        }

        /// <summary>
        /// The Stroop asset: three colour words, with another word for red.
        /// </summary>
        private static StroopItem StroopColours()
        {
            // An asset made at run time, not loaded from a file.
            StroopItem item = ScriptableObject.CreateInstance<StroopItem>();
            // Three colours in key order: red, green, blue.
            item.Data = new[]
            {
                new StroopItemData { Key = "red", Color = Color.red, AlternateWords = new[] { "Crimson" } },
                new StroopItemData { Key = "green", Color = new Color(0f, 1f, 0f) },
                new StroopItemData { Key = "blue", Color = new Color(0f, 0f, 1f) },
            };
            return item;
        }

        /// <summary>
        /// The target prefab: a body, its model with the number label, the halo light and the
        /// materials, kept inactive in the scene as the protocol's template.
        /// </summary>
        private static Target TargetPrefab(Transform parent)
        {
            GameObject prefab = Child(parent, "TargetPrefab");
            // Inactive, so the template itself never runs.
            prefab.SetActive(false);
            Target target = prefab.AddComponent<Target>();
            // The body and the animation are assigned straight to Target's fields.
            target.RigBody = prefab.AddComponent<Rigidbody>();
            target.Animation = prefab.AddComponent<Animation>();
            MeshRenderer model = Child(prefab.transform, "Model").AddComponent<MeshRenderer>();
            SceneBuilder.Set(target, "_renderer", model);
            SceneBuilder.Set(target, "_modelTransform", model.transform);
            SceneBuilder.Set(target, "_numberLabel", Child(prefab.transform, "Number").AddComponent<TextMeshPro>());
            SceneBuilder.Set(target, "_halo", Child(prefab.transform, "Halo").AddComponent<Light>());
            SceneBuilder.Set(target, "_haloSolid", Child(prefab.transform, "HaloSolid"));
            // A linear curve from (0, 0) to (1, 1).
            SceneBuilder.Set(target, "_curve", AnimationCurve.Linear(0f, 0f, 1f, 1f));
            foreach (string material in new[] { "_materialDefault", "_materialBlue", "_materialRed" })
            {
                // A Standard-shader material for each of the three material fields.
                SceneBuilder.Set(target, material, new Material(Shader.Find("Standard")));
            }
            return target;
        }

        private static GameObject Child(Transform parent, string name)
        {
            // Each child has a RectTransform.
            GameObject child = new GameObject(name, typeof(RectTransform));
            // SetParent with false keeps the child's local position and scale.
            child.transform.SetParent(parent, false);
            return child;
        }

        /// <summary>
        /// A component beside another (added unless a RequireComponent added it), with its Unity
        /// parts made as for Part.
        /// </summary>
        private static T Wired<T>(GameObject holder) where T : MonoBehaviour
        {
            // Reuses a component that is already there, such as one added by a RequireComponent.
            T component = holder.GetComponent<T>() ?? holder.AddComponent<T>();
            // Makes the component's Unity parts, as Part does.
            SceneBuilder.Wire(component, 0);
            return component;
        }

        /// <summary>
        /// A component of the scene: the references to other scene objects given first, then
        /// every serialized Unity part it still lacks made as a child (project components are
        /// left to the caller).
        /// </summary>
        private static T Part<T>(Transform parent, Action<T> given = null) where T : MonoBehaviour
        {
            GameObject holder = Child(parent, typeof(T).Name);
            // Inactive while set up, so the component's start-up waits until its references are
            // set.
            holder.SetActive(false);
            T component = holder.AddComponent<T>();
            // The caller's references are given before Wire, so Wire makes only what is still
            // missing.
            given?.Invoke(component);
            SceneBuilder.Wire(component, 0);
            // Activating the holder runs the component's start-up with its references in place.
            holder.SetActive(true);
            return component;
        }

        #endregion
    }
}
