// Not a Unity type: Unity runs its player loop itself and has no name for it.
// The start program and the tests drive the engine stand-in's frames through this class.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class FrameLoop
    {
        private static bool inStep;
        private static bool quitSent;

        // Simulated seconds per frame (Time.deltaTime before timeScale).
        public static float DeltaTime { get; set; } = 1f / 60f;

        // Set by Application.Quit.
        public static bool QuitRequested { get; internal set; }

        // The scenes "in the build", by name or path; their order gives buildIndex. A scene loaded by a
        // name not in the list is added to it.
        public static List<string> SceneNames { get; } = new List<string>();

        // One frame: scene loads asked for before, Start, FixedUpdate, Update, playing videos, Invoke, coroutines,
        // LateUpdate, end-of-frame coroutines, then the destroys of the frame.
        public static void Step()
        {
            if (inStep) throw new InvalidOperationException("FrameLoop.Step is already running.");
            inStep = true;
            try
            {
                Time.frameCount++;
                Time.unscaledDeltaTime = DeltaTime;
                Time.deltaTime = DeltaTime * Time.timeScale;
                Time.unscaledTime += Time.unscaledDeltaTime;
                Time.realtimeSinceStartup += Time.unscaledDeltaTime;
                Time.time += Time.deltaTime;
                Input.BeginFrame();

                SceneManager.ApplyPending();
                EngineState.RunStarts();

                float frameDelta = Time.deltaTime;
                while (Time.fixedDeltaTime > 0f && Time.fixedTime + Time.fixedDeltaTime <= Time.time)
                {
                    Time.fixedTime += Time.fixedDeltaTime;
                    Time.deltaTime = Time.fixedDeltaTime;
                    EngineState.RunMessage("FixedUpdate");
                }
                Time.deltaTime = frameDelta;

                EngineState.RunMessage("Update");
                Video.VideoPlayer.AdvancePlaying();
                EngineState.RunInvokes();
                CoroutineScheduler.RunUpdatePhase();
                EngineState.RunMessage("LateUpdate");
                CoroutineScheduler.RunEndOfFramePhase();
                EngineState.RunPendingDestroys();
                EngineState.Purge();

                if (QuitRequested && !quitSent)
                {
                    quitSent = true;
                    EngineState.SendToAll("OnApplicationQuit");
                }
            }
            finally
            {
                inStep = false;
            }
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Step();
            }
        }

        // Steps until the condition holds, sleeping about 1 ms a frame so that real I/O (HTTP) can finish.
        // The timeout is in real seconds. Returns whether the condition came true (false on timeout, or
        // when the app quit without it).
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds = 30f)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (QuitRequested || clock.Elapsed.TotalSeconds > timeoutSeconds) return false;
                Step();
                Thread.Sleep(1);
            }
            return true;
        }

        // For the start: steps at about one frame per DeltaTime of real time until Application.Quit,
        // then destroys every object (OnDisable, OnDestroy) as the player does on exit.
        public static void RunUntilQuit()
        {
            Stopwatch clock = Stopwatch.StartNew();
            double next = 0;
            while (!QuitRequested)
            {
                Step();
                next += DeltaTime;
                double wait = next - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                else if (wait < -1) next = clock.Elapsed.TotalSeconds;
            }
            if (!quitSent)
            {
                quitSent = true;
                EngineState.SendToAll("OnApplicationQuit");
            }
            EngineState.DestroyAll();
            EngineState.Purge();
        }

        // For tests: destroys every object and clears scenes, time, input and the other static engine
        // state, so that one test does not leak into the next.
        public static void Reset()
        {
            EngineState.DestroyAll();
            EngineState.Clear();
            SceneManager.Reset();
            SceneNames.Clear();
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            Cursor.Reset();
            QualitySettings.Reset();
            Resources.Reset();
            Application.OpenedURLs.Clear();
            Video.VideoPlayer.ResetAll();
            DeltaTime = 1f / 60f;
            QuitRequested = false;
            quitSent = false;
        }
    }
}
