/*
 * Checks the login flow end to end. The Login helper signs a user in and returns the DataManager,
 * and the tests assert its token, hashed password, login count, user info and organisation along
 * with the active scene. The refusal test boots the app itself and types into the login screen's
 * two inputs. Both J8 tests use LogOutAndInAgainDuringASlowAnswer, which delays one endpoint,
 * starts a call to it, logs out while that call is pending and waits for the second login to reach
 * the organisation dashboard.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace SyleRio.Tests
{
    public class LoginTests : AppTest
    {
        [Fact]
        public void AdminLogsInAndReachesTheOrganizationDashboardWithItsData()
        {
            DataManager dataManager = Login("admin@example.com");

            Assert.Equal("OrganizationDashBoardScene", SceneManager.GetActiveScene().name);
            Assert.NotNull(dataManager.AccessToken);
            // The stored password is the SHA-1 of the test password, as LoginManager.GetSha1
            // computes it, not the plain text.
            Assert.Equal(LoginManager.GetSha1(Password), dataManager.SHA1Password);
            // One completed login so far; the J8 helper waits for this counter to reach 2 to know
            // the second login has finished.
            Assert.Equal(1, dataManager.LoginCount);
            Assert.Equal("admin@example.com", dataManager.AllUserInfo.Data.sEmail);
            Assert.NotNull(dataManager.OrganizationInfo);
        }

        [Fact]
        public void EndUserLogsInAndReachesTheEndUserDashboard()
        {
            Login("user@example.com");

            Assert.Equal("EndUserDashBoardScene", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void AWrongPasswordOrAnEmptyFieldIsRefusedOnTheLoginScreen()
        {
            // The app is booted without the Login helper, so the login screen stays up for the
            // test to type into.
            SyleRioX.Boot.Start(null);
            Assert.True(FrameLoop.RunUntil(() => Object.FindObjectOfType<LoginManager>() != null, 10));
            LoginManager login = Object.FindObjectOfType<LoginManager>();
            FrameLoop.Run(2);
            // inputs[0] is used as the e-mail field and inputs[1] as the password field.
            TMP_InputField[] inputs = login.GetComponentsInChildren<TMP_InputField>();
            TMP_Text error = login.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "Error");

            inputs[0].text = "admin@example.com";
            // With the password still empty, the refusal happens before any request, so the
            // message can be checked at once.
            login.Login();
            Assert.Equal("Please enter your e-mail and password.", error.text);

            inputs[1].text = "not-the-password";
            login.Login();
            // A wrong password needs the server's answer, so the test waits for the error text to
            // change before checking it.
            Assert.True(FrameLoop.RunUntil(() => error.text != "", 10));
            Assert.Equal("The e-mail or password is incorrect.", error.text);
            Assert.Equal("LoginScene", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void J8_LoggedOutDuringASlowAnswerTheNextLoginStillReachesTheDashboard()
        {
            DataManager dataManager = Login("admin@example.com");
            LogOutAndInAgainDuringASlowAnswer(dataManager, "Account/GetUserPrograms", () => SceneBuilder.Screen<OrgMyTraining>().UpdateProgramQueue());

            // The engine log shows that the answer which arrived after the logout was dropped.
            Assert.Contains("[Account/GetUserPrograms]: User logged out", EngineLog);
            Assert.Equal("admin@example.com", dataManager.AllUserInfo.Data.sEmail);
            Assert.NotNull(dataManager.OrganizationInfo);
            // No call may be left counted as running once the second login is done.
            Assert.Equal(0, APIUtils.RunningAPICalls);
        }

        [Fact]
        public void J8_LoggedOutWhileTheOrganisationLoadsTheNextLoginStillReachesTheDashboard()
        {
            DataManager dataManager = Login("admin@example.com");
            LogOutAndInAgainDuringASlowAnswer(dataManager, "admin/GetOrgDetails", () => dataManager.LoadOrganizationInfo(true));
        }

        /// <summary>
        /// Makes the endpoint's next answer slow, starts the call, logs out while it is pending and
        /// waits until the admin is back on the dashboard.
        /// </summary>
        private void LogOutAndInAgainDuringASlowAnswer(DataManager dataManager, string endPoint, System.Action startCall)
        {
            // The slow-answer table is keyed with a leading slash, while RunningAPICallsDict holds
            // the endpoint without one, as the next wait shows.
            Server.SlowNextAnswer["/" + endPoint] = System.TimeSpan.FromSeconds(2.5);
            startCall();
            // The logout must wait until the call is actually in flight; otherwise it would not
            // land during the slow answer.
            Assert.True(FrameLoop.RunUntil(() => APIUtils.RunningAPICallsDict.ContainsValue(endPoint), 10));

            // The login screen the logout opens types the same e-mail and password again at once.
            new GameObject("LogoutHelper").AddComponent<LogoutHelper>().Logout();
            Assert.True(FrameLoop.RunUntil(() => dataManager.LoginCount == 2, 10));

            // The active scene's name is passed as the failure message, so a failed wait shows
            // where the app ended up.
            Assert.True(FrameLoop.RunUntil(() => SceneManager.GetActiveScene().name == "OrganizationDashBoardScene", 10), SceneManager.GetActiveScene().name);
        }
    }
}
