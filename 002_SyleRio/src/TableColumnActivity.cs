/*
 * Fills a row's activity cell. It sorts the user's last session date into a status bucket and
 * shows that status's label, icon color and sprite from the UserActivity table. The formatted date
 * goes into the tooltip. Inactive rows and cleared rows hide the icon and blank both the label and
 * the tooltip.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TableColumnActivity : TableColumn
{
    [SerializeField] UserActivity _userActivity;

    /// <summary>
    /// Pairs the icon and the label of one row slot, assigned in the inspector.
    /// </summary>
    [Serializable]
    class ActivityRow
    {
        public Image Image;
        public TMP_Text Text;
    }
    [SerializeField] ActivityRow[] _activityRows;

    public override void Clear(int index)
    {
        // The tooltip lives on the label's object, so clearing it stops an old date from showing
        // on a reused slot.
        _activityRows[index].Text.GetComponent<SyleRio.Tooltip.TooltipHoverItem>().Text = "";
        _activityRows[index].Text.text = "";
        _activityRows[index].Image.gameObject.SetActive(false);
    }

    public void SetProperty(int index, OrgUser data, bool isActive)
    {
        if (isActive)
        {
            DateTime today = DateTime.Today;
            DateTime dateTime = data.LastSessionDate.TryToDateTime(out bool success);
            int userStatus;
            if (!success)
            {
                // A date that cannot be parsed maps to Deleted and gets no tooltip text.
                userStatus = (int)UserActivityEnum.Deleted;
                _activityRows[index].Text.GetComponent<SyleRio.Tooltip.TooltipHoverItem>().Text = "";
            }
            else
            {
                // The limits are midnights before today. A session 7 days ago at any hour still
                // counts as Active. One 10 days ago fails the 7-day check but passes the 14-day
                // check, so it is Idle.
                if (DateTime.Compare(dateTime, today.AddDays(-7)) >= 0)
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
                _activityRows[index].Text.GetComponent<SyleRio.Tooltip.TooltipHoverItem>().Text = dateTime.ToDateStringPretty("MMM dd, yyyy");
            }

            // userStatus is used as an index into Data, so the order of Data has to follow the
            // enum values.
            _activityRows[index].Text.text = _userActivity.Data[userStatus].Text;
            _activityRows[index].Image.color = _userActivity.Data[userStatus].Color;
            _activityRows[index].Image.sprite = _userActivity.Data[userStatus].Image;

            _activityRows[index].Text.color = _activeColor;
            _activityRows[index].Image.gameObject.SetActive(true);
            // Invites keep their status icon, but their label uses the inactive color.
            if (data.IsInvite)
            {
                _activityRows[index].Text.color = _inactiveColor;
            }
            else
            {
                _activityRows[index].Text.color = _activeColor;
            }
        }
        else
        {
            _activityRows[index].Text.GetComponent<SyleRio.Tooltip.TooltipHoverItem>().Text = "";
            _activityRows[index].Text.color = _inactiveColor;
            _activityRows[index].Image.gameObject.SetActive(false);

            _activityRows[index].Text.text = "";
        }
    }
}
