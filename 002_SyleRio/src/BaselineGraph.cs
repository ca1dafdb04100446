/*
 * Draws a scatter chart of users' baselines, with the final baseline on the horizontal axis and
 * the initial baseline on the vertical axis. It also draws two pairs of crossing lines, one for
 * the selected users' average and one for the group aggregation average. FetchData loads the data,
 * fills the legends, places one numbered marker per rendered user, fits the view range and then
 * draws the cross lines. Update polls the mouse each frame to highlight lines and markers and to
 * pick a marker on click. Markers are children of UserPointsContainer named UserPoint1, UserPoint2
 * and so on, and index i in userPoints, RenderedUsers and the hover lists maps to UserPoint(i+1).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ChartAndGraph;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

public class BaselineGraph : StatsGraph
{
    public GraphChart Graph;

    public Transform UserPointsContainer;

    [Header("Graph Edge Labels")]
    public TextMeshProUGUI LabelHoverX;
    public TextMeshProUGUI LabelHoverY;
    public TextMeshProUGUI LabelHoverPointX;
    public TextMeshProUGUI LabelHoverPointY;

    [Header("Legends")]
    public TextMeshProUGUI SelectedUsersLegend;
    public TextMeshProUGUI AllGroupsLegend;
    public TextMeshProUGUI OrgDataDisplay;
    /// <summary>
    /// Legend texts as authored in the scene, kept as templates whose %1% and %2% placeholders are
    /// replaced with the initial and final baseline averages on every load.
    /// </summary>
    string SelectedUsersDefaultStr;
    string AllGroupsDefaultStr;

    [Header("Lines Hover Colors")]
    public Color AllGroupsLabelColor;
    public Color UsersLabelColor;
    public Color UserLabelColor;

    [Header("Points Hover Colors")]
    public Color UserPointsHoverColor;
    public Color UserPointsSelectedColor;

    /// <summary>
    /// Background color read from the template marker in Awake; markers are reset to it when
    /// unhovered or unselected.
    /// </summary>
    Color UserPointsUnhoverColor;

    /// <summary>
    /// View range as (start, end) along the horizontal axis (final baseline) and the vertical axis
    /// (initial baseline). Update uses them as the mouse hit box, and CrossLinesAtPoint uses them
    /// as line extents.
    /// </summary>
    Vector2 maxX;
    Vector2 maxY;

    /// <summary>
    /// Which cross-line pair is highlighted: empty for none, "Average" or "AllGroups"; at most one
    /// at a time.
    /// </summary>
    string lineHover = "";

    /// <summary>
    /// Maps a line category name to the coordinate it was drawn at, e.g. AverageCB to its x and
    /// AverageIB to its y; filled by CrossLinesAtPoint and read by the hover tests.
    /// </summary>
    Dictionary<string, float> points = new Dictionary<string, float>();
    /// <summary>
    /// Marker positions in graph units, with x as final baseline and y as initial baseline, in
    /// RenderedUsers order.
    /// </summary>
    List<Vector2> userPoints = new List<Vector2>();
    /// <summary>
    /// Zero-based indices of the markers that were under the mouse in the last frame, in ascending
    /// order as Update builds them.
    /// </summary>
    List<int> hoveredUserPoints = new List<int>();
    /// <summary>
    /// Null when no marker is selected. While a selection holds, areHoverPointsSelected is true and
    /// mouse hover no longer moves the point cross lines or labels.
    /// </summary>
    List<int> selectedUserPoints;
    bool areHoverPointsSelected;

    GetBaselineStatsResponseData responseData;

    [Header("Materials")]
    public Material AllGroupsMaterialHover;
    public Material UsersMaterialHover;
    public Material UserMaterialHover;

    /// <summary>
    /// Default line materials cached in Awake so that unhover and unselect can restore them after a
    /// hover material was applied.
    /// </summary>
    Material AllGroupsMaterial;
    Material UsersMaterial;
    Material UserMaterial;

    [Header("Averages")]
    float averageSelectedIB;
    float averageSelectedCB;
    float averageOrgIB;
    float averageOrgCB;

    private void Awake()
    {
        // Templates must be read before FetchData rewrites the legend text, or the placeholders
        // would be lost.
        SelectedUsersDefaultStr = SelectedUsersLegend.text;
        AllGroupsDefaultStr = AllGroupsLegend.text;

        // Initial view of 0 to 7 horizontally and 0 to 5 vertically; because the origin is 0, the
        // end equals the view size set below.
        maxX = new Vector2(0, 7);
        maxY = new Vector2(0, 5);

        // Init is inherited and runs before the template marker is read and hidden.
        Init();

        // Child 0 of the container is the template marker. AddUserPoint clones it and counts it
        // when deciding whether a marker already exists, so it is hidden but kept.
        UserPointsUnhoverColor = UserPointsContainer.GetChild(0).Find("Background").GetComponent<Image>().color;
        UserPointsContainer.GetChild(0).gameObject.SetActive(false);

        HideLineLabels();
        LabelHoverPointX.gameObject.SetActive(false);
        LabelHoverPointY.gameObject.SetActive(false);


        // Fixed view so the chart does not rescale itself; FetchData later replaces this range
        // with one fitted to the data.
        Graph.DataSource.AutomaticVerticallView = false;
        Graph.DataSource.HorizontalViewOrigin = maxX.x;
        Graph.DataSource.HorizontalViewSize = maxX.y;
        Graph.DataSource.VerticalViewOrigin = maxY.x;
        Graph.DataSource.VerticalViewSize = maxY.y;

        // Markers are UI objects, not chart points, so they must be re-placed after each chart
        // redraw.
        Graph.OnRedraw.AddListener(OnGraphRedraw);

        // The HoverPointX material is taken as the default for the point cross lines; these
        // category names must exist on the chart.
        AllGroupsMaterial = Graph.DataSource.GetCategoryData("AllGroupsIB").LineMaterial;
        UsersMaterial = Graph.DataSource.GetCategoryData("AverageIB").LineMaterial;
        UserMaterial = Graph.DataSource.GetCategoryData("HoverPointX").LineMaterial;
    }

    private void ShowFakeData()
    {
        // Lines and legends are set inside one batch; the markers are UI objects and are added
        // after it.
        Graph.DataSource.StartBatch();

        // User Average
        CrossLinesAtPoint("AverageCB", "AverageIB", 1, 4f);

        // All Groups
        CrossLinesAtPoint("AllGroupsCB", "AllGroupsIB", 3.5f, 2.53f);

        // Legends get the same two-decimal formatting as real data, e.g. 1 becomes "1.00".
        SelectedUsersLegend.text = SelectedUsersDefaultStr.Replace("%1%", (1).ToString("0.00")).Replace("%2%", (4).ToString("0.00"));
        AllGroupsLegend.text = AllGroupsDefaultStr.Replace("%1%", (3.5f).ToString("0.00")).Replace("%2%", (2.53f).ToString("0.00"));

        Graph.DataSource.EndBatch();

        AddUserPoint(1, 0.3f, 1.3f);
        AddUserPoint(2, 2.5f, 3.9f);
        AddUserPoint(3, 3.4f, 2.9f);
        AddUserPoint(4, 4.3f, 1.2f);
        AddUserPoint(5, 4.5f, 3.8f);
        AddUserPoint(6, 4.55f, 3.85f);
    }

    public override void FetchData(bool useFakeData = false)
    {
        // With fake data no request is made and LoadingObject is left untouched.
        if (useFakeData)
        {
            ShowFakeData();
            return;
        }

        LoadingObject.SetActive(true);

        // The query parameter is added only when a group is chosen; the applied user filters are
        // appended after it.
        string useAggregatedResults = "";
        if (Filters.SelectedGroup != null)
            useAggregatedResults += "&GroupAggregation=" + Filters.SelectedGroup.Instance;

        // The request runs through DataManager's coroutine runner; the first callback handles a
        // response, the second a failed request.
        Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<GetBaselineStatsResponse>(dataManager, $"Stats/CompareUsersBaseline{useAggregatedResults}" + UserFilters.GetAppliedUsersForAPI(), (response) =>
        {
            // On any other Result the chart is left as it was, but the loader is still hidden
            // below.
            if (response.Result == "Success")
            {
                GetBaselineStatsResponseData responseData = response.Data;

                // Kept for OnUserOrderChanged, which rebuilds the markers from it without
                // refetching.
                this.responseData = responseData;
                // The filter list receives each user's final baseline as text.
                UserFilters.RenderUsers(responseData.Users.Select(e => new GetUsersInGroupUser()
                {
                    FirstName = e.FirstName,
                    LastName = e.LastName,
                    sVelvoLioUserId = e.sVelvoLioUserId,
                    fFinalBaseline = e.fFinalBaseline.ToString()
                }).ToList());

                // Hover state, point labels and point cross lines are reset before the markers are
                // rebuilt, so no stale index refers to a marker that is about to be reused for
                // another user.
                hoveredUserPoints.Clear();
                LabelHoverPointX.gameObject.SetActive(false);
                LabelHoverPointY.gameObject.SetActive(false);
                Graph.DataSource.ClearCategory("HoverPointX");
                Graph.DataSource.ClearCategory("HoverPointY");

                // Every marker, including the template, is hidden; AddUserPoint re-activates one
                // marker per rendered user.
                userPoints.Clear();

                foreach (Transform child in UserPointsContainer)
                    child.gameObject.SetActive(false);

                Graph.DataSource.StartBatch();

                // Sentinels chosen so that the first real value replaces them; they stay in place
                // only when there is neither a group aggregation nor any user.
                float xMin = 999;
                float xMax = -999;
                float yMin = 999;
                float yMax = -999;

                Vector2? groupAggregationAverage = null;
                Vector2? usersAverage = null;

                // The group average seeds the bounds, so the view always includes its cross point.
                if (responseData.GroupAggregation != null)
                {
                    AllGroupsLegend.text = AllGroupsDefaultStr.Replace("%1%", responseData.GroupAggregation.fInitialBaseline.ToString("0.00")).Replace("%2%", responseData.GroupAggregation.fFinalBaseline.ToString("0.00"));

                    // Average of the aggregated group
                    averageOrgIB = responseData.GroupAggregation.fInitialBaseline;
                    averageOrgCB = responseData.GroupAggregation.fFinalBaseline;

                    // x carries the final baseline and y the initial baseline throughout.
                    xMin = responseData.GroupAggregation.fFinalBaseline;
                    xMax = responseData.GroupAggregation.fFinalBaseline;
                    yMin = responseData.GroupAggregation.fInitialBaseline;
                    yMax = responseData.GroupAggregation.fInitialBaseline;

                    groupAggregationAverage = new Vector2(responseData.GroupAggregation.fFinalBaseline, responseData.GroupAggregation.fInitialBaseline);

                    // OrgDataDisplay text also becomes the org name in the downloaded report.
                    if (Filters.SelectedGroup == null || string.IsNullOrWhiteSpace(Filters.SelectedGroup.GroupName))
                    {
                        OrgDataDisplay.text = "ALL GROUPS";
                    }
                    else
                    {
                        OrgDataDisplay.text = $"{Filters.SelectedGroup.GroupName}";
                    }
                }

                if (responseData.Users != null && responseData.Users.Length != 0)
                {
                    float indBASum = 0;
                    float indCBSum = 0;

                    // One pass sums both baselines and widens the bounds.
                    foreach (var line in responseData.Users)
                    {
                        indBASum += line.fInitialBaseline;
                        indCBSum += line.fFinalBaseline;

                        if (line.fFinalBaseline > xMax)
                            xMax = line.fFinalBaseline;

                        if (line.fFinalBaseline < xMin)
                            xMin = line.fFinalBaseline;

                        if (line.fInitialBaseline > yMax)
                            yMax = line.fInitialBaseline;

                        if (line.fInitialBaseline < yMin)
                            yMin = line.fInitialBaseline;
                    }

                    if (responseData.Users.Length > 0)
                    {
                        indCBSum /= responseData.Users.Length;
                        indBASum /= responseData.Users.Length;
                    }

                    // Average point, e.g. users with final baselines 2 and 4 and initial baselines
                    // 1 and 3 give (3, 2).
                    usersAverage = new Vector2(indCBSum, indBASum);
                    SelectedUsersLegend.text = SelectedUsersDefaultStr.Replace("%1%", indBASum.ToString("0.00")).Replace("%2%", indCBSum.ToString("0.00"));

                    // Average of all users selected
                    averageSelectedIB = indBASum;
                    averageSelectedCB = indCBSum;

                    // Markers follow RenderedUsers order rather than response order, so each one
                    // is matched back to its response entry by user id. The marker number then
                    // equals the list number produced by GetSelectedUserName.
                    RenderSelectedUsers(responseData.Users.Select(e => new SelectedUser()
                    {
                        sVelvoLioUserId = e.sVelvoLioUserId,
                        FirstName = e.FirstName,
                        LastName = e.LastName,
                        CurrentBaseline = e.fFinalBaseline
                    }).ToArray());

                    for (int i = 0; i < RenderedUsers.Count(); i++)
                    {
                        var data = Array.Find(responseData.Users, e => e.sVelvoLioUserId == RenderedUsers[i].sVelvoLioUserId);
                        AddUserPoint(i + 1, data.fFinalBaseline, data.fInitialBaseline);
                    }
                }

                // The horizontal range is split into 5 steps and the vertical range into 7. The
                // bounds must be final before the cross lines below are drawn, because those lines
                // span maxX and maxY.
                maxX = GetMaximumsRounded(xMin, xMax, 5f);
                maxY = GetMaximumsRounded(yMin, yMax, 7f);

                Graph.DataSource.AutomaticVerticallView = false;
                Graph.DataSource.AutomaticHorizontalView = false;

                // Origin is the start and size is end minus start, e.g. (0.66, 4.62) gives origin
                // 0.66 and size 3.96.
                Graph.DataSource.HorizontalViewOrigin = maxX.x;
                Graph.DataSource.HorizontalViewSize = maxX.y - maxX.x;
                Graph.DataSource.VerticalViewOrigin = maxY.x;
                Graph.DataSource.VerticalViewSize = maxY.y - maxY.x;

                // All Groups
                if (groupAggregationAverage != null)
                    CrossLinesAtPoint("AllGroupsCB", "AllGroupsIB", groupAggregationAverage.Value.x, groupAggregationAverage.Value.y);

                // User Average
                if (usersAverage != null)
                    CrossLinesAtPoint("AverageCB", "AverageIB", usersAverage.Value.x, usersAverage.Value.y);

                // Markers were positioned in AddUserPoint before the view changed; OnGraphRedraw
                // re-places them from userPoints when the chart redraws.
                Graph.DataSource.EndBatch();
            }

            LoadingObject.SetActive(false);
        }, (req) =>
        {
            // On a failed request only the loader is hidden, and the chart keeps its previous
            // data.
            LoadingObject.SetActive(false);
        }));
    }

    /// <summary>
    /// Rebuilds userPoints in the new RenderedUsers order from the stored response, reusing the
    /// markers by number. It needs a prior successful FetchData, and every rendered user must be
    /// present in responseData.Users.
    /// </summary>
    protected override void OnUserOrderChanged(string titleText)
    {
        base.OnUserOrderChanged(titleText);

        userPoints.Clear();

        for (int i = 0; i < RenderedUsers.Count(); i++)
        {
            var data = Array.Find(responseData.Users, e => e.sVelvoLioUserId == RenderedUsers[i].sVelvoLioUserId);
            AddUserPoint(i + 1, data.fFinalBaseline, data.fInitialBaseline);
        }
    }

    /// <summary>
    /// Widens [min, max] outward to multiples of (max - min) / intervalRange, and pads a side by
    /// one more step when it already sat on a multiple. Example: min 1.2, max 4.5 and range 5 give
    /// step 0.66, floor(1.818) = 1 and ceil(6.818) = 7, so (0.66, 4.62). Min 0 and max 5 give step
    /// 1 and exact hits, so (-1, 6). When min equals max the step is 0, the helpers round by 1 and
    /// the padding adds nothing, e.g. 2.5 gives (2, 3).
    /// </summary>
    Vector2 GetMaximumsRounded(float min, float max, float intervalRange)
    {
        float interval = (max - min) / intervalRange;
        var rt = new Vector2();

        rt.x = RoundOffFloor(min, interval);
        rt.y = RoundOffCeil(max, interval);

        if (rt.x == min) {
            rt.x -= interval;
        }

        if (rt.y == max) {
            rt.y += interval;
        }

        return rt;
    }

    /// <summary>
    /// A zero step is replaced by 1 to avoid dividing by zero; e.g. 4.5 with step 0.66 gives
    /// ceil(6.818) * 0.66 = 4.62.
    /// </summary>
    float RoundOffCeil(float number, float interval)
    {
        if (interval == 0) interval = 1;
        return Mathf.Ceil(number / interval) * interval;
    }

    /// <summary>
    /// Mirror of RoundOffCeil that rounds down, e.g. 1.2 with step 0.66 gives floor(1.818) * 0.66 =
    /// 0.66.
    /// </summary>
    float RoundOffFloor(float number, float interval)
    {
        if (interval == 0) interval = 1;
        return Mathf.Floor(number / interval) * interval;
    }

    /// <summary>
    /// Converts each stored graph coordinate to chart-local space and moves the matching UserPoint
    /// marker there.
    /// </summary>
    void OnGraphRedraw()
    {
        for (int i = 0; i < userPoints.Count; i++)
        {
            Graph.PointToLocalSpace(out Vector3 pos, userPoints[i].x, userPoints[i].y);
            UserPointsContainer.Find("UserPoint" + (i + 1).ToString()).GetComponent<RectTransform>().anchoredPosition = pos;
        }
    }

    /// <summary>
    /// Polled each frame. It does nothing while either filter panel is open, and otherwise acts
    /// only when the mouse lies strictly inside the current view range.
    /// </summary>
    public void Update()
    {
        if (UserFilters.gameObject.activeSelf || Filters.gameObject.activeSelf)
            return;

        Graph.MouseToClient(out double mouseX, out double mouseY);

        var isMouseInGraph = mouseX > maxX.x && mouseX < maxX.y &&
                             mouseY > maxY.x && mouseY < maxY.y;

        if (isMouseInGraph)
        {
            // Nothing below runs until both the users' average pair and the group pair have been
            // drawn. CrossLinesAtPoint writes the IB keys together with the CB keys, so those keys
            // exist too.
            if (!points.ContainsKey("AverageCB") || !points.ContainsKey("AllGroupsCB"))
                return;

            // Hover tolerance is 1/50 of each view span, e.g. a 4-unit range gives 0.08.
            var marginX = (maxX.y - maxX.x) / 50;
            var marginY = (maxY.y - maxY.x) / 50;

            // A pair counts as hovered when the pair is enabled and the mouse is near either its
            // vertical line in x or its horizontal line in y, anywhere along that line.
            var isHoverAverage = Graph.DataSource.GetCategoryData("AverageCB").Enabled && (ArePointsClose(points["AverageCB"], (float)mouseX, marginX) || ArePointsClose(points["AverageIB"], (float)mouseY, marginY));
            var isHoverAllGroups = Graph.DataSource.GetCategoryData("AllGroupsCB").Enabled && (ArePointsClose(points["AllGroupsCB"], (float)mouseX, marginX) || ArePointsClose(points["AllGroupsIB"], (float)mouseY, marginY));

            // Only one pair highlights at a time, and the average pair wins when both are hovered.
            // A highlighted pair is released only once the mouse leaves it, so switching to the
            // other pair takes two frames: release, then highlight.
            if (lineHover == "")
            {
                if (isHoverAverage)
                    HoverAverage();

                else if (isHoverAllGroups)
                    HoverAllGroups();
            }
            else if (lineHover == "Average" && !isHoverAverage)
            {
                UnhoverAverage();
            }
            else if (lineHover == "AllGroups" && !isHoverAllGroups)
            {
                UnhoverAllGroups();
            }

            // Check if hover user point
            List<int> currHoveredPoints = new List<int>();
            // A marker is under the mouse only when both coordinates are within the margins, i.e.
            // inside a box around it; hidden markers are skipped.
            for (int i = 0; i < userPoints.Count; i++)
            {
                // if user point is not enabled
                if (!UserPointsContainer.Find("UserPoint" + (i + 1).ToString()).gameObject.activeSelf)
                    continue;

                bool xMatch = ArePointsClose(userPoints[i].x, (float)mouseX, marginX);
                bool yMatch = ArePointsClose(userPoints[i].y, (float)mouseY, marginY);

                if (xMatch && yMatch)
                    currHoveredPoints.Add(i);
            }

            // Changes are applied as a diff. Unhovering first matters: UnhoverUserPoint clears the
            // shared point cross lines and labels, and HoverUserPoint then redraws them for the
            // new marker.
            if (!currHoveredPoints.SequenceEqual(hoveredUserPoints))
            {
                var newHovers = currHoveredPoints.Except(hoveredUserPoints).ToList();

                hoveredUserPoints.Except(currHoveredPoints)
                    .ToList()
                    .ForEach(e => UnhoverUserPoint(e));

                newHovers.ForEach(e => HoverUserPoint(e));

                // SequenceEqual is order-sensitive, but both lists are built in ascending index
                // order.
                hoveredUserPoints = currHoveredPoints;
            }

            // Check for clicks on user point
            if (Input.GetMouseButtonDown(0) && currHoveredPoints.Count > 0)
            {
                // With overlapping markers, the lowest index is the one clicked.
                var index = currHoveredPoints.First();
                OnUserClick(index);
            }
        }
    }

    /// <summary>
    /// Strict comparison: a distance exactly equal to the margin is not close.
    /// </summary>
    bool ArePointsClose(float x, float y, float margin = 0.1f)
    {
        return (Mathf.Abs(x - y) < margin);
    }

    /// <summary>
    /// Draws a vertical line at x across the full vertical view and a horizontal line at y across
    /// the full horizontal view. It replaces any earlier points in those categories and records x
    /// and y in points for the hover tests. maxX and maxY must already hold the final view range,
    /// or the lines will not match it.
    /// </summary>
    void CrossLinesAtPoint(string lineNameX, string lineNameY, float x, float y)
    {
        Graph.DataSource.ClearCategory(lineNameX);
        Graph.DataSource.ClearCategory(lineNameY);

        points[lineNameX] = x;
        points[lineNameY] = y;

        Graph.DataSource.AddPointToCategory(lineNameX, x, (double)maxY.x, -1d);
        Graph.DataSource.AddPointToCategory(lineNameX, x, (double)maxY.y, -1d);
        Graph.DataSource.AddPointToCategory(lineNameY, (double)maxX.x, y, -1d);
        Graph.DataSource.AddPointToCategory(lineNameY, (double)maxX.y, y, -1d);
    }

    /// <summary>
    /// index is 1-based and matches the marker name. Child 0 is the template, so childCount - 1
    /// markers exist; e.g. with 4 children, index 3 reuses UserPoint3 while index 4 clones the
    /// template. Markers must be added in order 1, 2, 3 so that position i in userPoints lines up
    /// with UserPoint(i+1).
    /// </summary>
    void AddUserPoint(int index, float x, float y)
    {
        if (index == 0)
            throw new Exception("index should start at 1");

        Transform point;

        if (UserPointsContainer.childCount - 1 > index - 1)
            // if there exist point with index
            point = UserPointsContainer.Find("UserPoint" + index.ToString());

        else
            // create a new point with user number
            point = Instantiate(UserPointsContainer.GetChild(0), UserPointsContainer);

        // The clone is renamed so later Find calls reach it, and its label shows the same number
        // as the user list.
        point.Find("Label").GetComponent<TextMeshProUGUI>().text = index.ToString();
        point.name = "UserPoint" + index.ToString();
        point.Find("Background").GetComponent<Image>().color = UserPointsUnhoverColor;

        Graph.PointToLocalSpace(out Vector3 pos, x, y);

        point.GetComponent<RectTransform>().anchoredPosition = pos;
        point.gameObject.SetActive(true);

        userPoints.Add(new Vector2(x, y));
    }

    /// <summary>
    /// index is zero-based. While a selection holds, hover is ignored unless forced from
    /// OnUserClick, so the selected point keeps its labels and cross lines. Moving the marker to
    /// last sibling draws it above overlapping markers.
    /// </summary>
    void HoverUserPoint(int index, bool forceIfSelected = false)
    {
        if (areHoverPointsSelected && !forceIfSelected)
            return;

        // ShowLineLabels takes the vertical value before the horizontal one, hence y is passed
        // before x.
        ShowLineLabels("userpoint", userPoints[index].y, userPoints[index].x);
        CrossLinesAtPoint("HoverPointX", "HoverPointY", userPoints[index].x, userPoints[index].y);

        Transform point = UserPointsContainer.Find("UserPoint" + (index + 1).ToString());
        point.Find("Background").GetComponent<Image>().color = UserPointsHoverColor;
        point.SetAsLastSibling();
    }

    /// <summary>
    /// The point labels and cross lines are shared by all markers, so unhovering any marker clears
    /// them. CheckForLabelOverlaps then re-enables any line labels that the point labels had
    /// covered.
    /// </summary>
    void UnhoverUserPoint(int index)
    {
        if (areHoverPointsSelected)
            return;

        LabelHoverPointX.gameObject.SetActive(false);
        LabelHoverPointY.gameObject.SetActive(false);
        Graph.DataSource.ClearCategory("HoverPointX");
        Graph.DataSource.ClearCategory("HoverPointY");

        Transform point = UserPointsContainer.Find("UserPoint" + (index + 1).ToString());
        point.Find("Background").GetComponent<Image>().color = UserPointsUnhoverColor;
        point.SetAsLastSibling();

        CheckForLabelOverlaps();
    }

    /// <summary>
    /// Stores the list as the selection, colors those markers and switches the point cross lines
    /// and labels to the selected look; the caller sets areHoverPointsSelected.
    /// </summary>
    void SelectUserPoints(List<int> points)
    {
        selectedUserPoints = points;

        points.ForEach(e =>
        {
            Transform point = UserPointsContainer.Find("UserPoint" + (e + 1).ToString());
            point.Find("Background").GetComponent<Image>().color = UserPointsSelectedColor;
        });

        Graph.DataSource.SetCategoryLineMaterial("HoverPointX", UserMaterialHover);
        Graph.DataSource.SetCategoryLineMaterial("HoverPointY", UserMaterialHover);

        LabelHoverPointX.color = UserPointsSelectedColor;
        LabelHoverPointY.color = UserPointsSelectedColor;
    }

    /// <summary>
    /// Resets every marker in userPoints, not only the selected ones, and restores the default
    /// material and white color for the point cross lines and labels.
    /// </summary>
    void UnselectUserPoints()
    {
        for (int i = 0; i < userPoints.Count; i++)
        {
            Transform point = UserPointsContainer.Find("UserPoint" + (i + 1).ToString());
            point.Find("Background").GetComponent<Image>().color = UserPointsUnhoverColor;
        }

        LabelHoverPointX.color = Color.white;
        LabelHoverPointY.color = Color.white;

        Graph.DataSource.SetCategoryLineMaterial("HoverPointX", UserMaterial);
        Graph.DataSource.SetCategoryLineMaterial("HoverPointY", UserMaterial);

        selectedUserPoints = null;
    }

    /// <summary>
    /// type "userpoint" uses the point labels and any other type uses the line labels; color is
    /// chosen by type, with UserLabelColor as the fallback. Parameter x holds the vertical value
    /// and y the horizontal one, so they are swapped when converting to chart space, and labelX
    /// shows y. Each label slides along its axis: the X label keeps its own vertical position and
    /// takes the point's horizontal position, and the Y label does the reverse.
    /// </summary>
    void ShowLineLabels(string type, double x, double y)
    {
        TextMeshProUGUI labelX = type == "userpoint" ? LabelHoverPointX : LabelHoverX;
        TextMeshProUGUI labelY = type == "userpoint" ? LabelHoverPointY : LabelHoverY;

        Graph.PointToLocalSpace(out Vector3 pos, y, x);

        var posXLabelX = labelX.GetComponent<RectTransform>();
        var posYLabelY = labelY.GetComponent<RectTransform>();

        var xLabelXPos = posXLabelX.anchoredPosition;
        var yLabelYPos = posYLabelY.anchoredPosition;

        posXLabelX.anchoredPosition = new Vector2(pos.x, xLabelXPos.y);
        posYLabelY.anchoredPosition = new Vector2(yLabelYPos.x, pos.y);

        labelX.text = y.ToString("0.00");
        labelY.text = x.ToString("0.00");

        var labelColor = UserLabelColor;
        if (type == "allgroups")
            labelColor = AllGroupsLabelColor;
        else if (type == "average")
            labelColor = UsersLabelColor;

        labelX.color = labelColor;
        labelY.color = labelColor;

        labelX.gameObject.SetActive(true);
        labelY.gameObject.SetActive(true);

        CheckForLabelOverlaps();
    }

    /// <summary>
    /// Point labels take precedence over line labels. A line label's text component, not its
    /// object, is disabled when the matching point label is active and lies within 40 units
    /// horizontally for X, or 18 units vertically for Y.
    /// </summary>
    void CheckForLabelOverlaps()
    {
        var xLabelXPos = LabelHoverX.GetComponent<RectTransform>().anchoredPosition;
        var yLabelYPos = LabelHoverY.GetComponent<RectTransform>().anchoredPosition;
        var xLabelPXPos = LabelHoverPointX.GetComponent<RectTransform>().anchoredPosition;
        var yLabelPYPos = LabelHoverPointY.GetComponent<RectTransform>().anchoredPosition;

        LabelHoverX.enabled = !(LabelHoverPointX.gameObject.activeSelf && ArePointsClose(xLabelXPos.x, xLabelPXPos.x, 40));
        LabelHoverY.enabled = !(LabelHoverPointY.gameObject.activeSelf && ArePointsClose(yLabelYPos.y, yLabelPYPos.y, 18));
    }

    void HideLineLabels()
    {
        LabelHoverX.gameObject.SetActive(false);
        LabelHoverY.gameObject.SetActive(false);
        CheckForLabelOverlaps();
    }

    /// <summary>
    /// Turns both lines of the users' average pair on or off; Update then treats a disabled pair as
    /// not hoverable.
    /// </summary>
    public void ToggleUsersAverageLine(bool toggle)
    {
        Graph.DataSource.SetCategoryEnabled("AverageIB", toggle);
        Graph.DataSource.SetCategoryEnabled("AverageCB", toggle);
        HideLineLabels();
    }

    public void ToggleAllGroupsLine(bool toggle)
    {
        Graph.DataSource.SetCategoryEnabled("AllGroupsIB", toggle);
        Graph.DataSource.SetCategoryEnabled("AllGroupsCB", toggle);
        HideLineLabels();
    }

    /// <summary>
    /// Does nothing while the pair is disabled. Otherwise it marks the pair as hovered, applies the
    /// hover material and shows its labels in UsersLabelColor at the recorded average point.
    /// </summary>
    public void HoverAverage()
    {
        if (!Graph.DataSource.GetCategoryData("AverageIB").Enabled)
            return;

        lineHover = "Average";
        Graph.DataSource.SetCategoryLineMaterial("AverageIB", UsersMaterialHover);
        Graph.DataSource.SetCategoryLineMaterial("AverageCB", UsersMaterialHover);

        if (points.ContainsKey("AverageIB") && points.ContainsKey("AverageCB"))
            ShowLineLabels("average", points["AverageIB"], points["AverageCB"]);
    }

    /// <summary>
    /// Same as HoverAverage for the group pair, using AllGroupsLabelColor.
    /// </summary>
    public void HoverAllGroups()
    {
        if (!Graph.DataSource.GetCategoryData("AllGroupsIB").Enabled)
            return;

        lineHover = "AllGroups";
        Graph.DataSource.SetCategoryLineMaterial("AllGroupsIB", AllGroupsMaterialHover);
        Graph.DataSource.SetCategoryLineMaterial("AllGroupsCB", AllGroupsMaterialHover);

        if (points.ContainsKey("AllGroupsIB") && points.ContainsKey("AllGroupsCB"))
            ShowLineLabels("allgroups", points["AllGroupsIB"], points["AllGroupsCB"]);
    }

    /// <summary>
    /// Restores the cached material and hides the line labels without checking whether the pair is
    /// enabled.
    /// </summary>
    public void UnhoverAverage()
    {
        lineHover = "";
        Graph.DataSource.SetCategoryLineMaterial("AverageIB", UsersMaterial);
        Graph.DataSource.SetCategoryLineMaterial("AverageCB", UsersMaterial);

        HideLineLabels();
    }

    public void UnhoverAllGroups()
    {
        lineHover = "";
        Graph.DataSource.SetCategoryLineMaterial("AllGroupsIB", AllGroupsMaterial);
        Graph.DataSource.SetCategoryLineMaterial("AllGroupsCB", AllGroupsMaterial);

        HideLineLabels();
    }

    public void HideAxisLabelsForPeriod()
    {
        StartCoroutine(HideAxisLabelsForPeriodInternal());
    }

    /// <summary>
    /// Needs VerticalAxis and HorizontalAxis components on the chart's object. Font sizes are saved
    /// first so they can be restored after the 0.35 second wait, during which all lines are hidden
    /// and the axis labels shrink to size 1.
    /// </summary>
    IEnumerator HideAxisLabelsForPeriodInternal()
    {
        var verticalAxis = Graph.GetComponent<VerticalAxis>();
        var horizontalAxis = Graph.GetComponent<HorizontalAxis>();

        int sizeVerticalMain = verticalAxis.MainDivisions.FontSize;
        int sizeVerticalSub = verticalAxis.SubDivisions.FontSize;

        int sizeHorizontalMain = horizontalAxis.MainDivisions.FontSize;
        int sizeHorizontalSub = horizontalAxis.SubDivisions.FontSize;

        // Hide all lines
        Graph.DataSource.ToggleAllCategories(false);

        // Hide axis labels
        verticalAxis.MainDivisions.FontSize = 1;
        verticalAxis.SubDivisions.FontSize = 1;
        horizontalAxis.MainDivisions.FontSize = 1;
        horizontalAxis.SubDivisions.FontSize = 1;

        yield return new WaitForSeconds(0.35f);

        // Show axis
        verticalAxis.MainDivisions.FontSize = sizeVerticalMain;
        verticalAxis.SubDivisions.FontSize = sizeVerticalSub;

        horizontalAxis.MainDivisions.FontSize = sizeHorizontalMain;
        horizontalAxis.SubDivisions.FontSize = sizeHorizontalSub;

        Graph.DataSource.ToggleAllCategories(true);
    }

    /// <summary>
    /// Numbers list entries from 1 to match the marker labels written by AddUserPoint, e.g. index 0
    /// gives "1. Name".
    /// </summary>
    protected override string GetSelectedUserName(int index, string name)
    {
        return $"{index + 1}. {name}";
    }

    /// <summary>
    /// Shows or hides the marker together with the user's line category; Update skips hidden
    /// markers when testing hover.
    /// </summary>
    protected override void OnToggleUser(bool toggle, int userIndex)
    {
        base.OnToggleUser(toggle, userIndex);
        Graph.DataSource.SetCategoryEnabled($"User{userIndex}", toggle);
        UserPointsContainer.Find("UserPoint" + (userIndex + 1).ToString()).gameObject.SetActive(toggle);
    }

    protected override void ToggleAverage(bool value)
    {
        base.ToggleAverage(value);
        ToggleUsersAverageLine(value);
    }

    /// <summary>
    /// Hovering a list entry highlights its marker as a mouse hover would; unhover is skipped while
    /// a selection holds.
    /// </summary>
    protected override void OnHoverUser(bool hover, int userIndex)
    {
        base.OnHoverUser(hover, userIndex);

        if (hover)
            HoverUserPoint(userIndex);

        else if (!hover && !areHoverPointsSelected)
            UnhoverUserPoint(userIndex);
    }

    /// <summary>
    /// Clicking the selected marker clears the selection, and clicking any other marker replaces
    /// it. The forced hover runs before areHoverPointsSelected is set because a prior selection
    /// would otherwise block it. The base call receives false for dontCallChild whatever was passed
    /// in.
    /// </summary>
    protected override void OnUserClick(int userIndex, bool dontCallChild = false)
    {
        base.OnUserClick(userIndex, false);

        if (selectedUserPoints != null && selectedUserPoints.Contains(userIndex))
        {
            UnselectUserPoints();
            areHoverPointsSelected = false;
        }

        else
        {
            UnselectUserPoints();
            HoverUserPoint(userIndex, true);
            var l = new List<int>();
            l.Add(userIndex);

            SelectUserPoints(l);
            areHoverPointsSelected = true;
        }
    }

    /// <summary>
    /// Builds the report payload from the cached averages and the markers. Session idx pairs
    /// userPoints[idx] with RenderedUsers[idx], which relies on both lists being in the same order,
    /// with x reported as cb and y as ib. The date uses the long month name and the filter field is
    /// sent empty. The payload is serialized with JsonUtility and passed to GenerateGraph under
    /// "Baselines".
    /// </summary>
    public override void DownloadGraph()
    {
        string filters = "";

        var finalData = new ReportBaselineWidgetDataTemplate()
        {
            template = new ReportTemplate() { name = "BaselineWidget" },
            data = new ReportBaselineWidgetData()
            {
                name = Singleton<DataManager>.Instance.AllUserInfo.Data.sFirstName + " " + Singleton<DataManager>.Instance.AllUserInfo.Data.sLastName,
                date = DateTime.Now.ToString("MMMM dd, yyyy"),
                filter = filters,
                averageSelectedUsers = new ReportBaselineWidgetIBCB()
                {
                    ib = averageSelectedIB,
                    cb = averageSelectedCB
                },
                orgData = new ReportBaselineWidgetIBCB()
                {
                    name = OrgDataDisplay.text,
                    ib = averageOrgIB,
                    cb = averageOrgCB
                },
                sessions = userPoints.Select((e, idx) => new ReportBaselineWidgetIBCB()
                {
                    name = RenderedUsers[idx].FirstName + " " + RenderedUsers[idx].LastName,
                    cb = e.x,
                    ib = e.y
                }).ToArray()
            }
        };

        var data = JsonUtility.ToJson(finalData);
        GenerateGraph(data, "Baselines");
    }
}
