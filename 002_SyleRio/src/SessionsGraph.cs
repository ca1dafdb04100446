/*
 * Fetches per-user session scores plus normative reference bands, then draws them on a line chart
 * with one curve per user, an averaged curve, the organisation curve and the lower and upper norm
 * bands. FetchData starts the requests and counts them in fetchingAPICalls, and the DisplayData
 * coroutine waits for that count to reach zero before it builds every chart category in a single
 * batch. DisplayData also fills userPoints, maxX and maxY. Update, the hover and click handlers
 * and DownloadGraph all read those fields, so they depend on DisplayData having finished. User
 * curves are named "User" + n, where n is the 1-based position in the response. Because the
 * rendered user rows can be in a different order, rows are mapped back to response positions by
 * user id.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ChartAndGraph;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SessionsGraph: StatsGraph {

    public GraphChart Graph;

    /// <summary>
    /// Horizontal view window: x is the view origin (first session shown) and y is the view size in
    /// sessions. Update's hit test also reads it.
    /// </summary>
    Vector2 maxX;
    /// <summary>
    /// Vertical range, with x holding the lowest Y and y holding the highest Y seen. DisplayData
    /// rebuilds it on each render and Update uses it to limit hit testing.
    /// </summary>
    Vector2 maxY;

    [Header("Materials")]
    public Material NormalizedBottomMaterialHighlight;
    public Material NormalizedTopMaterialHighlight;
    public Material AllGroupsMaterialHighlight;
    /// <summary>
    /// Fill and line materials saved by the highlight setters while turned on, so that turning off
    /// can put back what the chart had.
    /// </summary>
    Material NormalizedBottomMaterial;
    Material NormalizedTopMaterial;
    Material AllGroupsMaterial;

    [Header("Materials - User lines")]
    public Material UserLineNormal;
    public Material UserLineDimmed;
    public Material UserLineHighlight;
    public Material UserLineSelected;

    [Header("Org Data Texts")]
    public TextMeshProUGUI OrgDataDisplay;
    public TextMeshProUGUI OrgDataUsersCount;
    public TextMeshProUGUI OrgDataGroupsCount;
    public TextMeshProUGUI OrgDataTrainersCount;
    public TextMeshProUGUI NormalizedDataText;
    /// <summary>
    /// Label templates read once in Start. They still contain the "%1%" placeholder, so every later
    /// render can substitute fresh counts into the original text.
    /// </summary>
    string OrgDataUsersTxt;
    string OrgDataGroupsTxt;
    string OrgDataTrainersTxt;

    [Header("Scrollbar")]
    public Scrollbar HorizontalScrollbar;

    [Header("Misc")]
    public GameObject SelectedPointCircle;
    public TextAsset NormativeData;

    public PointTooltipSession tooltip;


    /// <summary>
    /// One list of points per user, in response order. Index i belongs to chart category "User" +
    /// (i + 1), and point j is session j + 1.
    /// </summary>
    List<List<PopulateGraphSession.SessionPointData>> userPoints;


    GetSessionsStatsResponse sessionsDataResponse;
    GetSessionsNormativeData normativeDataResponse;
    /// <summary>
    /// Number of requests still in flight. Each request increments it before it starts and
    /// decrements it in both its success and its failure callback, so DisplayData can wait for
    /// zero.
    /// </summary>
    int fetchingAPICalls;

    /// <summary>
    /// Kept from the last render so that DownloadGraph can export the same users without another
    /// fetch.
    /// </summary>
    GetSessionsStatsResponseUsers[] sessionsUserList;
    /// <summary>
    /// Largest session count among users in the last render. DownloadGraph uses it to choose which
    /// session numbers to export.
    /// </summary>
    int maxXSessionsGraph;



    void Start() {
        Init();

        SelectedPointCircle.SetActive(false);

        // Must run before any DisplayData call, because DisplayData overwrites these labels and
        // would otherwise lose the placeholder.
        OrgDataUsersTxt = OrgDataUsersCount.text;
        OrgDataGroupsTxt = OrgDataGroupsCount.text;
        OrgDataTrainersTxt = OrgDataTrainersCount.text;

        HorizontalScrollbar.gameObject.SetActive(false);

        // Default window before any data arrives: origin 1, 19 sessions wide. DisplayData replaces
        // it.
        maxX = new Vector2(1, 19);
        maxY = new Vector2(0, 5);

        userPoints = new List<List<PopulateGraphSession.SessionPointData>>();
    }

    /// <summary>
    /// Starts the session request and, on first use, the normative data load, then queues
    /// DisplayData to render once the counter drops to zero. With useFakeData it builds a random
    /// response locally instead of calling the API.
    /// </summary>
    public override void FetchData(bool useFakeData = false) {
        LoadingObject.SetActive(true);

        // Normative data is loaded once and cached across fetches, so only the session stats are
        // requested again when the filters change.
        if(normativeDataResponse == null) {
            if(NormativeData != null) {
                // A bundled text asset takes priority over the network copy and is parsed at once,
                // without touching the counter.
                normativeDataResponse = JsonUtility.FromJson<GetSessionsNormativeData>(NormativeData.text);
            }
            else {
                fetchingAPICalls++;
                Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<GetSessionsNormativeData>("https://storage.example/NormativeData/normative_data.json",
                (GetSessionsNormativeData response) => {
                    fetchingAPICalls--;
                    normativeDataResponse = response;
                },
                (UnityEngine.Networking.UnityWebRequest req) => {
                    // On failure the field stays null, so DisplayData returns early and nothing is
                    // drawn.
                    fetchingAPICalls--;
                }));
            }
        }

        // Builds the query string from the filters. The DateTime MinValue and MaxValue act as "no
        // bound", so a date parameter is added only when the user has narrowed the range.
        string groupBy = "";
        if(Filters.SelectedGroup != null) {
            groupBy += "&GroupAggregation=" + Filters.SelectedGroup.Instance;
        }
        if(Filters.SelectedTimeMin > System.DateTime.MinValue) {
            groupBy += "&DateFrom=" + Filters.SelectedTimeMin.ToStringAPI();
        }
        if(Filters.SelectedTimeMax < System.DateTime.MaxValue) {
            groupBy += "&DateTo=" + Filters.SelectedTimeMax.ToStringAPI();
        }
        groupBy += UserFilters.GetAppliedUsersForAPI();

        if(!useFakeData) {
            fetchingAPICalls++;
            Singleton<DataManager>.Instance.RunCoroutine(APIUtils.GET_API_Call<GetSessionsStatsResponse>(dataManager, "Stats/CompareUsersSessions" + groupBy, (GetSessionsStatsResponse response) => {
                fetchingAPICalls--;
                sessionsDataResponse = response;
            },
            (UnityEngine.Networking.UnityWebRequest req) => {
                fetchingAPICalls--;
                // Clearing the previous response on failure keeps DisplayData from redrawing stale
                // data.
                sessionsDataResponse = null;
            }
            ));
        }
        else {
            // Fake data: 30 aggregated session values and 5 random users with 30 sessions each,
            // all scores between 1 and 2, so the response has the same shape as a real one.
            List<float> aggGroups = new List<float>();
            for(int i = 0; i < 30; i++) {
                aggGroups.Add(Random.Range(1f, 2f));
            }
            GetSessionsStatsResponseAggregatedSessions aggregatedDataResponse = new GetSessionsStatsResponseAggregatedSessions() {
                NumGroups = 123,
                NumTrainers = 42,
                NumUsers = 1234,
                Sessions = aggGroups.ToArray()
            };

            List<GetSessionsStatsResponseUsers> usersResponse = new List<GetSessionsStatsResponseUsers>();
            string[] firstNames = { "John", "Jane", "Bob", "Rob", "Mike"};
            string[] lastNames = { "Doe", "Smith", "Jones", "Williams", "Anderson"};
            for(int i = 0; i < 5; i++) {
                List<GetSessionsStatsResponseUserSession> userSessions = new List<GetSessionsStatsResponseUserSession>();
                for(int j = 0; j < 30; j++) {
                    userSessions.Add(new GetSessionsStatsResponseUserSession() {
                        SessionNumber = j.ToString(),
                        dDateRun = System.DateTime.Now.ToStringAPI(),
                        sDateRunUTCOffset = System.DateTime.Now.ToString("zzz"),
                        sDateRunTimezone = string.Concat(System.TimeZone.CurrentTimeZone.StandardName.Split(' ').Select(e => e[0])),
                        fScore = Random.Range(1f, 2f),
                        fNormAt4 = Random.Range(1f, 2f),
                        iTargets = 0,
                        fTrialDuration = 0f,
                        sNTe = "",
                        sNTP = "", sNTPPh = "",
                        sRenderingMode = "3D"
                    });
                }
                usersResponse.Add(new GetSessionsStatsResponseUsers() {
                        FirstName = firstNames[Random.Range(0, firstNames.Length)],
                        LastName = lastNames[Random.Range(0, lastNames.Length)],
                        fFinalBaseline = Random.Range(1f, 3f),
                        Sessions = userSessions.ToArray()
                    });
            }

            GetSessionsStatsResponseData data = new GetSessionsStatsResponseData() {
                Users = usersResponse.ToArray(),
                AggregatedSessions = aggregatedDataResponse
            };
            sessionsDataResponse = new GetSessionsStatsResponse() {
                    Data = data
                };
        }

        // Queued right away, even though the request callbacks have not run yet. DisplayData
        // itself waits on the counter.
        Singleton<DataManager>.Instance.RunCoroutine(DisplayData());
    }

    /// <summary>
    /// Renders the last fetched data. Note that curves are plotted with fNormAt4 as the score,
    /// while DownloadGraph exports fScore.
    /// </summary>
    IEnumerator DisplayData() {
        yield return new WaitUntil(() => fetchingAPICalls == 0);

        LoadingObject.SetActive(false);

        // If either request failed, the loading indicator is hidden and the chart keeps whatever
        // it showed before.
        if(sessionsDataResponse == null || normativeDataResponse == null) {
            yield break;
        }

        // Start values chosen so that the first real score replaces both ends: 999 as the minimum
        // and -999 as the maximum.
        maxY = new Vector2(999, -999);
        UserFilters.RenderUsers(sessionsDataResponse.Data.Users.Select(
            e => new GetUsersInGroupUser() {
                FirstName = e.FirstName,
                LastName = e.LastName,
                sVelvoLioUserId = e.sVelvoLioUserId,
                fFinalBaseline = e.fFinalBaseline.ToString()
            }
        ).ToList());

        // The gender filter picks the normative set: "m" and "f" pick their own sets, and any
        // other value uses the combined one.
        GetSessionsNormativeDataAges normativeDataAges;
        if(Filters.SelectedGender == "m") {
            normativeDataAges = normativeDataResponse.Male;
        }
        else if(Filters.SelectedGender == "f") {
            normativeDataAges = normativeDataResponse.Female;
        }
        else {
            normativeDataAges = normativeDataResponse.All;
        }

        GetSessionsNormativeDataValues normativeData;
        // The age band is used only when the filter matches one of these exact pairs. For example,
        // min 16 and max 18 selects _16_18, while min 16 and max 20 falls back to All.
        if(Filters.SelectedMinAge < 16 && Filters.SelectedMaxAge == 16) {
            normativeData = normativeDataAges.Under16;
        }
        else if(Filters.SelectedMinAge == 16 && Filters.SelectedMaxAge == 18) {
            normativeData = normativeDataAges._16_18;
        }
        else if(Filters.SelectedMinAge == 19 && Filters.SelectedMaxAge == 21) {
            normativeData = normativeDataAges._19_21;
        }
        else if(Filters.SelectedMinAge == 22 && Filters.SelectedMaxAge == 35) {
            normativeData = normativeDataAges._22_35;
        }
        else if(Filters.SelectedMinAge == 35 && Filters.SelectedMaxAge == 65) {
            normativeData = normativeDataAges._35_65;
        }
        else {
            normativeData = normativeDataAges.All;
        }

        NormalizedDataText.text = Filters.GetNormalizedDataText();

        // The X extent is the longest user history, not the organisation series.
        int maxXSessions = 0;
        foreach(GetSessionsStatsResponseUsers user in sessionsDataResponse.Data.Users) {
            if(user.Sessions.Length > maxXSessions) {
                maxXSessions = user.Sessions.Length;
            }
        }

        // Bands are extended past the end of the normative arrays with a logarithmic fit. Index 0
        // is the bottom band, 1 the average and 2 the top. For example, with 20 normative values
        // and 25 sessions, newX holds 21 to 25, and each entry holds the 20 known values plus 5
        // predicted ones.
        trendlineNormativeData = new List<double>[3];
        if(maxXSessions > normativeData.Avg.Length) {
            float[][] normativeDataValues = new float[][] {normativeData.Bottom, normativeData.Avg, normativeData.Top};

            for(int num = 0; num < 3; num++) {
                List<double> dataPointsY = new List<double>();
                List<double> dataPointsX = new List<double>();

                List<double> newX = new List<double>();
                for(int i = normativeData.Avg.Length; i < maxXSessions; i++) {
                    newX.Add(i + 1);
                }

                // dataPointsY holds the 1-based session numbers and dataPointsX holds the band
                // values. They are passed in that order, so the fit treats session number as x and
                // band value as y.
                for(int i = 0; i < normativeDataValues[num].Length; i++) {
                    dataPointsY.Add(i + 1);
                    dataPointsX.Add(normativeDataValues[num][i]);
                }

                trendlineNormativeData[num] = GetLogarithmicTrendline(dataPointsX, dataPointsY, newX);
            }
        }
        
        float orgAverage = 0f;
        foreach(float item in sessionsDataResponse.Data.AggregatedSessions.Sessions) {
            orgAverage += item;
        }
        orgAverage /= sessionsDataResponse.Data.AggregatedSessions.Sessions.Length;

        // A group without a usable name is shown the same way as no group.
        if(Filters.SelectedGroup == null || string.IsNullOrWhiteSpace(Filters.SelectedGroup.GroupName)) {
            OrgDataDisplay.text = "ALL GROUPS";
        }
        else {
            OrgDataDisplay.text = Filters.SelectedGroup.GroupName ?? "";
        }
        // The :n0 format adds thousands separators with no decimals, so 1234 becomes "1,234" in an
        // en-US culture.
        OrgDataUsersCount.text = OrgDataUsersTxt.Replace("%1%", $"{sessionsDataResponse.Data.AggregatedSessions.NumUsers:n0}");
        OrgDataGroupsCount.text = OrgDataGroupsTxt.Replace("%1%", $"{sessionsDataResponse.Data.AggregatedSessions.NumGroups:n0}");
        OrgDataTrainersCount.text = OrgDataTrainersTxt.Replace("%1%", $"{sessionsDataResponse.Data.AggregatedSessions.NumTrainers:n0}");



        // Everything between StartBatch and EndBatch is applied as one update, so the chart is not
        // redrawn for each category change.
        Graph.DataSource.StartBatch();
        Graph.DataSource.ClearAndMakeBezierCurve("Average");
        Graph.DataSource.ClearAndMakeBezierCurve("NormalizedBottom");
        Graph.DataSource.ClearAndMakeBezierCurve("NormalizedTop");
        Graph.DataSource.ClearAndMakeBezierCurve("AllGroups");

        for(int i = 0; i < maxXSessions; i++) {
            //Add averages, should always have a data point (the average is an average of the averages)
            float newAvgY = 0f;
            // The organisation series can be shorter than the longest user history. Missing
            // sessions are plotted at 0.
            if(sessionsDataResponse.Data.AggregatedSessions.Sessions.Length > i) {
                newAvgY = sessionsDataResponse.Data.AggregatedSessions.Sessions[i];
            }

            //Add user averages for each session number
            float sessionAverage = 0f;
            // Counts only users who reached session i, so the average at a late session is over
            // the users who have it, not over all users.
            float userScoreFilter = 0f;
            foreach(GetSessionsStatsResponseUsers user in sessionsDataResponse.Data.Users) {
                if(user.Sessions.Length > i) {
                    userScoreFilter++;
                    sessionAverage += user.Sessions[i].fNormAt4;

                    // The Y range is widened from every individual user score, not just from the
                    // averages.
                    if(user.Sessions[i].fNormAt4 > maxY.y) {
                        maxY.y = user.Sessions[i].fNormAt4;
                    }
                    if(user.Sessions[i].fNormAt4 < maxY.x) {
                        maxY.x = user.Sessions[i].fNormAt4;
                    }
                }
            }
            if(userScoreFilter > 0) {
                sessionAverage /= userScoreFilter;
            }



            // A Bezier curve needs a start point, and every later session is appended as a linear
            // segment from the previous point. Points use 1-based session numbers on the X axis.
            if(i == 0) {
                Graph.DataSource.SetCurveInitialPoint("Average", i + 1, sessionAverage);
                // The band value comes from the raw normative array while the index is inside it,
                // and from the fitted trendline beyond it.
                Graph.DataSource.SetCurveInitialPoint("NormalizedBottom", i + 1, GetNormativeDataAt(normativeData.Bottom, 0, i));
                Graph.DataSource.SetCurveInitialPoint("NormalizedTop", i + 1, GetNormativeDataAt(normativeData.Top, 2, i));
                Graph.DataSource.SetCurveInitialPoint("AllGroups", i + 1, newAvgY);
            }
            else {
                Graph.DataSource.AddLinearCurveToCategory("Average", new DoubleVector2(i + 1, sessionAverage));
                Graph.DataSource.AddLinearCurveToCategory("NormalizedBottom", new DoubleVector2(i + 1, GetNormativeDataAt(normativeData.Bottom, 0, i)));
                Graph.DataSource.AddLinearCurveToCategory("NormalizedTop", new DoubleVector2(i + 1, GetNormativeDataAt(normativeData.Top, 2, i)));
                Graph.DataSource.AddLinearCurveToCategory("AllGroups", new DoubleVector2(i + 1, newAvgY));
            }
        }
        // Smoothing after all points are added turns the linear segments into curves.
        Graph.DataSource.MakeCurveCategorySmooth("Average");
        Graph.DataSource.MakeCurveCategorySmooth("NormalizedBottom");
        Graph.DataSource.MakeCurveCategorySmooth("NormalizedTop");
        Graph.DataSource.MakeCurveCategorySmooth("AllGroups");

        // Reads the stored curve points back to widen the Y range with the averaged and
        // organisation values. Both categories received one point per session in the loop above,
        // and the same index is used for both.
        var averageData = Graph.DataSource.GetCategoryData("Average").Data;
        var outsideData = Graph.DataSource.GetCategoryData("AllGroups").Data;
        for(int i = 0; i < averageData.Count; i++) {
            if(averageData[i].y > maxY.y) {
                maxY.y = (float)averageData[i].y;
            }
            if(outsideData[i].y > maxY.y) {
                maxY.y = (float)outsideData[i].y;
            }

            if(averageData[i].y < maxY.x) {
                maxY.x = (float)averageData[i].y;
            }
            if(outsideData[i].y < maxY.x) {
                maxY.x = (float)outsideData[i].y;
            }
        }


        //Add users
        userPoints.Clear();
        for(int i = 0; i < sessionsDataResponse.Data.Users.Length; i++) {
            List<PopulateGraphSession.SessionPointData> points = new List<PopulateGraphSession.SessionPointData>();

            GetSessionsStatsResponseUserSession[] sessions = sessionsDataResponse.Data.Users[i].Sessions;
            for(int j = 0; j < sessions.Length; j++) {
                string parsedDateRun = sessions[j].dDateRun;

                points.Add(new PopulateGraphSession.SessionPointData(
                    index: j,
                    sessionId: "",
                    sessionNumber: j+1,
                    date: parsedDateRun,
                    utcOffset: sessions[j].sDateRunUTCOffset,
                    timezone: sessions[j].sDateRunTimezone,
                    score: sessions[j].fNormAt4,
                    origScore: sessions[j].fScore,
                    targets: sessions[j].iTargets,
                    duration: sessions[j].fTrialDuration,
                    exercise: sessions[j].sNTe,
                    program: sessions[j].sNTP,
                    programPhase: sessions[j].sNTPPh,
                    renderMode: sessions[j].sRenderingMode,
                    isOpenTraining: sessions[j].bOpenTraining,
                    dualTask: sessions[j].sDualTask,
                    trialMode: sessions[j].sTrialMode,
                    trialCount: sessions[j].iTrials,
                    dynamic: false, selective: false, distribute: false, sustainTrial: false, opticFlow: false,
                    stroopWordCount: 0, mathOpCount: 0, reactExposure: 0, impulseExposure: 0, memoryCount: 0, distractionExposure: 0
                ));
            }

            userPoints.Add(points);
        }

        // The "User0" category is used only as a style template: its line, fill and point settings
        // are copied onto each new user category.
        var user0Data = Graph.DataSource.GetCategoryData("User0");
        // Existing categories User1 to User10 are enabled only up to the current user count, so
        // with 3 users, User4 onward are hidden rather than deleted.
        for(int i = 1; i <= 10; i++) {
            if(Graph.DataSource.HasCategory("User" + i)) {
                Graph.DataSource.SetCategoryEnabled("User" + i, i <= sessionsDataResponse.Data.Users.Length);
            }
        }

        // Adds any missing categories for users beyond those already present, so a larger response
        // creates new curves.
        for(int i = 1; i <= sessionsDataResponse.Data.Users.Length; i++) {
            if(!Graph.DataSource.HasCategory("User" + i)) {
                Graph.DataSource.AddCategory("User" + i, user0Data.LineMaterial, user0Data.LineThickness, user0Data.LineTiling, user0Data.FillMaterial, user0Data.StetchFill, user0Data.PointMaterial, user0Data.PointSize, user0Data.LineHoverPrefab);
            }
        }

        for(int i = 0; i < userPoints.Count; i++) {
            // Clearing before adding points stops a re-render from appending to the previous data.
            Graph.DataSource.ClearCategory("User" + (i+1));

            for(int j = 0; j < userPoints[i].Count; j++) {
                Graph.DataSource.AddPointToCategory("User" + (i+1), j+1, userPoints[i][j].Score);
            }
        }





        // The view width is the session count clamped to 3..19, minus one. For example, 30
        // sessions gives origin 1 and size 18, and 2 sessions gives size 2.
        maxX = new Vector2(1, Mathf.Clamp(maxXSessions, 3, 19) - 1);
        maxXSessionsGraph = maxXSessions;

        Graph.DataSource.AutomaticVerticallView = false;
        Graph.DataSource.AutomaticHorizontalView = false;

        Graph.DataSource.HorizontalViewOrigin = maxX.x;
        Graph.DataSource.HorizontalViewSize = maxX.y;

        // The vertical origin never goes above 0. The size is whichever is larger: the maximum
        // itself or the full span. For example, min -0.5 and max 3 give origin -0.5 and size 3.5,
        // while min 1.2 and max 3 give origin 0 and size 3.
        Graph.DataSource.VerticalViewOrigin = Mathf.Min(maxY.x, 0f);
        Graph.DataSource.VerticalViewSize = Mathf.Max(maxY.y, maxY.y - maxY.x);


        Graph.DataSource.EndBatch();
        // Called after EndBatch, so the user rows are built against the finished chart. The rows
        // carry ids that later lookups use to find response positions.
        RenderSelectedUsers(sessionsDataResponse.Data.Users.Select(e =>
            new SelectedUser() {
                sVelvoLioUserId = e.sVelvoLioUserId,
                FirstName = e.FirstName,
                LastName = e.LastName,
                CurrentBaseline = e.fFinalBaseline
            }).ToArray());

        sessionsUserList = sessionsDataResponse.Data.Users;

        // Scrolling is offered only beyond 20 sessions. Below that, the clamped view window covers
        // the data.
        HorizontalScrollbar.gameObject.SetActive(maxXSessions > 20);

        if(maxXSessions > 20) {
            HorizontalScrollbar.value = 0;
            // The thumb size is the visible share. For example, with 30 sessions it is 19/30 ≈
            // 0.63.
            HorizontalScrollbar.size = 19f / maxXSessions;
            // Clearing the old listener stops an earlier render's captured session count from also
            // driving the scroll.
            HorizontalScrollbar.onValueChanged.RemoveAllListeners();
            HorizontalScrollbar.onValueChanged.AddListener(delegate(float percentage) {
                percentage = Mathf.Clamp(percentage, 0f, 1f); //1 gets cut out
                // Scroll offset in sessions. For example, with 30 sessions, a value of 0.5 scrolls
                // by (30 − 20) × 0.5 = 5.
                Graph.HorizontalScrolling = (maxXSessions - 20) *  percentage;

                // Axis labels are flagged for re-render so they follow the new offset.
                Graph.TextController.ShouldRerender = true;
            });
        }
    }


    //Source: https://stackoverflow.com/questions/3433486/how-to-do-exponential-and-logarithmic-curve-fitting-in-python-i-found-only-poly/3433614#3433614
    public static List<double> GetLogarithmicTrendline(List<double> knownY, List<double> knownX, List<double> newX) {
        double[] values = new double[4];
        List<double> returnList = new List<double>();
        int items = knownX.Count;
        for(int i = 0; i < items; i++) {
            var lx = System.Math.Log(knownX[i]);

            // Running sums: values[0] = Σy, values[1] = Σln x, values[2] = Σ y·ln x and values[3]
            // = Σ(ln x)².
            values[0] += knownY[i];
            values[1] += lx;
            values[2] += knownY[i] * lx;
            values[3] += System.Math.Pow(lx, 2);
        }

        // Standard closed form for the slope, with the intercept b taken from the means. If there
        // is a single point or every x is equal, the denominator is zero.
        double a = (items * values[2] - values[0] * values[1]) / (items * values[3] - System.Math.Pow(values[1], 2));
        double b = (values[0] - a * values[1]) / items;


        foreach(double item in knownY) {
            returnList.Add(item);
        }
        foreach(double num in newX) {
            double correctVal = b + a * System.Math.Log(num);
            returnList.Add(correctVal);
        }

        return returnList;
    }
    /// <summary>
    /// Set by DisplayData only when sessions run past the normative arrays. GetNormativeDataAt
    /// reads from it only when the index is past the array end.
    /// </summary>
    private List<double>[] trendlineNormativeData;
    /// <summary>
    /// type selects the trendline (0 bottom, 2 top) to use when index is past the raw array. For
    /// example, with 20 raw values, index 22 returns the trendline entry that was predicted at
    /// session 23.
    /// </summary>
    private float GetNormativeDataAt(float[] referenceDataValues, int type, int index) {
        if(index >= referenceDataValues.Length) {
            return (float)trendlineNormativeData[type][index];
        }
        return referenceDataValues[index];
    }




    private int pointHover = -1;
    /// <summary>
    /// Each frame, hit-tests the mouse against the selected user's points to show the tooltip, and
    /// turns a click on a hovered user line into a user click. It does nothing while either filter
    /// panel is open.
    /// </summary>
    void Update() {
        if(UserFilters.gameObject.activeSelf || Filters.gameObject.activeSelf) {
            return;
        }

        if (userPoints.Count == 0) {
            selectedUser = -1;
        }

        //User nodes
        if(selectedUser != -1 && toggledUsers[selectedUser]) {
            // Clamps a stale selection after a render that returned fewer users.
            if(selectedUser >= userPoints.Count) {
                selectedUser = userPoints.Count - 1;
            }
            // The selected row is mapped to the user's position in the response by id, because
            // userPoints follows response order.
            int selectedUserPoints = System.Array.FindIndex(sessionsDataResponse.Data.Users, e => e.sVelvoLioUserId == RenderedUsers[selectedUser].sVelvoLioUserId);
            // Mouse distance, in data units on each axis, that counts as touching a point.
            float pointMargin = 0.4f;

            Graph.MouseToClient(out double realX, out double realY);

            // Hit testing is limited to the visible window, from the view origin plus the scroll
            // offset across maxX.y sessions, and to the current Y range.
            if(realX >= maxX.x + Graph.HorizontalScrolling && realX <= maxX.x + Graph.HorizontalScrolling + maxX.y && realY >= maxY.x && realY <= maxY.y) {
                int newHover = -1;
                for(int i = 0; i < userPoints[selectedUserPoints].Count; i++) {
                    // The first point within the margin on both axes wins. For example, the mouse
                    // at (3.3, 1.9) matches session 3 with score 2.1, since 0.3 and 0.2 are both
                    // below 0.4.
                    if(ArePointsClose((float)realX, i+1, pointMargin) && ArePointsClose((float)realY, userPoints[selectedUserPoints][i].Score, pointMargin)) {
                        newHover = i+1;
                        break;
                    }
                }

                // Tooltip and marker are updated only when the hovered point changes, not every
                // frame.
                if(newHover != pointHover) {
                    if(newHover > -1) {
                        Vector3 dataPos;
                        // newHover is 1-based to match the X coordinates, so the point list is
                        // read at newHover − 1.
                        Graph.PointToWorldSpace(out dataPos, newHover, userPoints[selectedUserPoints][newHover - 1].Score);
                        tooltip.gameObject.transform.position = dataPos;
                        tooltip.FillTooltip(userPoints[selectedUserPoints][newHover - 1]);
                        tooltip.gameObject.SetActive(true);

                        SelectedPointCircle.transform.position = dataPos;
                        SelectedPointCircle.SetActive(true);
                    }
                    else {
                        tooltip.gameObject.SetActive(false);
                        SelectedPointCircle.SetActive(false);
                    }

                    // Stored only after the change is applied, so leaving a point and returning to
                    // it triggers the update again.
                    pointHover = newHover;
                }
            }
            else if(tooltip.gameObject.activeSelf) {
                tooltip.gameObject.SetActive(false);
                SelectedPointCircle.SetActive(false);
            }
        }

        //Line hover is weird on .5 decimals, a workaround was added to manually click on specific users. While ugly and cheap, it does the job.
        if(Input.GetMouseButtonDown(0)) {
            if(hoveringLine != null) {
                // Line categories are named "User" + n, so the text after the first four
                // characters is the user's 1-based position in the response, mapped to her row by id.
                if(int.TryParse(hoveringLine.Substring(4), out int userId)) {
                    // For example, hovering "User3" gives 3 and response user index 2, whose id
                    // selects the row passed to OnUserClick.
                    OnUserClick(System.Array.FindIndex(RenderedUsers, e => e.sVelvoLioUserId == sessionsDataResponse.Data.Users[userId - 1].sVelvoLioUserId), false);
                }
            }
        }
    }

    /// <summary>
    /// Strict comparison, so a distance exactly equal to the margin does not count.
    /// </summary>
    private bool ArePointsClose(float x, float y, float margin = 0.1f) {
        return Mathf.Abs(x - y) < margin;
    }


    /// <summary>
    /// Despite the name, true shows both norm band categories and false hides them.
    /// </summary>
    public void HideNormalizedData(bool toggle) {
        Graph.DataSource.SetCategoryEnabled("NormalizedBottom", toggle);
        Graph.DataSource.SetCategoryEnabled("NormalizedTop", toggle);
    }
    /// <summary>
    /// Despite the name, true shows the organisation curve and false hides it.
    /// </summary>
    public void HideOrgData(bool toggle) {
        Graph.DataSource.SetCategoryEnabled("AllGroups", toggle);
        Graph.DataSource.SetCategoryEnabled("AllGroups", toggle);
    }


    /// <summary>
    /// Turning off puts back the fills saved by the last turn-on, so a turn-on must come first or
    /// the saved fields are still unset.
    /// </summary>
    public void SetNormalizedDataHighlighted(bool toggle) {
        if(toggle) {
            NormalizedBottomMaterial = Graph.DataSource.GetCategoryData("NormalizedBottom").FillMaterial;
            NormalizedTopMaterial = Graph.DataSource.GetCategoryData("NormalizedTop").FillMaterial;

            Graph.DataSource.SetCategoryFillMaterial("NormalizedBottom", NormalizedBottomMaterialHighlight);
            Graph.DataSource.SetCategoryFillMaterial("NormalizedTop", NormalizedTopMaterialHighlight);
        }
        else {
            Graph.DataSource.SetCategoryFillMaterial("NormalizedBottom", NormalizedBottomMaterial);
            Graph.DataSource.SetCategoryFillMaterial("NormalizedTop", NormalizedTopMaterial);
        }
    }
    /// <summary>
    /// Same save-and-restore pattern as the norm bands, but for the organisation curve's line
    /// material.
    /// </summary>
    public void SetOrgDataHighlighted(bool toggle) {
        if(toggle) {
            AllGroupsMaterial = Graph.DataSource.GetCategoryData("AllGroups").LineMaterial;

            Graph.DataSource.SetCategoryLineMaterial("AllGroups", AllGroupsMaterialHighlight);
        }
        else {
            Graph.DataSource.SetCategoryLineMaterial("AllGroups", AllGroupsMaterial);
        }
    }

    /// <summary>
    /// Runs on this component rather than through DataManager, so the timer stops if this object is
    /// disabled.
    /// </summary>
    public void HideAxisLabelsForPeriod() {
        StartCoroutine(HideAxisLabelsForPeriodInternal());
    }
    /// <summary>
    /// Hides all categories and shrinks the axis labels to size 1 for 0.35 seconds, then restores
    /// the saved font sizes and shows every category again.
    /// </summary>
    IEnumerator HideAxisLabelsForPeriodInternal() {

        VerticalAxis verticalAxis = Graph.GetComponent<VerticalAxis>();
        HorizontalAxis horizontalAxis = Graph.GetComponent<HorizontalAxis>();

        int sizeVerticalMain = verticalAxis.MainDivisions.FontSize;
        int sizeVerticalSub = verticalAxis.SubDivisions.FontSize;
        int sizeHorizontalMain = horizontalAxis.MainDivisions.FontSize;
        int sizeHorizontalSub = horizontalAxis.SubDivisions.FontSize;

        // Re-enables every category at the end, including user curves that were toggled off or
        // disabled because they are beyond the user count.
        Graph.DataSource.ToggleAllCategories(false);

        verticalAxis.MainDivisions.FontSize = 1;
        verticalAxis.SubDivisions.FontSize = 1;
        horizontalAxis.MainDivisions.FontSize = 1;
        horizontalAxis.SubDivisions.FontSize = 1;

        yield return new WaitForSeconds(0.35f);

        verticalAxis.MainDivisions.FontSize = sizeVerticalMain;
        verticalAxis.SubDivisions.FontSize = sizeVerticalSub;
        horizontalAxis.MainDivisions.FontSize = sizeHorizontalMain;
        horizontalAxis.SubDivisions.FontSize = sizeHorizontalSub;

        Graph.DataSource.ToggleAllCategories(true);
    }




    /// <summary>
    /// userIndex is 0-based, while categories start at "User1". Calling OnHoverUser(false, 0)
    /// afterwards resets all line materials to normal unless a user is selected.
    /// </summary>
    protected override void OnToggleUser(bool toggle, int userIndex) {
        base.OnToggleUser(toggle, userIndex);
        Graph.DataSource.SetCategoryEnabled("User" + (userIndex+1), toggle);
        OnHoverUser(false, 0);
    }
    protected override void ToggleAverage(bool value) {
        base.ToggleAverage(value);
        Graph.DataSource.SetCategoryEnabled("Average", value);
    }
    /// <summary>
    /// While hovering, every user line is dimmed except the hovered one, which is highlighted. When
    /// hover ends, all lines return to normal. Once a user is selected, hover no longer changes any
    /// line.
    /// </summary>
    protected override void OnHoverUser(bool hover, int userIndex) {
        base.OnHoverUser(hover, userIndex);

        if(selectedUser != -1) {
            return;
        }

        // userIndex is compared with response positions here, not with rendered rows.
        for(int i = 0; i < userPoints.Count; i++) {
            Material cat = hover ? UserLineDimmed : UserLineNormal;
            if (hover && i == userIndex) {
                cat = UserLineHighlight;
            }
            
            Graph.DataSource.SetCategoryLineMaterial("User" + (i+1), cat);
        }
    }


    /// <summary>
    /// userIndex arrives as a rendered row and is converted to a response position by user id,
    /// because chart categories follow response order.
    /// </summary>
    protected override void OnUserClick(int userIndex, bool dontCallChild = false) {
        // The base call runs first, and selectedUser as it leaves afterwards decides the branch
        // below.
        base.OnUserClick(userIndex, false);

        SelectedUser user = RenderedUsers[userIndex];
        userIndex = System.Array.FindIndex(sessionsDataResponse.Data.Users, e => e.sVelvoLioUserId == user.sVelvoLioUserId);

        for(int i = 0; i < userPoints.Count; i++) {
            Material cat;
            // With no selection the clicked line is highlighted; with a selection the clicked line
            // gets the selected material. Either way, all other lines are dimmed.
            if (selectedUser == -1) {
                cat = (i == userIndex)? UserLineHighlight: UserLineDimmed;
            }
            else {
                cat = (i != userIndex)? UserLineDimmed: UserLineSelected;
            }
            
            Graph.DataSource.SetCategoryLineMaterial("User" + (i+1), cat);
        }

        // Hidden because the hovered point may belong to a user who is no longer selected.
        tooltip.gameObject.SetActive(false);
        SelectedPointCircle.SetActive(false);
    }


    string hoveringLine;
    #region Callbacks
    /// <summary>
    /// Only user curves are recorded, so hovering the average, norm band or organisation curves
    /// cannot trigger a user click.
    /// </summary>
    public void OnLineHovered(GraphChartBase.GraphEventArgs e) {
        if(e.Category.StartsWith("User")) {
            hoveringLine = e.Category;
        }
    }
    public void OnLineUnhovered() {
        hoveringLine = null;
    }
        #endregion


    /// <summary>
    /// Exports the last rendered users as a report template. Session numbers start at minX, which
    /// is the longest history minus 20, with 1 as the floor. For example, 30 sessions give minX 10
    /// and indexes 10 to 30, while 5 sessions give minX 1.
    /// </summary>
    public override void DownloadGraph() {
        string timeFilter = Filters.GetTimeFilterString();

        List<int> indexes = new List<int>();
        int minX = System.Math.Max(1, maxXSessionsGraph - 20);
        for(int i = minX; i <= maxXSessionsGraph; i++) {
            indexes.Add(i);
        }

        if(maxXSessionsGraph > 20) {
            timeFilter += " [LAST 20 SESSIONS]";
        }

        ReportProgressionWidgetDataTemplate progressionWidget = new ReportProgressionWidgetDataTemplate() {
            template = new ReportTemplate() {
                name = "ProgressionWidget"
            },
            data = new ReportProgressionWidgetData() {
                name = Singleton<DataManager>.Instance.AllUserInfo.Data.sFirstName + " " + Singleton<DataManager>.Instance.AllUserInfo.Data.sLastName,
                date = System.DateTime.Now.ToString("MMMM dd, yyyy"),
                filter = timeFilter,
                sessionIndexes = indexes.ToArray(),
                sessions = sessionsUserList.Select((e, idx) => new ReportProgressionWidgetSession() {
                    name = e.FirstName + " " + e.LastName,
                    series = e.Sessions.Where(f => (int.Parse(f.SessionNumber) + 1) >= minX).Select(f => f.fScore).ToArray()
                }).ToArray()
            }
        };

        // The template is serialized with JsonUtility, so only fields it supports are written.
        base.GenerateGraph(JsonUtility.ToJson(progressionWidget), "Progression");
    }

}
