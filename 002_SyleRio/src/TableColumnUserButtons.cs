/*
 * Action buttons for user rows. SetProperty binds the row's dashboard, settings, resend-invite and
 * delete-invite buttons to that row's user. It shows dashboard and settings for accepted users and
 * the two invite buttons for invites. On the admins table, the dashboard button is also hidden
 * when the organization restricts admin training. Resend and delete go through the Table's shared
 * confirm popup, then run a DataEditManager coroutine with the row loader showing, and refetch the
 * table on success.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class TableColumnUserButtons : TableColumn
{
    [SerializeField] Table table;

    [Serializable]
    class UserButtons
    {
        public Button Dashboard;
        public Button Settings;
        public Button ResendEmail;
        public Button Delete;
        public GameObject Loader;
    }
    [SerializeField] UserButtons[] _buttons;
    [SerializeField] GameObject _blocker;
    [SerializeField] PopupEditUserBase _popupEditUser;

    /// <summary>
    /// Holds the section page (Admins or Users) from the latest SetProperty call. All rows share
    /// it, and it is passed along when another user's dashboard is opened.
    /// </summary>
    OrgDashboardOrgSectionPage _currentTablePage;

    public override void Clear(int index)
    {
        _buttons[index].Dashboard.gameObject.SetActive(false);
        _buttons[index].Settings.gameObject.SetActive(false);
        _buttons[index].ResendEmail.gameObject.SetActive(false);
        _buttons[index].Delete.gameObject.SetActive(false);
    }

    public void SetProperty(int index, OrgUser data, bool isAdmin)
    {
        // Slots are reused, so each button's listeners are replaced. The lambdas capture this
        // call's index and data.
        _buttons[index].Dashboard.onClick.RemoveAllListeners();
        _buttons[index].Dashboard.onClick.AddListener(() =>
        {
            LoadDashboard(index, data);
        });

        _buttons[index].Settings.onClick.RemoveAllListeners();
        _buttons[index].Settings.onClick.AddListener(() =>
        {
            _popupEditUser.ShowPopup(data);
        });

        _buttons[index].ResendEmail.onClick.RemoveAllListeners();
        _buttons[index].ResendEmail.onClick.AddListener(() =>
        {
            ResendInviteEmail(index, data);
        });

        _buttons[index].Delete.onClick.RemoveAllListeners();
        _buttons[index].Delete.onClick.AddListener(() =>
        {
            DeleteInvite(index, data);
        });

        // An invite never shows it. On the users table (isAdmin false) it shows whatever the
        // restriction is. On the admins table it shows only when IsRestrictAdminTraining is false.
        _buttons[index].Dashboard.gameObject.SetActive(!data.IsInvite && (!isAdmin || !Singleton<DataManager>.Instance.OrganizationInfo.OrgDetails.IsRestrictAdminTraining));
        _buttons[index].Settings.gameObject.SetActive(!data.IsInvite);
        _buttons[index].ResendEmail.gameObject.SetActive(data.IsInvite);
        _buttons[index].Delete.gameObject.SetActive(data.IsInvite);

        // isAdmin picks the page here, so the last rendered row sets the value that every
        // dashboard button uses.
        _currentTablePage = isAdmin ? OrgDashboardOrgSectionPage.Admins : OrgDashboardOrgSectionPage.Users;
    }

    private void LoadDashboard(int index, OrgUser data)
    {
        // The blocker covers the UI and the row loader shows while DataManager loads the
        // dashboard. data?.Instance passes null when data is null.
        _blocker.SetActive(true);
        _buttons[index].Loader.SetActive(true);
        Singleton<DataManager>.Instance.LoadOtherUserEnduserDashboard(data?.Instance, OrgDashboardPage.Organization, _currentTablePage, table.GetFilterData());
    }

    private void ResendInviteEmail(int index, OrgUser data)
    {
        // The confirm popup is shared, so its OnContinue listeners are replaced first. Otherwise
        // an action confirmed earlier for another row would run again.
        table.PopupConfirm.ShowPopup($"Are you sure you want to resend the invitation email to {data.Email}?", WarningColor.Yellow, "RESEND", "No", false, true, null, true);
        table.PopupConfirm.OnContinue.RemoveAllListeners();
        table.PopupConfirm.OnContinue.AddListener(() =>
        {
            _buttons[index].Loader.SetActive(true);
            // The coroutine runs on this component, so deactivating its GameObject would stop it
            // before the callback.
            StartCoroutine(Singleton<DataEditManager>.Instance.ResendInviteEmail(data.Instance, (success) =>
            {
                // The loader is hidden on both outcomes. Only success refetches the table so the
                // change shows up.
                _buttons[index].Loader.SetActive(false);
                if (success)
                {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The invitation has been resent", 8);
                    table.FetchItems();
                }
                else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "The invitation could not be resent", 8);
                }

            }));
        });
    }

    private void DeleteInvite(int index, OrgUser data)
    {
        // Same flow as resending, but it uses a red warning for the deletion.
        table.PopupConfirm.ShowPopup($"Are you sure you want to delete this invitation? The user won't be able to sign up anymore.", WarningColor.Red, "DELETE", "No", false, true, null, true);
        table.PopupConfirm.OnContinue.RemoveAllListeners();
        table.PopupConfirm.OnContinue.AddListener(() =>
        {
            _buttons[index].Loader.SetActive(true);
            StartCoroutine(Singleton<DataEditManager>.Instance.DeleteInvitation(data.Instance, (success) =>
            {
                _buttons[index].Loader.SetActive(false);
                if (success)
                {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The invitation has been deleted", 8);
                    table.FetchItems();
                }
                else
                {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "The invitation could not be deleted", 8);
                }

            }));
        });
    }
}
