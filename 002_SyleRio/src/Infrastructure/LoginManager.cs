using System.Security.Cryptography;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// The login screen. It authenticates the e-mail and the SHA1 of the password with the password
/// grant, keeps the token and the SHA1 password where the token refresh reads them, counts the
/// login, then loads the user's data and opens the dashboard for the role: end users get the
/// end-user dashboard, everyone else the organization dashboard.
/// </summary>
public class LoginManager : MonoBehaviour
{
    [SerializeField] private TMP_InputField _emailInput;
    [SerializeField] private TMP_InputField _passwordInput;
    [SerializeField] private Button _loginButton;
    [SerializeField] private TMP_Text _errorText;

    private DataManager _dataManager;

    void Start()
    {
        _dataManager = Singleton<DataManager>.Instance;
        _errorText.text = "";
        _loginButton.onClick.AddListener(Login);
    }

    /// <summary>
    /// The lower-case hex SHA1 of the UTF-8 text, the form in which passwords are sent.
    /// </summary>
    public static string GetSha1(string text)
    {
        byte[] hash = SHA1.HashData(Encoding.UTF8.GetBytes(text));
        StringBuilder builder = new StringBuilder(hash.Length * 2);
        foreach (byte b in hash)
        {
            builder.Append(b.ToString("x2"));
        }
        return builder.ToString();
    }

    public void Login()
    {
        string email = _emailInput.text.Trim();
        string password = _passwordInput.text;
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            _errorText.text = "Please enter your e-mail and password.";
            return;
        }

        _errorText.text = "";
        _loginButton.interactable = false;
        string sha1Password = GetSha1(password);

        WWWForm content = new WWWForm();
        content.AddField("UserName", email);
        content.AddField("Password", sha1Password);
        content.AddField("grant_type", "password");

        // The error message is this screen's own, so the generic notification is overridden.
        StartCoroutine(APIUtils.POST_API_Call<AuthData>(
            _dataManager,
            "/authenticate?version=" + _dataManager.AppVersion,
            null,
            content,
            authData => OnAuthenticated(authData, sha1Password),
            OnAuthenticateError,
            true, false));
    }

    private void OnAuthenticated(AuthData authData, string sha1Password)
    {
        // A new login count makes any response still pending from an earlier login be dropped.
        _dataManager.LoginCount++;
        // Their onboarding calls are dropped with no callback, so none of them is still running.
        SyleRio.Onboarding.EventSequenceManager.RunningOnboardingCalls = 0;
        _dataManager.SetAuthUserData(authData);
        _dataManager.SHA1Password = sha1Password;

        // The data is loaded on the DataManager, which outlives this scene, and the dashboard
        // scene is activated only once it is in.
        bool isEndUser = authData.role == "END_USER";
        // A session cached on this device while the server could not be reached is uploaded
        // first, so the dashboard's data includes it.
        _dataManager.RunCoroutine(LocalSessionManager.UploadToServer(() => _dataManager.LoadSceneAsync(isEndUser ? "EndUserDashBoardScene" : "OrganizationDashBoardScene", activateScene =>
        {
            _dataManager.RunCoroutine(_dataManager.FetchUserData(isEndUser, () =>
            {
                _dataManager.RunCoroutine(isEndUser
                    ? _dataManager.GetLoginEnduserInfo(activateScene)
                    : _dataManager.GetLoginOrgInfo(activateScene));
            }));
        })));
    }

    private void OnAuthenticateError(UnityWebRequest request)
    {
        _loginButton.interactable = true;
        // The token endpoint answers a wrong e-mail or password with 400 (invalid grant) or 401.
        if (request.responseCode == 400 || request.responseCode == 401)
        {
            _errorText.text = "The e-mail or password is incorrect.";
        }
        else
        {
            _errorText.text = "Unable to log in. Please try again later.";
        }
    }
}
