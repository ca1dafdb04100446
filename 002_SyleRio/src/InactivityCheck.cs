/*
 * Signs the user out after a stretch with no key or mouse input, and keeps the session alive until
 * then. Update runs each frame on real time. While there is no access token it resets every timer.
 * Once user and organization info arrive, it decides once per login whether activity pings apply
 * and whether to shorten the idle limit. It warns a minute before the limit and logs out at the
 * limit. Until then it pings activity and refreshes the token on intervals, and a flag blocks a
 * repeat request until its callback clears it.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public class InactivityCheck : MonoBehaviour
{
    public float MaxIdleSeconds = 1800.0f; // 30 minutes
    public float MaxIdleSecondsRestriction = 300.0f; // 5 minutes
    public float RefreshTokenDelay = 5400.0f; // 1 hour 30 minutes

    /// <summary>
    /// Set once per login: true for non-external users whose organization caps concurrent logins.
    /// </summary>
    private bool isCheckActivity;
    private bool newLogin;
    /// <summary>
    /// This flag and the next are set when a request starts and cleared by both the success and
    /// failure callbacks, so only one request of each kind is in flight.
    /// </summary>
    private bool hasActivityRefreshed;
    private bool hasTokenRefreshed;
    private bool isWarningShown;

    private float prevIdleTimer;
    private float prevRefreshActivityTimer;
    private float prevRefreshTokenTimer;

    public static bool HasBeenLoggedOut;

    private DataManager dataManager;

    void Start()
    {
        dataManager = DataManager.Instance;
    }

    void Update()
    {
        // Real time ignores Time.timeScale, so pausing the game does not stop the idle clock.
        float currentTimer = Time.realtimeSinceStartup;
        if (dataManager.AccessToken == null)
        {
            prevIdleTimer = currentTimer;
            prevRefreshActivityTimer = currentTimer;
            prevRefreshTokenTimer = currentTimer;
            newLogin = false;
            return;
        }

        if (!newLogin && dataManager.AllUserInfo != null && dataManager.OrganizationInfo != null)
        {
            newLogin = true;
            isCheckActivity = !dataManager.AllUserInfo.Data.IsExternal && dataManager.OrganizationInfo.OrgDetails.MaxConcurrentLogins > 0;
            // Non-super-admins under a login cap get the shorter limit. With the defaults that is
            // 300 s instead of 1800 s, so the warning appears at 240 s.
            if (isCheckActivity && !dataManager.IsSuperAdmin())
                MaxIdleSeconds = MaxIdleSecondsRestriction;
        }

        float idleTime = currentTimer - prevIdleTimer;
        if (idleTime >= MaxIdleSeconds - 60 && !isWarningShown) // 1 minute
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "You are about to be signed out due to inactivity.", 60.0f);
            isWarningShown = true;
        }
        if (idleTime >= MaxIdleSeconds)
        {
            StartCoroutine(Logout());
        }
        else
        {
            // Pings run every MaxIdleSecondsRestriction seconds whether or not the idle limit was
            // shortened.
            if (isCheckActivity && (currentTimer - prevRefreshActivityTimer) >= MaxIdleSecondsRestriction && !hasActivityRefreshed)
            {
                hasActivityRefreshed = true;
                prevRefreshActivityTimer = currentTimer;
                RefreshActivity();
            }
            if ((currentTimer - prevRefreshTokenTimer) >= RefreshTokenDelay && !hasTokenRefreshed)
            {
                hasTokenRefreshed = true;
                prevRefreshTokenTimer = currentTimer;
                StartCoroutine(RefreshToken());
            }
        }

        // Input is checked after the timeout test, so a key pressed in the frame the limit is
        // reached does not stop the logout.
        if (Input.anyKey)
        {
            prevIdleTimer = currentTimer;
            isWarningShown = false;
        }
    }

    /// <summary>
    /// Super admins ask whether any user was refused for exceeding the concurrent-login cap; other
    /// users report their own activity.
    /// </summary>
    private void RefreshActivity()
    {
        if (dataManager.IsSuperAdmin())
        {
            StartCoroutine(APIUtils.PUT_API_Call<GenericBoolResponse>(
                dataManager,
                "admin/UpdateMaxConcurrentLoginsExceeded",
                null,
                response =>
                {
                    hasActivityRefreshed = false;
                    if (response.Data)
                        NotificationsManager.ShowNotification(NotificationType.WARNING, "One or more users could not log in due to reaching the maximum concurrent logins.", 8.0f);
                },
                request => { hasActivityRefreshed = false; }, false, ""));
        }
        else
        {
            StartCoroutine(APIUtils.PUT_API_Call<GenericIntResponse>(
                dataManager,
                "account/RefreshActivity",
                null,
                response => { hasActivityRefreshed = false; },
                request => { hasActivityRefreshed = false; }, false, ""));
        }
    }

    private IEnumerator RefreshToken()
    {
        // Delays the refresh until APIUtils reports no running calls, so the token is not replaced
        // while other requests are in flight.
        yield return new WaitUntil(() => { return APIUtils.RunningAPICalls == 0; });

        WWWForm content = new WWWForm();
        content.AddField("UserName", dataManager.UserAuthData.user_id);
        content.AddField("Password", dataManager.SHA1Password);
        content.AddField("grant_type", "refresh_token");
        content.AddField("refresh_token", dataManager.UserAuthData.refresh_token);

        StartCoroutine(APIUtils.POST_API_Call<AuthData>(
            dataManager,
            "/authenticate?version=" + dataManager.AppVersion,
            null,
            content,
            response =>
            {
                dataManager.SetAuthUserData(response);
                hasTokenRefreshed = false;
            },
            request => { hasTokenRefreshed = false; }, false, false));
    }

    private IEnumerator Logout()
    {
        // Static, so other code can read the flag without a reference to this component.
        HasBeenLoggedOut = true;
        dataManager.Logout(false);

        SceneManager.LoadScene("LoginScene");
        yield return new WaitForSeconds(1);
    }
}
