/*
 * Drives an improvement dashboard with a bar chart of per-user improvement values and a line graph
 * with horizontal reference lines for the selected users' average, the group aggregate and zero.
 * FetchData requests the stats, fills the user list, sets the reference lines and legend texts,
 * then passes the users to RenderSelectedUsers. That call rebuilds barValues and starts
 * RenderData, which scales both charts and positions the name and value labels. Pointer events on
 * bars and clicks or hovers in the base user list are routed into each other. The
 * selectedCategory, hoveredCategory and dontCallBase fields keep the two sides consistent.
 */
using ChartAndGraph;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ImprovementGraph : StatsGraph
{
    /// <summary>
    /// Bar category name ("Bar" + index) of the selected bar; an empty string means no bar is
    /// selected.
    /// </summary>
    private string selectedCategory = "";
    private string hoveredCategory = "";

    [Header("Charts")]
    public GraphChart Graph;
    public BarChart Bar;
    RectTransform BarChartRect;
    /// <summary>
    /// Extra width beyond what five bars need. It is added to the chart rect and used as the scroll
    /// range.
    /// </summary>
    float barWidth;
    /// <summary>
    /// Holds the vertical view origin in x and the view size in y, not a pair of maxima.
    /// </summary>
    Vector2 maxY;

    [Header("Scrollbar")]
    public Scrollbar HorizontalScrollbar;

    [Header("Legends")]
    public TextMeshProUGUI SelectedUsersLegend;
    public TextMeshProUGUI AllGroupsLegend;
    public TextMeshProUGUI OrgDataDisplay;

    string SelectedUsersDefaultStr;
    string AllGroupsDefaultStr;

    [Header("Bar Legends")]
    public Transform BarLegendsWrapper;

    [Header("Bar Values")]
    public Transform BarValuesWrapper;
    public Color DefaultUserColor;

    [Header("Bar Materials")]
    public Material BarMaterial;
    public Material BarMaterialInverted;
    public Material BarMaterialHover;
    public Material BarMaterialHoverInverted;
    public Material BarMaterialSelected;
    public Material BarMaterialSelectedInverted;
    public Color BarLabelSelectedColor;

    ChartAndGraph.BarChart.BarEventArgs HoveredBar;
    ChartBarPointerHandler selectedBarHandler;
    TextMeshProUGUI selectedBarValue;

    Color defaultBarLabelColor;

    /// <summary>
    /// Indexed by bar position. RenderData sets every entry to true, and OnToggleUser updates
    /// single entries.
    /// </summary>
    private List<bool> enabledUsers; //To manage the Bar Legend part, because the Bar object does not support hiding certain information dynamically
    /// <summary>
    /// One entry per bar, in bar order, so a list index equals the number in the bar's category
    /// name.
    /// </summary>
    private List<BarUserData> barValues; //To track the user data for the bars and legends
    Vector2 originalBarWidth;
    Vector2 barOffsets;

    /// <summary>
    /// Number of bar categories the previous RenderData pass filled. Categories past the new count
    /// are removed.
    /// </summary>
    int renderedBars = 0;

    [Header("Materials")]
    public Material AllGroupsMaterialHover;
    public Material AverageMaterialHover;

    Material AllGroupsMaterial;
    Material AverageMaterial;

    void Awake()
    {
        barValues = new List<BarUserData>();

        // Keep the legend templates with their "%1%" placeholder, since later calls overwrite the
        // live text.
        SelectedUsersDefaultStr = SelectedUsersLegend.text;
        AllGroupsDefaultStr = AllGroupsLegend.text;

        enabledUsers = new List<bool>();

        BarChartRect = Bar.transform.parent.GetComponent<RectTransform>();

        // Holds the rect's offsetMax at start-up. FetchData widens from this base rather than from
        // the current offsets.
        originalBarWidth = BarChartRect.offsetMax;

        // Child 0 of each wrapper is the template for cloned labels, so it stays hidden and real
        // labels start at child 1.
        BarValuesWrapper.GetChild(0).gameObject.SetActive(false);
        BarLegendsWrapper.GetChild(0).gameObject.SetActive(false);

        HorizontalScrollbar.gameObject.SetActive(false);

        Init();

        Graph.DataSource.StartBatch();

        // Two points at x 0 and 1 with y 0 draw a flat zero line across the fixed 0 to 1
        // horizontal view.
        Graph.DataSource.AddPointToCategory("ZeroBaseline", 0, 0);
        Graph.DataSource.AddPointToCategory("ZeroBaseline", 1, 0);

        // Capture the default line materials so the Unhover methods can restore them after a hover
        // swap.
        AllGroupsMaterial = Graph.DataSource.GetCategoryData("AllGroups").LineMaterial;
        AverageMaterial = Graph.DataSource.GetCategoryData("Average").LineMaterial;
    }

    void ShowFakeData()
    {
        // Fills the legends and lines with fixed values and five random users whose improvements
        // fall between -50 and 100.
        SelectedUsersLegend.text = SelectedUsersDefaultStr.Replace("%1%", 23.2f.ToString("0.0") + "%");
        AllGroupsLegend.text = AllGroupsDefaultStr.Replace("%1%", 42.7f.ToString("0.0") + "%");

        Graph.DataSource.ClearCategory("Average");
        Graph.DataSource.ClearCategory("AllGroups");

        Graph.DataSource.AddPointToCategory("Average", 0, 23.2f);
        Graph.DataSource.AddPointToCategory("Average", 1, 23.2f);
        Graph.DataSource.AddPointToCategory("AllGroups", 0, 42.7f);
        Graph.DataSource.AddPointToCategory("AllGroups", 1, 42.7f);

        barValues = new List<BarUserData>();
        for (int i = 0; i < 5; ++i)
        {
            string[] firstNames = { "John", "Jane", "Bob", "Rob", "Mike" };
            string[] lastNames = { "Doe", "Smith", "Jones", "Williams", "Anderson" };

            barValues.Add(new BarUserData
            {
                sVelvoLioUserId = i.ToString(),
                Name = firstNames[Random.Range(0, firstNames.Length)] + " " + lastNames[Random.Range(0, lastNames.Length)],
                Improvement = Random.Range(-50f, 100f)
            });
        }

        // With five users this is 120 * 0 = 0, so the rect is not widened. The += adds onto any
        // earlier widening.
        barWidth = 120 * (barValues.Count - 5);
        BarChartRect.offsetMax += new Vector2(barWidth, 0);

        StartCoroutine(RenderData());
    }

    protected override void RenderSelectedUsers(SelectedUser[] users, string titleText = null)
    {
        base.RenderSelectedUsers(users, titleText);

        // RenderedUsers is read after the base call, and barValues is rebuilt synchronously before
        // RenderData starts, so callers see the new bar count at once.
        barValues.Clear();
        foreach (SelectedUser user in RenderedUsers)
        {
            barValues.Add(new BarUserData
            {
                sVelvoLioUserId = user.sVelvoLioUserId,
                Name = user.FirstName + " " + user.LastName,
                Improvement = user.Improvement
            });
        }

        Singleton<DataManager>.Instance.RunCoroutine(RenderData());
    }

    public override void FetchData(bool useFakeData = false)
    {
        if (useFakeData)
        {
            ShowFakeData();
            return;
        }

        LoadingObject.SetActive(true);

        string appliedFilters =  "";

        if (Filters.SelectedGroup != null)
        {
            // Adds a query-string fragment, for example "&GroupAggregation=" followed by the
            // group's Instance value.
            appliedFilters += "&GroupAggregation=" + Filters.SelectedGroup.Instance;
        }

        Singleton<DataManager>.Instance.RunCoroutine(
            APIUtils.GET_API_Call(dataManager, "Stats/CompareUsersImprovement" + appliedFilters + UserFilters.GetAppliedUsersForAPI(),
                (GetImprovementStatsResponse response) => 
                { 
                    // A response whose Result is not "Success" changes nothing but still hides the
                    // loading object below.
                    if (response.Result == "Success") 
                    {
                        GetImprovementStatsResponseData renderData = response.Data;

                        //Render users selection window

                        UserFilters.RenderUsers(
                            renderData.Users.Select(
                                e =>
                                {
                                    // The user selection window takes the baseline as a string, so
                                    // the float is converted here.
                                    return new GetUsersInGroupUser
                                    {
                                        FirstName = e.FirstName,
                                        LastName = e.LastName,
                                        sVelvoLioUserId = e.sVelvoLioUserId,
                                        fFinalBaseline = e.fFinalBaseline.ToString()
                                    };
                                }).ToList()
                       );

                        Graph.DataSource.StartBatch();

                        if (renderData.GroupAggregation != null) {
                            AllGroupsLegend.text = AllGroupsDefaultStr.Replace("%1%", renderData.GroupAggregation.fUserImprovement.ToString("0.0") + "%");
                        
                            // A missing group or a blank group name shows the generic "ALL GROUPS"
                            // label.
                            if (Filters.SelectedGroup == null || string.IsNullOrWhiteSpace(Filters.SelectedGroup.GroupName))
                            {
                                OrgDataDisplay.text = "ALL GROUPS";
                            }
                            else
                            {
                                OrgDataDisplay.text = Filters.SelectedGroup.GroupName ?? "";
                            }

                            Graph.DataSource.ClearCategory("AllGroups");
                            // Both points share the same y value, giving a horizontal line at the
                            // group's improvement.
                            Graph.DataSource.AddPointToCategory("AllGroups", 0, renderData.GroupAggregation.fUserImprovement);
                            Graph.DataSource.AddPointToCategory("AllGroups", 1, renderData.GroupAggregation.fUserImprovement);
                        }

                        if(renderData.Users != null && renderData.Users.Length > 0) {

                            float average = 0;
                            foreach (GetImprovementStatsResponseUsers user in renderData.Users)
                            {
                                average += user.fUserImprovement;
                            }

                            // Plain mean of the returned users. For example, 10, 20 and 45 give 75
                            // / 3 = 25, shown as "25.0%".
                            average /= renderData.Users.Length;

                            Graph.DataSource.ClearCategory("Average");

                            Graph.DataSource.AddPointToCategory("Average", 0, average);
                            Graph.DataSource.AddPointToCategory("Average", 1, average);

                            SelectedUsersLegend.text = SelectedUsersDefaultStr.Replace("%1%", average.ToString("0.0") + "%");

                            // This must run before barWidth below, because it refills barValues,
                            // whose count sets the width.
                            RenderSelectedUsers(renderData.Users.Select(e => 
                            {
                                return new SelectedUser
                                {
                                    sVelvoLioUserId = e.sVelvoLioUserId,
                                    FirstName = e.FirstName,
                                    LastName = e.LastName,
                                    CurrentBaseline = e.fFinalBaseline,
                                    Improvement = e.fUserImprovement
                                };
                            }).ToArray());

                            // Each bar past the fifth adds 130 units. For example, 8 users give
                            // 130 * 3 = 390.
                            barWidth = 130 * (barValues.Count - 5);
                            // A scrolled area goes back to its start through the scrollbar's
                            // listener; then it resets from the original offsets rather than
                            // adding, unlike the fake-data path.
                            HorizontalScrollbar.value = 0;
                            BarChartRect.offsetMax = originalBarWidth + new Vector2(barWidth, 0);

                            // Stores the vertical offsets so the scroll listener can keep them
                            // while it changes only the x offsets.
                            barOffsets = new Vector2(BarChartRect.offsetMin.y, BarChartRect.offsetMax.y);

                            HorizontalScrollbar.gameObject.SetActive(renderData.Users.Length > 5);

                            if (renderData.Users.Length > 5)
                            {
                                // Thumb size is the visible fraction. For example, 8 users give 5
                                // / 8 = 0.625.
                                HorizontalScrollbar.size = 5f / renderData.Users.Length;

                                // Clearing first keeps listeners from piling up over repeated
                                // fetches.
                                HorizontalScrollbar.onValueChanged.RemoveAllListeners();
                                HorizontalScrollbar.onValueChanged.AddListener((float percentage) =>
                                {
                                    percentage = Mathf.Clamp(percentage, 0f, 1f);
                                    // Shifts the rect left while keeping its width. For example,
                                    // with barWidth 390 and a value of 0.5, offsetMin.x is -195
                                    // and offsetMax.x is 195.
                                    BarChartRect.offsetMin = new Vector2(percentage * -barWidth, barOffsets.x);
                                    BarChartRect.offsetMax = new Vector2(barWidth - percentage * barWidth, barOffsets.y);

                                    barOffsets = new Vector2(BarChartRect.offsetMin.y, BarChartRect.offsetMax.y);
                                });
                            }
                        }
                        // Closes the batch opened above. The zero baseline batch opened in Awake
                        // is closed by RenderData.
                        Graph.DataSource.EndBatch();
                    } 

                    LoadingObject.SetActive(false); 
                },
                (UnityEngine.Networking.UnityWebRequest req) => 
                {
                    LoadingObject.SetActive(false);
                }, overrideErrorMsg: true));

    }

    /// <summary>
    /// Requires a non-empty barValues, since Max and Min throw on an empty sequence. It sets chart
    /// values and ranges first, then yields before placing the labels.
    /// </summary>
    IEnumerator RenderData()
    {
        //Render Y axes
        IEnumerable<float> barImprovements = barValues.Select(e => e.Improvement);

        // Rounds the top up to a multiple of 10 and the bottom down, with 20 units of headroom.
        // For example, a max of 37 gives 40, and a min of -13 gives (-2 - 2) * 10 = -40.
        float maxValue = Mathf.Ceil(barImprovements.Max() / 10) * 10;
        float minValue = (Mathf.Floor(barImprovements.Min() / 10) - 2) * 10;

        // Extends both ends to multiples of 20. For example, a max of 45 rounds to 50 and then
        // becomes 60. A min of -5 gives -30, and because C# % keeps the sign, -30 % 20 is -10, so
        // it becomes -40.
        minValue = minValue % 20 == 0 ? minValue : minValue - 10;
        maxValue = maxValue % 20 == 0 ? maxValue : maxValue + 10;

        // With min -40 and max 40, the view starts at -40 and spans 80.
        maxY = new Vector2(minValue, maxValue - minValue);

        int currBar = 0;

        enabledUsers.Clear();

        //Render data

        foreach (BarUserData user in barValues)
        {
            // RedrawLegend and OnToggleUser index enabledUsers by bar position.
            enabledUsers.Add(true);

            if (!Bar.DataSource.HasCategory("Bar" + currBar.ToString()))
            {
                // The material is chosen by sign only when the category is created. An existing
                // category keeps its material and only gets its value updated.
                Bar.DataSource.AddCategory("Bar" + currBar.ToString(), new ChartDynamicMaterial(user.Improvement < 0 ? BarMaterialInverted : BarMaterial));
            }

            Bar.DataSource.SetValue("Bar" + currBar.ToString(), "All", user.Improvement);

            currBar++;
        }

        if(renderedBars > currBar)
        {
            //Clear old bars
            for(int i = currBar; i < renderedBars; ++i)
            {
                if (Bar.DataSource.HasCategory("Bar" + i.ToString()))
                {
                    // For example, going from 8 bars to 5 removes Bar5, Bar6 and Bar7.
                    Bar.DataSource.RemoveCategory("Bar" + i.ToString());
                }

                // A removed bar can no longer be the selected one.
                if (selectedCategory == "Bar" + i.ToString())
                {
                    selectedBarValue.color = DefaultUserColor;
                    selectedCategory = "";
                }
            }
        }

        renderedBars = currBar;

        // The label font size follows the bar count. For example, 5 bars give 6.
        Bar.GetComponent<ItemLabels>().FontSize = barValues.Count + 1;

        Graph.DataSource.EndBatch();

        Graph.DataSource.AutomaticVerticallView = false;
        Graph.DataSource.HorizontalViewOrigin = 0;
        Graph.DataSource.HorizontalViewSize = 1;
        Graph.DataSource.VerticalViewOrigin = maxY.x;
        Graph.DataSource.VerticalViewSize = maxY.y;

        Bar.DataSource.MinValue = minValue;
        Bar.DataSource.MaxValue = maxValue;

        // Defers label placement to a later frame, after the chart has been given the new values,
        // so the track positions read by DrawBarLegend reflect them.
        yield return new WaitForSeconds(0);

        /* Legends and bar values rendering */
        foreach (Transform _transform in BarLegendsWrapper)
        {
            _transform.gameObject.SetActive(false);
        }

        foreach (Transform _transform in BarValuesWrapper)
        {
            _transform.gameObject.SetActive(false);
        }

        // Every bar gets a label here, whatever its enabled state. RedrawLegend is the path that
        // skips disabled bars.
        for (int i = 0; i < barValues.Count; ++i)
        {
            DrawBarLegend(i, i);
        }
    }

    void DrawBarValue(int index, Vector3 position)
    {
        // Places the value label 15 units above the bar's track point for non-negative values and
        // 15 units below for negative ones.
        float val = barValues.ElementAt(index).Improvement;

        if (val >= 0)
        {
            position += new Vector3(0, 15, 0);
        }
        else
        {
            position -= new Vector3(0, 15, 0);
        }

        Transform _transform;

        if (BarValuesWrapper.childCount > index + 1) //+1 so cause the 0th bar is the hidden prefab
        {
            _transform = BarValuesWrapper.GetChild(index + 1);
        }
        else
        {
            // The clone is appended as the last child. Because indices are drawn in rising order,
            // it lands at index + 1.
            _transform = Instantiate(BarValuesWrapper.GetChild(0), BarValuesWrapper);
        }

        // Shown with one decimal, for example 12.3 becomes "12.3%".
        _transform.GetComponent<TextMeshProUGUI>().text = val.ToString("0.0") + "%";
        _transform.GetComponent<RectTransform>().anchoredPosition = position;

        _transform.gameObject.SetActive(true);
    }

    //Shenanigans to get the bar's legend relative to its x value on graph
    public void DrawBarLegend(int index, int counter)
    {
        Vector3 val;

        // Nothing is drawn when the chart reports no track position for the category.
        if (Bar.GetBarTrackPosition("Bar" + index.ToString(), "All", out val))
        {
            // The point is converted into BarValuesWrapper's local space. Its x is also used for
            // the legend, so both wrappers must share horizontal alignment.
            Vector3 pos = BarValuesWrapper.transform.InverseTransformPoint(val);

            DrawBarValue(index, pos);

            Transform _transform;
            if (BarLegendsWrapper.childCount > index + 1) //+1 so cause the 0th bar is the hidden prefab
            {
                _transform = BarLegendsWrapper.GetChild(index + 1);
            }
            else
            {
                _transform = Instantiate(BarLegendsWrapper.GetChild(0), BarLegendsWrapper);
            }

            // Puts each space-separated part of the name on its own line under the bar.
            _transform.GetComponent<TextMeshProUGUI>().text = barValues.ElementAt(index).Name.Replace(" ", "\n");
            
            RectTransform rectTransform = _transform.GetComponent<RectTransform>();
            rectTransform.anchoredPosition = new Vector2(pos.x, rectTransform.anchoredPosition.y);

            _transform.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Returns false for the selected bar so that bar keeps its selected material. Otherwise it
    /// records the hovered bar for OnBarUnhovered and picks the inverted hover material for
    /// negative values.
    /// </summary>
    public bool OnBarHovered(string category, out Material material)
    {
        if (category != selectedCategory)
        {
            material = Bar.DataSource.GetValue(category, "All") < 0 ? BarMaterialHoverInverted : BarMaterialHover;
            hoveredCategory = category;
            return true;
        }
        else
        {
            material = null;
            return false;
        }
    }

    /// <summary>
    /// Restores the normal or inverted material only for a recorded hover that is not the selected
    /// bar.
    /// </summary>
    public bool OnBarUnhovered(out Material material)
    {
        if (hoveredCategory != "" && hoveredCategory != selectedCategory)
        {
            material = Bar.DataSource.GetValue(hoveredCategory, "All") < 0 ? BarMaterialInverted : BarMaterial;
            hoveredCategory = "";
            return true;
        }
        else
        {
            material = null;
            return false;
        }
    }

    /// <summary>
    /// Set by OnUserClick just before it forwards a press to a bar handler. When set, OnBarSelected
    /// consumes it instead of calling OnUserClick back.
    /// </summary>
    bool dontCallBase = false;

    /*
     Set a single bar as the selected category, as well as paint it appriopriately in this graph, and in the pooled elements (in Base)

    category is the string, handler is the ChartBarPointerHandler (used to set and get the Materials), material is the material as out*/
    public bool OnBarSelected(string category, ChartBarPointerHandler handler, out Material material)
    {
        /*Category string will always be like so: "Bar" + index.ToString().
        -> This is the index of the clicked user in Bars*/
        int barIndex = int.Parse(category.Substring(3));

        // For example, "Bar12".Substring(3) gives 12. The number is passed on as the user index.
        if (!dontCallBase)
        {
            OnUserClick(barIndex, true); //Dont call bar again or error
        }
        else
        {
            dontCallBase = false;
        }

        TextMeshProUGUI barValueText = BarValuesWrapper.GetChild(barIndex + 1).GetComponent<TextMeshProUGUI>(); //barIndex + 1 -> same reason as before, the 0th object is hidden and emptied

        if (selectedCategory != "")
        {
            // Before a new selection or a deselect, the previous bar gets its sign-based material
            // and default value color back.
            selectedBarHandler.SetMaterial(Bar.DataSource.GetValue(selectedCategory, "All") < 0 ? BarMaterialInverted : BarMaterial);

            selectedBarValue.color = DefaultUserColor;
        }

        // Cleared so a later unhover does not repaint the bar that was just selected.
        hoveredCategory = "";

        if (selectedCategory != category)
        {
            selectedCategory = category;

            selectedBarHandler = handler;

            selectedBarValue = barValueText;

            barValueText.color = SelectedUserColor;
            material = (Bar.DataSource.GetValue(category, "All") < 0) ? BarMaterialSelectedInverted : BarMaterialSelected;
            return true;
        }
        else//unselect if the pressed bar was selected already.
        {
            selectedCategory = "";
            selectedBarHandler = null;
            selectedBarValue = null;
            material = null;
            return false;
        }
    }

    //Unity events olz
    public void HoverAverage()
    {
        // Hover has no effect while the line is disabled.
        if (!Graph.DataSource.GetCategoryData("Average").Enabled)
        {
            return;
        }

        Graph.DataSource.SetCategoryLineMaterial("Average", AverageMaterialHover);
    }

    public void HoverAllGroups()
    {
        if (!Graph.DataSource.GetCategoryData("AllGroups").Enabled)
        {
            return;
        }

        Graph.DataSource.SetCategoryLineMaterial("AllGroups", AllGroupsMaterialHover);
    }

    public void UnhoverAverage()
    {
        // Always restores the material captured in Awake, whether or not the hover swap happened.
        Graph.DataSource.SetCategoryLineMaterial("Average", AverageMaterial);
    }

    public void UnhoverAllGroups()
    {
        Graph.DataSource.SetCategoryLineMaterial("AllGroups", AllGroupsMaterial);
    }

    public void ToggleUsersAverageLine(bool toggle)
    {
        Graph.DataSource.SetCategoryEnabled("Average", toggle);
    }

    public void ToggleAllGroupsLine(bool toggle)
    {
        Graph.DataSource.SetCategoryEnabled("AllGroups", toggle);
    }

    protected override void OnToggleUser(bool toggle, int userIndex)
    {
        base.OnToggleUser(toggle, userIndex);

        Bar.DataSource.SetEnabled("Bar" + userIndex.ToString(), toggle);

        // Kept per bar position so RedrawLegend can skip hidden bars, because the bar chart cannot
        // hide their labels itself.
        enabledUsers[userIndex] = toggle; //Track this for the Bar Value
        Singleton<DataManager>.Instance.RunCoroutine(RedrawLegend());
    }

    IEnumerator RedrawLegend()
    {
        // Waits for the chart to apply the enabled change before reading bar positions again.
        yield return new WaitForEndOfFrame();

        foreach (Transform _transform in BarLegendsWrapper)
        {
            _transform.gameObject.SetActive(false);
        }

        foreach (Transform _transform in BarValuesWrapper)
        {
            _transform.gameObject.SetActive(false);
        }

        int counter = 0;

        for (int i = 0; i < barValues.Count; ++i)
        {
            if (enabledUsers[i])
            {
                // Passes the bar position i, so label children stay tied to bar indices even when
                // bars before them are hidden.
                DrawBarLegend(i, counter);
                counter++;
            }
        }
    }

    protected override void ToggleAverage(bool value)
    {
        base.ToggleAverage(value);

        ToggleUsersAverageLine(value);
    }

    protected override void OnHoverUser(bool hover, int userIndex)
    {
        base.OnHoverUser(hover, userIndex);

        // Only toggled users have a bar to highlight. The user index is mapped to the handler
        // position through GetBarIndex.
        if (toggledUsers[userIndex])
        {
            int barIndex = GetBarIndex(userIndex);

            ChartBarPointerHandler[] handlers = Bar.GetComponentsInChildren<ChartBarPointerHandler>();

            if (hover)
            {
                // Synthesized pointer events with no event data reuse the bar's own hover
                // handling.
                handlers[barIndex].OnPointerEnter(null);
                return;
            }
            else if (!hover)
            {
                handlers[barIndex].OnPointerExit(null);
            }
        }
    }

    protected override void OnUserClick(int userIndex, bool dontCallChild = false)
    {
        base.OnUserClick(userIndex, dontCallChild); //prevent infinite loop like a motherfucker lmao

        // A click that started on a bar has already been handled by OnBarSelected, so it stops
        // here.
        if (dontCallChild) return;

        dontCallBase = true;

        ChartBarPointerHandler[] handlers = Bar.GetComponentsInChildren<ChartBarPointerHandler>();

        if (toggledUsers[userIndex])
        {
            int barIndex = GetBarIndex(userIndex);

            // Forwarding the press makes the bar run its own selection, while dontCallBase stops
            // the echo back here.
            handlers[barIndex].OnPointerDown(null);
        }
        else
        {
            // For a user who is not toggled, every bar gets the plain material and every value
            // label gets translucent white (alpha 0.32), and the selection is cleared.
            for(int i = 0; i < handlers.Length; ++i)
            {
                handlers[i].SetMaterial(BarMaterial);
                BarValuesWrapper.GetChild(i + 1).GetComponent<TextMeshProUGUI>().color = new Color(1, 1, 1, 0.32f);
                selectedCategory = "";
            }
        }
    }

    /// <summary>
    /// Counts toggled users up to and including userIndex, minus one. For example, toggles [true,
    /// false, true, true] with userIndex 3 give 2. If the user's own toggle is off, the result
    /// points at the previous toggled user, so callers check toggledUsers first.
    /// </summary>
    int GetBarIndex(int userIndex)
    {
        int counter = -1;
        for (int i = 0; i <= userIndex; ++i)
        {
            if (toggledUsers[i])
            {
                counter++;
            }
        }

        return counter;
    }

    public override void DownloadGraph()
    {
        string appliedFilters = "";

        // Builds the report payload: the current account holder's name, today's date, an empty
        // filter string and one session per bar in bar order. JsonUtility serializes it for
        // GenerateGraph.
        ReportImprovementWidgetDataTemplate graphData = new ReportImprovementWidgetDataTemplate
        {
            template = new ReportTemplate
            {
                name = "ImprovementWidget"
            },
            data = new ReportImprovementWidgetData
            {
                name = Singleton<DataManager>.Instance.AllUserInfo.Data.sFirstName + " " + Singleton<DataManager>.Instance.AllUserInfo.Data.sLastName,
                date = System.DateTime.Now.ToString("MMMM dd, yyyy"),
                filter = appliedFilters,
                sessions = barValues.Select((e, idx) => new ReportImprovementWidgetSession
                {
                    name = e.Name,
                    value = e.Improvement
                }).ToArray()
            }
        };

        string json = JsonUtility.ToJson(graphData);

        GenerateGraph(json, "Improvement");
    }

    /// <summary>
    /// Snapshot of one bar's user id, display name and improvement, decoupled from the response
    /// types.
    /// </summary>
    private class BarUserData
    {
        public string sVelvoLioUserId;
        public string Name;
        public float Improvement;
    }
}
