/*
 * Draws a radar chart from a map of field names to integer scores. Each field has a slider whose
 * handle marks its point, and lines join the handles around the chart. Awake reads the size and
 * opacity of the inner and outer reference circles from the layout. Init rounds the largest score
 * up to a multiple of _stepsPerCircle, then draws the in-between rings with evenly stepped size,
 * opacity and labels. Finally it sets the sliders and connects the handle positions.
 */
using SyleRio.Tooltip;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class CustomRadarGraph : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private CustomRadarGraphCircle _minCircle;
    [SerializeField] private CustomRadarGraphCircle _maxCircle;
    [SerializeField] private Transform _linesCenter;
    [SerializeField] private CustomRadarGraphCircle[] _fillCircles;
    [SerializeField] private LineRenderer[] _lines;

    [Header("Data")]
    [SerializeField] private PointData[] _pointData;

    [Header("Settings")]
    private int _stepsPerCircle = 2;

    private float _minCircleSize;
    private float _maxCircleSize;
    private float _minCircleOpacity;
    private float _maxCircleOpacity;

    [System.Serializable]
    private class PointData
    {
        public string FieldName;
        public Slider Slider;

        [HideInInspector] public TooltipHoverItem Tooltip;
    }

    private void Awake()
    {
        // The inner and outer circles set the ends of the range. Each fill circle's size and
        // opacity are spaced evenly between them.
        _minCircleSize = _minCircle.Circle.rectTransform.sizeDelta.x;
        _maxCircleSize = _maxCircle.Circle.rectTransform.sizeDelta.x;

        _minCircleOpacity = _minCircle.Circle.color.a;
        _maxCircleOpacity = _maxCircle.Circle.color.a;
    }

    public void Init(Dictionary<string, int> data)
    {
        // Cache tooltip items
        for (int i = 0; i < _pointData.Length; i++)
        {
            // Each point's tooltip sits on its slider handle and is cached here, so RenderPoints
            // can write the value into it.
            _pointData[i].Tooltip = _pointData[i].Slider.handleRect.GetComponent<TooltipHoverItem>();
        }

        // Render
        int maxValue = GetMaxValue(data);
        RenderCircles(maxValue);
        RenderPoints(data, maxValue);
    }

    private void RenderCircles(int maxValue)
    {
        // Every fill circle is hidden first. Rings left over from a larger earlier maximum then do
        // not stay on screen.
        for (int i = 0; i < _fillCircles.Length; i++)
        {
            _fillCircles[i].Circle.gameObject.SetActive(false);
        }

        // Example: a maxValue of 8 gives 4 circles, so each ring adds a quarter of the size and
        // opacity gap. The loop fills 3 rings labelled 2, 4 and 6, and the outer circle is
        // labelled 8. The outer circle itself is the last step, which is why the loop stops one
        // short.
        int numberOfCircles = (maxValue / _stepsPerCircle);
        float opacityPerStep = (_maxCircleOpacity - _minCircleOpacity) / numberOfCircles;
        float sizeDeltaPerStep = (_maxCircleSize - _minCircleSize) / numberOfCircles;
        float currentOpacity = _minCircleOpacity;
        float currentSizeDelta = _minCircleSize;

        for (int i = 0; i < (numberOfCircles - 1); i++)
        {
            // Opacity
            currentOpacity += opacityPerStep;
            _fillCircles[i].Circle.color = new Color(_fillCircles[i].Circle.color.r, _fillCircles[i].Circle.color.g, _fillCircles[i].Circle.color.b, currentOpacity);

            // Size Delta
            currentSizeDelta += sizeDeltaPerStep;
            _fillCircles[i].Circle.rectTransform.sizeDelta = new Vector2(currentSizeDelta, currentSizeDelta);

            // Label
            _fillCircles[i].Label.text = ((i + 1) * _stepsPerCircle).ToString();
            _fillCircles[i].Circle.gameObject.SetActive(true);
        }

        _maxCircle.Label.text = (numberOfCircles * _stepsPerCircle).ToString();
    }

    private void RenderPoints(Dictionary<string, int> data, int maxValue)
    {
        // Points
        for (int i = 0; i < _pointData.Length; i++)
        {
            // Every slider shares the rounded maximum, so handle positions are comparable across
            // fields and line up with the ring labels.
            _pointData[i].Slider.maxValue = maxValue;
            _pointData[i].Slider.value = data[_pointData[i].FieldName];
            _pointData[i].Tooltip.Text = data[_pointData[i].FieldName].ToString();
        }

        // Lines
        RenderLines();
    }

    private void RenderLines()
    {
        // Line i runs from point i to point i + 1, and the last line runs back to point 0, closing
        // the shape. This needs as many lines as points.
        for (int i = 0; i < _lines.Length; i++)
        {
            // Positions
            Vector3 lineEndPosition;
            if (i < (_lines.Length - 1))
            {
                lineEndPosition = _pointData[i + 1].Slider.handleRect.position;
            }
            else
            {
                lineEndPosition = _pointData[0].Slider.handleRect.position;
            }

            // Assign
            Vector3 lineStartPositionLocalSpace = _linesCenter.InverseTransformPoint(_pointData[i].Slider.handleRect.position);
            Vector3 lineEndPositionLocalSpace = _linesCenter.InverseTransformPoint(lineEndPosition);

            _lines[i].SetPosition(0, lineStartPositionLocalSpace);
            _lines[i].SetPosition(1, lineEndPositionLocalSpace);
        }
    }

    /// <summary>
    /// Rounds the largest score up to the next multiple of _stepsPerCircle. With a step of 2, a max
    /// of 6 stays 6, and a max of 7 gives 7 / 2 = 3 by integer division, then 3 * 2 + 2 = 8.
    /// </summary>
    private int GetMaxValue(Dictionary<string, int> data)
    {
        int maxValue = data.Values.Max();

        if (maxValue % _stepsPerCircle == 0)
        {
            return maxValue;
        }

        return (Mathf.FloorToInt(maxValue / _stepsPerCircle) * _stepsPerCircle) + _stepsPerCircle;
    }
}
