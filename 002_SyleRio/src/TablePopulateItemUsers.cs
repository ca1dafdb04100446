/*
 * Row view for users that holds its labels, action buttons, popup and overlays, with a PopulateUI
 * override whose empty body does not call the base, so tableData is left unchanged.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SyleRio.Tooltip;

public class TablePopulateItemUsers : TablePopulateItem
{
    public TextMeshProUGUI UserName;
    public TextMeshProUGUI Group;
    public TextMeshProUGUI Program;
    public TextMeshProUGUI Trainer;
    public TextMeshProUGUI Status;
    public GameObject ExpiringUser;
    public TooltipHoverItem ExpiringUserTooltip;
    public Button ShowEditUserPopup;
    public Button LoadDashboardButton;
    public Button ResendInviteEmailButton;
    public Button DeleteInviteButton;
    public PopupEditUser PopupEditUser;
    public GameObject SelectOverlay;
    public GameObject Blocker;
    public GameObject Loader;
    private bool isDisabled;
    /// <summary>
    /// Colours are written as 0–255 channel values divided by 255, and both are fully opaque.
    /// </summary>
    public Color disabledColor = new Color(104.0f / 255.0f, 107.0f / 255.0f, 114.0f / 255.0f, 1);
    public Color selectedColor = new Color(160.0f / 255.0f, 160.0f / 255.0f, 160.0f / 255.0f, 1);

    private OrgUser userData;

    #region Row Population
    public override void PopulateUI(TableItem tableItem, int displayID)
    {
    }
    #endregion
}
