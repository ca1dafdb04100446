using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyleRio.Tests
{
    /// <summary>
    /// A fresh engine for each test: the frame loop reset and the settings pointed at this test's
    /// own persistent data folder and the shipped StreamingAssets.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        protected readonly string PersistentDataPath;

        protected EngineTest()
        {
            FrameLoop.Reset();
            // Requests an earlier test left in flight are not this test's.
            APIUtils.RunningAPICallsDict.Clear();
            // The app's other static counters and lists start as in a fresh process: a count of
            // onboarding calls left raised would hold every guide back.
            typeof(APIUtils).Assembly.GetType("SyleRio.Onboarding.EventSequenceManager").GetField("RunningOnboardingCalls").SetValue(null, 0);
            NotificationsManager.Notifications.Clear();
            PersistentDataPath = Path.Combine(Path.GetTempPath(), "sylerio-tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", PersistentDataPath);
            Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
        }

        public virtual void Dispose()
        {
            FrameLoop.Reset();
            try { Directory.Delete(PersistentDataPath, true); } catch (IOException) { }
        }
    }
}
