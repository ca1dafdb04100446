/*
 * Drives a coach's user table and the milestones panel beside it from one fetch of users and
 * milestones. Init loads both arrays once; after that, FetchItems filters, pages and renders users
 * entirely in memory, applying the search text and the milestone picked in the panel. Selecting a
 * user row switches the panel to that user's milestones and highlights the row, while no selection
 * shows the shared recent milestones, whose toggles set or clear the user filter through
 * UpdateMilestoneFilter. _previousSelectedUser and _selectedMilestoneData are the shared state
 * deciding which mode and filter each render uses. The static dictionaries and formatters also
 * serve CoachMilestoneItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public class TableCoachUsers : Table
{
    [Header("Setup")]
    [SerializeField] private Transform _milestonesContainer;
    [SerializeField] private TMP_Text _milestoneTitle;
    [SerializeField] private Button _milestoneBackButton;
    [SerializeField] private Button _clearMilestoneFilterButton;
    [SerializeField] private TMP_Text _statusFilter;
    [SerializeField] private GameObject _noUsers;
    [SerializeField] private TMP_Text _noMilestones;
    
    public UserActivity UserActivity;

    /// <summary>
    /// Both arrays are filled only by a successful Init request and are read by FetchItems and
    /// RenderMilestones.
    /// </summary>
    private CoachUser[] _users;
    private CoachMilestone[] _milestones;
    
    /// <summary>
    /// Row components found under TableContent after the last render; their indexes are the ones
    /// GetSelectedUser returns and HighlightUserRows loops over.
    /// </summary>
    private TablePopulateItemCoachUsers[] _tableCoachItems;
    /// <summary>
    /// The selected user row as of the last HandleOnItemSelectedChange; non-null puts the
    /// milestones panel in single-user mode.
    /// </summary>
    private TableItemCoachUser _previousSelectedUser;
    /// <summary>
    /// Lets the first FetchItems run HandleOnItemSelectedChange past its early return.
    /// </summary>
    private bool _hasFetchedOnce;
    
    /// <summary>
    /// Milestone filter for the user list; null means no filter.
    /// </summary>
    private CoachMilestone _selectedMilestoneData;

    protected override void StartFetchItems(int page, int oldPage = -1, bool isForceFetch = false)
    {
        // Ignores requests until isInit is set, and while a fetch is running unless forced.
        if (!isInit || (isFetchingItems && !isForceFetch))
        {
            return;
        }

        base.StartFetchItems(page, oldPage, isForceFetch);
    }
    
    protected override void FetchItems(int page, int oldPage = -1, bool isForceFetch = false)
    {
        base.FetchItems(page, oldPage, isForceFetch);
        
        if (LoadingIcon != null)
        {
            LoadingIcon.SetActive(false);
        }
        
        // Filtering runs in memory on the stored array: baseline users are dropped first, then the
        // search and milestone filters narrow the rest.
        var filteredUsers = _users.Where(u => !u.Baseline).ToArray();
        
        if (!string.IsNullOrEmpty(SearchField.text))
        {
            // Case-insensitive substring match on "First Last", so part of the first name, a space
            // and the start of the last name also match.
            filteredUsers = filteredUsers.Where(u => (u.FirstName + " " + u.LastName).ToLower().Contains(SearchField.text.ToLower())).ToArray();
        }
        
        if (_selectedMilestoneData != null)
        {
            // A user passes only if listed in the milestone's users by Instance and also holding a
            // milestone with the same Id and Value.
            filteredUsers = filteredUsers.Where(u => _selectedMilestoneData.Users.Any(mu => mu.Instance == u.Instance) && u.Milestones.Any((m => m.Id == _selectedMilestoneData.Id && m.Value == _selectedMilestoneData.Value))).ToArray();
        }
        
        // Pages are 1-based: page 2 at 10 per page covers indexes 10 to 19, cut to 10 to 14 when
        // 15 users pass the filters; a page past the end adds no rows.
        var itemIndex = (page - 1) * ItemsPerPage;
        var endItemIndex = Mathf.Min(page * ItemsPerPage - 1, filteredUsers.Length - 1);
        
        pageItems.Clear();
        totalItems = filteredUsers.Length;
        // Rounded up so a last partial page counts, e.g. 25 users at 10 per page gives 3.
        Pagination.TotalPages = Mathf.CeilToInt(totalItems / (float)ItemsPerPage);
        
        for (var i = itemIndex; i <= endItemIndex; i++)
        {
            pageItems.Add(new TableItemCoachUser(filteredUsers[i].Instance, filteredUsers[i]));
        }

        _noUsers.SetActive(pageItems.Count == 0);

        PostFetchItems();
        RenderItems(page);
        
        // Collected after RenderItems so they match the rows just drawn; each row then gets the
        // current filter, null when none.
        _tableCoachItems = TableContent.GetComponentsInChildren<TablePopulateItemCoachUsers>();

        for (var i = 0; i < _tableCoachItems.Length; i++)
        {
            _tableCoachItems[i].RenderView(_selectedMilestoneData);
        }
        
        // Must run before the flag is set: with the flag still false, HandleOnItemSelectedChange
        // skips its same-selection check and draws the milestones panel on first load.
        if (!_hasFetchedOnce)
        {
            HandleOnItemSelectedChange();
            _hasFetchedOnce = true;
        }
    }
    
    public override void Init()
    {
        // Search reruns on every change of the text.
        SearchField.onValueChanged.AddListener((string s) => { SubmitSearch(); });
        _milestoneBackButton.onClick.AddListener(UnselectAllItems);
        _clearMilestoneFilterButton.onClick.AddListener(ClearMilestoneFilter);

        // base.Init is called only when Result is "Success"; any other result just hides the
        // loading icon, and a request error shows a notification.
        Singleton<DataManager>.Instance.RunGetCoroutine<CoachDataResult>("Coach/GetUsers", (data) =>
        {
            if (LoadingIcon != null) LoadingIcon.SetActive(false);

            if (data.Result == "Success")
            {
                pageItems.Clear();
                _users = data.Data.Users;
                _milestones = data.Data.Milestones;
                base.Init();
                // Clears onEndEdit listeners after base.Init, leaving the onValueChanged listener
                // above as the search trigger.
                SearchField.onEndEdit.RemoveAllListeners();
            }
        }, error => {
            NotificationsManager.ShowNotification(NotificationType.ERROR,"Error fetching list of users");
        });
    }

    /// <summary>
    /// Turning the toggle off fires its onValueChanged, so UpdateMilestoneFilter then finds no
    /// selected item and clears the filter; this button is shown only while a filter is active.
    /// </summary>
    private void ClearMilestoneFilter()
    {
        var item = GetSelectedCoachMilestoneItem(out var index);
        item.Toggle.isOn = false;
    }
    
    /// <summary>
    /// Runs whenever a multi-user milestone toggle changes: reads which toggle is now on, updates
    /// the filter label and clear button, redraws the panel so highlight and blur follow, then
    /// refetches the user list.
    /// </summary>
    private void UpdateMilestoneFilter()
    {
        var item = GetSelectedCoachMilestoneItem(out var index);
        
        if (item != null)
        {
            _selectedMilestoneData = item.MilestoneData;
            _statusFilter.text = FormatMilestoneText(_selectedMilestoneData.Id, _selectedMilestoneData.Value);
            _clearMilestoneFilterButton.gameObject.SetActive(true);
        }
        else
        {
            _selectedMilestoneData = null;
            _statusFilter.text = "Status";
            _clearMilestoneFilterButton.gameObject.SetActive(false);
        }
        
        RenderMilestones();
        FetchItems();
    }

    /// <summary>
    /// Returns the first row whose toggle is on and its index in _tableCoachItems, or null and -1
    /// when none is on.
    /// </summary>
    private TableItemCoachUser GetSelectedUser(out int index)
    {
        index = -1;
        
        for (var i = 0; i < _tableCoachItems.Length; i++)
        {
            if (_tableCoachItems[i].Toggle.isOn)
            {
                index = i;
                return _tableCoachItems[i].Data;
            }
        }

        return null;
    }

    /// <summary>
    /// GetComponentsInChildren without includeInactive skips inactive objects, so the index counts
    /// only active rows; RenderMilestones compares it with positions in _milestones.
    /// </summary>
    private CoachMilestoneItem GetSelectedCoachMilestoneItem(out int index)
    {
        index = -1;
        
        var items = _milestonesContainer.GetComponentsInChildren<CoachMilestoneItem>();

        for (var i = 0; i < items.Length; i++)
        {
            if (items[i].Toggle.isOn)
            {
                index = i;
                return items[i];
            }
        }

        return null;
    }
    
    public void HandleOnItemSelectedChange()
    {
        var selectedUser = GetSelectedUser(out var userIndex);
        
        // Compares by reference; after the first load an unchanged selection does no work.
        if (_previousSelectedUser == selectedUser && _hasFetchedOnce)
        {
            return;
        }

        _previousSelectedUser = selectedUser;
        HighlightUserRows(userIndex);
        RenderMilestones();
    }

    /// <summary>
    /// With no selection every row is Neutral; otherwise the row at userIndex is Highlighted and
    /// all others Blurred, e.g. userIndex 1 of 3 rows gives Blurred, Highlighted, Blurred.
    /// </summary>
    private void HighlightUserRows(int userIndex)
    {
        var style = RowRenderStyle.Neutral;
        
        for (var i = 0; i < _tableCoachItems.Length; i++)
        {
            if (_previousSelectedUser != null)
            {
                style = i == userIndex ? RowRenderStyle.Highlighted : RowRenderStyle.Blurred;
            }

            _tableCoachItems[i].RenderStyle(style);
        }
    }

    private void RenderMilestones()
    {
        // single user
        if (_previousSelectedUser != null)
        {
            _milestoneBackButton.gameObject.SetActive(true);
            var userName = _previousSelectedUser.UserData.FirstName + " " + _previousSelectedUser.UserData.LastName;
            _milestoneTitle.text = userName + "'s Milestones";
            // Newest first, parsing each milestone's Date string with DateTime.Parse.
            var milestones = _previousSelectedUser.UserData.Milestones.OrderByDescending(x => DateTime.Parse(x.Date)).ToList();
            
            // hide if we have extra pooled for some reason
            for (var i = milestones.Count; i < _milestonesContainer.transform.childCount; i++)
            {
                _milestonesContainer.transform.GetChild(i).gameObject.SetActive(false);
            }
            
            // The loop above has already hidden every child, so an empty list shows only the
            // message.
            if (milestones.Count == 0)
            {
                _noMilestones.text = userName + " has not reached any milestones yet.";
                _noMilestones.gameObject.SetActive(true);
                return;
            }
            
            for (var i = 0; i < milestones.Count; i++)
            {
                var item = _milestonesContainer.PoolFirstChildGameObject(i);
                item.GetComponent<CoachMilestoneItem>().InitSingleUser(userName, milestones[i]);
                item.SetActive(true);
            }
            
            _noMilestones.gameObject.SetActive(false);
            return;
        }
        
        var selectedMilestoneIndex = -1;
        // Read before the rows are reinitialized so the highlight follows the toggle that is on
        // now.
        GetSelectedCoachMilestoneItem(out selectedMilestoneIndex);
        
        // multi user
        _milestoneBackButton.gameObject.SetActive(false);
        _milestoneTitle.text = "Recent Milestones";
        
        // hide if we have extra pooled for some reason
        for (var i = _milestones.Length; i < _milestonesContainer.transform.childCount; i++)
        {
            _milestonesContainer.transform.GetChild(i).gameObject.SetActive(false);
        }

        if (_milestones.Length == 0)
        {
            _noMilestones.text = "No milestones have been reached recently.";
            _noMilestones.gameObject.SetActive(true);
            return;
        }

        // A selected milestone highlights its own row and blurs the rest; with none selected, all
        // rows are Neutral.
        var hasSelectedMilestone = selectedMilestoneIndex >= 0;

        for (var i = 0; i < _milestones.Length; i++)
        {
            RowRenderStyle rowRenderStyle;

            if (hasSelectedMilestone)
            {
                rowRenderStyle = i == selectedMilestoneIndex ? RowRenderStyle.Highlighted : RowRenderStyle.Blurred;
            }
            else
            {
                rowRenderStyle = RowRenderStyle.Neutral;
            }

            var item = _milestonesContainer.PoolFirstChildGameObject(i);
            // UpdateMilestoneFilter becomes each row's toggle callback.
            item.GetComponent<CoachMilestoneItem>().InitMultiUser(_milestones[i], rowRenderStyle, UpdateMilestoneFilter);
            item.SetActive(true);
        }
        
        _noMilestones.gameObject.SetActive(false);
    }

    /// <summary>
    /// Keyed by milestone Type; CoachMilestoneItem leaves the marker unchanged for types not listed
    /// here.
    /// </summary>
    public static Dictionary<string, SingleUserMilestoneType> SingleUserMilestoneTypes = new Dictionary<string, SingleUserMilestoneType>
    {
        { "positive", new SingleUserMilestoneType { Color = new Color(0.5f, 0.89f, 0.89f), Angle = 45 } },
        { "negative", new SingleUserMilestoneType { Color = new Color(1f, 0.49f, 0.33f), Angle = -45 } }
    };
    
    /// <summary>
    /// Must hold every non-blank Type a multi-user milestone can carry, since InitMultiUser indexes
    /// it directly.
    /// </summary>
    public static Dictionary<string, Color> MultiUserMilestoneTypes = new Dictionary<string, Color>
    {
        { "positive", new Color(0.43f, 0.95f, 0.67f) },
        { "negative", new Color(1f, 0.36f, 0.28f) }
    };

    /// <summary>
    /// A non-blank userName selects the singular "name has" wording, otherwise "users have"; an
    /// unknown id returns an empty string.
    /// </summary>
    public static string FormatMilestoneText(string id, string value, string userName = "")
    {
        var text = "";

        var isSingleUser = !string.IsNullOrWhiteSpace(userName);
        
        if (id == "complete_session")
        {
            string sessionText;
            
            // "1" gives "completed their 1st session", "5" gives "achieved 5 sessions", and a
            // value that isn't a number gives the baseline text.
            if (int.TryParse(value, out var sessionValue))
            {
                sessionText = sessionValue == 1 ? "completed their 1st session" : $"achieved {sessionValue} sessions";
            }
            else
            {
                sessionText = "completed their initial baseline";
            }
            
            text = (isSingleUser ? userName + " has" : "users have") + " " + sessionText;
        }
        else if (id == "improvement_rate")
        {
            // An unparsable value leaves improvementRate at 0.
            float.TryParse(value, out var improvementRate);
            text = $"{(isSingleUser ? userName + " has" : "users have")} achieved an improvement rate of {improvementRate}%";
        }
        else if (id == "session_inactivity")
        {
            // The value holds "count,unit" and must contain a comma: "3,day" gives "3 days",
            // "1,month" gives "1 month", and any unit other than "day" reads as months.
            var splitValue = value.Split(',');
            var timeCount = int.TryParse(splitValue[0], out var result) ? result : 0;
            var timeFrame = splitValue[1] == "day"
                ? timeCount == 1 ? "1 day" : timeCount.ToString() + " days"
                : timeCount == 1 ? "1 month" : timeCount.ToString() + " months";
            text = $"{(isSingleUser ? userName + " has been" : "users have been")} inactive for {timeFrame}";
        }
        else if (id == "weekly_session_streak")
        {
            // An unparsable value gives 0, shown as "0 sessions".
            int.TryParse(value, out var weeklySessionsCount);
            var sessionText = weeklySessionsCount == 1 ? "1 session" : weeklySessionsCount.ToString() + " sessions";
            text = $"{(isSingleUser ? userName + " has" : "users have")} completed {sessionText} in 1 week";
        }
        else if (id == "new_signup")
        {
            text = $"{(isSingleUser ? userName + " has" : "users have")} signed up using your referral link!";
        }
        else if (id == "new_signup_baseline")
        {
            text = $"{(isSingleUser ? userName + " has" : "users have")} signed up for a free attention test using your referral link!";
        }
        else if (id == "b2b2c_user_decline")
        {
            text = $"{(isSingleUser ? userName + " has" : "users have")} not accepted the invitation to join your organization.";
        }
        else if (id == "b2b2c_upgrade")
        {
            text = $"{(isSingleUser ? userName + " has" : "users have")} upgraded to a paid account!";
        }

        return text;
    }

    public static string FormatDate(DateTime date)
    {
        // Counts whole calendar days, ignoring time of day: future dates give "Today", 1 gives
        // "Yesterday", 2 to 7 give e.g. "3 days ago", and older dates get the pretty date string.
        var dateDiff = (DateTime.Today.Date - date.Date).Days;

        if (dateDiff <= 0)
        {
            return "Today";
        } 
        
        if (dateDiff <= 1)
        {
            return "Yesterday";
        } 
        
        if (dateDiff <= 7)
        {
            return $"{dateDiff} days ago";
        }
        
        return Extensions.ToDateStringPretty(date);
    }
}

/// <summary>
/// Table row data wrapping a CoachUser; FetchItems passes the user's Instance as the ID.
/// </summary>
public class TableItemCoachUser : TableItem {
    public CoachUser UserData;

    public TableItemCoachUser(string ID, CoachUser user) : base(ID) {
        UserData = user;
    }
}
