using System;
using System.IO;
using SyleRioServer;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;

namespace SyleRio.Tests
{
    /// <summary>
    /// The web-service stand-in started in-process on a free loopback port with its seed, and the
    /// app's StreamingAssets copied with config-local.json pointed at it, as the start does for
    /// the shipped port. Seed users: admin@example.com (org admin), trainer@example.com (trainer),
    /// user@example.com (end user); the password of each is "password".
    /// </summary>
    public abstract class AppTest : EngineTest
    {
        public const string Password = "password";
        protected readonly ServerHost Server;
        protected DataManager DataManager;

        protected AppTest()
        {
            Server = ServerHost.Start("http://127.0.0.1:0");
            string assets = Path.Combine(PersistentDataPath, "StreamingAssets");
            Directory.CreateDirectory(assets);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "StreamingAssets")))
            {
                string text = File.ReadAllText(file).Replace("http://127.0.0.1:5080", Server.Url.TrimEnd('/'));
                File.WriteAllText(Path.Combine(assets, Path.GetFileName(file)), text);
            }
            Environment.SetEnvironmentVariable("UNITY_STREAMING_ASSETS_PATH", assets);
            UnityWebRequest.OutsideHostsURL = Server.Url;
        }

        /// <summary>
        /// Requests still in flight (an onboarding event, a refresh) are answered before the server
        /// stops and the engine is reset.
        /// </summary>
        public override void Dispose()
        {
            FrameLoop.RunUntil(() => APIUtils.RunningAPICalls == 0, 10);
            base.Dispose();
            Server.Stop();
        }

        /// <summary>
        /// Starts the app as SyleRioX does and logs in through the login screen; returns once the
        /// dashboard scene is active with the user's data loaded.
        /// </summary>
        protected DataManager Login(string email)
        {
            DataManager = SyleRioX.Boot.Start(new SyleRioX.Boot.Credentials { Email = email, Password = Password });
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name.Contains("DashBoard") && APIUtils.RunningAPICalls == 0, 30),
                "login did not reach a dashboard: " + SceneManager.GetActiveScene().name);
            return DataManager;
        }

        /// <summary>
        /// Runs frames until every request the app made has been answered.
        /// </summary>
        protected static void RunUntilIdle(float timeoutSeconds = 30)
        {
            FrameLoop.Run(2);
            Assert.True(FrameLoop.RunUntil(() => APIUtils.RunningAPICalls == 0, timeoutSeconds), "requests still running");
            FrameLoop.Run(2);
        }
    }
}
