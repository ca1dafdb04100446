/*
 * Moves between the end-user and organization dashboard scenes through DataManager.LoadSceneAsync,
 * whose callback hands back an action that activates the loaded scene. Where user data must be
 * fetched first, activation waits until the FetchUserData coroutine reports completion.
 * SwitchToOrgDashboard always resets the end-user dashboard's remembered page to Home. The switch
 * to the end-user dashboard resets the organization page only when no admin auth data is stored.
 */
using UnityEngine;
using UnityEngine.UI;
public class SwitchDashboard : MonoBehaviour
{
    public GameObject BackButton, SwitchLoadingIcon;
    public GameObject Loader;
    public void SwitchToEndUserDashboard()
    {
        SwitchLoadingIcon.SetActive(true);
        if (Singleton<DataManager>.Instance.AdminUserAuthData == null)
        {
            Singleton<DataManager>.Instance.PreviousOrgDashPage = OrgDashboardPage.Home;
        }
        // The scene is activated only after FetchUserData, called with true and the current
        // ImpersonatingUser, finishes.
        Singleton<DataManager>.Instance.LoadSceneAsync("EndUserDashBoardScene", (activateScene) =>
        {
            StartCoroutine(Singleton<DataManager>.Instance.FetchUserData(true, () =>
            {
                activateScene();
            }, Singleton<DataManager>.Instance.ImpersonatingUser));
        });
    }

    public void SwitchToOrgDashboard(bool stopImpersonating = false)
    {
        Singleton<DataManager>.Instance.PreviousEnduserDashPage = EnduserDashboardPage.Home;
        
        // A user whose role is ORG_ADMIN or ORG_SUADMIN and who is not impersonating anyone gets
        // the scene activated at once, with no data fetch.
        if (Singleton<DataManager>.Instance.ImpersonatingUser == null && (Singleton<DataManager>.Instance.UserAuthData.role == "ORG_ADMIN" || Singleton<DataManager>.Instance.UserAuthData.role == "ORG_SUADMIN"))
        {
            Singleton<DataManager>.Instance.LoadSceneAsync("OrganizationDashBoardScene", (activateScene) =>
            {
                activateScene();
            });
        }
        else
        {
            if (stopImpersonating)
            {
                // Because this is cleared before the load, the fetch below is made with a null
                // ImpersonatingUser.
                Singleton<DataManager>.Instance.ImpersonatingUser = null;
            }

            Singleton<DataManager>.Instance.LoadSceneAsync("OrganizationDashBoardScene", (activateScene) =>
            {
                StartCoroutine(Singleton<DataManager>.Instance.FetchUserData(false, () =>
                {
                    activateScene();
                }, Singleton<DataManager>.Instance.ImpersonatingUser));
            });
        }

        // The loader is shown after the load has been requested, and only when one is assigned.
        if (Loader != null)
        {
            Loader.SetActive(true);
        }
    }
}
