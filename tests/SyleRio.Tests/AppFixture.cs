using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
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
        private readonly TextWriter _stderr = Console.Error;
        private readonly StringWriter _log = new StringWriter();
        private string _oldHome;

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
            // What the engine logs, as Unity's console shows it, is kept for the test to read.
            Console.SetError(new TeeWriter(_stderr, _log));
        }

        /// <summary>
        /// Everything the engine logged during the test.
        /// </summary>
        protected string EngineLog
        {
            get { return _log.ToString(); }
        }

        /// <summary>
        /// The exceptions the engine logged, thrown in the scripts' messages, coroutines and request
        /// callbacks; given class names, only those thrown from one of them.
        /// </summary>
        protected string[] LoggedExceptions(params string[] classNames)
        {
            return EngineLog.Split("\n[").Where(e => e.StartsWith("Exception]") || e.Contains("]: System."))
                .Where(e => classNames.Length == 0 || classNames.Any(n => e.Contains("at " + n + ".") || e.Contains("at " + n + "+"))).ToArray();
        }

        /// <summary>
        /// A home folder of the test's own, with the Downloads folder that reports and invoices are
        /// saved to; the home is given back when the test ends.
        /// </summary>
        protected string HomeOfItsOwn()
        {
            _oldHome = Environment.GetEnvironmentVariable("HOME");
            string home = Path.Combine(PersistentDataPath, "home");
            Directory.CreateDirectory(Path.Combine(home, "Downloads"));
            Environment.SetEnvironmentVariable("HOME", home);
            return home;
        }

        /// <summary>
        /// A left click, as the user gives it: a hidden or disabled control can't be clicked.
        /// </summary>
        protected static void Click(Selectable control)
        {
            Assert.True(control.gameObject.activeInHierarchy && control.interactable, control.name + " cannot be clicked");
            ((IPointerClickHandler)control).OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
        }

        /// <summary>
        /// The message of the last notification shown, or "" when none was.
        /// </summary>
        protected static string LastNotification()
        {
            return NotificationsManager.Notifications.Count > 0 ? NotificationsManager.Notifications.Last().Message : "";
        }

        /// <summary>
        /// The message of the last notification of that type, or null when none was shown.
        /// </summary>
        protected static string LastNotification(NotificationType type)
        {
            return NotificationsManager.Notifications.LastOrDefault(n => n.Type == type)?.Message;
        }

        public virtual void Dispose()
        {
            FrameLoop.Reset();
            Console.SetError(_stderr);
            if (_oldHome != null)
            {
                Environment.SetEnvironmentVariable("HOME", _oldHome);
            }
            try { Directory.Delete(PersistentDataPath, true); } catch (IOException) { }
        }
    }
}
