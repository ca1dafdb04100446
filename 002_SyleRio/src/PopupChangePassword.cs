/*
 * Collects the current password and the new one twice, then lets UpdateUserInfo submit them. The
 * popup closes only after a successful update.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Responsible for verifying account current password to change password
/// </summary>
public class PopupChangePassword : PopupManager
{
    public InputField CurrentPasswordInput;
    public InputField NewPasswordInput;
    public InputField NewPasswordConfirmInput;

    public UpdateUserInfo UpdateUserInfo; // from self flow

    public override void ShowPopup()
    {
        base.ShowPopup();
        ResetFields();
    }

    public override void Submit()
    {
        // With no UpdateUserInfo assigned, Submit sends nothing.
        if (UpdateUserInfo != null)
        {
            UpdateUserInfo.SubmitUpdatePassword((bool isSuccess) =>
            {
                PostSubmit(isSuccess);
            });
        }
    }

    private void PostSubmit(bool isSuccess)
    {
        PostSubmit();

        if (isSuccess)
        {
            CancelFlow(true);
        }
    }

    public override void ResetFields()
    {
        // ShowPopup calls this after base.ShowPopup. It clears all three fields and their outline
        // color overrides, so no typed password or error highlight remains from an earlier
        // showing.
        base.ResetFields();

        CurrentPasswordInput.GetComponent<CustomOutline>().RemoveColorOverride();
        NewPasswordInput.GetComponent<CustomOutline>().RemoveColorOverride();
        NewPasswordConfirmInput.GetComponent<CustomOutline>().RemoveColorOverride();

        CurrentPasswordInput.text = "";
        NewPasswordInput.text = "";
        NewPasswordConfirmInput.text = "";
    }
}
