/*
 * Feeds a list of session results into a ChartAndGraph line chart with two series: Score drawn in
 * "Baseline1" and OrigScore drawn in "Baseline0". Date, program, property-highlight and
 * questionnaire-answer overlays are layered on top. AddPoints stores the full list in PointsLists,
 * draws it, shows fixed tooltips for one or two points, builds the highlight circles and fills the
 * highlight selector and program dropdown. The filter methods rebuild a subset from PointsLists
 * and pass it to RenderPoints. RenderPoints stores that subset in RenderedPoints, redraws and
 * resizes the chart, then reapplies the stored highlight and questionnaire labels, so every
 * overlay indexes RenderedPoints and uses chart x = index + 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChartAndGraph;
using SyleRio.Onboarding;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class PopulateGraphSession : MonoBehaviour
{
    /// <summary>
    /// Chart component on the same GameObject, fetched in Awake; every drawing, scrolling and
    /// world-position call goes through it.
    /// </summary>
    private GraphChartBase Graph;
    public GameObject HighlightedPointTemplate;
    public NestedDropdownColumn HighlightSelector;
    public Dropdown ProgramsDropdown;
    public Scrollbar HorizontalScrollbar;
    public Transform HighlightQuestionnaireParent;
    public PointTooltipSession TooltipSession1;
    public PointTooltipSession TooltipSession2a;
    public PointTooltipSession TooltipSession2b;

    [Header("Screen Scaler")]
    public Vector2 _referenceResolution = new Vector2(1920f, 1080f);

    public DashboardMode DashboardMode;
    public int MaxPointSize = 20;
    public float LiteDashboardTooltipYPosOffset = 20f;

    /// <summary>
    /// Length of the three arrays that remember the initial style of Baseline0 and Baseline1,
    /// indexed by the baseline number.
    /// </summary>
    private int TotalBaselines = 2;
    /// <summary>
    /// Unfiltered list given to AddPoints; every filter starts again from it, and the circle pools
    /// are sized to its count.
    /// </summary>
    [NonSerialized] public List<SessionPointData> PointsLists;
    /// <summary>
    /// Subset last drawn; entry k sits at chart x = k + 1 and owns HighlightedPoints[k] and
    /// HighlightedSpeedPoints[k].
    /// </summary>
    [NonSerialized] public List<SessionPointData> RenderedPoints;
    /// <summary>
    /// Captured once in ToggleGraphLine so a hidden baseline can have its line thickness, fill and
    /// point size restored.
    /// </summary>
    private double[] InitialBaselinesThickness;
    private double[] InitialBaselinesPointSize;
    private Material[] InitialBaselinesFillMat;
    /// <summary>
    /// Circles over the Score series; HighlightedSpeedPoints holds the matching circles over the
    /// OrigScore series at the same indexes.
    /// </summary>
    private List<GameObject> HighlightedPoints;
    private List<GameObject> HighlightedSpeedPoints;

    private string filterProgram;
    /// <summary>
    /// Min and max values mean no date limit until FilterPointsByDate is called.
    /// </summary>
    private DateTime filterFrom = DateTime.MinValue;
    private DateTime filterTo = DateTime.MaxValue;

    /// <summary>
    /// Name of a SessionPointData field, or "Exercise" for the computed name; null means no
    /// property highlight is active.
    /// </summary>
    private string highlightProperty;
    private object highlightValue;

    public RectTransform GraphEdgeLeft;
    public RectTransform GraphEdgeRight;
    /// <summary>
    /// World-space x bounds read from the edge markers; questionnaire labels whose point falls
    /// outside them stay hidden.
    /// </summary>
    private float _graphEdgeLeft;
    private float _graphEdgeRight;
    private float _graphEdgePadding = 5f;
    private Vector2 _currentResolution;
    /// <summary>
    /// Pool of answer labels; it grows in RenderHighlights and never shrinks.
    /// </summary>
    private List<GraphHighlight> _highlights;

    private string _currentQuestionnaireId;
    /// <summary>
    /// Parallel lists: the answer at position i belongs to the rendered point whose index is stored
    /// at position i.
    /// </summary>
    private List<int> _currentHighlightedPoints = new List<int>();
    private List<string> _currentEADAnswers = new List<string>();

    private void Awake()
    {
        // Initialised here rather than in Start, so AddPoints can use these collections even if it
        // runs before Start.
        Graph = GetComponent<GraphChartBase>();

        PointsLists = new List<SessionPointData>();
        InitialBaselinesThickness = new double[TotalBaselines];
        InitialBaselinesFillMat = new Material[TotalBaselines];
        InitialBaselinesPointSize = new double[TotalBaselines];
        HighlightedPoints = new List<GameObject>();
        HighlightedSpeedPoints = new List<GameObject>();
    }

    private void Start()
    {
        _highlights = new List<GraphHighlight>();
        // Only children carrying GraphHighlight join the pool; RenderHighlights clones the first
        // entry, so growing the pool needs at least one such child.
        for (int i = 0; i < HighlightQuestionnaireParent.childCount; i++)
        {
            GraphHighlight highlight = HighlightQuestionnaireParent.GetChild(i).GetComponent<GraphHighlight>();
            if (highlight != null)
            {
                _highlights.Add(highlight);
            }
        }

        _currentResolution = new Vector2(_referenceResolution.x, _referenceResolution.y);
        // Each edge marker is moved outward by the 5-unit padding so labels on the first or last
        // visible point still pass the x range test.
        GraphEdgeLeft.anchoredPosition = new Vector2(GraphEdgeLeft.anchoredPosition.x - _graphEdgePadding, GraphEdgeLeft.anchoredPosition.y);
        GraphEdgeRight.anchoredPosition = new Vector2(GraphEdgeRight.anchoredPosition.x + _graphEdgePadding, GraphEdgeLeft.anchoredPosition.y);

        // The template's first child is the prototype cloned for every highlight circle, so it is
        // hidden itself.
        HighlightedPointTemplate.transform.GetChild(0).gameObject.SetActive(false);
        // On this first call no style has been captured yet, so Baseline0's initial style is
        // recorded and then reapplied unchanged.
        ToggleGraphLine(0, true);
    }

    private void OnEnable()
    {
        // Edge positions are in world space, so they are read again whenever the component is
        // enabled in case the layout moved.
        RefreshGraphEdges();
    }

    public void RefreshGraphEdges()
    {
        _graphEdgeLeft = GraphEdgeLeft.position.x;
        _graphEdgeRight = GraphEdgeRight.position.x;
    }

    public void AddPoints(List<SessionPointData> pointsData, int minVerticalValue = 0, int maxVerticalValue = 5)
    {
        // The list is stored as given; later filters and highlight pools rely on this reference as
        // the full data set.
        PointsLists = pointsData;
        RenderPoints(PointsLists, minVerticalValue, maxVerticalValue);

        // Only one or two points get fixed tooltips; the OnModeSelect subscription re-offsets them
        // whenever the dashboard mode changes.
        if (pointsData.Count == 1)
        {
            TooltipSession1.gameObject.SetActive(true);
            TooltipSession1.FillTooltip(pointsData[0]);
            UpdateTooltipYPosition(TooltipSession1, Singleton<DataManager>.Instance.GetDashboardMode());
            DashboardMode.OnModeSelect += mode => UpdateTooltipYPosition(TooltipSession1, mode);
        }
        else if (pointsData.Count == 2)
        {
            TooltipSession2a.gameObject.SetActive(true);
            TooltipSession2a.FillTooltip(pointsData[0]);
            UpdateTooltipYPosition(TooltipSession2a, Singleton<DataManager>.Instance.GetDashboardMode());
            TooltipSession2b.gameObject.SetActive(true);
            TooltipSession2b.FillTooltip(pointsData[1]);
            UpdateTooltipYPosition(TooltipSession2b, Singleton<DataManager>.Instance.GetDashboardMode());
            DashboardMode.OnModeSelect += mode =>
            {
                UpdateTooltipYPosition(TooltipSession2a, mode);
                UpdateTooltipYPosition(TooltipSession2b, mode);
            };
        }

        // Runs after PointsLists is assigned so there is one Score circle and one OrigScore circle
        // per point.
        CreateHighlightedPoints();

        // Category 0 lists target counts, 1 exercise names and 2 program phases, matching the
        // AddItemToCategory calls below.
        HighlightSelector.ClearCategory(0);
        HighlightSelector.ClearCategory(1);
        HighlightSelector.ClearCategory(2);

        ProgramsDropdown.ClearOptions();
        ProgramsDropdown.AddOptions(new List<string> { "ALL PROGRAMS" });

        // The three lists collect distinct values in order of first appearance; phases are
        // upper-cased before the check so "Phase" and "PHASE" merge.
        List<int> targets = new List<int>();
        List<string> exercises = new List<string>();
        List<string> programPhases = new List<string>();
        foreach (SessionPointData point in pointsData)
        {
            if (targets.IndexOf(point.Targets) < 0)
            {
                targets.Add(point.Targets);
            }

            string exName = GetExerciseName(point);
            if (exercises.IndexOf(exName) < 0)
            {
                exercises.Add(exName);
            }

            if (programPhases.IndexOf(point.ProgramPhase.ToUpper()) < 0)
            {
                programPhases.Add(point.ProgramPhase.ToUpper());
            }
        }

        foreach (int item in targets)
        {
            // Each entry captures its own loop value; for 3 targets the label reads "3 TARGETS"
            // and the click calls HighlightPoints("Targets", 3), which matches the boxed int field
            // by value.
            HighlightSelector.AddItemToCategory(0, item + " TARGETS", () =>
            {
                HighlightPoints("Targets", item);
            });
        }

        foreach (string item in exercises)
        {
            // The label is upper-cased but the original name is passed; HighlightPoints
            // lower-cases both sides before comparing, so case does not matter.
            HighlightSelector.AddItemToCategory(1, item.ToUpper(), () =>
            {
                HighlightPoints("Exercise", item);
            });
        }

        foreach (string item in programPhases)
        {
            HighlightSelector.AddItemToCategory(2, item, () =>
            {
                HighlightPoints("ProgramPhase", item);
            });
        }

        HighlightSelector.RecalculateSize();

        if (PointsLists != null)
        {
            List<string> _programsDiff = new List<string>();
            foreach (var p in PointsLists)
            {
                string program = p.Program.ToUpper();
                // Programs are upper-cased before de-duplication and empty names are skipped, so
                // the dropdown shows each program once after "ALL PROGRAMS".
                if (!_programsDiff.Contains(program) && !string.IsNullOrEmpty(program))
                {
                    _programsDiff.Add(program);
                }
            }

            ProgramsDropdown.AddOptions(_programsDiff);
        }
    }

    //These points have the date and program filter applied
    private List<SessionPointData> GetFilteredPoints()
    {
        // Both date bounds are inclusive, compared on Ticks.
        List<SessionPointData> filteredPoints = PointsLists
        .Where(x => x.Date.Ticks >= filterFrom.Ticks && x.Date.Ticks <= filterTo.Ticks)
        .ToList();

        // A null or empty program means no program filter; otherwise the comparison ignores case.
        if (filterProgram != null && filterProgram != "")
            filteredPoints = filteredPoints.Where(x => x.Program.ToUpper() == filterProgram.ToUpper()).ToList();

        return filteredPoints;
    }

    public void FilterPointsByDate(DateTime from, DateTime to)
    {
        filterFrom = from;
        // One day is added so a midnight end date still includes points during that day; MaxValue
        // is left alone because AddDays on it would throw.
        filterTo = to != DateTime.MaxValue ? to.AddDays(1) : to;
        List<SessionPointData> filteredPoints = GetFilteredPoints();
        int minRange = 0;
        // The vertical range is recomputed for the subset: 0 up to the ceiling of its highest
        // visible score.
        int maxRange = GetMaxYGraph(filteredPoints);
        RenderPoints(filteredPoints, minRange, maxRange);
    }

    public void FilterPointsByProgram(string program)
    {
        filterProgram = program;
        List<SessionPointData> filteredPoints = GetFilteredPoints();
        int minRange = 0;
        int maxRange = GetMaxYGraph(filteredPoints);
        RenderPoints(filteredPoints, minRange, maxRange);
    }

    /// <summary>
    /// Finds each session's answer to the given questionnaire instance, ties it to the rendered
    /// point with the same session id, and shows it as a label above that point.
    /// </summary>
    public void ShowQuestionnaireResults(string questionnaireId)
    {
        _currentQuestionnaireId = questionnaireId;

        // Reset on every call, so answers from a previous questionnaire or an earlier filter never
        // survive.
        _currentHighlightedPoints = new List<int>();
        _currentEADAnswers = new List<string>();

        if (!string.IsNullOrWhiteSpace(questionnaireId))
        {
            // Edges are re-read here because the labels are placed in world space against them.
            RefreshGraphEdges();

            // First, look for the available answers
            // Find the EAD instance in the DataManager
            EADResultQuestion question = Singleton<DataManager>.Instance.AllEadResults.Data.Questions.FirstOrDefault(q => q.Instance == questionnaireId);
            // Answers are translated only for "select" or "list" questions; every other type shows
            // the raw answer text.
            AnswerItem[] availableAnswers = null;
            if (question != null)
            {
                if (question.Type == "select" || question.Type == "list")
                {
                    availableAnswers = question.Items;
                }
            }

            EADResultSession[] sessions = Singleton<DataManager>.Instance.AllEadResults.Data.Sessions;
            // For each session and each matching question item, the first rendered point whose
            // trimmed SessionID equals the session instance gets the answer; break stops at that
            // first point.
            for (int i = 0; i < sessions.Length; i++)
            {
                EADResultQuestionItem[] eadQuestions = sessions[i].Questions;
                for (int j = 0; j < eadQuestions.Length; j++)
                {
                    if (eadQuestions[j].Instance == questionnaireId)
                    {
                        // Loop through points and pushing the highlight
                        for (int k = 0; k < RenderedPoints.Count; k++)
                        {
                            if (RenderedPoints[k].SessionID.Trim() == sessions[i].Instance)
                            {
                                _currentHighlightedPoints.Add(k);
                                string answer = eadQuestions[j].Answer;

                                // Searching answers translation if any
                                if (availableAnswers != null)
                                {
                                    int listIndex;
                                    // A numeric answer is a zero-based index while item Sequence
                                    // is one-based, so the answer "2" selects the item with
                                    // Sequence 3; non-numeric or unmatched answers stay raw.
                                    if (int.TryParse(answer, out listIndex))
                                    {
                                        AnswerItem correspondentItem = availableAnswers.FirstOrDefault(a => a.Sequence == listIndex+1);
                                        if (correspondentItem != null)
                                        {
                                            answer = correspondentItem.Text.GetCurrentLangText();
                                        }
                                    }
                                }
                                
                                // Added together with the index above so both lists stay parallel.
                                _currentEADAnswers.Add(answer);
                                break;
                            }
                        }
                    }
                }
            }

            RenderHighlights();
        }
        else
        {
            // A null or blank id hides every label, which is also what RenderPoints triggers when
            // no questionnaire is selected.
            ClearHighlights();
        }
    }

    /// <summary>
    /// Labels are hidden rather than destroyed so the pool can be reused.
    /// </summary>
    public void ClearHighlights()
    {
        for (int i = 0; i < _highlights.Count; i++)
        {
            _highlights[i].gameObject.SetActive(false);
        }
    }

    private void RenderHighlights()
    {
        ClearHighlights();

        // Generate new highlights if needed
        while (_highlights.Count < _currentHighlightedPoints.Count)
        {
            // Clones the first pool entry under the same parent until there is one label per
            // answered point.
            _highlights.Add(Instantiate(_highlights[0].gameObject, HighlightQuestionnaireParent).GetComponent<GraphHighlight>());
        }

        // Render the highlights
        for (int i = 0; i < _currentHighlightedPoints.Count; i++)
        {
            // While Baseline0 is visible, the label sits over the higher of the two series: Score
            // 3.2 and OrigScore 4.1 place it at 4.1.
            float scoreToLocate = !IsBaselineHidden(0) ? Math.Max(RenderedPoints[_currentHighlightedPoints[i]].Score, RenderedPoints[_currentHighlightedPoints[i]].OrigScore) : RenderedPoints[_currentHighlightedPoints[i]].Score;
            // x is index + 1 to match how RenderPoints places the points.
            Graph.PointToWorldSpace(out Vector3 worldPoint, _currentHighlightedPoints[i] + 1, scoreToLocate);

            // Labels outside the edge range or with a blank answer stay hidden by the
            // ClearHighlights call above.
            if (worldPoint.x >= _graphEdgeLeft && worldPoint.x <= _graphEdgeRight && !string.IsNullOrWhiteSpace(_currentEADAnswers[i]))
            {
                _highlights[i].transform.position = new Vector3(worldPoint.x, worldPoint.y + 1f, _highlights[i].transform.position.z);
                _highlights[i].Value.text = _currentEADAnswers[i];
                _highlights[i].gameObject.SetActive(true);
            }
        }
    }

    //Return the maximum point value (considering the original score baseline when it is visible). This can be used to change the graph Y scale
    private int GetMaxYGraph(List<SessionPointData> listPoints)
    {
        // Starts at 0, so an empty list yields 0; each higher value is rounded up, so a top score
        // of 3.2 gives 4.
        int maxAcc = 0;

        foreach(SessionPointData point in listPoints)
        {
            if (point.Score > maxAcc)
            {
                maxAcc = (int)Mathf.Ceil(point.Score);
            }

            // OrigScore counts only while Baseline0 is visible, so hiding that line can shrink the
            // Y range.
            if (IsBaselineHidden(0) == false && point.OrigScore > maxAcc)
            {
                maxAcc = (int)Mathf.Ceil(point.OrigScore);
            }
        }

        return maxAcc;
    }

    ///Draws the graph points
    private void RenderPoints(List<SessionPointData> pointsData, int minVerticalValue = 0, int maxVerticalValue = 5)
    {
        // Stored before drawing because ResizeGraph, HighlightPoints and ShowQuestionnaireResults
        // all read it.
        RenderedPoints = pointsData;

        // Clearing and adding inside one batch lets the chart apply all changes together at
        // EndBatch.
        Graph.DataSource.StartBatch();
        Graph.DataSource.ClearCategory("Baseline0");
        Graph.DataSource.ClearCategory("Baseline1");
        for (int i = 0; i < pointsData.Count; i++)
        {
            // x starts at 1, so point i is drawn at i + 1 in both series.
            Graph.DataSource.AddPointToCategory("Baseline1", i + 1, pointsData[i].Score);
            Graph.DataSource.AddPointToCategory("Baseline0", i + 1, pointsData[i].OrigScore);
        }

        // The vertical view is fixed: origin is the minimum and the size equals the maximum, so
        // with origin 0 the top of the view is the maximum.
        Graph.DataSource.AutomaticVerticallView = false;
        Graph.DataSource.VerticalViewOrigin = minVerticalValue;
        Graph.DataSource.VerticalViewSize = maxVerticalValue;

        Graph.DataSource.EndBatch();

        // Passing true scrolls to the newest points when they do not all fit.
        ResizeGraph(MaxPointSize, true);

        // redraw true keeps the stored highlight instead of toggling it, only repositioning
        // circles for the new subset.
        if (highlightProperty != null)
        {
            HighlightPoints(highlightProperty, highlightValue, true);
        }

        // Rebuilds questionnaire labels against the new RenderedPoints; a null or blank id just
        // clears them.
        ShowQuestionnaireResults(_currentQuestionnaireId);
    }

    ///Resizes the graph view accodring to the maximum number of points can be drawn in each X axis iteration
    public void ResizeGraph(double maxPointSize, bool isScrollToEnd = false)
    {
        if (RenderedPoints.Count <= maxPointSize)
        {
            // A single point gets a 2-unit wide view so x = 1 sits inside it, and a vertical zoom
            // of Score ± 0.1 (Score 3 shows 2.9 to 3.1) that replaces the range set in
            // RenderPoints.
            if (RenderedPoints.Count == 1)
            {
                Graph.DataSource.AutomaticHorizontalView = false;
                Graph.DataSource.HorizontalViewSize = 2;
                Graph.DataSource.VerticalViewOrigin = RenderedPoints[0].Score - 0.1;
                Graph.DataSource.VerticalViewSize = 0.2;
            }
            else if (RenderedPoints.Count == 2)
            {
                Graph.DataSource.AutomaticHorizontalView = false;
                // A 3-unit view keeps both x = 1 and x = 2 away from the borders.
                Graph.DataSource.HorizontalViewSize = 3;
            }
            else
            {
                Graph.DataSource.AutomaticHorizontalView = true;
            }

            Graph.Scrollable = false;
            HorizontalScrollbar.gameObject.SetActive(false);
        }
        else
        {
            Graph.DataSource.AutomaticHorizontalView = false;
            // The view spans maxPointSize - 1 units from x = 1, so with 20 it covers x 1 to 20,
            // showing 20 points at once.
            Graph.DataSource.HorizontalViewSize = maxPointSize - 1;
            Graph.DataSource.HorizontalViewOrigin = 1;
            Graph.Scrollable = true;
            HorizontalScrollbar.gameObject.SetActive(true);

            // Handle size is the visible share: 19 units over 40 points gives 0.475.
            HorizontalScrollbar.size = (float)(maxPointSize - 1) / RenderedPoints.Count;
            // Listeners are replaced on each resize so only the latest point count and
            // maxPointSize drive scrolling.
            HorizontalScrollbar.onValueChanged.RemoveAllListeners();
            HorizontalScrollbar.onValueChanged.AddListener(percentage =>
            {
                percentage = Mathf.Clamp(percentage, 0, 1);
                // The scrollbar value maps onto offsets from 0 to Count - maxPointSize: 40 points,
                // max 20 and value 0.5 give an offset of 10.
                Graph.HorizontalScrolling = (RenderedPoints.Count - maxPointSize) * percentage;
                Graph.TextController.ShouldRerender = true;
            });

            if (isScrollToEnd)
            {
                HorizontalScrollbar.value = 1;
                Graph.HorizontalScrolling = RenderedPoints.Count - maxPointSize;
            }
            else
            {
                // Count already exceeds maxPointSize here, so this branch runs only when the
                // caller's maxPointSize is smaller than the MaxPointSize field; it then jumps to
                // the end.
                if (RenderedPoints.Count <= MaxPointSize)
                {
                    HorizontalScrollbar.value = 1;
                }

                Graph.HorizontalScrolling = HorizontalScrollbar.value * (RenderedPoints.Count - maxPointSize);
            }

            // Scrolling moves every point in world space, so circles and questionnaire labels are
            // placed again after each redraw; this hook is set only when scrolling is on.
            Graph.OnRedraw.RemoveAllListeners();
            Graph.OnRedraw.AddListener(() =>
            {
                HighlightPoints(highlightProperty, highlightValue, true);
                RenderHighlights();
            });
            Graph.MousePan.RemoveAllListeners();
            // Dragging is clamped to 0 to Count - maxPointSize and the scrollbar follows: 40
            // points, max 20 and offset 15 give a value of 0.75.
            Graph.MousePan.AddListener(() =>
            {
                if (Graph.HorizontalScrolling < 0)
                {
                    Graph.HorizontalScrolling = 0;
                }
                else if (Graph.HorizontalScrolling > RenderedPoints.Count - maxPointSize)
                {
                    Graph.HorizontalScrolling = RenderedPoints.Count - maxPointSize;
                }

                HorizontalScrollbar.value = (float)(Graph.HorizontalScrolling / (RenderedPoints.Count - maxPointSize));
            });
        }
    }

    //Creates the circles used to highlight the points
    public void CreateHighlightedPoints()
    {
        // Both pools grow only from their current size up to PointsLists.Count and never shrink,
        // so repeated calls create nothing once they are large enough.
        for (int i = HighlightedPoints.Count; i < PointsLists.Count; i++)
        {
            GameObject highlight = Instantiate(HighlightedPointTemplate.transform.GetChild(0).gameObject, Vector3.zero, Quaternion.identity, HighlightedPointTemplate.transform);
            highlight.SetActive(false);
            HighlightedPoints.Add(highlight);
        }

        for (int i = HighlightedSpeedPoints.Count; i < PointsLists.Count; i++)
        {
            GameObject highlight = Instantiate(HighlightedPointTemplate.transform.GetChild(0).gameObject, Vector3.zero, Quaternion.identity, HighlightedPointTemplate.transform);
            highlight.SetActive(false);
            HighlightedSpeedPoints.Add(highlight);
        }
    }

    /// <summary>
    /// When redraw is false the call toggles: repeating the same property and equal value clears
    /// the highlight, anything else replaces it; redraw true keeps the stored state and only
    /// repositions circles.
    /// </summary>
    public void HighlightPoints(string property, object value, bool redraw = false)
    {
        if (!redraw)
        {
            if (highlightProperty == property && highlightValue != null && highlightValue.Equals(value))
            {
                highlightProperty = null;
                highlightValue = null;
            }
            else
            {
                highlightProperty = property;
                highlightValue = value;
            }
        }

        // Runs over the full list because circles exist for every point; indexes past
        // RenderedPoints, or a cleared highlight, fall through and are hidden.
        for (int i = 0; i < PointsLists.Count; i++)
        {
            if (i < RenderedPoints.Count && highlightValue != null)
            {
                object propertyValue;

                // "Exercise" uses the computed name; any other property is read by reflection, so
                // it must match a public field name of SessionPointData exactly, such as "Targets"
                // or "ProgramPhase".
                if (property == "Exercise")
                {
                    propertyValue = GetExerciseName(RenderedPoints[i]);
                }
                else
                {
                    propertyValue = RenderedPoints[i].GetType().GetField(property).GetValue(RenderedPoints[i]);
                }

                //To avoid case sentitive different texts, lower both prior to compare
                if (value is string)
                {
                    propertyValue = propertyValue.ToString().ToLower();
                    value = value.ToString().ToLower();
                }

                // For non-string values, Equals on the boxed values compares by value, so an int 3
                // matches a Targets field of 3.
                if (value.Equals(propertyValue))
                {
                    // Both series get a circle at the same x so the selection shows on the Score
                    // and the OrigScore line.
                    HighlightPoint(HighlightedPoints[i], i + 1, RenderedPoints[i].Score);
                    HighlightPoint(HighlightedSpeedPoints[i], i + 1, RenderedPoints[i].OrigScore);
                    continue;
                }
            }

            HighlightedPoints[i].SetActive(false);
            HighlightedSpeedPoints[i].SetActive(false);
        }
    }

    private void HighlightPoint(GameObject point, int x, float y)
    {
        // Points outside the visible window are hidden: with scroll 10 and view size 19, only x
        // from 11 to 30 get a circle.
        if (x < Graph.HorizontalScrolling + 1 || x > Graph.HorizontalScrolling + Graph.DataSource.HorizontalViewSize + 1)
        {
            point.SetActive(false);
            return;
        }

        Vector3 pos;
        Graph.PointToWorldSpace(out pos, x, y);
        point.transform.position = pos;
        point.SetActive(true);
    }

    /// <summary>
    /// Shows or hides only Baseline0, the OrigScore series.
    /// </summary>
    public void ToggleLine(bool toggle)
    {
        ToggleGraphLine(0, toggle);
    }

    public void ToggleGraphLine(int line, bool toggle)
    {
        // True only while no style has been captured yet; once Baseline0's thickness is stored,
        // later calls reuse the first capture.
        bool fillIsEmpty = InitialBaselinesThickness[0] == 0 && InitialBaselinesThickness[1] == 0;
        // Makes sure circles exist before the chart is redrawn.
        CreateHighlightedPoints();

        // The chart's internal interface exposes per-category styling; only the category named
        // "Baseline" plus the line number is changed.
        foreach (var categoryData in ((IInternalGraphData)Graph.DataSource).Categories)
        {
            if (categoryData.Name == "Baseline" + line)
            {
                if (fillIsEmpty)
                {
                    InitialBaselinesThickness[line] = categoryData.LineThickness;
                    InitialBaselinesFillMat[line] = categoryData.FillMaterial;
                    InitialBaselinesPointSize[line] = categoryData.PointSize;
                }

                // Hiding sets thickness, fill and point size to zero or null; showing restores the
                // captured values, which IsBaselineHidden reads back through thickness.
                categoryData.LineThickness = toggle ? InitialBaselinesThickness[line] : 0;
                categoryData.FillMaterial = toggle ? InitialBaselinesFillMat[line] : null;
                categoryData.PointSize = toggle ? InitialBaselinesPointSize[line] : 0;

                // Runs after the thickness change, so GetMaxYGraph already sees the new visibility
                // when it includes or drops OrigScore.
                Graph.DataSource.VerticalViewSize = GetMaxYGraph(GetFilteredPoints());

                // The empty batch is opened and closed so the chart goes through its batch-end
                // step with the new styles and view size.
                Graph.DataSource.StartBatch();
                Graph.DataSource.EndBatch();
                break;
            }
        }
    }

    /// <summary>
    /// A baseline counts as hidden when its line thickness is zero; a category that is not found
    /// counts as visible.
    /// </summary>
    public bool IsBaselineHidden(int line)
    {
        foreach (var categoryData in ((IInternalGraphData)Graph.DataSource).Categories)
        {
            if (categoryData.Name == "Baseline" + line)
            {
                return categoryData.LineThickness == 0;
            }
        }

        return false;
    }

    /// <summary>
    /// The first matching flag wins in this fixed order, so a point with both Dynamic and Selective
    /// is "Dynamic"; trial-mode checks are case-insensitive substrings, with the raw Exercise as
    /// fallback.
    /// </summary>
    private string GetExerciseName(SessionPointData point)
    {
        string key = "";

        string trialMode = point.TrialMode.ToLower();

        if (point.Dynamic) key += "Dynamic";
        else if (point.OpticFlow) key += "Optic Flow";
        else if (point.Distribute) key += "Distribute";
        else if (point.Selective) key += "Selective";
        else if (point.SustainTrial) key += "Sustain";
        else if (trialMode.Contains("overload")) key += "Overload";
        else if (trialMode.Contains("stamina")) key += "Stamina";
        else if (trialMode.Contains("fixedadaptive")) key += "Core";
        else key += point.Exercise;

        key += " ";
        // Duration is truncated, not rounded: Selective with 4 targets and 8.7 seconds yields
        // "Selective 4T 8S".
        key += point.Targets + "T " + ((int)point.Durations) + "S";

        return key;
    }

    private void UpdateTooltipYPosition(PointTooltipSession tooltip, DashboardMode.Mode mode)
    {
        RectTransform rectTransform = tooltip.GetComponent<RectTransform>();
        // Lite mode lifts the tooltip by LiteDashboardTooltipYPosOffset (20 by default); other
        // modes use 0 and x is kept.
        rectTransform.anchoredPosition = new Vector2(rectTransform.anchoredPosition.x, mode == DashboardMode.Mode.Lite ? LiteDashboardTooltipYPosOffset : 0f);
    }

    /// <summary>
    /// Value type, so lists hold copies; HighlightPoints reads its fields by name through
    /// reflection.
    /// </summary>
    public struct SessionPointData
    {
        public int Index;
        public string SessionID;
        public int SessionNumber;
        public DateTime Date;
        public string UTCOffset;
        public string TimeZone;
        public float Score;
        public float OrigScore;
        public int Targets;
        public float Durations;
        public string Exercise;
        public string Program;
        public string ProgramPhase;
        public string RenderMode;
        public bool IsOpenTraining;
        public string DualTask;
        public string TrialMode;
        public int TrialCount;
        public bool Dynamic;
        public bool Selective;
        public bool Distribute;
        public bool SustainTrial;
        public bool OpticFlow;
        public int StroopWordCount;
        public int MathOpCount;
        public int ReactExposure;
        public int ImpulseExposure;
        public int MemoryCount;
        public int DistractionExposure;

        public SessionPointData(int index, string sessionId, int sessionNumber, string date, string utcOffset, string timezone,
            float score, float origScore, float targets, float duration, string exercise, string program, string programPhase, string renderMode,
            bool isOpenTraining, string dualTask, string trialMode, int trialCount, bool dynamic, bool selective, bool distribute, bool sustainTrial, bool opticFlow,
            int stroopWordCount, int mathOpCount, int reactExposure, int impulseExposure, int memoryCount, int distractionExposure)
        {
            Index = index;
            SessionID = sessionId;
            SessionNumber = sessionNumber;
            // If parsing fails, Date keeps its default DateTime.MinValue, which still passes the
            // default date filter.
            DateTime.TryParse(date, out Date);
            UTCOffset = utcOffset;
            TimeZone = timezone;
            Score = score;
            OrigScore = origScore;
            // Targets arrives as a float and is truncated: 3.9 becomes 3.
            Targets = (int)targets;
            Durations = duration;
            Exercise = exercise;
            Program = program;
            ProgramPhase = programPhase;
            RenderMode = renderMode;
            IsOpenTraining = isOpenTraining;
            DualTask = dualTask;
            TrialMode = trialMode;
            TrialCount = trialCount;
            Dynamic = dynamic;
            Selective = selective;
            Distribute = distribute;
            SustainTrial = sustainTrial;
            OpticFlow = opticFlow;
            StroopWordCount = stroopWordCount;
            MathOpCount = mathOpCount;
            ReactExposure = reactExposure;
            ImpulseExposure = impulseExposure;
            MemoryCount = memoryCount;
            DistractionExposure = distractionExposure;
        }
    }
}
