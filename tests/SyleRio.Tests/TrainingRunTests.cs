/*
 * Drives the training scene's exercise through whole sessions and checks what it shows, records
 * and uploads. StartExercise loads the scene and builds its objects by hand, with optional popups
 * and dual tasks wired in through a callback before the exercise object is switched on.
 * AnswerTrial, RunSession and MissOne then play the trials by picking targets and pressing Enter.
 * The server's data lives in a shared store that tests seed and read under its lock. SetOnline
 * points the web service at a refused address so network loss can be played out, and further
 * builders assemble the warm-up, demo, assessment, post-session, NTTA, developer picker and
 * open-training screens the same way.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using SyleRio.Assessment;

namespace SyleRio.Tests
{
    /// <summary>
    /// Issue 10, second half: the remaining dual tasks, the speed and score algorithms, results,
    /// recording and upload, CSV export, offline cache, warm-up, open training, demo, developer
    /// picker, NTTA and assessment results (J73–J87), run in the training scene's objects.
    /// </summary>
    public class TrainingRunTests : AppTest
    {
        /// <summary>
        /// The objects of the training scene as it holds them: the exercise with its manager,
        /// the recorder, an inactive target prefab and the cube; wire gives the optional parts
        /// (post-session popups, dual tasks) before the exercise starts.
        /// </summary>
        protected ExecuteProtocol StartExercise(TrainingSceneType sceneType, Action<ExecuteProtocol> wire = null, bool isStarted = true)
        {
            // The scene type is stored before the scene loads, so the exercise built below runs in
            // that mode. Demo and warm-up runs take other paths than training.
            DataManager.TrainingSceneType = sceneType;
            SceneManager.LoadScene("Scenes/TrainingScene");
            // A scene load completes on the next frame. Stepping once puts the objects built below
            // into the training scene and not into the scene being left.
            FrameLoop.Step();

            // The exercise object stays inactive while ExecuteProtocol and its references are
            // added. A component added to an inactive object does not get Awake until the object
            // is switched on, so the protocol only wakes once it is fully wired.
            GameObject exerciseObject = new GameObject("Exercise");
            exerciseObject.SetActive(false);
            ExecuteProtocol protocol = exerciseObject.AddComponent<ExecuteProtocol>();

            // Yellow is the targets' default material. The distraction test treats any other
            // colour on a target as a flash.
            Target prefab = Prefab<Target>(target =>
            {
                SceneBuilder.Set(target, "_materialDefault", new Material(Shader.Find("Standard")) { color = new Color(1f, 1f, 0f) });
                SceneBuilder.Set(target, "_materialBlue", new Material(Shader.Find("Standard")) { color = new Color(0f, 0f, 1f) });
                SceneBuilder.Set(target, "_materialRed", new Material(Shader.Find("Standard")) { color = new Color(1f, 0f, 0f) });
            });

            // The protocol holds this recorder, and BuildPostTraining and BuildAssessment read it
            // back from the protocol. The results screens and uploads therefore see the same
            // recording as the trials.
            RecordedDataManager recorded = new GameObject("RecordedDataManager").AddComponent<RecordedDataManager>();
            // The exercise manager is filled in before it wakes. Its protocol reference is swapped
            // for the one above, its confirm popup is hidden, and the pause and trial-tracker
            // objects get the children it looks for.
            ExerciseManager exercise = SceneBuilder.Screen<ExerciseManager>(manager =>
            {
                Replace(manager, "_protocol", protocol);
                SceneBuilder.Get<PopupConfirm>(manager, "_popupConfirm").gameObject.SetActive(false);
                GameObject pause = SceneBuilder.Get<GameObject>(manager, "_pauseObject");
                // The pause object needs a Circle image with a Text child under it.
                GameObject circle = new GameObject("Circle", typeof(RectTransform), typeof(Image));
                circle.transform.SetParent(pause.transform, false);
                new GameObject("Text", typeof(RectTransform)).transform.SetParent(circle.transform, false);
                // The trial-result template is an image object parented under the manager and
                // handed to it in the next step.
                GameObject tracker = new GameObject("TrialTracker", typeof(RectTransform), typeof(Image));
                tracker.SetActive(false);
                tracker.transform.SetParent(manager.transform, false);
                tracker.SetActive(true);
                SceneBuilder.Set(manager, "_trialResultPrefab", tracker);
                // Seven entries fill the trial sprite table. Each one holds a 1×1 sprite cut from
                // a blank texture.
                SceneBuilder.Set(manager, "_trialSprites", Enumerable.Range(0, 7)
                    .Select(i => new ExerciseManager.TrialSprite { Sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero) })
                    .ToArray());
            });

            // The cube is the container the targets are placed under. The sides and lines objects
            // start empty; CubeBlink and the optic-flow test fill them through the wire callback.
            GameObject cube = new GameObject("Cube");
            SceneBuilder.Set(protocol, "_exerciseManager", exercise);
            SceneBuilder.Set(protocol, "_recordedDataManager", recorded);
            SceneBuilder.Set(protocol, "_targetPrefab", prefab);
            SceneBuilder.Set(protocol, "_containerTransform", cube.transform);
            SceneBuilder.Set(protocol, "_cubeSides", new GameObject("Sides"));
            SceneBuilder.Set(protocol, "_cubeLines", new GameObject("Lines"));
            // wire runs after the required references are set and before activation, so any popups
            // and dual tasks it adds are in place when the protocol wakes.
            wire?.Invoke(protocol);
            // With isStarted false the exercise stays off. The demo test relies on this so that
            // the pre-demo popup is what switches it on.
            exerciseObject.SetActive(isStarted);
            return protocol;
        }

        /// <summary>
        /// Gives a serialized reference that SceneBuilder filled with a stand-in child its real
        /// object; the child is switched off so that it never runs.
        /// </summary>
        protected static void Replace(Component screen, string field, Component value)
        {
            // Order matters here. Get must read the old child before Set overwrites the field;
            // after Set, Get would return the real object and switch that off instead.
            SceneBuilder.Get<Component>(screen, field).gameObject.SetActive(false);
            SceneBuilder.Set(screen, field, value);
        }

        /// <summary>
        /// Runs the trial until its answer is open, then picks the given targets one frame after
        /// the answer state began, and presses Enter.
        /// </summary>
        protected static void AnswerTrial(ExecuteProtocol protocol, Func<Target, bool> pick)
        {
            // CurrentState is checked for null first. A protocol that has not yet entered any
            // state therefore never counts as answering, even while AnswerState itself is still
            // unset.
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState != null && protocol.CurrentState == protocol.AnswerState, 30), "no answer state");
            FrameLoop.Step();
            foreach (Target target in protocol.Targets.Where(pick))
            {
                // Each pick goes through the mouse input path, as a click on the target would.
                target.Select(Target.InputType.Mouse);
            }
            // Return submits the answer, and two frames let the protocol leave the answer state.
            // The assertion after them makes a lost submit fail here, instead of stalling the next
            // wait.
            Input.PressKey(KeyCode.Return);
            FrameLoop.Run(2);
            Assert.NotEqual(protocol.AnswerState, protocol.CurrentState);
        }

        /// <summary>
        /// Picks every target but one, and one object that is not a target instead.
        /// </summary>
        protected static Func<Target, bool> MissOne(ExecuteProtocol protocol)
        {
            // With 4 targets among 8 objects, this picks 3 targets and the first non-target: 3
            // correct picks and one wrong one, still 4 picks in all.
            return t => t.IsTarget ? t != protocol.Targets.First(x => x.IsTarget) : t == protocol.Targets.First(x => !x.IsTarget);
        }

        /// <summary>
        /// Logs the end user in and prepares the next session of their program as the pre-session
        /// screen does, shortened to a few short trials.
        /// </summary>
        protected CurrentExerciseData PrepareSession(int trials = 3, string trialMode = null, TrainingSceneType sceneType = TrainingSceneType.Training)
        {
            // The trial mode is written into the stored program exercise before login, so the
            // session data fetched at login carries it. With null, the stored mode stays as it is.
            if (trialMode != null)
            {
                lock (Server.Store.Lock)
                {
                    Server.Store.FindNTe("nte-core").Item.sTrialMode = trialMode;
                }
            }
            Login("user@example.com");
            // Set by the end-user dashboard the session is started from.
            DataManager.PreviousDashPage = DashboardPage.Enduser;
            DataManager.TrainingSceneType = sceneType;
            // The first exercise of the next session's first group becomes the upcoming one. The
            // shortened timings below are written onto the same CurrentSelectedData object that
            // the exercise reads.
            DataManager.SetUpcomingExercise(DataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe[0]);
            CurrentExerciseData data = DataManager.CurrentSelectedData;
            // With a 2 s trial and 1 s index and answer phases, each trial runs in a few seconds
            // of frames. Callers that need longer trials raise fTrialDuration afterwards.
            data.iTrials = trials;
            data.fTrialDuration = 2;
            data.fIndexDuration = 1;
            data.fAnswerDuration = 1;
            return data;
        }

        /// <summary>
        /// Answers every trial of the session, correctly where correct(trial number) says so, and
        /// runs until the session is over.
        /// </summary>
        protected static void RunSession(ExecuteProtocol protocol, Func<int, bool> correct = null)
        {
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState != null, 30), "the session did not start");
            // The loop also stops at PostEventsState. A mode that ends before its last trial, such
            // as stamina when the lives run out, therefore does not loop past the session's end.
            while (protocol.CurrentTrialCount < protocol.TotalTrialCount && protocol.CurrentState != protocol.PostEventsState)
            {
                // CurrentTrialCount is taken as the number of trials already answered, so the
                // trial being played is one more: the first answer is trial 1.
                int trial = protocol.CurrentTrialCount + 1;
                // With no callback every trial is answered correctly. A wrong answer picks exactly
                // the non-targets and none of the targets.
                bool isCorrect = correct == null || correct(trial);
                AnswerTrial(protocol, t => isCorrect ? t.IsTarget : !t.IsTarget);
            }
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState == protocol.PostEventsState, 30), "the session did not end");
        }

        /// <summary>
        /// Holds the real web service address, captured on the first SetOnline call; it is null
        /// until then.
        /// </summary>
        private string _webserviceURL;

        /// <summary>
        /// Takes the device off the network (requests to the web service are refused) or puts it
        /// back.
        /// </summary>
        protected void SetOnline(bool isOnline)
        {
            // ??= keeps the first captured value. Going offline twice in a row therefore never
            // overwrites the real address with the refused one.
            _webserviceURL ??= DataManager.ConfigData.WebserviceURL;
            DataManager.ConfigData.WebserviceURL = isOnline ? _webserviceURL : "http://127.0.0.1:9";
        }

        /// <summary>
        /// Runs an assessment session with the device offline (or only once its trials are sent)
        /// and steps past its last results page, which saves the session; returns the
        /// failed-submit popup that this shows.
        /// </summary>
        private PopupHandleFailedSessionSubmit RunAssessmentOffline(bool afterTrials = false)
        {
            // Two trials keep the offline run short. The resubmit test then expects exactly trial
            // indexes 0 and 1 on the server.
            PrepareSession(trials: 2);
            AssessmentManager assessment = null;
            // The assessment popup is built inside the wire callback and captured by the closure,
            // so it exists before the protocol wakes.
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training, p => assessment = BuildAssessment(p));
            // Without afterTrials the device is offline from the first trial, so the trial uploads
            // fail as well. With afterTrials the trials go up while online, and only the session
            // upload is cut off.
            SetOnline(afterTrials);
            // After the trials: the server answers the last trial slowly, so the device is offline
            // by the time the session is sent.
            RunSession(protocol, trial =>
            {
                // Only on the last trial: once the first trial is stored, the server's next
                // trial-save answer is delayed by 3 s. That leaves time to go offline before the
                // session itself is sent.
                if (afterTrials && trial == 2 && FrameLoop.RunUntil(() => Server.Store.Trials.Count(t => !t.InProgress) == 1, 10))
                    Server.SlowNextAnswer["/enduser/SaveTrialResults"] = TimeSpan.FromSeconds(3);
                return true;
            });
            // Waits until the delay entry is gone from SlowNextAnswer, then cuts the network. The
            // delayed trial answer is then under way, and only the later session upload meets the
            // refused address.
            Assert.True(FrameLoop.RunUntil(() => !Server.SlowNextAnswer.ContainsKey("/enduser/SaveTrialResults"), 10));
            SetOnline(false);
            FrameLoop.Run(2);
            Button next = SceneBuilder.Get<Button>(assessment, "_nextPageButton");
            // Three presses step through the assessment's three pages. The press past the last
            // page saves the session, which fails while offline and brings up the failed-submit
            // popup.
            for (int i = 0; i < 3; i++)
            {
                next.onClick.Invoke();
                FrameLoop.Run(10);
            }
            PopupHandleFailedSessionSubmit failed = SceneBuilder.Get<PopupHandleFailedSessionSubmit>(assessment, "_failedSessionSubmitPopup");
            Assert.True(FrameLoop.RunUntil(() => failed.gameObject.activeInHierarchy, 30), "the failed-submit popup did not show");
            // Nothing reached the session store. The resubmit and cache tests rely on this when
            // they count exactly one session afterwards.
            Assert.Empty(Server.Store.Sessions);
            return failed;
        }

        /// <summary>
        /// A dual task of the exercise scene, kept off until the exercise starts it; wire gives
        /// it its references before it wakes.
        /// </summary>
        private static T DualTask<T>(ExecuteProtocol protocol, string field, Action<T> wire = null) where T : DualTaskTest
        {
            // SceneBuilder.Screen runs wire before the task wakes. The task is then switched off
            // and handed to the protocol under field, so the protocol decides when it starts.
            T task = SceneBuilder.Screen(wire);
            task.gameObject.SetActive(false);
            SceneBuilder.Set(protocol, field, task);
            return task;
        }

        /// <summary>
        /// A training session of two 6 s trials with the React task, the cube's edges blinking
        /// that many times a trial.
        /// </summary>
        private ExecuteProtocol StartReactExercise(int exposures, out BlinkingEffect blink)
        {
            // Two trials are enough to check per-trial and per-session React results. The 6 s
            // trials leave room for each blink plus the 0.3 s and 0.5 s waits the tests put after
            // it.
            CurrentExerciseData data = PrepareSession(trials: 2);
            data.iReactExposure = exposures;
            data.fTrialDuration = 6;
            BlinkingEffect cubeBlink = null;
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training, p =>
            {
                // The blinking effect is made first so that it can be placed in the React task's
                // reference.
                cubeBlink = CubeBlink(p);
                DualTask<ReactTest>(p, "_reactTest", react =>
                {
                    // The React task's own manager and blinking effect are replaced with the
                    // protocol's, so it watches the same blink and writes to the same
                    // response-time text that the tests read.
                    Replace(react, "_exerciseManager", p.ExerciseManager);
                    Replace(react, "_blinkingEffect", cubeBlink);
                });
            });
            // An out parameter cannot be assigned inside a lambda, so the captured local is copied
            // out once StartExercise has run the callback.
            blink = cubeBlink;
            return protocol;
        }

        /// <summary>
        /// The blinking effect on the cube's edges (two line renderers).
        /// </summary>
        private static BlinkingEffect CubeBlink(ExecuteProtocol protocol)
        {
            // The cube's lines object gets two edges, each with a material named CubeLines. The
            // optic-flow test checks that name to see the normal lines restored after the session.
            GameObject lines = SceneBuilder.Get<GameObject>(protocol, "_cubeLines");
            for (int i = 0; i < 2; i++)
            {
                GameObject edge = new GameObject("Edge", typeof(LineRenderer));
                edge.transform.SetParent(lines.transform, false);
                edge.GetComponent<LineRenderer>().material = new Material(Shader.Find("Sprites/Default")) { name = "CubeLines" };
            }
            // The effect sits on the lines object itself, so GetComponentInChildren on it reaches
            // the first edge.
            return lines.AddComponent<BlinkingEffect>();
        }

        /// <summary>
        /// Waits until the cube's edges start to blink.
        /// </summary>
        private static void WaitForBlink(BlinkingEffect blink)
        {
            // An edge's width multiplier is 1 at rest, so any other value is taken as the blink
            // having begun. The wait fails after the RunUntil limit of 30.
            LineRenderer edge = blink.GetComponentInChildren<LineRenderer>();
            Assert.True(FrameLoop.RunUntil(() => edge.widthMultiplier != 1f, 30), "no blink");
        }

        private static void RunSeconds(float seconds)
        {
            // Seconds become whole frames, rounded up. With a DeltaTime of 0.02, 0.3 s is 15
            // frames and 0.31 s is 16, so waits never fall short of the time asked.
            FrameLoop.Run(Mathf.CeilToInt(seconds / FrameLoop.DeltaTime));
        }

        /// <summary>
        /// The default exercises of warm-up and open training, named by their session type.
        /// </summary>
        private void GiveDefaultExercises()
        {
            // The store is shared with the server's request handlers, so seeding happens under its
            // lock, as with every other store change in these tests.
            lock (Server.Store.Lock)
            {
                // Each preset is named after its session type. Only Dynamic is dynamic, and only
                // Selective and Distribute get blue targets, named in lower case; the rest get an
                // empty string.
                foreach (string name in new[] { "Core", "Dynamic", "Selective", "Distribute" })
                {
                    Server.Store.NTes.Add(new SyleRioServer.StoredNTe
                    {
                        IsPreset = true,
                        Item = new GetOrgProgramsResponseNTe
                        {
                            Instance = name, NTeTemplate = name.ToLower(), sTitle = name, sSDesc = name + " session", iObjects = 8, iTargets = 4, iTrials = 2,
                            fTrialDuration = 8, fIndexDuration = 2, fInitial_Speed = 1, sTrialMode = "Fixed", sPlayMode = "Full", bDynamic = name == "Dynamic",
                            BlueTargets = name == "Selective" || name == "Distribute" ? name.ToLower() : "", bDeleted = "false", ExcludeDualTask = "",
                            OpenTrainingJSON = new System.Collections.Generic.List<OpenTrainingCustomInput>(),
                        },
                    });
                }
            }
        }

        /// <summary>
        /// A number field as its prefab wires it: the typed text is read when editing ends.
        /// </summary>
        private static void NumberField(InputFieldNumber field, NumberType type)
        {
            // Integer is used for counts such as targets and duration, Numeric for speeds and
            // times.
            field.SetNumberType(type);
            // The answer field's text component is a Text child created here.
            field.Answer.textComponent = SceneBuilder.Child<TextMeshProUGUI>(field.Answer.transform, "Text");
            // UpdateValue is tied to the end of editing, so the field's value changes only when
            // editing ends. Type imitates exactly that.
            field.Answer.onEndEdit.AddListener(_ => field.UpdateValue());
        }

        private static void Type(InputFieldNumber field, string text)
        {
            // Setting text does not end editing by itself, so onEndEdit is raised by hand with the
            // same text, and the field reads it as if the user had left it.
            field.Answer.text = text;
            field.Answer.onEndEdit.Invoke(text);
        }


        /// <summary>
        /// The warm-up settings popup with its session toggles and number fields.
        /// </summary>
        private static WarmUp BuildWarmUp(ExecuteProtocol protocol)
        {
            // The popup gets a canvas of its own, built fresh for each exercise.
            GameObject popups = Popups();
            WarmUp warmUp = SceneBuilder.Screen<WarmUp>(popup =>
            {
                popup.PopupParent = popups;
                ToggleGroup group = SceneBuilder.Get<ToggleGroup>(popup, "_toggleSessionsGroup");
                // Core starts selected. Every toggle reports changes to the popup, which the
                // warm-up test uses when it switches to Selective and then Dynamic.
                foreach (string name in new[] { "Core", "Dynamic", "Optic Flow", "Selective", "Distribute" })
                {
                    Toggle toggle = SceneBuilder.Child<Toggle>(group.transform, name);
                    toggle.group = group;
                    toggle.isOn = name == "Core";
                    toggle.onValueChanged.AddListener(popup.OnSessionToggleChanged);
                }
                NumberField(SceneBuilder.Get<InputFieldNumber>(popup, "_inputTarget"), NumberType.Integer);
                NumberField(SceneBuilder.Get<InputFieldNumber>(popup, "_inputDuration"), NumberType.Integer);
                NumberField(SceneBuilder.Get<InputFieldNumber>(popup, "_inputSpeed"), NumberType.Numeric);
            }, popups.transform);
            // The popup stays hidden until the warm-up exercise shows it. The warm-up test expects
            // it visible two frames after the exercise starts.
            warmUp.gameObject.SetActive(false);
            SceneBuilder.Set(protocol, "_warmUp", warmUp);
            return warmUp;
        }

        /// <summary>
        /// The demo's closing popup, given to the exercise as the scene gives it.
        /// </summary>
        private static PostDemo BuildPostDemo(ExecuteProtocol protocol, GameObject popups)
        {
            PostDemo postDemo = SceneBuilder.Screen<PostDemo>(popup =>
            {
                // The post-demo popup gets the protocol and its game object, so it can replay the
                // demo, start the session or leave.
                popup.PopupParent = popups;
                Replace(popup, "_executeProtocol", protocol);
                SceneBuilder.Set(popup, "_exercise", protocol.gameObject);
            }, popups.transform);
            // Hidden until the demo's single trial ends. Both demo tests wait for it to appear.
            postDemo.gameObject.SetActive(false);
            SceneBuilder.Set(protocol, "_postDemo", postDemo);
            return postDemo;
        }

        /// <summary>
        /// The scene's popup canvas; it always holds its background fade beside the popups.
        /// </summary>
        private static GameObject Popups()
        {
            GameObject popups = new GameObject("Popups", typeof(RectTransform));
            // The fade is made as the canvas's first child, ahead of any popup placed on it later.
            new GameObject("BackgroundFade", typeof(RectTransform), typeof(Image)).transform.SetParent(popups.transform, false);
            return popups;
        }

        /// <summary>
        /// A popup of the scene, kept hidden on the popup canvas until it is shown.
        /// </summary>
        private static void MoveToPopups(PopupManager popup, GameObject popups)
        {
            // The popup is switched off before it is reparented, so it never shows on the canvas
            // before it is asked to. PopupParent points it at the canvas it now sits on.
            popup.gameObject.SetActive(false);
            popup.transform.SetParent(popups.transform, false);
            popup.PopupParent = popups;
        }

        /// <summary>
        /// A prefab: the component built as its scene object would be, held under an inactive
        /// object so that it does not run, while its copies come out active.
        /// </summary>
        private static T Prefab<T>(Action<T> beforeAwake = null) where T : MonoBehaviour
        {
            // Each prefab gets its own inactive holder. The component under it is wired by
            // beforeAwake, yet does not wake while its parent is off.
            GameObject assets = new GameObject("Prefabs");
            assets.SetActive(false);
            return SceneBuilder.Screen(beforeAwake, assets.transform);
        }

        /// <summary>
        /// The post-session popup with its results page template, comment popup and failed-submit
        /// popup.
        /// </summary>
        private static PostTraining BuildPostTraining(ExecuteProtocol protocol)
        {
            GameObject popups = Popups();
            TrainingResults results = Prefab<TrainingResults>(page =>
            {
                // The two gauges get empty gradients and the improvement chart's two fills get
                // images, the parts the results page draws with.
                SceneBuilder.Set(SceneBuilder.Get<ChartGauge>(page, "_scoreRadialChart"), "_meterGradient", new Gradient());
                SceneBuilder.Set(SceneBuilder.Get<ChartGauge>(page, "_nttaChart"), "_meterGradient", new Gradient());
                RadialChart improvement = SceneBuilder.Get<RadialChart>(page, "_improvementRadialChart");
                SceneBuilder.Get<RadialChartFill>(improvement, "_radialChartFill1").gameObject.AddComponent<Image>();
                SceneBuilder.Get<RadialChartFill>(improvement, "_radialChartFill2").gameObject.AddComponent<Image>();
                // Every section starts hidden. The results test then expects only the high-score
                // and improvement sections to be switched on by the scores.
                foreach (string section in new[] { "_highScoreSection", "_avgScoreSection", "_improvementSection", "_noteSection", "_achievementSection" })
                {
                    SceneBuilder.Get<GameObject>(page, section).SetActive(false);
                }
                // The icon table knows only the perfect-session icon. The two small boxes share
                // it, and the results test reads their labels.
                AchievementIcon icons = ScriptableObject.CreateInstance<AchievementIcon>();
                icons.Data = new[] { new AchievementIconData { Name = "perfect_session" } };
                SceneBuilder.Set(page, "_achievementBoxes", Enumerable.Range(0, 2).Select(i =>
                {
                    // Both boxes are built under the page and handed to it as an array, in order;
                    // the results test expects Personal Best first, then Perfect Session.
                    AchievementBoxSmall box = SceneBuilder.Screen<AchievementBoxSmall>(b => SceneBuilder.Set(b, "_achievementIcons", icons), page.transform);
                    return box;
                }).ToArray());
            });
            // Step-circle and question templates are inactive prefabs that the popup copies from.
            GameObject circle = Prefab<StepCircle>().gameObject;
            EADQuestionSelectSimple select = SelectQuestion();
            EADSection section = Prefab<EADSection>(page => SceneBuilder.Set(page, "_eadQuestionSelect", select.gameObject));
            PostTraining post = SceneBuilder.Screen<PostTraining>(popup =>
            {
                SceneBuilder.Set(popup, "_eadSectionPrefab", section.gameObject);
                // The popup reads the same recorder as the protocol, so the results it shows are
                // those of the trials just played.
                SceneBuilder.Set(popup, "_recordedDataManager", SceneBuilder.Get<RecordedDataManager>(protocol, "_recordedDataManager"));
                SceneBuilder.Set(popup, "_trainingResults", results.gameObject);
                SceneBuilder.Set(popup, "_stepCirclePrefab", circle);
                // The next-page button gets a layout element with a 200 minimum width.
                SceneBuilder.Get<Button>(popup, "_nextPageButton").gameObject.AddComponent<LayoutElement>().minWidth = 200;
                // The failed-submit and comment popups are moved onto the canvas and kept hidden
                // until the post-session popup opens them.
                MoveToPopups(SceneBuilder.Get<PopupHandleFailedSessionSubmit>(popup, "_failedSessionSubmitPopup"), popups);
                MoveToPopups(SceneBuilder.Get<PopupComment>(popup, "_commentPopup"), popups);
            }, popups.transform);
            // Hidden until the session ends, then expected to show once the uploads settle.
            post.gameObject.SetActive(false);
            SceneBuilder.Set(protocol, "_postTraining", post);
            return post;
        }

        /// <summary>
        /// The end user's first session, already posted: the assessment with the given 4-target
        /// score, so the program has moved on to training and the user has a baseline.
        /// </summary>
        private void GiveFirstSession(float normAt4)
        {
            lock (Server.Store.Lock)
            {
                // The session belongs to the user that PrepareSession logs in. The store is locked
                // while the session is written.
                SyleRioServer.User user = Server.Store.FindUserByEmail("user@example.com");
                // The first session is a 20-trial assessment with 60 correct picks, and both its
                // norm at four targets and its score equal normAt4. Later sessions start from it:
                // a 0.4 baseline gives 0.28 in these tests.
                Server.Store.RecordSession(user, new CapturedData
                {
                    NTeTemplate = "core",
                    Session = new SessionTrialData { SessionID = "s-1", sNTe = "nte-core", sNTP = "ntp-foundations", sNTPPh = "ph-assessment", iTargets = 4, iTrials = 20, iNumberOfCorrectSelections = 60, fNormAt4 = normAt4, fScore = normAt4, sTrialMode = "Fixed", dDateRun = "2026-01-05T10:00:00", IsAssessment = true }
                });
            }
        }

        /// <summary>
        /// The assessment results popup under the scene's popup canvas, with its three pages, its
        /// step circle template and the failed-submit popup beside it.
        /// </summary>
        private static AssessmentManager BuildAssessment(ExecuteProtocol protocol)
        {
            GameObject popups = Popups();
            GameObject circle = Prefab<StepCircle>().gameObject;
            AssessmentManager assessment = SceneBuilder.Screen<AssessmentManager>(manager =>
            {
                // The assessment reads the protocol's recorder, so it sees the same trials that
                // were played.
                SceneBuilder.Set(manager, "_recordedDataManager", SceneBuilder.Get<RecordedDataManager>(protocol, "_recordedDataManager"));
                SceneBuilder.Set(manager, "_stepCirclePrefab", circle);
                // Three pages are given: Your Results, Your Targets and a third with an empty
                // title. The assessment test expects the third page to read the program-ready text
                // once it is shown.
                SceneBuilder.Set(manager, "_pages", new[] { "Your Results", "Your Targets", "" }.Select(title =>
                {
                    GameObject page = new GameObject("Page", typeof(RectTransform));
                    page.transform.SetParent(manager.transform, false);
                    return new Page { Title = title, PageGO = page };
                }).ToArray());
                // The failed-submit popup moves onto the canvas, hidden, and the offline tests
                // wait for it to appear.
                MoveToPopups(SceneBuilder.Get<PopupHandleFailedSessionSubmit>(manager, "_failedSessionSubmitPopup"), popups);
            }, popups.transform);
            // Both the popup and its canvas start hidden. The assessment is expected to show them
            // once the session ends.
            assessment.gameObject.SetActive(false);
            popups.SetActive(false);
            SceneBuilder.Set(protocol, "_assessmentManager", assessment);
            return assessment;
        }

        [Fact]
        public void J87_AssessmentShowsItsResultsOverThePagesThenSavesTheSessionAndOpensTheUpgradePage()
        {
            PrepareSession(trials: 3);
            // The upgrade page address is stored on the user's data, so the test can find it among
            // the opened URLs after the last page.
            DataManager.AllUserInfo.Data.PackageUpgradeURL = "https://upgrade.example/plans";
            AssessmentManager assessment = null;
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training, p => assessment = BuildAssessment(p));
            // All three trials are answered correctly. This is the user's first session, so the
            // protocol runs it as the assessment.
            RunSession(protocol);
            Assert.True(protocol.IsAssessment);
            // Two frames give the assessment popup time to appear.
            FrameLoop.Run(2);

            Assert.True(assessment.gameObject.activeInHierarchy);
            // The texts match the program exercise's four targets and the 2 s trial duration that
            // PrepareSession sets.
            Assert.Equal("4", SceneBuilder.Get<TMP_Text>(assessment, "_targetsText").text);
            Assert.Equal("2", SceneBuilder.Get<TMP_Text>(assessment, "_durationText").text);
            // The speed is shown with two decimals and an invariant dot, so the check holds
            // whatever the machine's culture.
            Assert.Equal(protocol.Speed.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), SceneBuilder.Get<TMP_Text>(assessment, "_speedText").text);
            Assert.Equal(0.9f, SceneBuilder.Get<Image>(assessment, "_targetsMeter").fillAmount, 3);
            Button next = SceneBuilder.Get<Button>(assessment, "_nextPageButton");
            // Each page press is followed by 20 frames, which give the page time to change before
            // its title is read.
            next.onClick.Invoke();
            FrameLoop.Run(20);
            Assert.Equal("Your Targets", SceneBuilder.Get<TMP_Text>(assessment, "_title").text);
            next.onClick.Invoke();
            FrameLoop.Run(20);
            Assert.Equal("Your Personally Optimized Training Program Is Now Ready!", SceneBuilder.Get<TMP_Text>(assessment, "_title").text);

            // The last press is expected to save the session, open the upgrade page and go to the
            // end-user dashboard.
            next.onClick.Invoke();
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene", 30));
            Assert.Contains("https://upgrade.example/plans", Application.OpenedURLs);
            SessionTrialData saved = Server.Store.Sessions.Single().Captured.Session;
            Assert.True(saved.IsAssessment);
            Assert.Equal(3, saved.iTrials);
            // All three trial uploads are finished, with none left in progress.
            Assert.Equal(3, Server.Store.Trials.Count(t => !t.InProgress));
        }

        [Fact]
        public void J81_AFailedSessionUploadIsSentAgainFromThePopupOnceTheServerAnswers()
        {
            PopupHandleFailedSessionSubmit failed = RunAssessmentOffline();

            // Back online, the popup's submit sends the session again.
            SetOnline(true);
            failed.SubmitButton.onClick.Invoke();

            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene", 30));
            Assert.False(failed.gameObject.activeInHierarchy);
            Assert.Single(Server.Store.Sessions);
            // Both trials are stored in order, including those that failed to go up while offline.
            Assert.Equal(new[] { 0, 1 }, Server.Store.Trials.Where(t => !t.InProgress).Select(t => t.Data.iTrialIndex).ToArray());
        }

        [Fact]
        public void J81_AFailedSessionCachedOnTheDeviceLogsOutAndIsUploadedAtTheNextLogin()
        {
            PopupHandleFailedSessionSubmit failed = RunAssessmentOffline();

            // Caching is expected to write the session to a file in persistent data and log the
            // user out.
            SceneBuilder.Get<Button>(failed, "_cacheSessionBtn").onClick.Invoke();
            string file = System.IO.Path.Combine(Application.persistentDataPath, "LocalSessionData.txt");
            Assert.True(System.IO.File.Exists(file));
            // The cached text is expected to hold no SessionID.
            Assert.DoesNotContain("SessionID", System.IO.File.ReadAllText(file));
            Assert.Null(DataManager.AccessToken);
            // With the server reachable again, one frame later the app is at the login scene.
            SetOnline(true);
            FrameLoop.Step();
            Assert.Equal("LoginScene", SceneManager.GetActiveScene().name);

            // The login screen logs the same user in again, now with the server reachable.
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene" && APIUtils.RunningAPICalls == 0, 30));
            // The upload at login removes the cached file once the session has been stored.
            Assert.False(System.IO.File.Exists(file));
            Assert.True(Server.Store.Sessions.Single().Captured.Session.IsAssessment);
            Assert.Equal(2, Server.Store.Trials.Count(t => !t.InProgress));
        }

        [Fact]
        public void J81_WhenOnlyTheSessionUploadFailsAfterTheTrialsTheFailedSubmitPopupShows()
        {
            RunAssessmentOffline(afterTrials: true);
            // Both trials reached the server before the network went. Only the session is missing,
            // as RunAssessmentOffline asserts.
            Assert.Equal(2, Server.Store.Trials.Count(t => !t.InProgress));
        }

        [Fact]
        public void J80_ABetaTesterExportsTheSessionAsCsvFromTheAssessmentResults()
        {
            // HOME is saved so that finally can restore it. The export is expected under HOME's
            // Downloads folder, so HOME points at the test's persistent data path, where that
            // folder is made.
            string home = Environment.GetEnvironmentVariable("HOME");
            // Creating the beta file marks the user as a beta tester. The cache reset makes the
            // app read the file again in this run.
            System.IO.File.Create(ShortcutSwitchBeta.GetBetatesterFile()).Dispose();
            ResetBetatesterCache();
            try
            {
                Environment.SetEnvironmentVariable("HOME", PersistentDataPath);
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(PersistentDataPath, "Downloads"));
                PrepareSession(trials: 2);
                AssessmentManager assessment = null;
                ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training, p => assessment = BuildAssessment(p));
                // Trial 1 is right and trial 2 is wrong, so the CSV rows show 4 correct targets
                // and then 0.
                RunSession(protocol, trial => trial == 1);
                FrameLoop.Run(2);

                Button export = SceneBuilder.Get<Button>(assessment, "_exportData");
                // With the beta file present, the export button is visible on the results.
                Assert.True(export.gameObject.activeSelf);
                export.onClick.Invoke();

                // The export opens the file it wrote, so its path is the one URL opened in this
                // test.
                string file = Application.OpenedURLs.Single();
                Assert.StartsWith(System.IO.Path.Combine(PersistentDataPath, "Downloads", "VELVOLIO-Assessment-Export-"), file);
                string[] lines = System.IO.File.ReadAllLines(file);
                Assert.Equal("Exercise,Trial,Targets,Correct Targets,Speed,Duration,Overload Score,RST,Score", lines[0]);
                Assert.Equal("nte,1,4,4,0.5,2,0,0,", lines[1]);
                Assert.Equal("nte,2,4,0,0.5,2,0,0,", lines[2]);
                Assert.Equal("Results,,4,,0.5,2,,,0.5 (0.35 shown)", lines[3]);
                Assert.Equal("The exported document has been saved to your Downloads folder.", NotificationsManager.Notifications.Last().Message);
            }
            finally
            {
                // HOME is restored, and the beta file removed with its cache cleared, so later
                // tests run as an ordinary user.
                Environment.SetEnvironmentVariable("HOME", home);
                System.IO.File.Delete(ShortcutSwitchBeta.GetBetatesterFile());
                ResetBetatesterCache();
            }
        }

        /// <summary>
        /// The beta file is read once per run of the app; a test that gives it starts a new run.
        /// </summary>
        private static void ResetBetatesterCache()
        {
            foreach (string name in new[] { "_isBetatester", "_isBetatesterOrEditor" })
            {
                // Both private static fields are set to null through reflection, which makes the
                // next beta check read the file again.
                typeof(ShortcutSwitchBeta).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            }
        }

        [Fact]
        public void J77_AfterASessionTheResultsShowTheCommentIsAddedAndSubmitReturnsToTheDashboard()
        {
            // With a 0.4 baseline already stored, this session is a training session and not the
            // assessment.
            GiveFirstSession(0.4f);
            PrepareSession(trials: 3);
            PostTraining post = null;
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training, p => post = BuildPostTraining(p));
            RunSession(protocol);
            Assert.False(protocol.IsAssessment);
            // RunUntilIdle lets the result uploads and the post-session popup finish before
            // anything is read.
            RunUntilIdle();

            Assert.True(post.gameObject.activeInHierarchy);
            Assert.Equal("Post Session", SceneBuilder.Get<TMP_Text>(post, "_headerText").text);
            Assert.Equal("Return to Dashboard", SceneBuilder.Get<TMP_Text>(post, "_nextPageButtonText").text);
            SceneBuilder.Get<Button>(post, "_commentButton").onClick.Invoke();
            PopupComment comment = SceneBuilder.Get<PopupComment>(post, "_commentPopup");
            Assert.True(comment.gameObject.activeInHierarchy);
            // The spaces around the comment are expected to be trimmed, both in the preview and on
            // the server.
            SceneBuilder.Get<TMP_InputField>(comment, "_commentInput").text = "  Felt focused today.  ";
            comment.SubmitButton.onClick.Invoke();
            Assert.Equal("Felt focused today.", SceneBuilder.Get<TMP_Text>(post, "_commentPreview").text);
            // After a comment is given, its edit control shows.
            Assert.True(SceneBuilder.Get<GameObject>(post, "_commentEdit").activeSelf);

            // With no questionnaire, the next button on this page submits and returns to the
            // dashboard.
            SceneBuilder.Get<Button>(post, "_nextPageButton").onClick.Invoke();

            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene", 30));
            StoredSessionAssert(protocol);
            Assert.Equal("Felt focused today.", Server.Store.Sessions.Last().Data.sComment);
            // The weekly goal counts this one training session.
            Assert.Equal(1, DataManager.AllUserInfo.Data.WeeklyGoalCurrent);
        }

        private void StoredSessionAssert(ExecuteProtocol protocol)
        {
            // Reads the last stored session. The callers run 3 trials of 4 targets, all correct.
            SessionTrialData session = Server.Store.Sessions.Last().Captured.Session;
            Assert.Equal(DataManager.CurrentSessionID, session.SessionID);
            // 3 trials × 4 targets, all right, give 12 correct selections.
            Assert.Equal(12, session.iNumberOfCorrectSelections);
            // The stored score is expected to equal the speed the protocol ran at, within three
            // decimals.
            Assert.Equal(protocol.Speed, (float)session.fScore, 3);
        }

        [Fact]
        public void J78_ResultsShowTheScoreAgainstTheBestAndAverageTheNtScoresAndTheImprovement()
        {
            GiveFirstSession(0.4f);
            // Adaptive mode makes each success raise the speed, so three successes lead to the
            // 1.11 score.
            PrepareSession(trials: 3, trialMode: "Adaptive");
            PostTraining post = null;
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training, p => post = BuildPostTraining(p));
            RecordedDataManager recorded = SceneBuilder.Get<RecordedDataManager>(protocol, "_recordedDataManager");
            // The answers are saved once the session has started and before any trial ends: one
            // right and one wrong, so 1 of 2.
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState != null, 30));
            // The questions asked during the trials, as the NTTA popups report them.
            recorded.SaveNTTAAnswers(new[] { new NTTAAnswer { Correct = true, TrialNum = 1 }, new NTTAAnswer { Correct = false, TrialNum = 2 } });
            RunSession(protocol);
            TrainingResults results = post.GetComponentInChildren<TrainingResults>();
            // Read right after the session, while the label still holds its formatted text. Once
            // the results page has run, the same label reads the bare 1/2.
            Assert.Equal("NTTA Score: <color=#78FFE3FF>1/2</color>", SceneBuilder.Get<TMP_Text>(results, "_nttaLabel").text);
            RunUntilIdle();
            // 120 more frames let the results page settle before its values are read.
            FrameLoop.Run(120);

            // Three successes raise the speed by 58% each from the 0.28 the 0.4 baseline gives:
            // 0.44, 0.70, 1.11, against the 0.40 average and best of the first session.
            Assert.Equal("1.11", SceneBuilder.Get<TMP_Text>(results, "_scoreValueText").text);
            Assert.Equal("0.40", SceneBuilder.Get<TMP_Text>(results, "_avgScoreValue").text);
            // 1.11 beats the first session's best of 0.40, so the high-score section shows and the
            // average section stays hidden.
            Assert.True(SceneBuilder.Get<GameObject>(results, "_highScoreSection").activeSelf);
            Assert.False(SceneBuilder.Get<GameObject>(results, "_avgScoreSection").activeSelf);
            Assert.Equal("SyleRio Score: <color=#78FFE3FF>1.11</color>\n\nSpeed: <color=#78FFE3FF>1.11</color>", SceneBuilder.Get<TMP_Text>(results, "_ntScoreLabel").text);
            Assert.Equal("1/2", SceneBuilder.Get<TMP_Text>(results, "_nttaLabel").text);
            Assert.True(SceneBuilder.Get<GameObject>(results, "_improvementSection").activeSelf);
            Assert.False(SceneBuilder.Get<GameObject>(results, "_noteSection").activeSelf);
            // The improvement over the 0.40 baseline is (1.11 − 0.40) / 0.40 = 1.775, shown
            // rounded as +178%.
            Assert.Equal("+178%", SceneBuilder.Get<TMP_Text>(results, "_improvementValueText").text);
            // The improvement chart's right landmark reads +100%.
            Assert.Equal("+100%", SceneBuilder.Get<TMP_Text>(results, "_landmarkRight").text);
            // Both achievement boxes are expected filled: a new personal best, and a session with
            // every trial right.
            Assert.Equal(new[] { "Personal Best", "Perfect Session" }, SceneBuilder.Get<AchievementBoxSmall[]>(results, "_achievementBoxes")
                .Select(box => SceneBuilder.Get<TMP_Text>(box, "_label").text).ToArray());
        }

        [Fact]
        public void J73_ReactTaskTimesEachKeyPressAfterABlinkAndUploadsTheResponseTimes()
        {
            // Two blinks per trial, and two trials in the session.
            ExecuteProtocol protocol = StartReactExercise(2, out BlinkingEffect blink);
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState != null, 30));
            ExerciseManager exercise = protocol.ExerciseManager;

            for (int trial = 1; trial <= 2; trial++)
            {
                Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState == protocol.MovementState, 30));
                // For each blink: wait for it, press Space 0.3 s later, then wait 0.5 s so the
                // next blink meets a fresh press.
                for (int exposure = 0; exposure < 2; exposure++)
                {
                    WaitForBlink(blink);
                    RunSeconds(0.3f);
                    Input.PressKey(KeyCode.Space);
                    RunSeconds(0.5f);
                }
                Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState == protocol.AnswerState, 30));
                // The HUD shows the trial's last response time, 0.3 s.
                Assert.Equal("Response Time: 0.3 sec.", exercise.ResponseTimeText.text);
                AnswerTrial(protocol, t => t.IsTarget);
            }
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState == protocol.PostEventsState, 30));
            RunUntilIdle();

            // The last finished trial stores its React results as JSON, which JsonUtility reads
            // back.
            ReactResultsTrialData trialResult = JsonUtility.FromJson<ReactResultsTrialData>(Server.Store.Trials.Last(t => !t.InProgress).Data.ReactResults);
            Assert.True(trialResult.bIsSuccess);
            Assert.Equal(2, trialResult.iTotalAnswered);
            // One-decimal precision absorbs the rounding up of frame waits, so 0.3 s measured as
            // 0.31 still passes.
            Assert.All(trialResult.Data, d => Assert.Equal(0.3f, d.fResponseTime, 1));
            Assert.All(trialResult.Data, d => Assert.Equal("keyboard", d.sInputType));
            ReactResultsSessionData session = JsonUtility.FromJson<ReactResultsSessionData>(Server.Store.Sessions.Single().Captured.ReactResults);
            // 2 trials × 2 blinks = 4 exposures, all answered, with the same 0.3 s average.
            Assert.Equal(4, session.iTotalExposures);
            Assert.Equal(4, session.iTotalAnswered);
            Assert.Equal(0.3f, session.fAverageResponseTime, 1);
        }

        [Fact]
        public void J73_ALatePressOrPressingBeforeTheBlinkLocksInputAndTheBlinkCountsAsMissed()
        {
            ExecuteProtocol protocol = StartReactExercise(1, out BlinkingEffect blink);
            LineRenderer edge = blink.GetComponentInChildren<LineRenderer>();

            // Trial 1: the press comes 1.2 s after the blink.
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState == protocol.MovementState, 30));
            WaitForBlink(blink);
            // A press 1.2 s after the blink is expected to count as too late. The trial's only
            // blink is missed and no response time shows.
            RunSeconds(1.2f);
            Input.PressKey(KeyCode.Space);
            AnswerTrial(protocol, t => t.IsTarget);
            Assert.Equal("", protocol.ExerciseManager.ResponseTimeText.text);

            // Trial 2: pressing every second from the start of the trial keeps input locked
            // through the blink, so the press right after it is not taken either.
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState == protocol.MovementState, 30));
            // From 1.1 s into trial 2, Space is pressed and up to 60 frames run until the blink
            // starts. The inner loop stops at the first blink frame, so each press comes before
            // the blink.
            RunSeconds(1.1f);
            while (edge.widthMultiplier == 1f)
            {
                Input.PressKey(KeyCode.Space);
                for (int frame = 0; frame < 60 && edge.widthMultiplier == 1f; frame++)
                {
                    FrameLoop.Step();
                }
            }
            // A press 0.2 s after the blink is still expected not to count, because the earlier
            // presses keep input locked.
            RunSeconds(0.2f);
            Input.PressKey(KeyCode.Space);
            AnswerTrial(protocol, t => t.IsTarget);
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState == protocol.PostEventsState, 30));
            RunUntilIdle();

            // Each finished trial: its one exposure was missed and none were answered.
            foreach (SyleRioServer.StoredTrial trial in Server.Store.Trials.Where(t => !t.InProgress))
            {
                ReactResultsTrialData result = JsonUtility.FromJson<ReactResultsTrialData>(trial.Data.ReactResults);
                Assert.False(result.bIsSuccess);
                Assert.Equal(0, result.iTotalAnswered);
                Assert.False(result.Data.Single().bIsSuccess);
            }
            ReactResultsSessionData session = JsonUtility.FromJson<ReactResultsSessionData>(Server.Store.Sessions.Single().Captured.ReactResults);
            // 2 trials × 1 blink gives 2 exposures, none answered, and a zero average.
            Assert.Equal(2, session.iTotalExposures);
            Assert.Equal(0, session.iTotalAnswered);
            Assert.Equal(0f, session.fAverageResponseTime);
        }

        [Fact]
        public void J74_TimeToBlinkFlashesTheTargetsAtRandomInEachTrialAndRecordsTheExposures()
        {
            CurrentExerciseData data = PrepareSession(trials: 2);
            // Three pulse distractions per trial, with the cube highlight left out.
            data.iDistractionExposure = 3;
            data.sDistractionMode = "pulse";
            data.sDistractionExclude = "cube_highlight";
            data.fTrialDuration = 6;
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training, p =>
            {
                BlinkingEffect blink = CubeBlink(p);
                // The table lists three keys. The excluded key must never appear in the results.
                DistractionType types = ScriptableObject.CreateInstance<DistractionType>();
                types.Data = new[] { "target_color", "target_highlight", "cube_highlight" }.Select(key => new DistractionTypeData { Key = key }).ToArray();
                DualTask<DistractionTest>(p, "_distractionTest", distraction =>
                {
                    Replace(distraction, "_blinkingEffect", blink);
                    SceneBuilder.Set(distraction, "_distractionType", types);
                });
            });

            // Counting starts only once the first movement phase is running.
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState != null && protocol.CurrentState == protocol.MovementState, 30));
            int flashFrames = 0;
            // Each frame until the answer state is counted if any target's halo is on or its
            // colour differs from the default yellow.
            Assert.True(FrameLoop.RunUntil(() =>
            {
                if (protocol.Targets.Any(t => SceneBuilder.Get<Light>(t, "_halo").gameObject.activeSelf || t.GetColor() != new Color(1f, 1f, 0f)))
                {
                    flashFrames++;
                }
                return protocol.CurrentState == protocol.AnswerState;
            }, 30));
            // At least one frame flashed, and no more than 100 frames.
            Assert.InRange(flashFrames, 1, 100);
            // RunSession carries on from the first trial's answer state and plays out the rest.
            RunSession(protocol);
            RunUntilIdle();

            foreach (SyleRioServer.StoredTrial trial in Server.Store.Trials.Where(t => !t.InProgress))
            {
                DistractionResultsTrialData result = JsonUtility.FromJson<DistractionResultsTrialData>(trial.Data.DistractionResults);
                Assert.Equal(3, result.iTotalExposures);
                Assert.Equal("pulse", result.sMode);
                // The excluded type is left out of the list of types used.
                Assert.Equal("target_color,target_highlight", result.sTypes);
                Assert.Equal(3, result.Data.Count);
                Assert.All(result.Data, d => Assert.Contains(d.sType, new[] { "target_color", "target_highlight" }));
            }
            DistractionResultsSessionData session = JsonUtility.FromJson<DistractionResultsSessionData>(Server.Store.Sessions.Single().Captured.DistractionResults);
            Assert.Equal(3, session.iExposuresPerTrials);
            // 2 trials × 3 exposures give 6.
            Assert.Equal(6, session.iTotalExposures);
        }

        [Fact]
        public void J75_OpticFlowReplacesTheCubeSidesWithTheMovingBackgroundForTheSession()
        {
            CurrentExerciseData data = PrepareSession(trials: 2);
            data.bOpticFlow = true;
            data.fOpticFlowSpeed = 0.5f;
            OpticFlowCylinder cylinder = null;
            MeshRenderer[] sides = null;
            // The flow-lines material is named OpticFlowLines, so the edge's material name shows
            // which set of lines is on.
            Material flowLines = new Material(Shader.Find("Unlit/Color")) { name = "OpticFlowLines" };
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training, p =>
            {
                // Four mesh sides are placed under the cube's sides object. They are expected off
                // while the optic flow runs and on again afterwards.
                sides = Enumerable.Range(0, 4).Select(i =>
                {
                    GameObject side = new GameObject("Side", typeof(MeshRenderer));
                    side.transform.SetParent(p.CubeSides.transform, false);
                    return side.GetComponent<MeshRenderer>();
                }).ToArray();
                CubeBlink(p);
                cylinder = new GameObject("OpticFlowCylinder").AddComponent<OpticFlowCylinder>();
                DualTask<OpticFlowTest>(p, "_opticFlowTest", flow =>
                {
                    Replace(flow, "_opticFlow", cylinder);
                    SceneBuilder.Set(flow, "_opticFlowLinesMaterial", flowLines);
                });
            });
            LineRenderer edge = protocol.CubeLines.GetComponentInChildren<LineRenderer>();

            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState != null && protocol.CurrentState == protocol.MovementState, 30));
            Assert.All(sides, side => Assert.False(side.enabled));
            // A renderer's material getter returns an instance whose name carries an instance
            // suffix, so only the start of the name is checked.
            Assert.StartsWith("OpticFlowLines", edge.material.name);
            // The cylinder's rotation is read before and after 0.5 s to see the background moving.
            Quaternion before = cylinder.transform.localRotation;
            RunSeconds(0.5f);
            Assert.NotEqual(before, cylinder.transform.localRotation);
            RunSession(protocol);
            RunUntilIdle();

            // After the session the sides and normal edge lines are back.
            Assert.All(sides, side => Assert.True(side.enabled));
            Assert.StartsWith("CubeLines", edge.material.name);
            SessionTrialData session = Server.Store.Sessions.Single().Captured.Session;
            Assert.True(session.bOpticFlow);
            Assert.Equal(0.5f, session.fOpticFlowSpeed);
        }

        /// <summary>
        /// The speeds of the session's stored trials, in trial order.
        /// </summary>
        private double[] TrialSpeeds()
        {
            // Only finished trials count, sorted by index. Speeds are rounded to two decimals so
            // they can be compared with literal values.
            return Server.Store.Trials.Where(t => !t.InProgress).OrderBy(t => t.Data.iTrialIndex).Select(t => Math.Round(t.Data.fDifficultySpeed, 2)).ToArray();
        }

        [Fact]
        public void J76_AdaptiveSpeedRisesAfterASuccessFallsAfterAMissAndScoresTheReversalSpeeds()
        {
            GiveFirstSession(0.4f);
            PrepareSession(trials: 5, trialMode: "Adaptive");
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training);

            // Trials 3 and 5 are missed: success, success, miss, success, miss. 0.28 × 1.58 ≈
            // 0.44, × 1.58 ≈ 0.70, a miss × 0.63 ≈ 0.44, and a success brings it back to ≈ 0.70.
            RunSession(protocol, trial => trial != 3 && trial != 5);
            RunUntilIdle();

            // 0.28 from the 0.4 baseline; +58% or -37% until three reversals, then -21%.
            Assert.Equal(new[] { 0.28, 0.44, 0.70, 0.44, 0.70 }, TrialSpeeds());
            // Trial 5's miss is the third reversal, so the speed left is 0.70 × 0.79 ≈ 0.55, which
            // the HUD shows.
            Assert.Equal("0.55", protocol.ExerciseManager.SpeedText.text);
            SessionTrialData session = Server.Store.Sessions.Last().Captured.Session;
            // The geometric mean of the speeds at the three reversals: 0.70, 0.44 and 0.70.
            Assert.Equal(Math.Pow(0.70 * 0.44 * 0.70, 1 / 3.0), session.fScore, 3);
            // The cube root of 0.70 × 0.44 × 0.70 = 0.2156 is about 0.600, which is the stored
            // score. The stored difficulty speed is the 0.55 left at the end.
            Assert.Equal(0.55, session.fDifficultySpeed, 3);
        }

        [Fact]
        public void J76_OverloadKeepsTheSpeedAndScoresCorrectPicksOverChanceOnTheHud()
        {
            GiveFirstSession(0.4f);
            PrepareSession(trials: 2, trialMode: "Overload");
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training);
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState != null, 30));
            // The starting speed is read once. Overload is expected to keep it for both trials.
            float speed = protocol.Speed;
            ExerciseManager exercise = protocol.ExerciseManager;

            // 4 found, 2 expected by chance from 4 picks among 8 objects: (4 − 2) / (4 − 2) = 1,
            // plus 0.5, gives 1.5 × speed.
            AnswerTrial(protocol, t => t.IsTarget);
            // 4 of 4 found, 2 expected by chance: the whole speed above chance, plus half the speed.
            Assert.Equal((1.5f * speed).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), exercise.OverloadCurrentScore.text);
            Assert.Equal("4/4", exercise.OverloadTargetCount.text);
            // MissOne adds 3 found to the first 4, so the HUD reads 7/8.
            AnswerTrial(protocol, MissOne(protocol));
            Assert.Equal("7/8", exercise.OverloadTargetCount.text);
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState == protocol.PostEventsState, 30));
            RunUntilIdle();

            Assert.Equal(new[] { Math.Round(speed, 2), Math.Round(speed, 2) }, TrialSpeeds());
            // (7 − 4) / (8 − 4) = 0.75, plus 0.5, gives 1.25 × speed for both the score and the
            // overload score.
            SessionTrialData session = Server.Store.Sessions.Last().Captured.Session;
            // 7 found, 4 by chance, 4 left to find: 0.75 of the speed, plus half the speed.
            Assert.Equal(1.25f * speed, (float)session.fScore, 3);
            Assert.Equal(1.25f * speed, session.fOverloadScore, 3);
        }

        [Fact]
        public void J76_StaminaEndsWhenTheLivesAreSpentAndScoresTheTargetsFound()
        {
            GiveFirstSession(0.4f);
            PrepareSession(trials: 10, trialMode: "Stamina");
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training);
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState != null, 30));
            float speed = protocol.Speed;
            // The session starts with 3 lives.
            Assert.Equal("3", protocol.ExerciseManager.StaminaTrackerValue.text);

            // One perfect trial first, which costs no life.
            AnswerTrial(protocol, t => t.IsTarget);
            // Then three trials, each missing one target, bring the lives to 2, 1 and 0.
            for (int life = 2; life >= 0; life--)
            {
                AnswerTrial(protocol, MissOne(protocol));
                Assert.Equal(life.ToString(), protocol.ExerciseManager.StaminaTrackerValue.text);
            }
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState == protocol.PostEventsState, 30));
            RunUntilIdle();

            // Only 4 of the 10 trials were played. Found: 4 + 3 × 3 = 13 of 16, with 8 by chance:
            // (13 − 8) / 8 = 0.625, plus 0.5, gives 1.125 × speed.
            Assert.Equal(4, TrialSpeeds().Length);
            // 16 targets, 3 missed, 8 expected by chance: 5 of the 8 left, so 62.5% of the speed,
            // plus half the speed.
            Assert.Equal(1.125f * speed, (float)Server.Store.Sessions.Last().Captured.Session.fScore, 3);
        }

        [Fact]
        public void J76_SustainScoresTheHintSpeedsTheUserSetsInTheCorePlusTrial()
        {
            GiveFirstSession(0.4f);
            CurrentExerciseData data = PrepareSession(trials: 2, trialMode: "Sustain");
            // Trial 1 is the core-plus trial, lasting 6 s.
            data.iCorePlusTrial = 1;
            data.fCorePlusDuration = 6;
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training);
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState != null && protocol.CurrentState == protocol.MovementState, 30));
            // Key trace: +0.1, +0.1, mark at +0.2, +0.1, mark at +0.3, +0.1, mark at +0.4. Three
            // frames run after each press.
            float speed = protocol.Speed;

            // Up raises the speed by 0.1 and Space marks the speed the user can just follow.
            foreach (KeyCode key in new[] { KeyCode.UpArrow, KeyCode.UpArrow, KeyCode.Space, KeyCode.UpArrow, KeyCode.Space, KeyCode.UpArrow, KeyCode.Space })
            {
                // Each press gets three frames to register before the next.
                Input.PressKey(key);
                FrameLoop.Run(3);
            }
            // After four raises, the HUD shows the speed plus 0.4.
            Assert.Equal((speed + 0.4f).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), protocol.ExerciseManager.SpeedText.text);
            RunSession(protocol);
            // (0.3 + 0.4) / 2 = 0.35, then (0.35 + 0.2) / 2 = 0.275 above the starting speed.
            RunUntilIdle();

            // The last two hints (+0.3, +0.4) averaged with the earlier one (+0.2).
            Assert.Equal(speed + 0.275f, (float)Server.Store.Sessions.Last().Captured.Session.fScore, 3);
        }

        [Fact]
        public void J82_WarmUpRunsTheChosenSessionWithTheGivenTargetsDurationAndSpeedUntilTheUserLeaves()
        {
            // An organisation admin runs warm-up from the preset exercises.
            GiveDefaultExercises();
            Login("admin@example.com");
            WarmUp warmUp = null;
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.WarmUp, p => warmUp = BuildWarmUp(p));
            // Two frames for the warm-up popup to show.
            FrameLoop.Run(2);
            Assert.True(warmUp.gameObject.activeInHierarchy);
            InputFieldNumber targets = SceneBuilder.Get<InputFieldNumber>(warmUp, "_inputTarget");
            InputFieldNumber duration = SceneBuilder.Get<InputFieldNumber>(warmUp, "_inputDuration");
            InputFieldNumber speed = SceneBuilder.Get<InputFieldNumber>(warmUp, "_inputSpeed");
            // The defaults are 2 targets, 6 s and a speed of 1.00.
            Assert.Equal(new[] { "2", "6", "1.00" }, new[] { targets.Answer.text, duration.Answer.text, speed.Answer.text });

            // Selective sessions take 2 or 3 targets.
            warmUp.GetComponentsInChildren<Toggle>().Single(t => t.name == "Selective").isOn = true;
            // Four targets typed for Selective are expected to be clamped to 3.
            Type(targets, "4");
            Assert.Equal("3", targets.Answer.text);
            // Dynamic is then set to 4 targets, 5 s and a speed of 1.5.
            warmUp.GetComponentsInChildren<Toggle>().Single(t => t.name == "Dynamic").isOn = true;
            Type(targets, "4");
            Type(duration, "5");
            Type(speed, "1.5");
            warmUp.SubmitButton.onClick.Invoke();

            // Submitting hides the popup, and the chosen session is dynamic.
            Assert.False(warmUp.gameObject.activeSelf);
            Assert.True(DataManager.CurrentSelectedData.bDynamic);
            // Each of the three trials keeps the chosen settings and shows the settings icon.
            for (int trial = 1; trial <= 3; trial++)
            {
                AnswerTrial(protocol, t => t.IsTarget);
                Assert.Equal(new object[] { 4, 5f, 1.5f }, new object[] { protocol.NumberOfTargets, protocol.Duration, protocol.Speed });
                Assert.True(protocol.ExerciseManager.SettingsIcon.gameObject.activeSelf);
            }
            // The exercise has 2 trials, but warm-up goes on and nothing is recorded.
            Assert.Equal(3, protocol.CurrentTrialCount);
            // No trial of the warm-up reached the server.
            Assert.Empty(Server.Store.Trials);

            // The settings icon opens the popup again, now with only the speed to change.
            warmUp.ShowPopup();
            // Only the speed is retyped, to 2.
            Type(speed, "2");
            warmUp.SubmitButton.onClick.Invoke();
            AnswerTrial(protocol, t => t.IsTarget);
            // Resubmitting restarts the count, so one trial has been answered since.
            Assert.Equal(1, protocol.CurrentTrialCount);
            Assert.Equal(2f, protocol.Speed);

            // Cancelling asks for confirmation before leaving.
            warmUp.CancelButton.onClick.Invoke();
            PopupConfirm confirm = SceneBuilder.Get<PopupConfirm>(protocol.ExerciseManager, "_popupConfirm");
            Assert.Equal("Are you sure you want to exit the demo?", confirm.MessageText.text);
            confirm.SubmitButton.onClick.Invoke();
            // The admin is taken back to the organisation dashboard, and no session was stored.
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "OrganizationDashBoardScene", 30));
            Assert.Empty(Server.Store.Sessions);
        }

        [Fact]
        public void J84_TheDemoShowsOneMovementThenOffersToReplayItStartTheSessionOrLeave()
        {
            // Three trials are set, though the demo is expected to play just one.
            PrepareSession(trials: 3, sceneType: TrainingSceneType.Demo);
            PreDemo preDemo = null;
            PostDemo postDemo = null;
            // The pre-demo popup gets the protocol and its object. isStarted false keeps the
            // exercise off until the pre-demo submit.
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Demo, p =>
            {
                GameObject popups = Popups();
                preDemo = SceneBuilder.Screen<PreDemo>(popup =>
                {
                    popup.PopupParent = popups;
                    Replace(popup, "_executeProtocol", p);
                    SceneBuilder.Set(popup, "_exercise", p.gameObject);
                }, popups.transform);
                postDemo = BuildPostDemo(p, popups);
            }, isStarted: false);
            // The pre-demo popup is shown by hand.
            preDemo.ShowPopup();

            // Submitting switches the exercise on and hides the pre-demo popup.
            preDemo.SubmitButton.onClick.Invoke();
            Assert.True(protocol.gameObject.activeInHierarchy);
            Assert.False(preDemo.gameObject.activeSelf);
            // The demo runs one trial, then ends in post events and shows the post-demo popup.
            Assert.True(FrameLoop.RunUntil(() => postDemo.gameObject.activeInHierarchy, 30));
            Assert.Equal(1, protocol.CurrentTrialCount);
            Assert.Equal(protocol.PostEventsState, protocol.CurrentState);
            // The first session is the assessment, so the text speaks of its changing difficulty.
            Assert.Contains("would you like to restart the demo?", SceneBuilder.Get<TMP_Text>(postDemo, "_text").text);

            // showAgain hides the popup and replays one movement.
            SceneBuilder.Get<Button>(postDemo, "_showAgain").onClick.Invoke();
            Assert.False(postDemo.gameObject.activeSelf);
            Assert.True(FrameLoop.RunUntil(() => protocol.CurrentState == protocol.MovementState, 30));
            Assert.True(FrameLoop.RunUntil(() => postDemo.gameObject.activeInHierarchy, 30));
            // The replay still counts as a single trial.
            Assert.Equal(1, protocol.CurrentTrialCount);

            // CancelFlow leaves for the end-user dashboard.
            postDemo.CancelFlow();
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene", 30));
        }

        [Fact]
        public void J84_ReadyAfterTheDemoStartsTheProgramsSessionWhichIsStoredWhenPlayedToItsEnd()
        {
            PrepareSession(trials: 2, sceneType: TrainingSceneType.Demo);
            PostDemo postDemo = null;
            ExecuteProtocol demo = StartExercise(TrainingSceneType.Demo, p => postDemo = BuildPostDemo(p, Popups()));
            Assert.True(FrameLoop.RunUntil(() => postDemo.gameObject.activeInHierarchy, 30));

            // Submitting sets the scene type to training and loads the scene again; one frame lets
            // the load run.
            postDemo.SubmitButton.onClick.Invoke();
            FrameLoop.Step();
            Assert.Equal(TrainingSceneType.Training, DataManager.TrainingSceneType);
            // Unity's == treats a destroyed object as null, so this holds only if the reload
            // destroyed the demo's protocol.
            Assert.True(demo == null, "the training scene was not loaded again");
            Assert.Empty(Server.Store.Sessions);

            // The training scene as it loads for the session, with the program's exercise that
            // PrepareSession made the upcoming one, as the pre-session screen does.
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training, p => BuildAssessment(p));
            // The session runs to its end, with all trials correct.
            RunSession(protocol);
            RunUntilIdle();
            Assert.True(protocol.IsAssessment);
            SessionTrialData saved = Server.Store.Sessions.Single().Captured.Session;
            Assert.True(saved.IsAssessment);
            Assert.Equal(2, saved.iTrials);
        }

        /// <summary>
        /// The single-choice question template with its option template.
        /// </summary>
        private static EADQuestionSelectSimple SelectQuestion()
        {
            // The option template that each question fills with its items.
            EADQuestionSelectSimpleOption option = Prefab<EADQuestionSelectSimpleOption>();
            return Prefab<EADQuestionSelectSimple>(question =>
            {
                // The question gets a Button, since the popups look for one on it.
                question.gameObject.AddComponent<Button>();
                SceneBuilder.Set(question, "_eadQuestionSelectSimpleOptionGO", option.gameObject);
            });
        }

        /// <summary>
        /// The NTTA popup of the exercise scene: its question section (on the same object) builds
        /// single-choice questions from the option template.
        /// </summary>
        private static PopupNTTA BuildNTTAPopup()
        {
            GameObject popups = Popups();
            EADQuestionSelectSimple select = SelectQuestion();
            PopupNTTA popup = SceneBuilder.Screen<PopupNTTA>(ntta =>
            {
                // The feedback colours: green for the right answer, red for a wrong pick.
                SceneBuilder.Set(ntta, "correctAnswerColor", new Color(0f, 1f, 0f));
                SceneBuilder.Set(ntta, "wrongAnswerColor", new Color(1f, 0f, 0f));
                // The continue button sits in the popup's button row.
                SceneBuilder.Get<Button>(ntta, "uiContinueButton").transform.SetParent(SceneBuilder.Child<RectTransform>(ntta.transform, "Buttons"), false);
                // The question section sits on the popup's own object and builds its questions
                // inside the answer wrapper.
                EADSection section = ntta.gameObject.AddComponent<EADSection>();
                SceneBuilder.Set(section, "_questionContainer", SceneBuilder.Get<GameObject>(ntta, "uiAnswerWrapper").transform);
                SceneBuilder.Set(section, "_eadQuestionSelect", select.gameObject);
            }, popups.transform);
            // The popup and its canvas start hidden; ShowPopup is expected to show the canvas.
            popup.gameObject.SetActive(false);
            popups.SetActive(false);
            return popup;
        }

        [Fact]
        public void J86_TheNttaPopupShowsUpNextThenATrialQuestionWithItsFeedbackAndReportsAnswersAndTimes()
        {
            Login("user@example.com");
            PopupNTTA popup = BuildNTTAPopup();
            // Answers are zero-based positions: CorrectAnswer "1" marks Green, the second item,
            // although Sequence starts at 1. Picking Blue reports "2".
            NTTATrial question = new NTTATrial
            {
                Instance = "ntta-colour",
                Title = new MultiLanguageText("Which colour was the flash?"),
                Desc = new MultiLanguageText("Watch for a coloured flash."),
                AnswerTemplateKey = new AnswerTemplateKey
                {
                    Type = "Select",
                    CorrectAnswer = "1",
                    Items = new[] { "Red", "Green", "Blue" }.Select((text, i) => new AnswerItem { Sequence = i + 1, Text = new MultiLanguageText(text) }).ToList(),
                },
            };
            NTTA ntta = new NTTA { Instance = "ntta-1", Title = new MultiLanguageText("Flash"), NTTATrials = new[] { question } };
            System.Collections.Generic.List<(string Answer, float Time)> reports = new System.Collections.Generic.List<(string, float)>();

            // With true the up-next screen shows the title and description, without the continue
            // row. It is expected to close after 3 s and report a null answer.
            popup.ShowPopup(ntta, question, true, (answer, time) => reports.Add((answer, time)));
            Assert.True(popup.transform.parent.gameObject.activeSelf);
            Assert.Equal("Flash", SceneBuilder.Get<TextMeshProUGUI>(popup, "uiTitle").text);
            Assert.Equal("Watch for a coloured flash.", SceneBuilder.Get<TextMeshProUGUI>(popup, "uiQuestion").text);
            Assert.False(SceneBuilder.Get<Button>(popup, "uiContinueButton").transform.parent.gameObject.activeSelf);
            // 3.1 s covers the 3 s display with a margin of frames.
            RunSeconds(3.1f);
            Assert.False(popup.transform.parent.gameObject.activeSelf);
            Assert.Null(reports.Single().Answer);
            Assert.Equal(3f, reports.Single().Time, 1);

            // With false the question itself shows, with its options.
            popup.ShowPopup(ntta, question, false, (answer, time) => reports.Add((answer, time)));
            Assert.Equal("Which colour was the flash?", SceneBuilder.Get<TextMeshProUGUI>(popup, "uiQuestion").text);
            // One frame lets the options be built.
            FrameLoop.Step();
            EADQuestionSelectSimpleOption[] options = popup.GetComponentsInChildren<EADQuestionSelectSimpleOption>();
            Assert.Equal(new[] { "Red", "Green", "Blue" }, options.Select(o => SceneBuilder.Get<TextMeshProUGUI>(o, "_titleUI").text).ToArray());
            // The 1.5 s wait before picking is the time expected in the report.
            RunSeconds(1.5f);
            SceneBuilder.Get<Button>(options[2], "_button").onClick.Invoke();

            // The wrong pick turns red and the right answer green, for two seconds.
            Assert.Equal(new Color(1f, 0f, 0f), options[2].ToggleImage.color);
            // Wrong pick in red, right answer in green.
            Assert.Equal(new Color(0f, 1f, 0f), options[1].ToggleImage.color);
            // The other options are disabled after a pick.
            Assert.False(SceneBuilder.Get<Button>(options[0], "_button").interactable);
            // The answer is reported only when the feedback ends.
            Assert.Single(reports);
            // 2.1 s covers the 2 s of feedback.
            RunSeconds(2.1f);
            Assert.False(popup.gameObject.activeSelf);
            // Blue's position, reported with the time taken.
            Assert.Equal("2", reports[1].Answer);
            Assert.Equal(1.5f, reports[1].Time, 1);
        }

        [Fact]
        public void J79_TrialsGoUpInOrderThenTheSessionItsCommentTheAnswersAndTheProfileFromTheGuidedQuestions()
        {
            // The questionnaire and the user's dashboard mode are seeded under the store's lock.
            lock (Server.Store.Lock)
            {
                // One select question with two items: Easy and Hard.
                EADQuestion effort = new EADQuestion
                {
                    Instance = "q-effort",
                    Title = new MultiLanguageText("How hard was it?"),
                    AnswerTemplateKey = new AnswerTemplateKey { Type = "select", Items = new[] { "Easy", "Hard" }.Select((text, i) => new AnswerItem { Sequence = i + 1, Text = new MultiLanguageText(text) }).ToList() },
                };
                // A preset questionnaire that the core phase's first session group asks after its
                // sessions.
                Server.Store.EADs.Add(new SyleRioServer.StoredEAD
                {
                    IsPreset = true,
                    Item = new GetOrgProgramsResponseEAD
                    {
                        Instance = "ead-after",
                        Title = new MultiLanguageText("After the session"),
                        Items = new System.Collections.Generic.List<EADItem>
                        {
                            new EADItem { Title = new MultiLanguageText("Effort"), Desc = new MultiLanguageText("Tell us how it went."), Type = "QA", Items = { new EADSubItem { Items = { effort } } } },
                        },
                    },
                });
                Server.Store.FindPhase("ph-core").Item.SessionGroups[0].sEADIdPost = "ead-after";
                // The standard dashboard, chosen at the first login.
                Server.Store.FindUserByEmail("user@example.com").DashboardModeEnduser = "standard";
            }
            // With the first session stored, this one runs as training.
            GiveFirstSession(0.4f);
            PrepareSession(trials: 3);
            PostTraining post = null;
            // The wire callback builds the post-session popup and fills in the guided answers
            // before the protocol wakes.
            ExecuteProtocol protocol = StartExercise(TrainingSceneType.Training, p =>
            {
                post = BuildPostTraining(p);
                // The guided questions answered before the session, as the pre-session screen keeps them.
                SceneBuilder.Get<RecordedDataManager>(p, "_recordedDataManager").UserInfo = new RecordedDataManager.UserInfoData { Purpose = "purpose-wellness", DOB = "1985", Gender = "M", Cognition = "none" };
            });
            // All three trials are answered correctly.
            RunSession(protocol);
            RunUntilIdle();

            // The trials are expected in order: indexes 0, 1 and 2.
            Assert.Equal(new[] { 0, 1, 2 }, Server.Store.Trials.Where(t => !t.InProgress).Select(t => t.Data.iTrialIndex).ToArray());
            string sessionId = Server.Store.Sessions.Last().Data.SessionID;
            Assert.Equal(DataManager.CurrentSessionID, sessionId);
            // With a questionnaire, the next button leads to it first.
            Assert.Equal("Continue to the Questionnaire", SceneBuilder.Get<TMP_Text>(post, "_nextPageButtonText").text);
            SceneBuilder.Get<Button>(post, "_commentButton").onClick.Invoke();
            PopupComment comment = SceneBuilder.Get<PopupComment>(post, "_commentPopup");
            SceneBuilder.Get<TMP_InputField>(comment, "_commentInput").text = "Harder than last time.";
            comment.SubmitButton.onClick.Invoke();
            // The comment is given before moving on and is expected on the server later.
            Button next = SceneBuilder.Get<Button>(post, "_nextPageButton");
            next.onClick.Invoke();
            Assert.Equal("Tell us how it went.", SceneBuilder.Get<TMP_Text>(post, "_descriptionUI").text);
            Assert.Equal("Return to Dashboard", SceneBuilder.Get<TMP_Text>(post, "_nextPageButtonText").text);
            // Hard is the second option, so the answers hold "1" for the question.
            EADQuestionSelectSimpleOption hard = post.GetComponentsInChildren<EADQuestionSelectSimpleOption>()[1];
            SceneBuilder.Get<Button>(hard, "_button").onClick.Invoke();
            // The last page also offers the detailed stats, which submit and open them.
            Button detailedStats = SceneBuilder.Get<Button>(post, "_detailedStatsButton");
            // On the last page the detailed-stats button is shown.
            Assert.True(detailedStats.gameObject.activeSelf);
            detailedStats.onClick.Invoke();

            // Waits for the dashboard with no API calls running, so every upload is done before
            // the store is read.
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene" && APIUtils.RunningAPICalls == 0, 30));
            // The dashboard is set to open the detailed stats page.
            Assert.Equal(EnduserDashboardPage.IndividualStats, DataManager.PreviousEnduserDashPage);
            Assert.Equal("Harder than last time.", Server.Store.Sessions.Last().Data.sComment);
            EADResults answers = Server.Store.EadResults.Single().Data;
            // The questionnaire answers are stored with the session ID as JSON.
            Assert.Equal(("ead-after", sessionId, "{\"q-effort\":\"1\"}"), (answers.Instance, answers.SessionId, answers.Answers));
            SyleRioServer.User user = Server.Store.FindUserByEmail("user@example.com");
            // The guided answers are copied into the user's profile.
            Assert.Equal(("purpose-wellness", "1985", "M", "none"), (user.Purpose, user.DOB, user.Gender, user.Cognition));
        }

        [Fact]
        public void J85_TheDeveloperPickerSelectsAnExerciseSwitchesTheRenderModeAndRunsIt()
        {
            // The build's scenes, in their order: the exercise scene is build index 3.
            FrameLoop.SceneNames.AddRange(new[] { "Startup", "LoginScene", "OrganizationDashBoardScene", "Scenes/TrainingScene", "EndUserDashBoardScene" });
            // The picker is for admins.
            Login("admin@example.com");
            // The picker gets a camera on mainCamera, which the render-mode switch turns off.
            UIManager picker = SceneBuilder.Screen<UIManager>(ui =>
            {
                SceneBuilder.Get<GameObject>(ui, "mainCamera").AddComponent<Camera>();
                ToggleGroup group = SceneBuilder.Get<ToggleGroup>(ui, "_toggleGroup");
                // Two options: Core with 4 targets and Dynamic with 3.
                foreach ((string title, int targets) in new[] { ("Core", 4), ("Dynamic", 3) })
                {
                    // The option prefab: background, title, icon and description, in that order.
                    Toggle toggle = SceneBuilder.Child<Toggle>(group.transform, title);
                    // The children are made in order, so child 1 of each toggle is its title. The
                    // test reads child 1 later.
                    SceneBuilder.Child<Image>(toggle.transform, "Background");
                    SceneBuilder.Child<Text>(toggle.transform, "Title");
                    SceneBuilder.Child<Image>(toggle.transform, "Icon").sprite = Resources.Load<Sprite>("Sprites/LoadedIcons/Normal/" + title.ToLower());
                    SceneBuilder.Child<Text>(toggle.transform, "Description");
                    toggle.group = group;
                    toggle.onValueChanged.AddListener(_ => ui.ToggleValueChanged());
                    // The handler holds the exercise's values; the test expects them in
                    // CurrentSelectedData once the toggle is on.
                    ButtonEventHandler exercise = toggle.gameObject.AddComponent<ButtonEventHandler>();
                    exercise.sTitle = title;
                    exercise.sSDesc = title + " tracking";
                    exercise.sIcon = title.ToLower();
                    exercise.iObjects = 8;
                    exercise.iTargets = targets;
                    exercise.iTrials = 10;
                }
                Dropdown renderMode = SceneBuilder.Get<Dropdown>(ui, "RenderMode_Dropdown");
                // Three render modes; index 2 is Active 3D.
                renderMode.options.AddRange(new[] { "2D", "Anaglyph", "Active 3D" }.Select(o => new Dropdown.OptionData(o)));
                renderMode.onValueChanged.AddListener(_ => ui.RenderModeDropdownValueChanged());
            });
            // One frame lets the picker wake.
            FrameLoop.Step();
            Toggle[] toggles = picker.GetComponentsInChildren<Toggle>();

            // Selecting Dynamic fills the description panel and the selected exercise.
            toggles[1].isOn = true;
            Assert.True(SceneBuilder.Get<GameObject>(picker, "_descriptionPanel").activeSelf);
            // The title is shown in upper case.
            Assert.Equal("DYNAMIC", SceneBuilder.Get<Text>(picker, "_optionTitleText").text);
            Assert.Equal("Dynamic tracking", SceneBuilder.Get<Text>(picker, "_description").text);
            Assert.Equal("dynamic", SceneBuilder.Get<Image>(picker, "_loadedImageIcon").sprite.name);
            Assert.Equal(("Dynamic", 3), (DataManager.CurrentSelectedData.sTitle, DataManager.CurrentSelectedData.iTargets));
            // The unselected Core title turns grey.
            Assert.Equal(new Color(0x7C / 255f, 0x7C / 255f, 0x7D / 255f), toggles[0].transform.GetChild(1).GetComponent<Text>().color);

            // Active 3D swaps the main camera for the 3D camera.
            SceneBuilder.Get<Dropdown>(picker, "RenderMode_Dropdown").value = 2;
            Assert.True(SceneBuilder.Get<GameObject>(picker, "Active3DCamera").activeSelf);
            Assert.False(SceneBuilder.Get<GameObject>(picker, "mainCamera").activeSelf);

            // Running the exercise loads build index 3, which is Scenes/TrainingScene in the list
            // above, with Dynamic's 8 objects.
            picker.RunExercise();
            FrameLoop.Step();
            Assert.Equal(3, SceneManager.GetActiveScene().buildIndex);
            Assert.Equal(("Dynamic", 8), (DataManager.CurrentSelectedData.sTitle, DataManager.CurrentSelectedData.iObjects));

            // A new picker on the loaded scene; its hidden button opens the developer customise
            // scene.
            picker = SceneBuilder.Screen<UIManager>(ui => SceneBuilder.Get<GameObject>(ui, "mainCamera").AddComponent<Camera>());
            picker.HiddenButton();
            FrameLoop.Step();
            Assert.Equal("DeveloperCustomizeScene", SceneManager.GetActiveScene().name);
        }

        /// <summary>
        /// A toggle of the app's toggle template: its hover styling, label and tooltip.
        /// </summary>
        private static ToggleHoverStyling HoverToggle(Transform parent, string name, ToggleGroup group = null)
        {
            // The toggle is built inactive so that its parts are wired before it wakes, then
            // switched on.
            GameObject item = new GameObject(name, typeof(RectTransform));
            item.SetActive(false);
            item.transform.SetParent(parent, false);
            // Hover styling is given no graphics to change.
            item.AddComponent<HoverStyling>().GraphicsToTransition = new HoverStyling.GraphicStyling[0];
            ToggleHoverStyling toggle = item.AddComponent<ToggleHoverStyling>();
            SceneBuilder.Set(toggle, "_label", SceneBuilder.Child<TextMeshProUGUI>(item.transform, "Label"));
            SceneBuilder.Set(toggle, "_tooltip", SceneBuilder.Child<SyleRio.Tooltip.TooltipHoverItem>(item.transform, "Tooltip"));
            toggle.group = group;
            item.SetActive(true);
            return toggle;
        }

        /// <summary>
        /// A labelled field of numbered radio toggles: the option template is the container's
        /// first child.
        /// </summary>
        private static LabelInputField RadioField(Transform parent, string name)
        {
            LabelInputField field = SceneBuilder.Child<LabelInputField>(parent, name);
            InputFieldRadioInt radio = SceneBuilder.Child<InputFieldRadioInt>(field.transform, "Radio");
            Transform options = SceneBuilder.Child<RectTransform>(radio.transform, "Options");
            // The option template is the first child of the Options container, in the radio's
            // toggle group.
            HoverToggle(options, "Option", SceneBuilder.Child<ToggleGroup>(radio.transform, "Group"));
            SceneBuilder.Set(radio, "_container", options);
            SceneBuilder.Set(field, "_inputField", radio);
            SceneBuilder.Set(field, "_label", SceneBuilder.Child<TextMeshProUGUI>(field.transform, "Label"));
            return field;
        }

        /// <summary>
        /// Clicks a toggle with the left button, as the user does.
        /// </summary>
        private static void Click(Toggle toggle)
        {
            // A left-button click event with no event system, passed straight to the toggle.
            toggle.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
        }

        private static ToggleHoverStyling Option(Component field, string label)
        {
            // Only active toggles with that label count. Single throws unless exactly one matches.
            return field.GetComponentsInChildren<ToggleHoverStyling>().Single(t => t.Label == label && t.gameObject.activeSelf);
        }

        /// <summary>
        /// The open-training screen of the end-user dashboard with its templates: the session
        /// templates Core and Dynamic, the exercise and dual-task toggles, the target and duration
        /// fields, the themes and the advanced parameters popup.
        /// </summary>
        private static OpenTraining BuildOpenTraining()
        {
            GameObject popups = Popups();
            return SceneBuilder.Screen<OpenTraining>(screen =>
            {
                // Core and Dynamic allow 1–4 targets and 6–8 s. The test expects the maxima 4 and
                // 8 by default, and offers 3 and 6.
                SessionTemplate templates = ScriptableObject.CreateInstance<SessionTemplate>();
                templates.Data = new[] { "Core", "Dynamic" }.Select(name => new SessionTemplateData { Instance = name, Title = name, TargetMin = 1, TargetMax = 4, DurationMin = 6, DurationMax = 8 }).ToArray();
                SceneBuilder.Set(screen, "_sessionTemplate", templates);
                // Both input-field lists are empty.
                ExerciseInputField inputs = ScriptableObject.CreateInstance<ExerciseInputField>();
                inputs.Data = new System.Collections.Generic.List<ExerciseInputFieldData>();
                inputs.InputFieldTypes = new System.Collections.Generic.List<InputFieldTypeData>();
                SceneBuilder.Set(screen, "_exerciseInputField", inputs);

                Transform exercises = SceneBuilder.Get<Transform>(screen, "_exerciseContainer");
                ToggleGroup exerciseGroup = SceneBuilder.Child<ToggleGroup>(screen.transform, "ExerciseGroup");
                // The exercise template sits under the container, and the standalone assessment
                // shares its toggle group.
                SceneBuilder.Set(screen, "_exerciseItem", HoverToggle(exercises, "Exercise", exerciseGroup).gameObject);
                Replace(screen, "_standaloneAssessment", HoverToggle(screen.transform, "Standalone Assessment", exerciseGroup));

                ToggleGroup dualTasks = SceneBuilder.Get<ToggleGroup>(screen, "_dualTaskToggleGroup");
                // A dual-task row of two toggles with a spacer, and a custom toggle with a caret,
                // all in one group.
                DualTaskRow row = SceneBuilder.Child<DualTaskRow>(screen.transform, "DualTaskRow");
                row.FirstToggle = HoverToggle(row.transform, "First", dualTasks);
                row.SecondToggle = HoverToggle(row.transform, "Second", dualTasks);
                row.Spacing = SceneBuilder.Child<RectTransform>(row.transform, "Spacing").gameObject;
                SceneBuilder.Set(screen, "_dualTaskDoubleItemRow", row.gameObject);
                ToggleHoverStyling custom = HoverToggle(screen.transform, "Custom", dualTasks);
                SceneBuilder.Child<TMP_SelectionCaret>(custom.transform, "Caret");
                Replace(screen, "_dualTaskCustomToggle", custom);

                // Targets and duration are radio fields with numbered options.
                Replace(screen, "_targetInputfield", RadioField(screen.transform, "Targets"));
                Replace(screen, "_durationInputfield", RadioField(screen.transform, "Duration"));

                // The theme selector gets one theme option and its popup, moved onto the canvas.
                TargetSettingSelector themes = SceneBuilder.Get<TargetSettingSelector>(screen, "_targetSettingSelector");
                Transform themeOptions = SceneBuilder.Get<Transform>(themes, "_themesContainer");
                SceneBuilder.Screen<ThemeOption>(null, themeOptions);
                PopupTargetSetting themePopup = SceneBuilder.Screen<PopupTargetSetting>(null, popups.transform);
                MoveToPopups(themePopup, popups);
                SceneBuilder.Set(themes, "_themesPopup", themePopup);

                // The preview panel is closed (its preload is the preview job's, J66).
                SceneBuilder.Get<TrainingPreview>(screen, "_trainingPreview").gameObject.SetActive(false);
                // The confirm popup waits hidden on the canvas for the dual-task warning.
                MoveToPopups(SceneBuilder.Get<PopupConfirm>(screen, "_popupConfirm"), popups);
                PopupOpenTrainingAdvancedParams advanced = SceneBuilder.Get<PopupOpenTrainingAdvancedParams>(screen, "_popupAdvancedParameters");
                MoveToPopups(advanced, popups);
                // The advanced popup refers back to the screen, and its three time and speed
                // fields parse decimals.
                SceneBuilder.Set(advanced, "_openTraining", screen);
                NumberField(advanced.IndexTime, NumberType.Numeric);
                NumberField(advanced.FeedbackTime, NumberType.Numeric);
                NumberField(advanced.StartingSpeed, NumberType.Numeric);
            });
        }

        /// <summary>
        /// The end user may do open training and set its advanced parameters.
        /// </summary>
        private void GiveOpenTrainingAccess()
        {
            lock (Server.Store.Lock)
            {
                // The user gets open-training access and the advanced parameters.
                SyleRioServer.User user = Server.Store.FindUserByEmail("user@example.com");
                user.Package.OpenTrainingAccess = true;
                user.AdvancedAdmin = true;
            }
            // Preset exercises, and a first session with a 0.4 baseline.
            GiveDefaultExercises();
            GiveFirstSession(0.4f);
        }

        [Fact]
        public void J83_OpenTrainingStartsTheChosenExerciseDualTaskTargetsAndDurationAfterItsWarning()
        {
            GiveOpenTrainingAccess();
            Login("user@example.com");
            OpenTraining screen = BuildOpenTraining();
            // Two frames let the screen fill its lists.
            FrameLoop.Run(2);
            Transform exercises = SceneBuilder.Get<Transform>(screen, "_exerciseContainer");
            Assert.Equal(new[] { "Core", "Dynamic" }, exercises.GetComponentsInChildren<ToggleHoverStyling>().Select(t => t.Label).ToArray());
            Assert.Equal("Core", screen.SelectedExercise.Instance);
            LabelInputField targets = SceneBuilder.Get<LabelInputField>(screen, "_targetInputfield");
            LabelInputField duration = SceneBuilder.Get<LabelInputField>(screen, "_durationInputfield");
            // The defaults are 4 targets and 8 s, the templates' maxima.
            Assert.Equal(("4", "8"), (targets.GetValue(), duration.GetValue()));

            // Dynamic with 3 targets, 6 s and the React dual task.
            Click(Option(exercises, "Dynamic"));
            Click(Option(targets, "3"));
            Click(Option(duration, "6"));
            Click(Option(SceneBuilder.Get<Transform>(screen, "_dualTaskContainer"), "+React"));
            SceneBuilder.Get<Button>(screen, "_buttonStart").onClick.Invoke();

            PopupConfirm confirm = SceneBuilder.Get<PopupConfirm>(screen, "_popupConfirm");
            // A dual task brings up a warning before the session starts.
            Assert.Equal("It is recommended to clear at least 15 sessions before doing a dual task session. Are you sure you want to proceed?", confirm.MessageText.text);
            confirm.SubmitButton.onClick.Invoke();
            // Confirming loads the training scene in open-training mode.
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "TrainingScene", 30));

            CurrentExerciseData data = DataManager.CurrentSelectedData;
            Assert.Equal(TrainingSceneType.OpenTraining, DataManager.TrainingSceneType);
            // Template, dynamic flag, targets and duration are as chosen.
            Assert.Equal(("dynamic", true, 3, 6f), (data.NTeTemplate, data.bDynamic, data.iTargets, data.fTrialDuration));
            // The default index and answer times, with no speed override.
            Assert.Equal((2.5f, 3f, 0f), (data.fIndexDuration, data.fAnswerDuration, data.fSpeedOverride));
            // The chosen dual task is React.
            Assert.Equal("dt-react", DataManager.ChosenDualTask.Instance);
        }

        [Fact]
        public void J83_AdvancedParametersResetToTheDefaultsAndStartTheExerciseWithTheTimesAndSpeedGiven()
        {
            GiveOpenTrainingAccess();
            Login("user@example.com");
            OpenTraining screen = BuildOpenTraining();
            FrameLoop.Run(2);

            // The advanced parameters popup opens over the screen.
            SceneBuilder.Get<Button>(screen, "_buttonAdvancedParams").onClick.Invoke();
            PopupOpenTrainingAdvancedParams advanced = SceneBuilder.Get<PopupOpenTrainingAdvancedParams>(screen, "_popupAdvancedParameters");
            Assert.True(advanced.gameObject.activeInHierarchy);
            // Its right side is hidden.
            Assert.False(advanced.RightSide.activeSelf);
            // Core at a fixed speed: 70% of the 0.4 baseline.
            Assert.Equal(new[] { "2.50", "3.00", "0.28" }, new[] { advanced.IndexTime.Answer.text, advanced.FeedbackTime.Answer.text, advanced.StartingSpeed.Answer.text });
            // 0.7 × 0.4 = 0.28 is the starting speed shown. Changed values go back to the defaults
            // on reset.
            Type(advanced.IndexTime, "1.5");
            Type(advanced.StartingSpeed, "1.2");
            // Reset restores 2.50, 3.00 and 0.28.
            SceneBuilder.Get<Button>(advanced, "_resetButton").onClick.Invoke();
            Assert.Equal(new[] { "2.50", "3.00", "0.28" }, new[] { advanced.IndexTime.Answer.text, advanced.FeedbackTime.Answer.text, advanced.StartingSpeed.Answer.text });

            Type(advanced.IndexTime, "1.5");
            Type(advanced.FeedbackTime, "2");
            Type(advanced.StartingSpeed, "1.2");
            // Submitting starts Core with the typed times and speed.
            advanced.SubmitButton.onClick.Invoke();

            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "TrainingScene", 30));
            CurrentExerciseData data = DataManager.CurrentSelectedData;
            Assert.Equal(("core", 4, 8f), (data.NTeTemplate, data.iTargets, data.fTrialDuration));
            // The typed times and speed are stored as the index duration, answer duration and
            // speed override.
            Assert.Equal((1.5f, 2f, 1.2f), (data.fIndexDuration, data.fAnswerDuration, data.fSpeedOverride));
        }
    }
}
