/*
 * Fills one row of the admins table from a TableItemAdmin, which is either an existing trainer or
 * a pending invitation. Invite rows show the email, blank counts, a Pending status, no selection
 * toggle and only the resend and delete buttons; trainer rows show the name, counts, Active or
 * Inactive, and the dashboard and edit buttons. Button listeners are replaced on each PopulateUI
 * so a reused row acts on its current data. Resend and delete confirm through the table's shared
 * popup and refetch the table on success.
 */
using UnityEngine;
using TMPro;
using UnityEngine.Events;
using UnityEngine.UI;

public class TablePopulateItemAdmins : TablePopulateItem
{
    public TextMeshProUGUI Name;
    public TextMeshProUGUI Groups;
    public TextMeshProUGUI Users;
    public TextMeshProUGUI Group;
    public TextMeshProUGUI Program;
    public TextMeshProUGUI Status;
    public Button ShowEditUserPopup;
    public Button LoadDashboardButton;
    public Button ResendInviteEmailButton;
    public Button DeleteInviteButton;
    
    public PopupEditTrainer PopupEditTrainer;
    public GameObject SelectOverlay;

    public GameObject Blocker;
    public GameObject Loader;

    public Color disabledColor = new Color(104 / 255f, 107 / 255f, 114 / 255f);
    public Color selectedColor = new Color(160 / 255f, 160 / 255f, 160 / 255f);

    public override void PopulateUI(TableItem tableItem, int displayID)
    {
        base.PopulateUI(tableItem, displayID);
        
        var data = (TableItemAdmin) tableItem;

        // The ID text is optional; when present it shows the display number, e.g. 3 as "3.".
        if (ID != null) {
            ID.text = $"{displayID}.";
        }

        // Invites can't be selected: the toggle, its overlay and the row's own Toggle component
        // are all turned off.
        Toggle.gameObject.SetActive(!data.AdminData.IsInvite);
        SelectOverlay.SetActive(!data.AdminData.IsInvite);
        GetComponent<Toggle>().enabled = !data.AdminData.IsInvite;
        
        // A CurStatus of "0" counts as active.
        var active = data.AdminData.CurStatus == "0";

        if (data.AdminData.IsInvite) {
            Name.text = data.AdminData.Email;
        } else {
            Name.text = data.AdminData.FirstName + " " + data.AdminData.LastName;
        }

        Groups.text = data.AdminData.IsInvite ? "" : data.AdminData.NumGroups;
        Users.text = data.AdminData.IsInvite ? "" : data.AdminData.NumUsers;
        Group.text = data.AdminData.GroupName;
        Program.text = data.AdminData.sCurrentNTp;
        if (data.AdminData.IsInvite) {
            Status.text = "Pending";
        } else {
            Status.text = active ? "Active" : "Inactive";
        }
        // Only active, non-invite rows get selectedColor; inactive trainers and all invites use
        // disabledColor.
        var statusColor = active && !data.AdminData.IsInvite ? selectedColor : disabledColor;

        if(ID != null) ID.color = statusColor;
        Name.color = statusColor;
        Groups.color = statusColor;
        Users.color = statusColor;
        Group.color = statusColor;
        Program.color = statusColor;
        Status.color = statusColor;

        // These texts receive pointer events only while their content is cut off by truncation.
        Name.raycastTarget = Name.isTextTruncated;
        Group.raycastTarget = Group.isTextTruncated;
        Program.raycastTarget = Program.isTextTruncated;

        // Removing listeners before adding keeps a repopulated row from firing handlers bound to
        // its earlier data.
        ShowEditUserPopup.onClick.RemoveAllListeners();
        ShowEditUserPopup.onClick.AddListener(() =>
        {
            PopupEditTrainer.ShowPopup(data.AdminData);
        });
        LoadDashboardButton.gameObject.SetActive(!data.AdminData.IsInvite);
        ShowEditUserPopup.gameObject.SetActive(!data.AdminData.IsInvite);
        ResendInviteEmailButton.gameObject.SetActive(data.AdminData.IsInvite);
        DeleteInviteButton.gameObject.SetActive(data.AdminData.IsInvite);

        LoadDashboardButton.onClick.RemoveAllListeners();
        LoadDashboardButton.onClick.AddListener(() =>
        {
            LoadDashboard(data);
        });
        
        ResendInviteEmailButton.onClick.RemoveAllListeners();
        ResendInviteEmailButton.onClick.AddListener(() =>
        {
            ResendInviteEmail(data);
        });
        
        DeleteInviteButton.onClick.RemoveAllListeners();
        DeleteInviteButton.onClick.AddListener(() =>
        {
            DeleteInvite(data);
        });
    }

    /// <summary>
    /// Shows the blocker and loader when they are set, logging a warning otherwise, then asks
    /// DataManager to load this admin's dashboard on the organization trainer section; nothing in
    /// this file hides them again.
    /// </summary>
    private void LoadDashboard(TableItemAdmin data)
    {
        if (Blocker != null)
            Blocker.SetActive(true);
        else
            Debug.LogWarning("Blocker hasn't been set in the inspector");

        if (Loader != null)
            Loader.SetActive(true);
        else
            Debug.LogWarning("Loader hasn't been set in the inspector");

        Singleton<DataManager>.Instance.LoadOtherUserEnduserDashboard(data.AdminData?.Instance, OrgDashboardPage.Organization,
            OrgDashboardOrgSectionPage.Trainer);
    }

    private void ResendInviteEmail(TableItemAdmin data) {
        // The confirm popup belongs to the table and is shared by every row, so OnContinue is
        // cleared first and only this row's action runs on continue.
        table.PopupConfirm.ShowPopup("Are you sure you want to resend the invitation email to " + data.AdminData.Email + "?", WarningColor.Yellow, "RESEND");
        table.PopupConfirm.OnContinue.RemoveAllListeners();
        table.PopupConfirm.OnContinue.AddListener(() => {
            Loader.SetActive(true);
            // The loader stays on until the coroutine reports back; success refetches the table,
            // failure only shows a notification.
            StartCoroutine(Singleton<DataEditManager>.Instance.ResendInviteEmail(data.AdminData.Instance, success => {
                Loader.SetActive(false);
                if (success) {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The invitation has been resent");
                    table.FetchItems();
                } else {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "The invitation could not be resent");
                }
            }));
        });
    }

    private void DeleteInvite(TableItemAdmin data) {
        // Same confirm-then-coroutine flow as ResendInviteEmail, with null checks on Loader on
        // both sides of the request.
        table.PopupConfirm.ShowPopup("Are you sure you want to delete this invitation? The trainer won't be able to sign up anymore.", WarningColor.Red, "DELETE");
        table.PopupConfirm.OnContinue.RemoveAllListeners();
        table.PopupConfirm.OnContinue.AddListener(() => {
            if (Loader != null)
                Loader.SetActive(true);
            else
                Debug.LogWarning("Loader hasn't been set in the inspector");
            StartCoroutine(Singleton<DataEditManager>.Instance.DeleteInvitation(data.AdminData.Instance, success => {
                if (Loader != null)
                    Loader.SetActive(false);
                else
                    Debug.LogWarning("Loader hasn't been set in the inspector");
                if (success) {
                    NotificationsManager.ShowNotification(NotificationType.SUCCESS, "The invitation has been deleted");
                    table.FetchItems();
                } else {
                    NotificationsManager.ShowNotification(NotificationType.ERROR, "The invitation could not be deleted");
                }
            }));
        });
    }
}
