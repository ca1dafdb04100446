/*
 * Fills one row of the milestones list in one of two modes. InitSingleUser shows one user's
 * milestone with a colored, rotated type marker and a row that cannot be toggled. InitMultiUser
 * shows a milestone shared by several users, with a user count, a type-colored border and a toggle
 * whose change runs the caller's callback. Both build the label and date through TableCoachUsers'
 * static FormatMilestoneText and FormatDate and read type colors from its static dictionaries.
 * MilestoneData keeps the multi-user milestone so the owning table can read it back from whichever
 * row's toggle is on.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CoachMilestoneItem : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _label;
    [SerializeField] private TMP_Text _date;
    
    [Header("Single User")]
    [SerializeField] private GameObject _singleUserView;
    [SerializeField] private Image _singleUserTypeImage;
    
    [Header("Multi User")]
    [SerializeField] private GameObject _multiUserView;
    [SerializeField] private TMP_Text _multiUserCount;
    /// <summary>
    /// Count color used on Blurred rows in place of the type color; the default is white at half
    /// alpha.
    /// </summary>
    [SerializeField] private Color _multiUserNeutralColor = new Color(1f, 1f, 1f, 0.5f);
    [SerializeField] private Image _multiUserBorder;
    
    public Toggle Toggle;
    
    /// <summary>
    /// Set only by InitMultiUser; a single-user row keeps whatever value it held before.
    /// </summary>
    public CoachMilestone MilestoneData { get; private set; }
    
    public void InitSingleUser(string userName, CoachUserMilestone milestone)
    {
        _singleUserView.SetActive(true);
        _multiUserView.SetActive(false);
        // Single-user rows can't be toggled, so they never act as a milestone filter.
        Toggle.interactable = false;

        // A type missing from the dictionary leaves the image's current color and rotation
        // unchanged.
        if (TableCoachUsers.SingleUserMilestoneTypes.ContainsKey(milestone.Type))
        {
            _singleUserTypeImage.color = TableCoachUsers.SingleUserMilestoneTypes[milestone.Type].Color;
            _singleUserTypeImage.transform.localEulerAngles = new Vector3(0, 0, TableCoachUsers.SingleUserMilestoneTypes[milestone.Type].Angle);
        }

        _label.text = TableCoachUsers.FormatMilestoneText(milestone.Id, milestone.Value, userName);
        _date.text = TableCoachUsers.FormatDate(milestone.Date.ToDateTimeAPI());
    }
    
    public void InitMultiUser(CoachMilestone milestone, RowRenderStyle rowRenderStyle, Action callback)
    {
        MilestoneData = milestone;
        
        _singleUserView.SetActive(false);
        _multiUserView.SetActive(true);

        // A blank type is written back as "positive" into the shared milestone object itself, so
        // later renders see it too; any other type must be a key of MultiUserMilestoneTypes or the
        // indexer below throws.
        if (string.IsNullOrWhiteSpace(milestone.Type))
        {
            milestone.Type = "positive";
        }
        
        var typeColor = TableCoachUsers.MultiUserMilestoneTypes[milestone.Type];

        _multiUserCount.text = milestone.Users.Count.ToString();
        _multiUserCount.color = rowRenderStyle == RowRenderStyle.Blurred ? _multiUserNeutralColor : typeColor;
        // Only a Highlighted row shows a border; Neutral and Blurred rows get a transparent one.
        _multiUserBorder.color = rowRenderStyle == RowRenderStyle.Highlighted ? typeColor : Color.clear;
        var userName = "";
        
        // With one user the row shows that user's date and name and can't be toggled; with more,
        // the date is blank and userName stays empty, so FormatMilestoneText uses the "users have"
        // wording.
        if (milestone.Users.Count == 1)
        {
            Toggle.interactable = false;
            _date.text = TableCoachUsers.FormatDate(milestone.Users[0].Date.ToDateTimeAPI());

            // Produces rich text of the form <color=#RRGGBB><b>First Last</b></color>; Blurred
            // rows drop the color tags and keep only the bold name.
            userName = (rowRenderStyle == RowRenderStyle.Blurred ? "" : $"<color=#{ColorUtility.ToHtmlStringRGB(typeColor)}>") + $"<b>{milestone.Users[0].FirstName} {milestone.Users[0].LastName}</b>" + (rowRenderStyle == RowRenderStyle.Blurred ? "" : "</color>");;
        }
        else
        {
            Toggle.interactable = true;
            _date.text = "";
        }

        // Cycling the active state runs OnDisable then OnEnable on this object's components, done
        // only for rows whose toggle is off.
        if (!Toggle.isOn)
        {
            gameObject.SetActive(false);
            gameObject.SetActive(true);
        }

        _label.text = TableCoachUsers.FormatMilestoneText(milestone.Id, milestone.Value, userName);
        
        // Clearing runtime listeners first lets a reinitialized row run only the latest callback;
        // the toggle's new value is ignored, and UpdateMilestoneFilter, the callback
        // TableCoachUsers passes, finds the toggle that is on by itself.
        Toggle.onValueChanged.RemoveAllListeners();
        Toggle.onValueChanged.AddListener((value) => { callback(); });
    }
}
