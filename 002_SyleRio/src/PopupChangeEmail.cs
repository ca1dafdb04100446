/*
 * Collects a new email and passes the submission to whichever owner is assigned. That is
 * PopupEditUser or PopupEditTrainer when editing someone else, or UpdateUserInfo for the user's
 * own account. The popup closes only when that submission reports success.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Responsible for changing the email of a user or trainer
/// </summary>
public class PopupChangeEmail : PopupManager
{
    public GameObject BackgroundFade;
    public InputField EmailInput;

    public PopupEditUser PopupEditUser;
    public PopupEditTrainer PopupEditTrainer;
    public UpdateUserInfo UpdateUserInfo; // from self flow

    public override void ShowPopup()
    {
        // The background fade is shown only when the popup is opened from the user or trainer
        // editor.
        BackgroundFade.SetActive(PopupEditUser != null || PopupEditTrainer != null);
        base.ShowPopup();
        ResetFields();
    }

    public override void Submit()
    {
        if (PopupEditUser != null)
        {
            PopupEditUser.SubmitEmail((bool isSuccess) =>
            {
                PostSubmit(isSuccess);
            });
        }
        // The checks are independent, so if more than one owner is assigned, each one submits and
        // each answer runs PostSubmit.
        if(PopupEditTrainer != null)
        {
            PopupEditTrainer.SubmitEmail((bool isSuccess) =>
            {
                PostSubmit(isSuccess);
            });
        }
        if (UpdateUserInfo != null)
        {
            UpdateUserInfo.SubmitUpdateEmail((bool isSuccess) =>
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
        base.ResetFields();

        EmailInput.GetComponent<CustomOutline>().RemoveColorOverride();
        EmailInput.text = "";
    }
}
