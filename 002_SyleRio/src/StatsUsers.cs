/*
 * Drives a pane for choosing which users or groups a stats view is filtered by. The group list,
 * user list, search suggestions and selected-items list all reuse the same row pattern: child 0 of
 * each wrapper is a hidden template, and rows from child 1 on are reused or cloned from it. Picks
 * go into the pending selectedUsers / selectedGroups, which hold either users or groups, never
 * both, up to 10 of either. Apply copies them into AppliedUsers / AppliedGroups and raises
 * OnApplyFilters. OnEnable calls Clear, which rebuilds the pending selection from the applied one,
 * so closing without Apply drops unapplied picks.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

public class StatsUsers : MonoBehaviour
{
    [Header("List Wrappers")]
    public Transform GroupListWrapper;
    public Transform UserListWrapper;
    public Transform UserSelectedWrapper;
    public GameObject UserListLoader;
    public Transform DropdownSortUsersWrapper;

    [Header("Autocomplete Input Field")]
    public TMP_InputField SearchUserField;

    public GameObject AutoCompleteDropdown;
    public Transform AutoCompleteWrapper;

    [Header("Labels")]
    public TextMeshProUGUI SelectedUsersCount;

    /// <summary>
    /// When false, the ALL row is not added to user lists and RedrawSelectedUsersList and
    /// GetAppliedUsersForAPI ignore selected groups.
    /// </summary>
    public bool AbleSelectGroups = true; // Enables Group selection
    public TextMeshProUGUI GroupsListTitle;
    public GameObject SelectUsersPaneAnim;
    public UnityEvent OnApplyFilters = new UnityEvent();

    /// <summary>
    /// Sort order reused when FillUserList is called without sortBy, so a newly chosen group keeps
    /// the last sort picked from the dropdown.
    /// </summary>
    private string currentSort = "HIGH TO LOW";
    /// <summary>
    /// Pending user picks; at most 10, checked before each add. Emptied whenever a group or the ALL
    /// row is picked.
    /// </summary>
    private List<GetUsersInGroupUser> selectedUsers = new List<GetUsersInGroupUser>();
    /// <summary>
    /// Pending group picks keyed by group instance with the display name as value. Emptied whenever
    /// a single user is picked, and at most 10 entries.
    /// </summary>
    private Dictionary<string, string> selectedGroups = new Dictionary<string, string>();
    /// <summary>
    /// Sorted users of the group now shown. It is the same list object the rows are built from, so
    /// when AbleSelectGroups is set it also holds the ALL entry at index 0.
    /// </summary>
    private List<GetUsersInGroupUser> availableUsersInGroup = new List<GetUsersInGroupUser>();
    /// <summary>
    /// Every user, fetched once in OnEnable and kept for later enables. Null until that request
    /// returns, and while null both search and the "all" group show nothing.
    /// </summary>
    private List<GetUsersInGroupUser> allUsers;

    [HideInInspector]
    public List<GetUsersInGroupUser> AppliedUsers = new List<GetUsersInGroupUser>();

    [HideInInspector]
    public Dictionary<string, string> AppliedGroups = new Dictionary<string, string>();

    private string currentGroupInstance;
    private string currentGroupName;
    private HoverStyling selectedGroupStyling = null;

    private IEnumerator Start()
    {
        // Hide template objects
        GroupListWrapper.GetChild(0).gameObject.SetActive(false);
        // Each wrapper keeps child 0 as a hidden template; visible rows are its clones from child
        // 1 onward.
        UserListWrapper.GetChild(0).gameObject.SetActive(false);
        UserSelectedWrapper.GetChild(0).gameObject.SetActive(false);
        AutoCompleteWrapper.GetChild(0).gameObject.SetActive(false);
        SelectUsersPaneAnim.SetActive(false);
        UserListLoader.SetActive(false);

        AutoCompleteDropdown.SetActive(false);

        var sortDropdowns = DropdownSortUsersWrapper.GetComponentsInChildren<Button>();
        // Buttons are indexed in GetComponentsInChildren order. Index 0 gets no listener, and 1 to
        // 4 each refill the current group with one sort key.
        sortDropdowns[1].onClick.AddListener(() => FillUserList(currentGroupInstance, currentGroupName, "HIGH TO LOW"));
        sortDropdowns[2].onClick.AddListener(() => FillUserList(currentGroupInstance, currentGroupName, "LOW TO HIGH"));
        sortDropdowns[3].onClick.AddListener(() => FillUserList(currentGroupInstance, currentGroupName, "A TO Z"));
        sortDropdowns[4].onClick.AddListener(() => FillUserList(currentGroupInstance, currentGroupName, "Z TO A"));

        // Wait for the DataManager instance to be fully initialized, both our and Data's references to get our instance and user auth data
        yield return new WaitUntil(() => DataManager.Instance.OrganizationInfo != null);

        // Group display titlt
        if (DataManager.Instance.UserAuthData.role == "ORG_ADMIN")
        {
            // For an ORG_ADMIN with exactly one group, the title shows that group's name.
            // Otherwise it reads "My Groups". Other roles keep the title as it is.
            if (DataManager.Instance.OrganizationInfo.OrgGroups.Length == 1)
            {
                GroupsListTitle.text = DataManager.Instance.OrganizationInfo.OrgGroups[0].GroupName;
            }
            else
            {
                GroupsListTitle.text = "My Groups";
            }
        }

        // Fill group list
        FillGroupList(DataManager.Instance.OrganizationInfo.OrgGroups.ToDictionary(e => e.Instance, e => e.GroupName));
    }

    /// <summary>
    /// Refreshes the autocomplete dropdown for the typed text. Matching is case-insensitive and
    /// looks for a substring of "First Last". For example, "an s" matches "Jan Smith".
    /// </summary>
    public void OnSearchUser(string user)
    {
        user = user.ToLower();
        // Blank or whitespace-only text hides the dropdown. Text typed before allUsers has loaded
        // leaves the dropdown as it is.
        if (user.Trim().Length == 0)
        {
            AutoCompleteDropdown.SetActive(false);
            return;
        }
        else if (allUsers == null)
        {
            return;
        }

        if (!AutoCompleteDropdown.activeSelf)
        {
            AutoCompleteDropdown.SetActive(true);
        }

        // For search, we select from all users rather than the assigned group given that different groups may use multiple roles
        List<GetUsersInGroupUser> matchingUsers = allUsers.Where(e => e.sVelvoLioUserId != "all" && (e.FirstName + " " + e.LastName).ToLower().Contains(user)).ToList();

        // Hide all options besides first (plus one because we keep the first child as template)
        for (int i = 1; i < AutoCompleteWrapper.childCount; i++)
        {
            AutoCompleteWrapper.GetChild(i).gameObject.SetActive(false);
        }

        // Fill autocomplete with matching users
        for (int i = 0; i < Mathf.Min(5, matchingUsers.Count); i++)
        {
            Transform optionObj;
            // Reuse or create new option
            if (AutoCompleteWrapper.childCount > i + 1) optionObj = AutoCompleteWrapper.GetChild(i + 1);
            else
            {
                optionObj = Instantiate(AutoCompleteWrapper.GetChild(0), AutoCompleteWrapper);
            }

            optionObj.GetComponentInChildren<TextMeshProUGUI>().text = matchingUsers[i].FirstName + " " + matchingUsers[i].LastName;
            optionObj.gameObject.SetActive(true);
            var button = optionObj.GetComponentInChildren<Button>();
            // Pooled rows keep old listeners, so they are dropped before the new one is added.
            button.onClick.RemoveAllListeners();

            // Copy of i for the lambda; capturing i itself would give its final value to every
            // button.
            int idx = i;
            button.onClick.AddListener(() =>
            {
                // Picking a suggestion does nothing once 10 users are selected. It also does
                // nothing if the user is already picked.
                if (selectedUsers.Count < 10)
                {
                    // A duplicate is detected by sVelvoLioUserId, not by name, so two people with the
                    // same name can both be picked.
                    if (selectedUsers.Any(e => e.sVelvoLioUserId == matchingUsers[idx].sVelvoLioUserId)) return; // Can't select same user twice
                    selectedUsers.Add(matchingUsers[idx]);

                    // If we're selecting users, we clear any selected groups
                    selectedGroups.Clear();

                    // Clearing the field calls OnSearchUser with empty text if it is wired to the
                    // field's change event, and that hides the dropdown.
                    SearchUserField.text = "";
                    RedrawSelectedUsersList();
                }
            });
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(AutoCompleteDropdown.GetComponent<RectTransform>());
    }

    private void OnEnable()
    {
        // Resets pending picks to the applied ones each time the pane is shown.
        Clear();

        // We get all users to allow quick search
        if (allUsers == null)
        {
            DataManager.Instance.RunCoroutine(APIUtils.GET_API_Call<GetUsersInGroup>(
                DataManager.Instance,
                "stats/GetUsersInGroup",
                (GetUsersInGroup data) =>
                {
                    allUsers = data.Data.ToList();
                }));
        }
    }

    /// <summary>
    /// Rebuilds the layout of this panel, the user pane and this object's first child. It runs once
    /// right away and again at the end of the frame, so sizes that depend on children resized in
    /// the first pass settle too.
    /// </summary>
    IEnumerator RefreshFullLayout()
    {
        RectTransform[] rects = new RectTransform[] { transform.GetComponent<RectTransform>(), SelectUsersPaneAnim.GetComponent<RectTransform>(), transform.GetChild(0).GetComponent<RectTransform>() };

        foreach (var rect in rects) LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
        yield return new WaitForEndOfFrame();
        foreach (var rect in rects) LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
    }

    // {groupInstance: groupName}
    private void FillGroupList(Dictionary<string, string> groups)
    {
        // Create all users group option
        Dictionary<string, string> allGroup = new Dictionary<string, string>();
        allGroup.Add("all", "All Users");
        groups = allGroup.Concat(groups).ToDictionary(k => k.Key, v => v.Value);

        // Hide all options besides first (plus one because we keep the first child as template)
        for (int i = 1; i < GroupListWrapper.childCount; i++)
        {
            GroupListWrapper.GetChild(i).gameObject.SetActive(false);
        }

        // Fill groups
        for (int i = 0; i < groups.Count; i++)
        {
            string instance = groups.ElementAt(i).Key;
            string groupName = groups.ElementAt(i).Value;
            Transform groupObj;

            // Reuse or create new option
            if (GroupListWrapper.childCount > i + 1) groupObj = GroupListWrapper.GetChild(i + 1);
            else
            {
                groupObj = Instantiate(GroupListWrapper.GetChild(0), GroupListWrapper);
            }

            groupObj.GetComponentInChildren<TextMeshProUGUI>().text = groupName;
            groupObj.gameObject.SetActive(true);
            var button = groupObj.GetComponent<Button>();
            var hoverStyle = groupObj.GetComponent<HoverStyling>();
            // Pooled rows may still carry the forced highlight from an earlier selection, so each
            // one is reset first.
            hoverStyle.SetForceHoverState(false, HoverStyling.State.HoverIn);
            button.onClick.RemoveAllListeners();

            button.onClick.AddListener(() =>
            {
                // Only one group stays highlighted. The last one is kept in selectedGroupStyling
                // so it can be cleared on the next click or by Clear.
                if (selectedGroupStyling != null)
                {
                    selectedGroupStyling.SetForceHoverState(false, HoverStyling.State.HoverIn);
                }
                selectedGroupStyling = hoverStyle;
                hoverStyle.SetForceHoverState(true, HoverStyling.State.HoverIn);

                SelectUsersPaneAnim.SetActive(true);
                StartCoroutine(RefreshFullLayout());

                FillUserList(instance, groupName);
            });
        }
    }

    /// <summary>
    /// Shows the users of one group, sorted and with an optional leading ALL row, and wires their
    /// clicks. "all" uses the cached allUsers right away, and any other group is fetched from the
    /// API. Group and name are stored first so the sort buttons can reload the same group.
    /// </summary>
    private void FillUserList(string group, string groupName, string sortBy = null)
    {
        UserListLoader.SetActive(true);
        currentGroupInstance = group;
        currentGroupName = groupName;
        availableUsersInGroup = new List<GetUsersInGroupUser>();

        System.Action<List<GetUsersInGroupUser>> callback = (List<GetUsersInGroupUser> users) =>
        {
            // With no sortBy, the previous sort is used. The applied value then becomes
            // currentSort and the dropdown label.
            if (sortBy == null) sortBy = currentSort;
            if (sortBy == "HIGH TO LOW")
            {
                users = users.OrderByDescending(e => e.fFinalBaseline).ToList();
            }
            else if (sortBy == "LOW TO HIGH")
            {
                users = users.OrderBy(e => e.fFinalBaseline).ToList();
            }
            else if (sortBy == "A TO Z")
            {
                users = users.OrderBy(e => e.FirstName).ToList();
            }
            else if (sortBy == "Z TO A")
            {
                users = users.OrderByDescending(e => e.FirstName).ToList();
            }
            availableUsersInGroup = users;
            currentSort = sortBy;
            DropdownSortUsersWrapper.transform.parent.GetComponent<TextMeshProUGUI>().text = sortBy;

            // Row 0 (child 1) is a pseudo-user "ALL" that selects the whole group. Because it is
            // inserted here, each real user's index is shifted by one.
            if (AbleSelectGroups)
            {
                users.Insert(0, new GetUsersInGroupUser { sVelvoLioUserId = "all", FirstName = "ALL" }); // All group options
            }

            // Hide all options besides first (plus one because we keep the first child as template)
            for (int i = 1; i < UserListWrapper.childCount; i++)
            {
                UserListWrapper.GetChild(i).gameObject.SetActive(false);
            }

            // Fill users
            for (int i = 0; i < users.Count; i++)
            {
                Transform userObj;
                // Reuse or create new option
                if (UserListWrapper.childCount > i + 1) userObj = UserListWrapper.GetChild(i + 1);
                else
                {
                    userObj = Instantiate(UserListWrapper.GetChild(0), UserListWrapper);
                }

                userObj.GetComponentInChildren<TextMeshProUGUI>().text = users[i].FirstName + " " + users[i].LastName;
                userObj.gameObject.SetActive(true);
                var button = userObj.GetComponent<Button>();
                var hoverStyle = userObj.GetComponent<HoverStyling>();

                if (users[i].sVelvoLioUserId == "all")
                {
                    // The ALL row is disabled when this group is already selected, and a user row
                    // when that user is already picked. This greys out choices that would be
                    // ignored.
                    hoverStyle.IsDisabled = selectedGroups.ContainsKey(group);
                }
                else
                {
                    hoverStyle.IsDisabled = selectedUsers.Any(e => e.sVelvoLioUserId == users[i].sVelvoLioUserId);
                }

                hoverStyle.SetForceHoverState(false, HoverStyling.State.HoverIn);
                button.onClick.RemoveAllListeners();

                int idx = i;
                button.onClick.AddListener(() =>
                {
                    if (users[idx].sVelvoLioUserId == "all")
                    {
                        // Picking ALL replaces any user picks. It re-enables their rows, using the
                        // list index plus one to skip the template child.
                        if (selectedUsers.Count > 0)
                        {
                            // Reset disabled state for previously selected users
                            foreach (var selectedUser in selectedUsers)
                            {
                                int childIdx = users.FindIndex(e => e.sVelvoLioUserId == selectedUser.sVelvoLioUserId) + 1;
                                UserListWrapper.GetChild(childIdx).GetComponent<HoverStyling>().IsDisabled = false;
                            }
                            selectedUsers.Clear();
                        }
                        // Picking ALL of "all" replaces every group pick. Picking ALL of one group
                        // drops the "all" pick if present and adds the group, up to 10.
                        if (group == "all")
                        {
                            if (selectedGroups.ContainsKey("all")) return;
                            selectedGroups.Clear();
                            selectedGroups.Add(group, "All Users");
                        }
                        else
                        {
                            if (selectedGroups.ContainsKey("all")) selectedGroups.Clear();

                            if (selectedGroups.ContainsKey(group)) return; // Can't select same group twice (shouldn't happen due to disabled state)
                            if (selectedGroups.Count < 10) selectedGroups.Add(group, groupName);
                        }

                        hoverStyle.IsDisabled = true;
                    }
                    else
                    {
                        if (selectedUsers.Count < 10)
                        {
                            if (selectedUsers.Any(e => e.sVelvoLioUserId == users[idx].sVelvoLioUserId)) return; // Can't select same user twice (shouldn't happen due to disabled state)
                            hoverStyle.IsDisabled = true;
                            selectedUsers.Add(users[idx]);
                            // Picking a user drops any group picks. It re-enables the ALL row at
                            // child 1, which is the first row after the template.
                            if (selectedGroups.Count > 0)
                            {
                                UserListWrapper.GetChild(1).GetComponent<HoverStyling>().IsDisabled = false; // Enable all group option
                                selectedGroups.Clear();
                            }
                        } else return;
                    }

                    RedrawSelectedUsersList();
                });
            }
        };

        // The "all" group needs no request, but while allUsers is still null the loader is hidden
        // and the list stays unfilled.
        if (group == "all")
        {
            UserListLoader.SetActive(false);
            if (allUsers != null) callback.Invoke(allUsers);
        }
        else
        {
            DataManager.Instance.RunCoroutine(APIUtils.GET_API_Call<GetUsersInGroup>(
                DataManager.Instance,
                "stats/GetUsersInGroup" + (group != "all" ? "&Group=" + group : ""),
                (GetUsersInGroup data) =>
                {
                    // The loader is hidden on any reply, but the list is filled only when Result
                    // is "Success". Otherwise the previous rows stay.
                    if (data.Result == "Success")
                    {
                        callback.Invoke(data.Data.ToList());
                    }
                    UserListLoader.SetActive(false);
                },
                (UnityWebRequest req) =>
                {
                    UserListLoader.SetActive(false); // In case of error
                }));
        }
    }

    /// <summary>
    /// Rebuilds the chips for the pending selection and updates the counter. Groups are shown when
    /// any are selected and groups are enabled; otherwise users are shown. For example, 3 groups
    /// give "3 GROUPS SELECTED • 7 LEFT".
    /// </summary>
    private void RedrawSelectedUsersList()
    {
        List<string> selectedUsersFormat;
        if (AbleSelectGroups && selectedGroups.Count > 0)
        {
            SelectedUsersCount.text = $" {selectedGroups.Count} GROUPS SELECTED • {10 - selectedGroups.Count} LEFT";
            selectedUsersFormat = selectedGroups.Select(e => e.Value).ToList();
        }
        else
        {
            SelectedUsersCount.text = $" {selectedUsers.Count} USERS SELECTED • {10 - selectedUsers.Count} LEFT";
            selectedUsersFormat = selectedUsers.Select(e => e.FirstName + " " + e.LastName).ToList();
        }

        // Hide all options besides first (plus one because we keep the first child as template)
        for (int i = 1; i < UserSelectedWrapper.childCount; i++)
        {
            UserSelectedWrapper.GetChild(i).gameObject.SetActive(false);
        }

        // Fill groups
        for (int i = 0; i < selectedUsersFormat.Count; i++)
        {
            Transform userObj;
            // Reuse or create new option
            if (UserSelectedWrapper.childCount > i + 1) userObj = UserSelectedWrapper.GetChild(i + 1);
            else
            {
                userObj = Instantiate(UserSelectedWrapper.GetChild(0), UserSelectedWrapper);
            }

            userObj.GetComponentInChildren<TextMeshProUGUI>().text = selectedUsersFormat[i];
            userObj.gameObject.SetActive(true);
            var button = userObj.GetComponentInChildren<Button>(); // Remove "X" button instead
            button.onClick.RemoveAllListeners();

            int idx = i;
            // Each chip removes its own entry. Its index idx matches the order of selectedGroups
            // or selectedUsers, because both this loop and the listener enumerate that same
            // collection, and the list is redrawn after every removal.
            button.onClick.AddListener(() =>
            {
                if (selectedGroups.Count > 0)
                {
                    string key = selectedGroups.ElementAt(idx).Key;
                    selectedGroups.Remove(key);
                    if (currentGroupInstance == key)
                    {
                        // The ALL row is re-enabled only if the removed group is the one whose
                        // users are listed.
                        UserListWrapper.GetChild(1).GetComponent<HoverStyling>().IsDisabled = false; // Re-enable group selection
                    }
                }
                else
                {
                    // availableUsersInGroup also holds the ALL entry at 0, so +1 only skips the
                    // template. For example, a user at index 2 maps to child 3.
                    int childIdx = availableUsersInGroup.FindIndex(e => e.sVelvoLioUserId == selectedUsers[idx].sVelvoLioUserId) + 1;
                    UserListWrapper.GetChild(childIdx).GetComponent<HoverStyling>().IsDisabled = false;

                    selectedUsers.RemoveAt(idx);
                }
                RedrawSelectedUsersList();
            });
        }
    }

    /// <summary>
    /// Copies the pending picks so later edits don't change the applied filter, notifies listeners,
    /// then hides the pane. The next OnEnable then starts from these values.
    /// </summary>
    public void Apply() // Press "Apply" button, apply chosen filters and render users
    {
        AppliedUsers = new List<GetUsersInGroupUser>(selectedUsers);
        AppliedGroups = new Dictionary<string, string>(selectedGroups);
        OnApplyFilters.Invoke();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Discards pending changes by reloading them from the applied filter, and clears the group
    /// highlight. It also closes the user pane and rebuilds the group list when organization data
    /// is ready.
    /// </summary>
    public void Clear() // Reset all selections and fill list
    {
        if (selectedGroupStyling != null)
        {
            selectedGroupStyling.SetForceHoverState(false, HoverStyling.State.HoverIn);
        }
        selectedGroupStyling = null;

        selectedUsers = new List<GetUsersInGroupUser>(AppliedUsers);
        selectedGroups = new Dictionary<string, string>(AppliedGroups);
        RedrawSelectedUsersList();

        SelectUsersPaneAnim.SetActive(false);
        StartCoroutine(RefreshFullLayout());

        if (DataManager.Instance.OrganizationInfo != null) FillGroupList(DataManager.Instance.OrganizationInfo.OrgGroups.ToDictionary(e => e.Instance, e => e.GroupName));
    }

    /// <summary>
    /// Builds a query fragment for the applied filter. Users win over groups, and a first user with
    /// id "all" gives "&amp;Users=all". Otherwise it gives ids joined by commas, for example
    /// "&amp;Users=12,34", or group instances as "&amp;Groups=a,b". With nothing applied, it
    /// returns an empty string.
    /// </summary>
    public string GetAppliedUsersForAPI()
    {
        if (AppliedUsers.Count > 0)
        {
            if (AppliedUsers[0].sVelvoLioUserId == "all")
            {
                return "&Users=all";
            }
            else return "&Users=" + string.Join(",", AppliedUsers.Select(e => e.sVelvoLioUserId));
        }
        else if (AbleSelectGroups && AppliedGroups.Count > 0)
        {
            return "&Groups=" + string.Join(",", AppliedGroups.Select(e => e.Key));
        }

        return "";
    }

    /// <summary>
    /// Replaces AppliedUsers with a list set from outside and redraws. Only the count is compared,
    /// so a list with the same number of entries leaves things unchanged. The list is stored
    /// without copying.
    /// </summary>
    public void RenderUsers(List<GetUsersInGroupUser> users) // Outside data modification
    {
        if (AppliedUsers.Count == users.Count) return;
        AppliedUsers = users;
        RedrawSelectedUsersList();
    }

    /// <summary>
    /// Closing also clears the search text and hides suggestions. Opening triggers OnEnable, and so
    /// Clear.
    /// </summary>
    public void TogglePane(bool toggle)
    {
        if (!toggle)
        {
            SearchUserField.text = "";
            AutoCompleteDropdown.SetActive(false);
        }
        gameObject.SetActive(toggle);
    }

    /// <summary>
    /// Reopens the suggestions on focus only if text is already present. Otherwise the search
    /// handler opens them while typing.
    /// </summary>
    public void ClickSearchbar()
    {
        if (SearchUserField.text.Length > 0)
        {
            AutoCompleteDropdown.SetActive(true);
        }
    }
}
