/*
 * Checks a new password and its confirmation in a fixed order, shows a message for the first check
 * that fails and outlines the offending fields. When every check passes, it calls
 * DataEditManager.EditPassword. On success it clears the cached force-change flag and hides the
 * popup.
 */
using UnityEngine;
using UnityEngine.UI;

public class PopupForceResetPassword : PopupManager
{
    [SerializeField] private GameObject _loadingIcon;
    [SerializeField] private InputField _newPasswordInput;
    [SerializeField] private InputField _newPasswordConfirmInput;
    [SerializeField] private Color _errorColor = Color.red;

    public override void Submit()
    {
        // Submit is made clickable again here so that an early return from a failed check leaves
        // it usable.
        SubmitButton.interactable = true;

        // Checks run in this order: new password empty, confirmation empty, mismatch, then
        // ValidationUtils.ValidatePassword. Only the first failure is reported.
        if (_newPasswordInput.text.Length == 0)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a new password");
            _newPasswordInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
            return;
        }
        else if (_newPasswordConfirmInput.text.Length == 0)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please confirm your new password");
            _newPasswordConfirmInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
            return;
        }
        else if (_newPasswordInput.text != _newPasswordConfirmInput.text)
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Passwords do not match");
            _newPasswordInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
            _newPasswordConfirmInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
            return;
        }
        else if (!ValidationUtils.ValidatePassword(_newPasswordInput.text))
        {
            NotificationsManager.ShowNotification(NotificationType.ERROR, "Please enter a valid password that is minimum 8 characters long, has both capital and lowercase letters, and either a number or a symbol.");
            _newPasswordInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
            _newPasswordConfirmInput.GetComponent<CustomOutline>().OverrideColor(_errorColor);
            return;
        }

        // Submit stays disabled until the callback finishes, which blocks a second request.
        SubmitButton.interactable = false;
        _loadingIcon.SetActive(true);

        StartCoroutine(Singleton<DataEditManager>.Instance.EditPassword("", _newPasswordInput.text, false,
        (success, error) =>
            {
                _loadingIcon.SetActive(false);
                // Both fields are cleared whatever the outcome, so a failed attempt needs the
                // password typed again.
                ResetFields();

                if (success)
                {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "Password changed successfully");
                    // Updates the locally cached user info so the app no longer treats this user
                    // as needing a password change.
                    Singleton<DataManager>.Instance.AllUserInfo.Data.ForceChangePassword = false;
                    HidePopup();
                }
                else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, error);
                }

                // Re-enables the buttons that SubmitFlow disabled.
                PostSubmit();
            }
        ));
    }

    public override void ResetFields()
    {
        base.ResetFields();
        // Removes the red error outlines set by the checks in Submit.
        _newPasswordInput.GetComponent<CustomOutline>().RemoveColorOverride();
        _newPasswordConfirmInput.GetComponent<CustomOutline>().RemoveColorOverride();

        _newPasswordInput.text = "";
        _newPasswordConfirmInput.text = "";
    }
}
