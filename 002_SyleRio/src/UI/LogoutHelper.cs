using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Signs the user out and returns to the login scene, leaving no admin session or dashboard page
/// behind.
/// </summary>
public class LogoutHelper : MonoBehaviour
{
    public void Logout()
    {
        DataManager dataManager = Singleton<DataManager>.Instance;
        dataManager.PreviousOrgDashPage = OrgDashboardPage.Home;
        dataManager.PreviousEnduserDashPage = EnduserDashboardPage.Home;
        dataManager.AdminUserAuthData = null;
        dataManager.AdminUserInfo = null;
        dataManager.Logout(false);
        SceneManager.LoadScene("LoginScene");
    }
}
