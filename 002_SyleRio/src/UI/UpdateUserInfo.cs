/*
 * Checks the e-mail and password forms locally, then sends each change through a DataEditManager
 * coroutine and answers the calling popup through its bool callback. Both submit methods read
 * their inputs from the popup components, outline failing fields with _errorColor, and show an
 * 8-second notification for every outcome. A failed local check calls the callback with false at
 * once, before any request starts. On success, the e-mail path updates the cached user record and
 * the label, and the password path replaces the stored SHA1 hash.
 */
using System;
using TMPro;
using UnityEngine;

/// <summary>
/// The signed-in user's own account on the profile page: the e-mail and password changes, which
/// PopupChangeEmail and PopupChangePassword submit through here. OnProgramPreferenceUpdate is set
/// by the dashboard to redraw the current program.
/// </summary>
public class UpdateUserInfo : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _emailText;
    [SerializeField] private PopupChangeEmail _popupChangeEmail;
    [SerializeField] private PopupChangePassword _popupChangePassword;
    [SerializeField] private Color _errorColor = Color.red;

    public Action OnProgramPreferenceUpdate;

    private void Start()
    {
        // If the cached user data is null, the label keeps the text it already has.
        UserInfo userInfo = Singleton<DataManager>.Instance.AllUserInfo.Data;
        if (_emailText != null && userInfo != null)
        {
            _emailText.text = userInfo.sEmail;
        }
    }

    /// <summary>
    /// The new address must be valid and differ from the current one. The profile is sent with
    /// only the e-mail changed, and kept locally once the server took it.
    /// </summary>
    public void SubmitUpdateEmail(Action<bool> callback)
    {
        DataManager dataManager = Singleton<DataManager>.Instance;
        UnityEngine.UI.InputField emailInput = _popupChangeEmail.EmailInput;
        string email = emailInput.text.Trim();

        string error = null;
        if (email.Length == 0)
        {
            error = "Please enter a new email";
        }
        else if (!ValidationUtils.ValidateEmail(email))
        {
            error = "Please enter a valid email";
        }
        else if (email.ToLower() == (dataManager.AllUserInfo.Data.sEmail ?? "").Trim().ToLower())
        {
            error = "Please enter a new email";
        }

        if (error != null)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, error, 8f);
            // Only the e-mail field exists in this form, so it alone is outlined. The outline
            // stays until a later successful submit removes it.
            emailInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
            callback(false);
            return;
        }

        // The request carries a new UserInfo built from the cached record with the new address.
        // The cache itself is changed only after a "Success" result, so a failed request leaves
        // both the cache and the label as they were.
        UserInfo userInfo = new UserInfo(dataManager.AllUserInfo.Data);
        userInfo.sEmail = email;

        StartCoroutine(Singleton<DataEditManager>.Instance.EditUser(userInfo, (GenericResponse response) =>
        {
            if (response.Result == "Success")
            {
                dataManager.AllUserInfo.Data.sEmail = email;
                if (_emailText != null)
                {
                    _emailText.text = email;
                }

                emailInput.GetComponent<CustomOutline>().RemoveColorOverride();
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Email changed successfully", 8f);
                callback(true);
            }
            else
            {
                emailInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
                // A failure without a server message is shown as an address already in use.
                NotificationsManager.ShowNotification(NotificationType.ERROR, string.IsNullOrWhiteSpace(response.Message) ? "This email is already in use" : response.Message, 8f);
                callback(false);
            }
        }));
    }

    /// <summary>
    /// Checks run in order: current password, new password, confirmation, match, password rules;
    /// the first failure outlines its fields and stops. The server checks the current password.
    /// </summary>
    public void SubmitUpdatePassword(Action<bool> callback)
    {
        UnityEngine.UI.InputField currentInput = _popupChangePassword.CurrentPasswordInput;
        UnityEngine.UI.InputField newInput = _popupChangePassword.NewPasswordInput;
        UnityEngine.UI.InputField confirmInput = _popupChangePassword.NewPasswordConfirmInput;

        string error = null;
        if (currentInput.text.Length == 0)
        {
            error = "Please enter your current password";
            currentInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
        }
        else if (newInput.text.Length == 0)
        {
            error = "Please enter a new password";
            newInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
        }
        else if (confirmInput.text.Length == 0)
        {
            error = "Please confirm your new password";
            confirmInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
        }
        else if (newInput.text != confirmInput.text)
        {
            error = "Passwords do not match";
            newInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
            confirmInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
        }
        else if (!ValidationUtils.ValidatePassword(newInput.text))
        {
            error = "Please enter a valid password that is minimum 8 characters long, has both capital and lowercase letters, and either a number or a symbol.";
            newInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
            confirmInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
        }

        // Each failing branch above has already outlined its own fields. For example, an empty
        // confirmation stops the checks there, and a mismatch is never reported in the same
        // submit.
        if (error != null)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, error, 8f);
            callback(false);
            return;
        }

        // The new password is kept in a local before the request starts, so the hash stored on
        // success comes from the text that was sent, even if the field changes while the request
        // runs.
        string newPassword = newInput.text;
        StartCoroutine(Singleton<DataEditManager>.Instance.EditPassword(currentInput.text, newPassword, true, (bool isSuccess, string message) =>
        {
            if (isSuccess)
            {
                // The token refresh signs in with the stored password, so it follows the change.
                Singleton<DataManager>.Instance.SHA1Password = LoginManager.GetSha1(newPassword).ToLower();
                NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Password changed successfully", 8f);
                callback(true);
            }
            else
            {
                // Any failed request outlines the current-password field. A failure without a
                // message falls back to a generic text.
                currentInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
                NotificationsManager.ShowNotification(NotificationType.ERROR, string.IsNullOrWhiteSpace(message) ? "Your password could not be changed" : message, 8f);
                callback(false);
            }
        }));
    }
}
