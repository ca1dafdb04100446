/*
 * Row view for a coach's user list. PopulateUI stores the row's TableItemCoachUser, fills the
 * number and name, and sends toggle changes to the owning TableCoachUsers. RenderStyle recolors
 * the text and separator for blurred or highlighted rows. RenderView sorts the last session date
 * into the same 7, 14 and 30 day activity buckets as the activity column. It then shows either
 * that status's label with the icon on the right, or, given a milestone, the date the user reached
 * it with the status icon on the left.
 */
using SyleRio.Tooltip;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TablePopulateItemCoachUsers : TablePopulateItem
{
    public TableItemCoachUser Data { get; private set; }

    [Header("Setup")]
    [SerializeField] TMP_Text _userName;
    [SerializeField] GameObject _toggleImage;
    [SerializeField] Image _separator;

    [Header("Status")]
    [SerializeField] TMP_Text _statusText;
    [SerializeField] private Image _statusIconLeft;
    [SerializeField] private Image _statusIconRight;

    [SerializeField] Color _textBlurredColor = new Color(1f, 1f, 1f, 0.25f);
    [SerializeField] Color _textNeutralColor = new Color(1f, 1f, 1f, 0.75f);
    [SerializeField] Color _separatorNeutralColor = new Color(1, 1, 1, 0.15f);
    [SerializeField] Color _separatorHighlightedColor = new Color(1, 1, 1, 0.5f);

    private TableCoachUsers _tableCoachUsers;

    public override void PopulateUI(TableItem tableItem, int displayID)
    {
        base.PopulateUI(tableItem, displayID);
        Data = (TableItemCoachUser)tableItem;
        // RenderView reads Data and _tableCoachUsers, so PopulateUI has to run first.
        _tableCoachUsers = (TableCoachUsers)table;

        ID.text = displayID.ToString() + ".";
        _userName.text = Data.UserData.FirstName + " " + Data.UserData.LastName;

        Toggle.onValueChanged.RemoveAllListeners();
        Toggle.onValueChanged.AddListener((value) =>
        {
            _tableCoachUsers.HandleOnItemSelectedChange();
        });
        // Only a truncated name takes raycasts, so only truncated names receive pointer events.
        _userName.raycastTarget = _userName.isTextTruncated;
    }

    public void RenderStyle(RowRenderStyle renderStyle)
    {
        // The Highlighted style keeps the neutral text color and only changes the separator.
        // Blurred dims the text and keeps the neutral separator.
        _userName.color = renderStyle == RowRenderStyle.Blurred ? _textBlurredColor : _textNeutralColor;
        _statusText.color = renderStyle == RowRenderStyle.Blurred ? _textBlurredColor : _textNeutralColor;
        _separator.color = renderStyle == RowRenderStyle.Highlighted ? _separatorHighlightedColor : _separatorNeutralColor;
    }

    public void RenderView(CoachMilestone milestoneData)
    {
        DateTime today = DateTime.Today;
        DateTime dateTime = Data.UserData.LastSessionDate.TryToDateTime(out bool success);

        int userStatus;
        // A session 20 days ago fails the 7 and 14 day checks and passes the 30 day check, so it
        // is Inactive. One 31 days ago is Churned.
        if (!success)
        {
            userStatus = (int)UserActivityEnum.Deleted;
        }
        else if (DateTime.Compare(dateTime, today.AddDays(-7)) >= 0)
        {
            userStatus = (int)UserActivityEnum.Active;
        }
        else if (DateTime.Compare(dateTime, today.AddDays(-14)) >= 0)
        {
            userStatus = (int)UserActivityEnum.Idle;
        }
        else if (DateTime.Compare(dateTime, today.AddDays(-30)) >= 0)
        {
            userStatus = (int)UserActivityEnum.Inactive;
        }
        else
        {
            userStatus = (int)UserActivityEnum.Churned;
        }

        if (milestoneData == null)
        {
            _statusIconLeft.gameObject.SetActive(false);
            _statusIconRight.gameObject.SetActive(true);
            _toggleImage.SetActive(true);
            _statusText.text = _tableCoachUsers.UserActivity.Data[userStatus].Text;
            _statusIconRight.color = _tableCoachUsers.UserActivity.Data[userStatus].Color;
            _statusIconRight.sprite = _tableCoachUsers.UserActivity.Data[userStatus].Image;
        }
        else
        {
            _statusIconLeft.gameObject.SetActive(true);
            _statusIconRight.gameObject.SetActive(false);
            _toggleImage.SetActive(false);
            // First throws if the user has no milestone matching both Id and Value, so a milestone
            // view needs every listed user to have reached it.
            CoachUserMilestone userMilestone = Data.UserData.Milestones.First(m => m.Id == milestoneData.Id && m.Value == milestoneData.Value);
            // The milestone date is parsed with ToDateTimeAPI(true) and formatted by the table's
            // shared FormatDate.
            _statusText.text = TableCoachUsers.FormatDate(userMilestone.Date.ToDateTimeAPI(true));
            _statusIconLeft.color = _tableCoachUsers.UserActivity.Data[userStatus].Color;
            _statusIconLeft.sprite = _tableCoachUsers.UserActivity.Data[userStatus].Image;
        }

        // An unselected row is deactivated and reactivated, which runs its disable and enable
        // handlers again.
        if (!Toggle.isOn)
        {
            gameObject.SetActive(false);
            gameObject.SetActive(true);
        }
    }
}
