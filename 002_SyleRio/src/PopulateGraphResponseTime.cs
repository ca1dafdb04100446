/*
 * Loads a list of response-time values into a ChartAndGraph chart. Each run of non-zero values
 * between zeros becomes its own smoothed curve category. The method then fixes the vertical and
 * horizontal view, and with more than 20 points it turns on scrolling and keeps a scrollbar and
 * mouse panning in step with the chart's offset. Selected indices can be drawn as points in a
 * "ResponseTimeFiltered" category, with value labels placed over them. A label is shown only while
 * its point's x lies between two edge markers. Awake caches the chart, labels and default point
 * material that the other methods use.
 */
using ChartAndGraph;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PopulateGraphResponseTime : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private Transform HighlightLinesParent;
    [SerializeField] private Scrollbar HorizontalScrollbar;
    [SerializeField] private RectTransform GraphEdgeLeft;
    [SerializeField] private RectTransform GraphEdgeRight;

    [Header("Screen Scaler")]
    [SerializeField]
    private Vector2 _referenceResolution = new Vector2(1920, 1080);

    [NonSerialized]
    public List<float> PointsLists;
    [NonSerialized]
    public List<float> RenderedPoints;

    private List<GraphHighlight> _highlights;
    /// <summary>
    /// Zero-based indices into PointsLists whose chart x is index + 1; empty until HighlightPoints
    /// runs, and ClearHighlightPoints(true) empties it again.
    /// </summary>
    private int[] _currentHighlightedPoints = new int[] { };
    /// <summary>
    /// The template category's own point material, kept so ClearHighlightPoints can restore it
    /// after hiding the points by setting null.
    /// </summary>
    private Material _pointMaterial;
    private GraphChartBase _graph;
    /// <summary>
    /// World-space x bounds captured in OnEnable; RenderHighlights shows a label only when its
    /// point falls within them.
    /// </summary>
    private float _graphEdgeLeft;
    private float _graphEdgeRight;
    private float _graphEdgePadding = 5f;
    private Vector2 _currentResolution;

    /// <summary>
    /// Generated names "ResponseTime0", "ResponseTime1" and so on, where the list index equals the
    /// segment number; entries persist across renders so categories are reused and only cleared.
    /// </summary>
    public List<string> _responseTimeCategories = new List<string>();

    private void Awake()
    {
        _graph = GetComponent<GraphChartBase>();

        PointsLists = new List<float>();
        _highlights = new List<GraphHighlight>();

        // RenderHighlights clones the first entry when more labels are needed, so the parent needs
        // at least one child with GraphHighlight once any point is highlighted.
        for(int i = 0; i < HighlightLinesParent.childCount; i++)
        {
            var highlighter = HighlightLinesParent.GetChild(i).GetComponent<GraphHighlight>();

            if (highlighter != null)
            {
                _highlights.Add(highlighter);
            }
        }

        _pointMaterial = _graph.DataSource.GetCategoryData("ResponseTime").PointMaterial;
        _currentResolution = new Vector2(_referenceResolution.x, _referenceResolution.y);

        // Pushes the markers outward by _graphEdgePadding (5 units each side), so a point sitting
        // right on the plot border still passes the range test in RenderHighlights.
        GraphEdgeLeft.anchoredPosition = new Vector2(GraphEdgeLeft.anchoredPosition.x - _graphEdgePadding, GraphEdgeLeft.anchoredPosition.y);
        GraphEdgeRight.anchoredPosition = new Vector2(GraphEdgeRight.anchoredPosition.x + _graphEdgePadding, GraphEdgeLeft.anchoredPosition.y);
    }

    private void GetGraphEdges()
    {
        // World positions, so they reflect the layout at the time the component is enabled.
        _graphEdgeLeft = GraphEdgeLeft.position.x;
        _graphEdgeRight = GraphEdgeRight.position.x;
    }

    private void OnEnable()
    {
        GetGraphEdges();
    }

    public void AddPoints(List<float> pointsData, int minVerticalValue = 0, int maxVerticalValue = 5)
    {
        // HighlightPoints later reads values from this list by index, so it must stay the list
        // that was rendered.
        PointsLists = pointsData;

        RenderPoints(PointsLists, minVerticalValue, maxVerticalValue);
    }

    private void RenderPoints(List<float> pointsData, int minVerticalValue = 0, int maxVerticalValue = 5)
    {
        RenderedPoints = pointsData;

        _graph.DataSource.StartBatch();

        var responseTimeCategory = _graph.DataSource.GetCategoryData("ResponseTime");

        // Empties segment categories from an earlier render; names beyond this render's segment
        // count stay registered but hold no points.
        foreach(var category in _responseTimeCategories)
        {
            _graph.DataSource.ClearCategory(category);
        }

        int currentCategory = 0;
        bool isCurveInitialPoint = true;
        bool arePointsInCurve = false;
        // Example [2, 3, 0, 4]: i=0 starts ResponseTime0 at (1, 2), i=1 adds (2, 3), i=2 smooths
        // ResponseTime0 and moves to segment 1, i=3 starts ResponseTime1 at (4, 4). Leading or
        // repeated zeros don't advance the segment because arePointsInCurve is false, and x = i +
        // 1 keeps gaps in place.
        for (int i = 0; i < pointsData.Count; i++)
        {
            if (pointsData[i] == 0)
            {
                isCurveInitialPoint = true;

                if (arePointsInCurve)
                {
                    arePointsInCurve = false;
                    _graph.DataSource.MakeCurveCategorySmooth(_responseTimeCategories[currentCategory]);
                    currentCategory++;
                }

                continue;
            }

            if (isCurveInitialPoint)
            {
                // A segment category is created only the first time its index is needed, copying
                // line, fill, point and hover styling from the "ResponseTime" template.
                if (!_responseTimeCategories.Contains($"ResponseTime{currentCategory}"))
                {
                    _responseTimeCategories.Add($"ResponseTime{currentCategory}");

                    _graph.DataSource.AddCategory(
                        _responseTimeCategories[currentCategory],
                        responseTimeCategory.LineMaterial,
                        responseTimeCategory.LineThickness,
                        responseTimeCategory.LineTiling,
                        responseTimeCategory.FillMaterial,
                        responseTimeCategory.StetchFill,
                        responseTimeCategory.PointMaterial,
                        responseTimeCategory.PointSize,
                        responseTimeCategory.LineHoverPrefab);

                    _graph.DataSource.GetCategoryData(_responseTimeCategories[currentCategory]).IsBezierCurve = true;
                    _graph.DataSource.GetCategoryData(_responseTimeCategories[currentCategory]).PointHoverPrefab = responseTimeCategory.PointHoverPrefab;
                }

                _graph.DataSource.SetCurveInitialPoint(_responseTimeCategories[currentCategory], (i + 1), pointsData[i], -1);
                arePointsInCurve = true;
            }
            else
            {
                _graph.DataSource.AddLinearCurveToCategory(_responseTimeCategories[currentCategory], new DoubleVector2(i + 1, pointsData[i]), -1);

            }

            isCurveInitialPoint = false;
        }

        // Smooths the last segment when the list doesn't end on a zero; the bound check keeps the
        // index valid when a trailing zero already moved currentCategory past the last name.
        if(_responseTimeCategories.Count > currentCategory)
        {
            _graph.DataSource.MakeCurveCategorySmooth(_responseTimeCategories[currentCategory]);
        }

        _graph.DataSource.AutomaticVerticallView = false;
        _graph.DataSource.VerticalViewOrigin = minVerticalValue;
        // With the defaults 0 and 5 the visible range is 0 to 6.
        _graph.DataSource.VerticalViewSize = maxVerticalValue + 1;
        _graph.DataSource.EndBatch();
        // Points start at x = 1, so the view does too.
        _graph.DataSource.HorizontalViewOrigin = 1;

        // Up to 20 points fit without scrolling: 12 points give size 11, spanning x 1 to 12; a
        // single point gets size 1 so the view keeps a width.
        if (pointsData.Count <= 20)
        {
            _graph.DataSource.AutomaticHorizontalView = false;

            if(pointsData.Count == 1)
            {
                _graph.DataSource.HorizontalViewSize = 1;
            }
            else
            {
                _graph.DataSource.HorizontalViewSize = pointsData.Count - 1;
            }
            
            _graph.Scrollable = false;
            HorizontalScrollbar.gameObject.SetActive(false);
        }
        else
        {
            _graph.DataSource.AutomaticHorizontalView = false;
            // A width of 19 shows 20 points; with 40 points the scrollbar handle is 19 / 40 =
            // 0.475 of the track.
            _graph.DataSource.HorizontalViewSize = 19;

            _graph.Scrollable = true;
            HorizontalScrollbar.gameObject.SetActive(true);
            HorizontalScrollbar.size = (float)19 / pointsData.Count;

            // Dropping old listeners stops closures from earlier renders, which captured older
            // lists, from firing too.
            HorizontalScrollbar.onValueChanged.RemoveAllListeners();

            HorizontalScrollbar.onValueChanged.AddListener((percentage) =>
            {
                percentage = Mathf.Clamp(percentage, 0, 1);
                // Maps 0..1 to an offset of 0..Count - 20; with 40 points, 0.5 gives 10, showing x
                // 11 to 30.
                _graph.HorizontalScrolling = (float)(pointsData.Count - 20) * percentage;
                _graph.TextController.ShouldRerender = true;
            });

            HorizontalScrollbar.value = 0;

            _graph.OnRedraw.RemoveAllListeners();
            // Labels are repositioned on every redraw, so they follow the points as the chart
            // scrolls.
            _graph.OnRedraw.AddListener(() =>
            {
                RenderHighlights();
            });

            _graph.MousePan.RemoveAllListeners();
            _graph.MousePan.AddListener(() =>
            {
                // Clamps panning to the same 0..Count - 20 range the scrollbar uses, then writes
                // the matching fraction back to the scrollbar.
                if (_graph.HorizontalScrolling < 0)
                {
                    _graph.HorizontalScrolling = 0;
                }
                else if (_graph.HorizontalScrolling > pointsData.Count - 20)
                {
                    _graph.HorizontalScrolling = pointsData.Count - 20;
                }
                HorizontalScrollbar.value = (float)(_graph.HorizontalScrolling / (float)(pointsData.Count - 20));
            });
        }
    }

    public void ClearHighlightPoints(bool isShowPoints = true)
    {
        // True restores the stored point material and empties the filtered category; false only
        // hides the main series points, leaving the filtered points visible.
        if (isShowPoints)
        {
            _currentHighlightedPoints = new int[] { };

            _graph.DataSource.GetCategoryData("ResponseTime").PointMaterial = _pointMaterial;
            _graph.DataSource.StartBatch();
            _graph.DataSource.ClearCategory("ResponseTimeFiltered");
            _graph.DataSource.EndBatch();
        }
        else
        {
            _graph.DataSource.GetCategoryData("ResponseTime").PointMaterial = null;
            _graph.DataSource.Redraw();
        }
    }

    public void ClearHighlights()
    {
        for (int i = 0; i < _highlights.Count; i++)
        {
            _highlights[i].gameObject.SetActive(false);
        }
    }

    public void HighlightPoints(int[] trialsToHighlight)
    {
        // Hides the base points so only the highlighted ones stand out.
        ClearHighlightPoints(false);
        _currentHighlightedPoints = trialsToHighlight;

        _graph.DataSource.StartBatch();
        _graph.DataSource.ClearCategory("ResponseTimeFiltered");

        for (int i = 0; i < trialsToHighlight.Length; i++)
        {
            // Uses index + 1 for x to match RenderPoints; every index must be valid in
            // PointsLists.
            _graph.DataSource.AddPointToCategory("ResponseTimeFiltered", trialsToHighlight[i] + 1, PointsLists[trialsToHighlight[i]], -1);
        }

        _graph.DataSource.EndBatch();

        RenderHighlights();
    }

    private void RenderHighlights()
    {
        ClearHighlights();

        // Grows the label pool by cloning the first label under the same parent until there is one
        // label per highlighted point.
        while (_highlights.Count < _currentHighlightedPoints.Length)
        {
            _highlights.Add(Instantiate(_highlights[0].gameObject, HighlightLinesParent).GetComponent<GraphHighlight>());
        }

        for (int i = 0; i < _currentHighlightedPoints.Length; i++)
        {
            // Only the x of the result is used; labels keep their own y and z.
            _graph.PointToWorldSpace(out Vector3 pos, _currentHighlightedPoints[i] + 1, 0, null);
            
            if (pos.x >= _graphEdgeLeft && pos.x <= _graphEdgeRight)
            {
                _highlights[i].transform.position = new Vector3(pos.x, _highlights[i].transform.position.y, _highlights[i].transform.position.z);
                _highlights[i].Value.text = PointsLists[_currentHighlightedPoints[i]].ToDecimalFormat(2, 0, true);
                _highlights[i].gameObject.SetActive(true);
            }
        }
    }
}
