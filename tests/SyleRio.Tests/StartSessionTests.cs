/*
 * Drives the app end to end through its boot, login screen and frame loop against a server whose
 * `Store` the tests read and change under `Store.Lock`. Each test signs in through `SignIn` or
 * `TypeLogin`. These boot the app, type the credentials and wait until a dashboard scene is active
 * with no API call running. The test then calls app code, pumps frames with `RunUntilIdle` or
 * `FrameLoop`, and checks both the app's `DataManager` and the server's stored users, tokens and
 * file grants. Helpers at the end build the small UI hierarchies that the popup, dashboard-mode
 * and user-search components need. `Dispose` fails any test that leaves a request running, so
 * later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SyleRioServer;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace SyleRio.Tests
{
    /// <summary>
    /// Start and session jobs (J1–J17): the remote config switch, the user's data, the API layer, media, logout and quit,
    /// inactivity, the connection banner, the startup popups, the dashboard mode and the switches
    /// between dashboards.
    /// </summary>
    public class StartSessionTests : AppTest
    {
        /// <summary>
        /// Loopback port 1, which tests assign to `WebserviceURL` (and once to `OutsideHostsURL`)
        /// so that requests fail to connect; tests that go on using the service put the real URL
        /// back afterwards.
        /// </summary>
        private const string Unreachable = "http://127.0.0.1:1";

        [Fact]
        public void J1_RemoteConfigSwitchesTheRunningAppToTheEnvironmentItNames()
        {
            string assets = Application.streamingAssetsPath;
            File.WriteAllText(Path.Combine(assets, "config-staging.json"),
                File.ReadAllText(Path.Combine(assets, "config-local.json")).Replace("\"ProxyURL\": \"\"", "\"ProxyURL\": \"http://proxy.staging.example\""));
            // Booting with `null` and waiting for `LoginScene` gives a running app whose
            // `RemoteConfig` singleton exists before its `AppConfig` is edited.
            DataManager dataManager = SyleRioX.Boot.Start(null);
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "LoginScene", 10));
            RemoteConfig remote = Singleton<RemoteConfig>.Instance;

            // `Init` reads `AppConfig.API` again: "STAGING" must move `UseConfigType` to `Staging`
            // and reload `ConfigData` from the staging file written above, which is why the proxy
            // URL changes.
            remote.AppConfig.API = "STAGING";
            remote.Init();
            Assert.Equal(DataManager.ConfigType.Staging, dataManager.UseConfigType);
            Assert.Equal("http://proxy.staging.example", dataManager.ConfigData.ProxyURL);

            // With the value "qa", `Init` is expected to leave the type at `Staging`.
            remote.AppConfig.API = "qa";
            remote.Init();
            Assert.Equal(DataManager.ConfigType.Staging, dataManager.UseConfigType);
        }

        [Fact]
        public void J2_EndUserLoginLoadsTheUsersDataProgramAndSessions()
        {
            // The asserted names and ids are the values seeded in the server store for this
            // account. Each check covers one of the loads the end-user login performs: user info,
            // program, next session, sessions, stats, questionnaire results and organisation.
            DataManager dataManager = SignIn("user@example.com");

            Assert.Equal("EndUserDashBoardScene", SceneManager.GetActiveScene().name);
            Assert.Equal("Eve", dataManager.AllUserInfo.Data.sFirstName);
            Assert.Equal("ntp-foundations", dataManager.UserProgramInfo.Data.sCurrentNTp);
            Assert.Equal("ntp-foundations", dataManager.NextSessionInfo.Data.CurrentProgramInfo.sCurrentNTP);
            Assert.NotNull(dataManager.SessionsData);
            Assert.NotNull(dataManager.AllUserStats);
            Assert.NotNull(dataManager.AllEadResults);
            Assert.Equal("Demo Organisation", dataManager.OrganizationInfo.OrgDetails.OrgName);
        }

        [Fact]
        public void J2_TheDashboardDataIsReloadedWithANewSession()
        {
            DataManager dataManager = SignIn("user@example.com");
            // A fresh end user has no sessions. The new one is recorded straight into the store
            // under its lock, because the server answers requests on other threads.
            Assert.Empty(dataManager.SessionsData.Sessions);
            lock (Server.Store.Lock)
            {
                Server.Store.RecordSession(Server.Store.FindUserByEmail("user@example.com"), new CapturedData { Session = new SessionTrialData { fScore = 1.5, fNormAt4 = 1.2f } });
            }
            bool reloaded = false;

            // `GetEnduserDashboardData` is a coroutine; `RunCoroutine` starts it on the
            // `DataManager` and `RunUntilIdle` pumps frames until it and its requests finish. The
            // callback only marks completion.
            dataManager.RunCoroutine(dataManager.GetEnduserDashboardData(() => reloaded = true));
            RunUntilIdle();

            Assert.True(reloaded);
            // The stored double 1.5 comes back as the float 1.5f, which is exactly representable,
            // so plain equality holds. The stats now count that one session.
            Assert.Equal(1.5f, dataManager.SessionsData.Sessions.Single().fScore);
            Assert.Equal(1, dataManager.AllUserStats.Data.iSessionsCompleted);
        }

        [Fact]
        public void J2_TwoExercisesOfTheSessionSharingAQuestionnaireLoadItOnce()
        {
            lock (Server.Store.Lock)
            {
                // Points both exercises at the same questionnaire and makes `nte-quick` the second
                // option of the first session group, so the next session holds both exercises.
                Server.Store.FindNTe("nte-core").Item.sEADId = "ead-wellbeing";
                Server.Store.FindNTe("nte-quick").Item.sEADId = "ead-wellbeing";
                Server.Store.FindPhase("ph-assessment").Item.SessionGroups[0].Option2 = "nte-quick";
            }

            DataManager dataManager = SignIn("user@example.com");
            RunUntilIdle();

            // `Single()` on `ExerciseEADs` fails on zero or two entries, so exactly one
            // questionnaire entry, keyed by its id, must result from the two exercises. No
            // exception may have been logged along the way.
            Assert.Equal(new[] { "nte-core", "nte-quick" }, dataManager.NextSessionInfo.Data.CurrentSessionGroup[0].aNTe.Select(e => e.Instance));
            Assert.Equal("ead-wellbeing", dataManager.ExerciseEADs.Single().Key);
            Assert.Empty(LoggedExceptions());
        }

        [Fact]
        public void J3_AdminLoginLoadsTheOrganizationItsStatsAndLicences()
        {
            // The trainer must appear among the organisation's admins. The licence figures (10
            // full paid "upfront", 3 admin) are the seeded organisation's.
            DataManager dataManager = SignIn("admin@example.com");

            Assert.Equal("Demo Organisation", dataManager.OrganizationInfo.OrgDetails.OrgName);
            Assert.Contains(dataManager.OrganizationInfo.OrgAdmins, a => a.Instance == "user-trainer");
            Assert.NotNull(dataManager.OrganizationStats);
            Assert.Equal(10, dataManager.Licenses.Full.Total);
            Assert.Equal("upfront", dataManager.Licenses.Full.PaymentType);
            Assert.Equal(3, dataManager.Licenses.Admin.Total);
        }

        [Fact]
        public void J3_OrganizationInfoIsRefetchedWhenForcedAndKeptWithinItsCooldown()
        {
            DataManager dataManager = SignIn("admin@example.com");
            lock (Server.Store.Lock)
            {
                // Renames the organisation on the server only, so a refetch shows up as a changed
                // name in the app.
                Server.Store.Orgs[0].Name = "Renamed Organisation";
            }
            int callbacks = 0;

            // Called just after login without forcing, the load still runs its callback once but
            // keeps the old name, so no fresh request reached the server.
            dataManager.LoadOrganizationInfo(false, () => callbacks++);
            RunUntilIdle();
            Assert.Equal(1, callbacks);
            Assert.Equal("Demo Organisation", dataManager.OrganizationInfo.OrgDetails.OrgName);

            // Two forced loads issued back to back both complete. The count goes 1 → 3 and the new
            // name arrives.
            dataManager.LoadOrganizationInfo(true, () => callbacks++);
            dataManager.LoadOrganizationInfo(true, () => callbacks++);
            RunUntilIdle();
            Assert.Equal(3, callbacks);
            Assert.Equal("Renamed Organisation", dataManager.OrganizationInfo.OrgDetails.OrgName);

            // A forced load with no callback against the unreachable URL fails. Once the URL is
            // restored, the next forced load still runs its callback (count 3 → 4), so a failed
            // fetch does not block later ones.
            string url = dataManager.ConfigData.WebserviceURL;
            dataManager.ConfigData.WebserviceURL = Unreachable;
            dataManager.LoadOrganizationInfo(true);
            RunUntilIdle();
            dataManager.ConfigData.WebserviceURL = url;
            dataManager.LoadOrganizationInfo(true, () => callbacks++);
            RunUntilIdle();
            Assert.Equal(4, callbacks);
        }

        [Fact]
        public void J4_ARequestCarriesTheTokenAndAnExpiredTokenLogsOut()
        {
            DataManager dataManager = SignIn("trainer@example.com");
            NotificationsManager.Notifications.Clear();
            UserInfo read = null;
            // The path is relative to the web service URL. The server identifies the caller from
            // the access token, so the returned e-mail proves the token was sent.
            dataManager.RunGetCoroutine<AllUserInfo>("Account/GetUserInfo", value => read = value.Data);
            RunUntilIdle();
            Assert.Equal("trainer@example.com", read.sEmail);

            // Expires the token on the server one second in the past. The next request is refused,
            // and the app must return to login, clear its token and user info, and toast the
            // logout message.
            TokenOf(dataManager.AccessToken).Expires = DateTime.UtcNow.AddSeconds(-1);
            dataManager.RunGetCoroutine<AllUserInfo>("Account/GetUserInfo", value => read = value.Data);
            RunUntilIdle();

            Assert.Equal("LoginScene", SceneManager.GetActiveScene().name);
            Assert.Null(dataManager.AccessToken);
            Assert.Null(dataManager.AllUserInfo);
            Assert.Contains(NotificationsManager.Notifications, n => n.Message == "You have been logged out.");
        }

        [Fact]
        public void J4_AServerErrorShowsAToastAndKeepsTheSessionAndABusyServerLogsOut()
        {
            DataManager dataManager = SignIn("trainer@example.com");
            NotificationsManager.Notifications.Clear();
            UnityEngine.Networking.UnityWebRequest failed = null;

            // The third argument receives the failed request. An unknown call gives 404, a toast
            // with the default message, and an intact token: an ordinary error does not log out.
            dataManager.RunGetCoroutine<GenericResponse>("Account/NoSuchCall", value => { }, request => failed = request);
            RunUntilIdle();
            Assert.Equal(404, failed.responseCode);
            Assert.Equal(NotificationsManager.DefaultMessage, NotificationsManager.Notifications.Last().Message);
            Assert.NotNull(dataManager.AccessToken);

            // The busy service answers 500 with "429" in `ExceptionMessage`. That response must
            // log the user out with a warning toast rather than the default error. Disposing the
            // listener after the pump also ends its background loop.
            using (HttpListener busy = StartBusyService(out string busyUrl))
            {
                dataManager.ConfigData.WebserviceURL = busyUrl;
                dataManager.RunGetCoroutine<AllUserInfo>("Account/GetUserInfo", value => { });
                RunUntilIdle();
            }
            Assert.Equal("LoginScene", SceneManager.GetActiveScene().name);
            Assert.Null(dataManager.AccessToken);
            Assert.Equal("Servers are too busy. Please try again later.", NotificationsManager.Notifications.Last().Message);
            Assert.Equal(NotificationType.WARNING, NotificationsManager.Notifications.Last().Type);
        }

        [Fact]
        public void J4_AMultipartPostReachesTheServerAsAForm()
        {
            DataManager dataManager = SignIn("trainer@example.com");
            // Password-grant fields as a login form sends them: the e-mail, the `SHA1Password`
            // held by `DataManager`, and `grant_type`. A non-empty `access_token` in the parsed
            // reply shows the multipart body was read as a form.
            List<UnityEngine.Networking.IMultipartFormSection> form = new List<UnityEngine.Networking.IMultipartFormSection>
            {
                new FormField("UserName", "trainer@example.com"), new FormField("Password", dataManager.SHA1Password), new FormField("grant_type", "password")
            };
            AuthData auth = null;

            dataManager.RunCoroutine(APIUtils.POST_MULTIPART_API_Call<AuthData>(dataManager, "/authenticate?version=" + dataManager.AppVersion, null, form, value => auth = value));
            RunUntilIdle();

            Assert.False(string.IsNullOrEmpty(auth?.access_token));
        }

        /// <summary>
        /// Minimal text section: the value is sent as UTF-8 bytes, and `fileName` and `contentType`
        /// stay null, so each section carries only a name and its data.
        /// </summary>
        private class FormField : UnityEngine.Networking.IMultipartFormSection
        {
            public FormField(string name, string value)
            {
                sectionName = name;
                sectionData = Encoding.UTF8.GetBytes(value);
            }

            public string sectionName { get; }
            public byte[] sectionData { get; }
            public string fileName => null;
            public string contentType => null;
        }

        [Fact]
        public void J5_ProfileAndPasswordEditsAreStoredOnTheServer()
        {
            // Edits the signed-in user's own `UserInfo` object. Both coroutines are started before
            // one pump, so the profile and password requests run side by side.
            DataManager dataManager = SignIn("trainer@example.com");
            DataEditManager editor = DataEditManager.Instance;
            UserInfo info = dataManager.AllUserInfo.Data;
            info.sFirstName = "Tomas";
            info.sLastName = "Trainor";
            GenericResponse profile = null;
            bool passwordChanged = false;

            dataManager.RunCoroutine(editor.EditUser(info, response => profile = response));
            dataManager.RunCoroutine(editor.EditPassword(Password, "N3w-password", true, (success, message) => passwordChanged = success));
            RunUntilIdle();

            Assert.Equal("Success", profile.Result);
            Assert.True(passwordChanged);
            // Checks the server rather than the app: the full name joins first and last name, and
            // the password is stored as `LoginManager.GetSha1` of the new text.
            User stored = StoreUser("trainer@example.com");
            Assert.Equal("Tomas Trainor", stored.FullName);
            Assert.Equal(LoginManager.GetSha1("N3w-password"), stored.Password);
        }

        [Fact]
        public void J5_RefusedAndFailedEditsReportTheirMessage()
        {
            DataManager dataManager = SignIn("trainer@example.com");
            DataEditManager editor = DataEditManager.Instance;
            UserInfo info = dataManager.AllUserInfo.Data;
            // Taking the end user's e-mail makes the profile edit collide with an existing
            // account. The password edit uses a wrong current password; both must be refused with
            // their own messages, and the stored hash must stay that of `Password`.
            info.sEmail = "user@example.com";
            GenericResponse profile = null;
            string passwordMessage = null;

            dataManager.RunCoroutine(editor.EditUser(info, response => profile = response));
            dataManager.RunCoroutine(editor.EditPassword("wrong-password", "N3w-password", true, (success, message) => passwordMessage = success ? "changed" : message));
            RunUntilIdle();
            Assert.Equal("Fail", profile.Result);
            Assert.Equal("This e-mail is already in use.", profile.Message);
            Assert.Equal("The current password is incorrect.", passwordMessage);
            Assert.Equal(LoginManager.GetSha1(Password), StoreUser("trainer@example.com").Password);

            // With the service unreachable, the failure reaches only the callback, as a generic
            // profile message; the notifications list must stay empty.
            NotificationsManager.Notifications.Clear();
            dataManager.ConfigData.WebserviceURL = Unreachable;
            dataManager.RunCoroutine(editor.EditUser(info, response => profile = response));
            RunUntilIdle();
            Assert.Equal("There was an error while updating your profile", profile.Message);
            Assert.Empty(NotificationsManager.Notifications);
        }

        [Fact]
        public void J6_MediaFromTheCdnIsCachedAndDecodedIntoASprite()
        {
            SignIn("user@example.com");
            Sprite sprite = null;

            // The CDN fetch completes over several frames, hence the wait. The decoded texture is
            // 1 pixel wide, and the file must be cached under `Media/Themes` in persistent data.
            MediaHelper.FetchSpriteFromSource(MediaSource.CDN, "Themes/classic-icon.png", result => sprite = result);
            Assert.True(FrameLoop.RunUntil(() => sprite != null, 10));

            Assert.Equal(1, sprite.texture.width);
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Media", "Themes", "classic-icon.png")));
        }

        [Fact]
        public void J6_MissingOrUnreadableMediaGivesNoSprite()
        {
            SignIn("user@example.com");
            bool urlAnswered = false;
            // Starts as a real sprite so the null check below proves the callback handed back
            // null, rather than never running.
            Sprite fromUrl = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);

            // The storage refuses a file link that is not signed.
            MediaHelper.FetchSpriteFromSource(MediaSource.URL, Server.Url + "media/Themes/classic-icon.png", result =>
            {
                fromUrl = result;
                urlAnswered = true;
            });
            Assert.True(FrameLoop.RunUntil(() => urlAnswered, 10));
            Assert.Null(fromUrl);

            Sprite fromFile = fromUrl;
            // A local path that does not exist must give no sprite; the check runs without pumping
            // any frames.
            MediaHelper.FetchSpriteFromSource(MediaSource.Local, Path.Combine(Application.persistentDataPath, "missing.png"), result => fromFile = result);
            Assert.Null(fromFile);
        }

        [Fact]
        public void J7_AProtectedFileIsDownloadedThroughASignedLinkAndCachedForTwoHours()
        {
            DataManager dataManager = SignIn("user@example.com");
            string path = null;
            // The callback's bool says whether the download worked; on success the string is the
            // local path. The written bytes must equal the store's Base64 content.
            dataManager.CDNWrapper.GetObject("Themes/classic-icon.png", (success, result) => path = success ? result : "failed");
            RunUntilIdle();

            StoredFile file = Server.Store.Files.Single(f => f.Path == "Themes/classic-icon.png");
            Assert.Equal(Convert.FromBase64String(file.Base64), File.ReadAllBytes(path));
            // `FileGrants` counts the signed links the server has issued, so it shows whether a
            // later call went back to the server.
            int grants = Server.Store.FileGrants.Count;

            string cached = null;
            // The second call is checked without pumping frames: the cached path is returned at
            // once and no new grant is issued.
            dataManager.CDNWrapper.GetObject("Themes/classic-icon.png", (success, result) => cached = result);
            Assert.Equal(path, cached);
            Assert.Equal(grants, Server.Store.FileGrants.Count);

            // Backdating the file by three hours puts it past the two-hour window. The next call
            // must fetch a new grant (count +1) and rewrite the same path, so its write time is
            // recent again.
            File.SetLastWriteTime(path, DateTime.Now.AddHours(-3));
            string refreshed = null;
            dataManager.CDNWrapper.GetObject("Themes/classic-icon.png", (success, result) => refreshed = result);
            RunUntilIdle();
            Assert.Equal(path, refreshed);
            Assert.Equal(grants + 1, Server.Store.FileGrants.Count);
            Assert.True(File.GetLastWriteTime(path) > DateTime.Now.AddHours(-1));
        }

        [Fact]
        public void J8_LoggingOutClearsTheServerActivityAndReturnsToLogin()
        {
            DataManager dataManager = SignIn("trainer@example.com");
            // The token record is read before logout because the app drops its token; the record
            // is kept to see the server's `LastActivity`.
            TokenRecord token = TokenOf(dataManager.AccessToken);

            new GameObject("LogoutButton").AddComponent<LogoutHelper>().Logout();
            RunUntilIdle();

            Assert.Equal("LoginScene", SceneManager.GetActiveScene().name);
            Assert.Null(dataManager.AccessToken);
            Assert.Null(dataManager.AllUserInfo);
            // `DateTime.MinValue` is the server's cleared activity, set by the logout request.
            Assert.Equal(DateTime.MinValue, token.LastActivity);
        }

        [Fact]
        public void J8_ASuperAdminLogsOutWithoutClearingActivity()
        {
            DataManager dataManager = SignIn("admin@example.com");
            TokenRecord token = TokenOf(dataManager.AccessToken);

            new GameObject("LogoutButton").AddComponent<LogoutHelper>().Logout();
            RunUntilIdle();

            Assert.Equal("LoginScene", SceneManager.GetActiveScene().name);
            // The same logout by the super admin must leave `LastActivity` set.
            Assert.NotEqual(DateTime.MinValue, token.LastActivity);
        }

        [Fact]
        public void J9_QuitEndsTheFrameLoopAndClearsTheServerActivity()
        {
            DataManager dataManager = SignIn("trainer@example.com");
            TokenRecord token = TokenOf(dataManager.AccessToken);

            new GameObject("QuitButton").AddComponent<QuitApp>().Quit();
            // A single `Step` processes the quit. No further frames run the app, so the server's
            // handling of the clearing request is awaited with `SpinWait` for up to 5000 ms on its
            // own thread.
            FrameLoop.Step();

            Assert.True(FrameLoop.QuitRequested);
            Assert.True(SpinWait.SpinUntil(() => token.LastActivity == DateTime.MinValue, 5000));
            // The player has stopped; its last request is let finish so the next test starts clean.
            for (int i = 0; i < 2000 && APIUtils.RunningAPICalls > 0; i++)
            {
                FrameLoop.Step();
                Thread.Sleep(1);
            }
        }

        [Fact]
        public void J10_AfterThirtyIdleMinutesTheUserIsWarnedThenSignedOut()
        {
            DataManager dataManager = SignIn("trainer@example.com");
            NotificationsManager.Notifications.Clear();
            float start = Time.realtimeSinceStartup;
            // Each frame now advances time by 10 seconds, so 30 minutes pass in about 180 frames.
            FrameLoop.DeltaTime = 10f;

            Assert.True(FrameLoop.RunUntil(() => NotificationsManager.Notifications.Any(), 10));
            Assert.Equal("You are about to be signed out due to inactivity.", NotificationsManager.Notifications.Last().Message);
            // The warning must come between 1730 and 1760 seconds, about 29 minutes (1740 s), with
            // a frame's slack on either side. The token is still held at that point.
            Assert.InRange(Time.realtimeSinceStartup - start, 1730f, 1760f);
            Assert.NotNull(dataManager.AccessToken);

            Assert.True(FrameLoop.RunUntil(() => dataManager.AccessToken == null, 10));
            // The sign-out follows at about 1800 seconds, 30 minutes. `HasBeenLoggedOut` is set,
            // and the scene change to login finishes in the last pump.
            Assert.InRange(Time.realtimeSinceStartup - start, 1790f, 1810f);
            Assert.True(InactivityCheck.HasBeenLoggedOut);
            RunUntilIdle();
            Assert.Equal("LoginScene", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void J10_WithConcurrentLoginsLimitedActivityIsPingedEveryFiveMinutesAndAFailedPingIsRetried()
        {
            lock (Server.Store.Lock)
            {
                // A concurrent-login limit on the organisation is what makes the app report
                // activity to the server.
                Server.Store.Orgs[0].MaxConcurrentLogins = 2;
            }
            DataManager dataManager = SignIn("trainer@example.com");
            TokenRecord token = TokenOf(dataManager.AccessToken);
            FrameLoop.DeltaTime = 10f;

            // Clears the server's activity, then runs 32 active frames (320 s, past five minutes)
            // against the unreachable URL. The ping fails, so `LastActivity` must still be cleared
            // afterwards.
            token.LastActivity = DateTime.MinValue;
            dataManager.ConfigData.WebserviceURL = Unreachable;
            RunActive(32);
            dataManager.ConfigData.WebserviceURL = Server.Url.TrimEnd('/');
            Assert.Equal(DateTime.MinValue, token.LastActivity);

            // Another 320 active seconds: the ping is sent again and now lands, so the activity is
            // less than a minute old.
            RunActive(32);
            Assert.True(token.LastActivity > DateTime.UtcNow.AddMinutes(-1));

            // One last key press, then idle frames. The token must be dropped 290–310 s later:
            // five minutes here against the thirty of the previous test.
            Input.PressKey(KeyCode.Space);
            FrameLoop.Step();
            float idleFrom = Time.realtimeSinceStartup;
            Assert.True(FrameLoop.RunUntil(() => dataManager.AccessToken == null, 10));
            Assert.InRange(Time.realtimeSinceStartup - idleFrom, 290f, 310f);
            RunUntilIdle();
        }

        [Fact]
        public void J10_ASuperAdminIsToldOfRefusedLoginsAndTheTokenIsRefreshedEveryNinetyMinutes()
        {
            lock (Server.Store.Lock)
            {
                // One allowed login, already taken by a token issued for the end user directly in
                // the store.
                Server.Store.Orgs[0].MaxConcurrentLogins = 1;
                Auth.Issue(Server.Store, Server.Store.FindUserByEmail("user@example.com"), null, "");
            }
            DataManager dataManager = SignIn("admin@example.com");
            string firstToken = dataManager.AccessToken;
            NotificationsManager.Notifications.Clear();
            FrameLoop.DeltaTime = 10f;

            // 31 active frames (310 s) bring the super admin's notice about refused logins.
            RunActive(31);
            Assert.Equal("One or more users could not log in due to reaching the maximum concurrent logins.", NotificationsManager.Notifications.Last().Message);

            // 515 more frames make 546 × 10 s = 5460 s in all, just past 90 minutes (5400 s). By
            // then the token must be replaced, the old record's `RefreshToken` cleared, and the
            // new token still belong to `user-admin`.
            RunActive(515);
            Assert.NotEqual(firstToken, dataManager.AccessToken);
            Assert.Null(TokenOf(firstToken).RefreshToken);
            Assert.Equal("user-admin", TokenOf(dataManager.AccessToken).UserId);
        }

        [Fact]
        public void J11_TheOfflineBannerShowsWhileThePingServiceIsUnreachable()
        {
            // `SignIn` copies the local config to `config-prod.json` first, so the Prod type still
            // reaches the same server.
            SignIn("trainer@example.com", DataManager.ConfigType.Prod);
            // `OutsideHostsURL` redirects the ping check's requests; pointing it at the
            // unreachable URL makes the check fail until it is set back.
            UnityEngine.Networking.UnityWebRequest.OutsideHostsURL = Unreachable;
            InternetConnectionCheck check = SceneBuilder.Screen<InternetConnectionCheck>();
            // `_popup` is the check's banner object; its `activeSelf` is the offline state.
            GameObject banner = SceneBuilder.Get<GameObject>(check, "_popup");

            Assert.True(FrameLoop.RunUntil(() => banner.activeSelf, 10));

            UnityEngine.Networking.UnityWebRequest.OutsideHostsURL = Server.Url;
            Assert.True(FrameLoop.RunUntil(() => !banner.activeSelf, 10));
        }

        [Fact]
        public void J12_TermsAreShownAtStartAndTheirAcceptanceIsStored()
        {
            // Unset terms on the server make the startup popups show the terms after login.
            SetStoreUser("trainer@example.com", u => u.AcceptedTerms = false);
            DataManager dataManager = SignIn("trainer@example.com", DataManager.ConfigType.Prod);
            Canvas popups = BuildStartupPopups();
            RunUntilIdle();

            PopupTermsAndConditions terms = popups.GetComponentInChildren<PopupTermsAndConditions>();
            Assert.Equal(Server.Store.TermsText, SceneBuilder.Get<TextMeshProUGUI>(terms, "_termsAndConditions").text);
            // `BuildStartupPopups` created the submit button disabled, so finding it interactable
            // shows the popup enabled it once the terms text had loaded.
            Assert.True(terms.SubmitButton.interactable);
            // The popup canvas is raised to 2500 while a popup is open and drops back to its base
            // 10 once none is.
            Assert.Equal(2500, popups.sortingOrder);

            terms.SubmitButton.onClick.Invoke();
            RunUntilIdle();

            // Accepting is stored both on the server and in the app's user info. The
            // reset-password popup must not appear, since this user is not forced to change
            // password.
            Assert.True(StoreUser("trainer@example.com").AcceptedTerms);
            Assert.True(dataManager.AllUserInfo.Data.bAcceptedTerms);
            Assert.False(terms.gameObject.activeSelf);
            Assert.Null(popups.GetComponentInChildren<PopupForceResetPassword>());
            Assert.Equal(10, popups.sortingOrder);
        }

        [Fact]
        public void J12_DecliningTheTermsLogsAUserOutAndReturnsAnAdminToTheOrganization()
        {
            SetStoreUser("trainer@example.com", u => u.AcceptedTerms = false);
            DataManager dataManager = SignIn("trainer@example.com", DataManager.ConfigType.Prod);
            // Declining the terms as the user logs out to `LoginScene` and leaves the server flag
            // false.
            BuildStartupPopups().GetComponentInChildren<PopupTermsAndConditions>().CancelButton.onClick.Invoke();
            RunUntilIdle();
            Assert.Equal("LoginScene", SceneManager.GetActiveScene().name);
            Assert.Null(dataManager.AccessToken);
            Assert.False(StoreUser("trainer@example.com").AcceptedTerms);

            // The app is already booted and back on the login screen, so only the login is typed.
            // The admin opens the trainer's dashboard, who has still not accepted the terms.
            dataManager = TypeLogin("admin@example.com");
            dataManager.LoadOtherUserEnduserDashboard("user-trainer", OrgDashboardPage.Organization);
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene", 10));
            // Declining while viewing another user's dashboard returns the admin to the
            // organisation dashboard with their own info, and `AdminUserAuthData` is cleared.
            BuildStartupPopups().GetComponentInChildren<PopupTermsAndConditions>().CancelButton.onClick.Invoke();
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "OrganizationDashBoardScene", 10));
            RunUntilIdle();
            Assert.Equal("admin@example.com", dataManager.AllUserInfo.Data.sEmail);
            Assert.Null(dataManager.AdminUserAuthData);
        }

        [Fact]
        public void J13_AForcedPasswordChangeIsAskedAfterTheTermsAndStored()
        {
            SetStoreUser("trainer@example.com", u =>
            {
                u.AcceptedTerms = false;
                u.ForceChangePassword = true;
            });
            // Under the Offline config, the terms popup is not created although terms are unset,
            // while the forced reset popup is.
            DataManager dataManager = SignIn("trainer@example.com", DataManager.ConfigType.Offline);
            Canvas popups = BuildStartupPopups();

            Assert.Null(popups.GetComponentInChildren<PopupTermsAndConditions>());
            PopupForceResetPassword reset = popups.GetComponentInChildren<PopupForceResetPassword>();
            // Matching passwords with upper and lower case, a digit and a symbol, which pass the
            // popup's checks.
            TypePasswords(reset, "Better#Pass1", "Better#Pass1");
            reset.SubmitButton.onClick.Invoke();
            RunUntilIdle();

            // A successful change toasts, stores the new hash, clears the force flag on the server
            // and in the app, hides the popup, and lowers the canvas back to 10.
            Assert.Equal("Password changed successfully", NotificationsManager.Notifications.Last().Message);
            User stored = StoreUser("trainer@example.com");
            Assert.Equal(LoginManager.GetSha1("Better#Pass1"), stored.Password);
            Assert.False(stored.ForceChangePassword);
            Assert.False(dataManager.AllUserInfo.Data.ForceChangePassword);
            Assert.False(reset.gameObject.activeSelf);
            Assert.Equal(10, popups.sortingOrder);
        }

        [Fact]
        public void J13_AnInvalidPasswordOrAFailedChangeKeepsThePopupOpen()
        {
            SetStoreUser("trainer@example.com", u => u.ForceChangePassword = true);
            DataManager dataManager = SignIn("trainer@example.com", DataManager.ConfigType.Prod);
            PopupForceResetPassword reset = BuildStartupPopups().GetComponentInChildren<PopupForceResetPassword>();

            // The three checks run without pumping frames, each ending in its own toast: empty
            // input, mismatch, then a password the rules reject. The empty field's outline turns
            // red, and the button stays usable after each.
            TypePasswords(reset, "", "");
            reset.SubmitButton.onClick.Invoke();
            Assert.Equal("Please enter a new password", NotificationsManager.Notifications.Last().Message);
            Assert.Equal(Color.red, OutlineOf(SceneBuilder.Get<InputField>(reset, "_newPasswordInput")).color);
            TypePasswords(reset, "Better#Pass1", "Better#Pass2");
            reset.SubmitButton.onClick.Invoke();
            Assert.Equal("Passwords do not match", NotificationsManager.Notifications.Last().Message);
            TypePasswords(reset, "weakpass", "weakpass");
            reset.SubmitButton.onClick.Invoke();
            Assert.StartsWith("Please enter a valid password", NotificationsManager.Notifications.Last().Message);
            Assert.True(reset.SubmitButton.interactable);

            // A valid password against the unreachable service gives "Something went wrong". The
            // popup stays open and usable, the force flag stays set, and the stored hash is
            // unchanged.
            dataManager.ConfigData.WebserviceURL = Unreachable;
            TypePasswords(reset, "Better#Pass1", "Better#Pass1");
            reset.SubmitButton.onClick.Invoke();
            RunUntilIdle();

            Assert.Equal("Something went wrong", NotificationsManager.Notifications.Last().Message);
            Assert.True(reset.gameObject.activeInHierarchy);
            Assert.True(reset.SubmitButton.interactable);
            Assert.True(dataManager.AllUserInfo.Data.ForceChangePassword);
            Assert.Equal(LoginManager.GetSha1(Password), StoreUser("trainer@example.com").Password);
        }

        [Fact]
        public void J14_AFirstLoginAsksTheDashboardModeAndLiteHidesTheUnsupportedPages()
        {
            SignIn("user@example.com");
            DashboardScene scene = BuildEnduserDashboard();
            // Two frames let the mode component start. With no stored mode, the first-login popup
            // is active.
            FrameLoop.Run(2);

            PopupDashboardMode popup = SceneBuilder.Get<PopupDashboardMode>(scene.Mode, "_dashboardModePopup");
            Assert.True(popup.gameObject.activeInHierarchy);
            // Choosing Lite stores "lite" on the server, swaps the menus, moves to the Lite home
            // tab 8, and reparents the shared graph under its Lite parent.
            SceneBuilder.Get<Toggle>(popup, "_liteToggle").isOn = true;
            popup.SubmitButton.onClick.Invoke();
            RunUntilIdle();

            Assert.Equal("lite", StoreUser("user@example.com").DashboardModeEnduser);
            Assert.False(scene.StandardMenu.activeSelf);
            Assert.True(scene.LiteMenu.activeSelf);
            Assert.Equal(8, scene.Tabs.CurrentTab);
            Assert.Equal(scene.Graph.parent, scene.LiteGraphParent);

            // The Standard toggle on the dashboard itself, not the popup, stores "standard" at
            // once and returns to the Standard home tab 1.
            SceneBuilder.Get<Toggle>(scene.Mode, "_standardToggle").isOn = true;
            RunUntilIdle();
            Assert.Equal("standard", StoreUser("user@example.com").DashboardModeEnduser);
            Assert.True(scene.StandardMenu.activeSelf);
            Assert.Equal(1, scene.Tabs.CurrentTab);
        }

        [Fact]
        public void J14_AStoredModeIsAppliedWithoutAskingAndLiteLeavesAnUnsupportedPage()
        {
            SetStoreUser("user@example.com", u => u.DashboardModeEnduser = "lite");
            DataManager dataManager = SignIn("user@example.com");
            // Starting on tab 5, which is in the Lite-unsupported list, checks that applying the
            // stored Lite mode moves the user to the Lite home tab 8 without the popup.
            DashboardScene scene = BuildEnduserDashboard(startTab: 5);
            FrameLoop.Run(2);

            Assert.False(SceneBuilder.Get<PopupDashboardMode>(scene.Mode, "_dashboardModePopup").gameObject.activeInHierarchy);
            Assert.True(scene.LiteMenu.activeSelf);
            Assert.Equal(8, scene.Tabs.CurrentTab);
            Assert.Equal(DashboardMode.Mode.Lite, dataManager.GetDashboardMode(DashboardPage.Enduser));
        }

        [Fact]
        public void J15_AnAdminSwitchesToTheirOwnEnduserDashboardAndBack()
        {
            DataManager dataManager = SignIn("admin@example.com");
            SwitchDashboard switcher = SceneBuilder.Screen<SwitchDashboard>();

            switcher.SwitchToEndUserDashboard();
            // The loading icon turns on synchronously, before any frame runs.
            Assert.True(switcher.SwitchLoadingIcon.activeSelf);
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene", 10));
            Assert.Equal("admin@example.com", dataManager.AllUserInfo.Data.sEmail);
            Assert.NotNull(dataManager.SessionsData);
            Assert.NotNull(dataManager.NextSessionInfo);

            // The scene has changed, so a new switcher is built in it for the way back. Returning
            // must keep the admin's own info with no impersonated user.
            switcher = SceneBuilder.Screen<SwitchDashboard>();
            switcher.SwitchToOrgDashboard();
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "OrganizationDashBoardScene", 10));
            Assert.Equal("admin@example.com", dataManager.AllUserInfo.Data.sEmail);
            Assert.Null(dataManager.ImpersonatingUser);
        }

        [Fact]
        public void J16_AnAdminOpensATrainersDashboardFromItsRowAndSwitchesBack()
        {
            DataManager dataManager = SignIn("admin@example.com");
            // The row needs a `Toggle` on its object, added before the row starts.
            TablePopulateItemAdmins row = SceneBuilder.Screen<TablePopulateItemAdmins>(r => r.gameObject.AddComponent<Toggle>());
            User trainer = StoreUser("trainer@example.com");
            // The row is filled from the trainer as stored on the server, in the shape the admins
            // table gives it.
            row.PopulateUI(new TableItemAdmin(trainer.Instance, new OrgAdmin
            {
                Instance = trainer.Instance, FirstName = trainer.FirstName, LastName = trainer.LastName, CurStatus = "0", Email = trainer.Email,
            }), 1);

            row.LoadDashboardButton.onClick.Invoke();
            // After the button, the loader shows at once. The app then holds the trainer's info
            // while keeping the admin's in `AdminUserInfo`, and the server's new token records the
            // admin in `AdminUserId`. `PreviousOrgDashOrgSectionPage` notes that the admin came
            // from the trainer section.
            Assert.True(row.Loader.activeSelf);
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene", 10));
            Assert.Equal("trainer@example.com", dataManager.AllUserInfo.Data.sEmail);
            Assert.Equal("admin@example.com", dataManager.AdminUserInfo.Data.sEmail);
            Assert.Equal(trainer.Instance, dataManager.ImpersonatingUser);
            Assert.Equal("user-admin", TokenOf(dataManager.AccessToken).AdminUserId);
            Assert.Equal(OrgDashboardOrgSectionPage.Trainer, dataManager.PreviousOrgDashOrgSectionPage);

            // Passing `true` returns from the viewed user. Afterwards the admin info and token
            // must be restored, with the impersonation state cleared.
            SceneBuilder.Screen<SwitchDashboard>().SwitchToOrgDashboard(true);
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "OrganizationDashBoardScene", 10));
            RunUntilIdle();
            Assert.Equal("admin@example.com", dataManager.AllUserInfo.Data.sEmail);
            Assert.Null(dataManager.AdminUserAuthData);
            Assert.Null(dataManager.ImpersonatingUser);
            Assert.Equal("user-admin", TokenOf(dataManager.AccessToken).UserId);
        }

        [Fact]
        public void J17_TypingANameListsMatchingUsersAndAClickOpensTheirDashboard()
        {
            DataManager dataManager = SignIn("admin@example.com");
            LoadOrgUserDashboardInput search = BuildUserSearch();

            // Two typed letters are enough to query. Among the seeded users only "Eve User"
            // matches, so the dropdown shows exactly one row.
            search.input.text = "Ev";
            Assert.True(FrameLoop.RunUntil(() => search.AutocompleteDropdown.gameObject.activeSelf, 10));
            Button[] rows = RowsOf(search.AutocompleteDropdown);
            Assert.Equal(new[] { "Eve User" }, rows.Select(b => b.GetComponentInChildren<TextMeshProUGUI>().text));

            // Clicking a suggestion shows the loader, then opens that user's end-user dashboard as
            // the admin, with `ImpersonatingUser` set to the user's id.
            rows[0].onClick.Invoke();
            Assert.True(search.Loader.activeSelf);
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "EndUserDashBoardScene", 10));
            Assert.Equal("user@example.com", dataManager.AllUserInfo.Data.sEmail);
            Assert.Equal("user-end", dataManager.ImpersonatingUser);
        }

        [Fact]
        public void J17_ShortTextSendsNothingInvitationsAreLeftOutAndTheTextIsSentAsTyped()
        {
            lock (Server.Store.Lock)
            {
                // Adds an invitation named Eva, which must not be listed, and a user whose e-mail
                // contains a plus sign.
                Server.Store.Users.Add(new User { Instance = "invite-eva", OrgId = "org-1", Email = "eva@example.com", FirstName = "Eva", LastName = "Invited", Role = "END_USER", IsInvite = true });
                Server.Store.Users.Add(new User { Instance = "user-evan", OrgId = "org-1", Email = "evan+work@example.com", FirstName = "Evan", LastName = "Plus", Role = "END_USER", AdminId = "user-admin" });
            }
            SignIn("admin@example.com");
            LoadOrgUserDashboardInput search = BuildUserSearch();

            // A single letter: the predicate never holds, so frames simply run for 0.6 seconds.
            // The dropdown must stay hidden and no API call may start.
            search.input.text = "e";
            FrameLoop.RunUntil(() => false, 0.6f);
            Assert.False(search.AutocompleteDropdown.gameObject.activeSelf);
            Assert.Equal(0, APIUtils.RunningAPICalls);

            // "ev" lists Evan and Eve in that order, and leaves out the invitation.
            search.input.text = "ev";
            Assert.True(FrameLoop.RunUntil(() => search.AutocompleteDropdown.gameObject.activeSelf, 10));
            Assert.Equal(new[] { "Evan Plus", "Eve User" }, RowsOf(search.AutocompleteDropdown).Select(b => b.GetComponentInChildren<TextMeshProUGUI>().text));

            // Had the plus reached the server as a space, as form-style query decoding would make
            // it, nothing would match. The one row must be Evan Plus.
            search.input.text = "evan+w";
            Assert.True(FrameLoop.RunUntil(() => RowsOf(search.AutocompleteDropdown).Length == 1, 10));
            Assert.Equal("Evan Plus", RowsOf(search.AutocompleteDropdown)[0].GetComponentInChildren<TextMeshProUGUI>().text);
        }

        // ---- helpers ----

        /// <summary>
        /// A request left running would keep every later login waiting (RunningAPICalls is
        /// static): the test that leaves one fails here, and the next starts clean.
        /// </summary>
        public override void Dispose()
        {
            // Takes the names of still-running calls before clearing, so the failure message can
            // list them. The clear and the base cleanup come before the assertion, so a failing
            // test still leaves the static state empty.
            string[] running = APIUtils.RunningAPICallsDict.Values.ToArray();
            APIUtils.RunningAPICallsDict.Clear();
            base.Dispose();
            Assert.True(running.Length == 0, "requests left running: " + string.Join(", ", running));
        }

        private User StoreUser(string email)
        {
            lock (Server.Store.Lock)
            {
                // Returns the store's own `User` object, not a copy, so later reads see the
                // server's current values.
                return Server.Store.FindUserByEmail(email);
            }
        }

        private void SetStoreUser(string email, Action<User> change)
        {
            lock (Server.Store.Lock)
            {
                // Runs the change under the store lock, because the server reads users from other
                // threads.
                change(Server.Store.FindUserByEmail(email));
            }
        }

        private TokenRecord TokenOf(string accessToken)
        {
            lock (Server.Store.Lock)
            {
                // `TryGetValue` leaves the token null for an unknown value. Records stay in the
                // store after a logout or refresh, which lets tests inspect the old one.
                Server.Store.Tokens.TryGetValue(accessToken, out TokenRecord token);
                return token;
            }
        }

        /// <summary>
        /// Starts the app as Login does, with the build's config of the given type (its file a copy
        /// of config-local.json, so it points at the stand-in server), and logs in on the login
        /// screen. Unlike Login, a later return to the login screen waits for the user there.
        /// </summary>
        private DataManager SignIn(string email, DataManager.ConfigType config = DataManager.ConfigType.Local)
        {
            string assets = Application.streamingAssetsPath;
            if (config != DataManager.ConfigType.Local)
            {
                // Overwrites `config-<type>.json`, named from the lower-cased enum (Prod gives
                // `config-prod.json`), with the local file, so any type reaches the same server.
                File.Copy(Path.Combine(assets, "config-local.json"), Path.Combine(assets, "config-" + config.ToString().ToLowerInvariant() + ".json"), true);
            }
            // Sets the base class's `DataManager`, and sets the config type after booting but
            // before login.
            DataManager = SyleRioX.Boot.Start(null);
            DataManager.UseConfigType = config;
            return TypeLogin(email);
        }

        /// <summary>
        /// Types the e-mail and password on the login screen and presses its button; returns once
        /// the dashboard is active with the user's data.
        /// </summary>
        private DataManager TypeLogin(string email)
        {
            // Waits for both the scene and its `LoginManager`. The two frames that follow let the
            // manager set up its inputs before text is typed.
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "LoginScene" && Object.FindObjectOfType<LoginManager>() != null, 10));
            LoginManager login = Object.FindObjectOfType<LoginManager>();
            FrameLoop.Run(2);
            // The first two `TMP_InputField`s in hierarchy order are taken as e-mail and password.
            TMP_InputField[] inputs = login.GetComponentsInChildren<TMP_InputField>();
            inputs[0].text = email;
            inputs[1].text = Password;
            SceneBuilder.Get<Button>(login, "_loginButton").onClick.Invoke();
            // Any scene whose name contains "DashBoard" counts, and all login requests must have
            // finished, within 30.
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name.Contains("DashBoard") && APIUtils.RunningAPICalls == 0, 30),
                "login did not reach a dashboard: " + SceneManager.GetActiveScene().name);
            return DataManager;
        }

        /// <summary>
        /// Frames with the user at the keyboard: a key every few frames.
        /// </summary>
        private static void RunActive(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // A key on every fifth frame (0, 5, 10, …): with 10-second frames that is one
                // press every 50 seconds. The 1 ms sleep gives server threads time to answer, and
                // the final pump drains requests.
                if (i % 5 == 0)
                {
                    Input.PressKey(KeyCode.Space);
                }
                FrameLoop.Step();
                Thread.Sleep(1);
            }
            RunUntilIdle();
        }

        /// <summary>
        /// A web service whose rate limiter refuses every request: 500 with an ExceptionMessage
        /// naming 429.
        /// </summary>
        private static HttpListener StartBusyService(out string url)
        {
            // Binding to port 0 lets the system pick a free port. The probe is stopped so the HTTP
            // listener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            url = "http://127.0.0.1:" + port;
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            // The background loop answers each request with the same 500 JSON body. `GetContext`
            // throws once the listener is stopped or disposed, which ends the task.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    byte[] body = Encoding.UTF8.GetBytes("{\"Message\":\"An error has occurred.\",\"ExceptionMessage\":\"Response status code does not indicate success: 429 (Too Many Requests).\"}");
                    context.Response.StatusCode = 500;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        /// <summary>
        /// The dashboard's popup layer with CheckStartupPopups: a canvas holding a permanent
        /// background, and the two popup prefabs (kept under an inactive holder, as assets are).
        /// </summary>
        private Canvas BuildStartupPopups()
        {
            // The holder is inactive, so the popup objects built under it stay inactive, as prefab
            // assets are, until the startup check uses them.
            GameObject prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            PopupTermsAndConditions terms = SceneBuilder.Screen<PopupTermsAndConditions>(p =>
            {
                p.PopupParent = null;
                // The button starts disabled so the terms test can see the popup enable it.
                p.SubmitButton.interactable = false;
            }, prefabs.transform);
            PopupForceResetPassword reset = SceneBuilder.Screen<PopupForceResetPassword>(p =>
            {
                p.PopupParent = null;
                // Gives each password field a `CustomOutline` whose `_outline` image is the
                // `Graphic` that `OutlineOf` reads to see the red highlight.
                foreach (string field in new[] { "_newPasswordInput", "_newPasswordConfirmInput" })
                {
                    InputField input = SceneBuilder.Get<InputField>(p, field);
                    GameObject outline = new GameObject("Outline", typeof(RectTransform));
                    outline.transform.SetParent(input.transform, false);
                    SceneBuilder.Set(input.gameObject.AddComponent<CustomOutline>(), "_outline", outline.AddComponent<Image>());
                }
            }, prefabs.transform);

            GameObject container = new GameObject("Popups", typeof(RectTransform));
            Canvas canvas = container.AddComponent<Canvas>();
            // 10 is the canvas's base order, which the tests expect it to return to once no popup
            // is open.
            canvas.sortingOrder = 10;
            new GameObject("Background", typeof(RectTransform)).transform.SetParent(container.transform, false);
            // Both checks are switched on and the check is wired to the container and to the two
            // inactive popup objects. The two frames let it run.
            SceneBuilder.Screen<CheckStartupPopups>(c =>
            {
                SceneBuilder.Set(c, "_checkTermsAndConditions", true);
                SceneBuilder.Set(c, "_checkForceReset", true);
                SceneBuilder.Set(c, "_popupContainer", container.transform);
                SceneBuilder.Set(c, "_termsAndConditionsPopup", terms.gameObject);
                SceneBuilder.Set(c, "_resetPasswordPopup", reset.gameObject);
            });
            FrameLoop.Run(2);
            return canvas;
        }

        private static void TypePasswords(PopupForceResetPassword popup, string password, string confirm)
        {
            // Sets both fields directly; nothing is submitted until the test clicks.
            SceneBuilder.Get<InputField>(popup, "_newPasswordInput").text = password;
            SceneBuilder.Get<InputField>(popup, "_newPasswordConfirmInput").text = confirm;
        }

        private static Graphic OutlineOf(InputField input)
        {
            // Reads the outline image that `BuildStartupPopups` attached to the field.
            return SceneBuilder.Get<Graphic>(input.GetComponent<CustomOutline>(), "_outline");
        }

        /// <summary>
        /// The pieces of the built dashboard that the mode tests assert on.
        /// </summary>
        private class DashboardScene
        {
            public DashboardModeEnduser Mode;
            public TabSelector Tabs;
            public GameObject StandardMenu;
            public GameObject LiteMenu;
            public Transform Graph;
            public Transform LiteGraphParent;
        }

        /// <summary>
        /// The end-user dashboard's mode switch: a tab selector over its pages (1 home and 3 help
        /// in Standard, 8 home and 9 help in Lite, 5 individual stats, not in Lite), a menu for
        /// each mode, the shared graph and the first-login popup.
        /// </summary>
        private static DashboardScene BuildEnduserDashboard(int startTab = 1)
        {
            DashboardScene scene = new DashboardScene();
            GameObject root = new GameObject("Dashboard", typeof(RectTransform));
            // Ten pages, indexed 0–9 to match the tab numbers; only pages 1, 3, 5 and 8 are given
            // roles below.
            GameObject[] pages = Enumerable.Range(0, 10).Select(i =>
            {
                GameObject page = new GameObject("Page" + i, typeof(RectTransform));
                page.transform.SetParent(root.transform, false);
                return page;
            }).ToArray();
            scene.Tabs = SceneBuilder.Screen<TabSelector>(t =>
            {
                t.TabGameObjects = pages;
                t.CurrentTab = startTab;
            }, root.transform);
            scene.StandardMenu = new GameObject("StandardMenu", typeof(RectTransform));
            scene.LiteMenu = new GameObject("LiteMenu", typeof(RectTransform));
            GameObject popups = new GameObject("Popups", typeof(RectTransform));
            new GameObject("Background", typeof(RectTransform)).transform.SetParent(popups.transform, false);
            scene.Mode = SceneBuilder.Screen<DashboardModeEnduser>(m =>
            {
                SceneBuilder.Set(m, "_tabSelector", scene.Tabs);
                SceneBuilder.Set(m, "_standardObjects", new[] { scene.StandardMenu });
                SceneBuilder.Set(m, "_liteObjects", new[] { scene.LiteMenu });
                SceneBuilder.Set(m, "_liteUnsupportedPages", new[] { pages[5] });
                SceneBuilder.Set(m, "_standardHome", pages[1]);
                SceneBuilder.Set(m, "_liteHome", pages[8]);
                SceneBuilder.Set(m, "_helpPage", pages[3]);
                // The mode popup is moved under a popup root with a background and deactivated, so
                // the component alone decides whether to show it.
                PopupDashboardMode popup = SceneBuilder.Get<PopupDashboardMode>(m, "_dashboardModePopup");
                popup.PopupParent = null;
                popup.transform.SetParent(popups.transform, false);
                popup.gameObject.SetActive(false);
                // Keeps the graph and its Lite parent so the test can check the reparenting.
                scene.Graph = SceneBuilder.Get<Transform>(m, "_graph");
                scene.LiteGraphParent = SceneBuilder.Get<Transform>(m, "_graphParentLite");
            }, root.transform);
            return scene;
        }

        /// <summary>
        /// The organization dashboard's user search: the input, the suggestion panel (its row
        /// template, a labelled button, the first child of its content), the zoom icon and the
        /// loader. The users table it sits above plays no part in the search.
        /// </summary>
        private static LoadOrgUserDashboardInput BuildUserSearch()
        {
            LoadOrgUserDashboardInput search = SceneBuilder.Screen<LoadOrgUserDashboardInput>(s =>
            {
                // The content object holds the row template as its first child; the rows the
                // dropdown adds follow it, which `RowsOf` relies on.
                GameObject content = new GameObject("Content", typeof(RectTransform));
                content.transform.SetParent(s.AutocompleteDropdown.transform, false);
                GameObject template = new GameObject("Item", typeof(RectTransform));
                template.transform.SetParent(content.transform, false);
                template.AddComponent<TextMeshProUGUI>();
                template.AddComponent<Button>();
                s.AutocompleteDropdown.ItemTemplate = template;
                // The users table is deactivated, destroyed and set to null, so the search runs
                // with no table. The dropdown starts hidden until suggestions arrive.
                s.TableUsers.gameObject.SetActive(false);
                Object.Destroy(s.TableUsers.gameObject);
                s.TableUsers = null;
                s.AutocompleteDropdown.gameObject.SetActive(false);
            });
            FrameLoop.Run(2);
            return search;
        }

        private static Button[] RowsOf(AutocompleteDropdown dropdown)
        {
            Transform content = dropdown.ItemTemplate.transform.parent;
            // Skips the template at index 0 and counts only active children, so rows hidden from
            // an earlier search are not included.
            return Enumerable.Range(1, content.childCount - 1).Select(i => content.GetChild(i))
                .Where(t => t.gameObject.activeSelf).Select(t => t.GetComponent<Button>()).ToArray();
        }
    }
}
