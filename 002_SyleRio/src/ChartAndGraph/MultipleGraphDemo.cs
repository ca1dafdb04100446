/*
 * On start, adds custom axis labels to the inspector-assigned GraphChart and fills its Player 1
 * category with TotalPoints random values between 10 and 30, dated relative to now, while Player 2
 * is left empty.
 */
using ChartAndGraph;
using System;
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable 1591

namespace ChartAndGraph
{
    public class MultipleGraphDemo : MonoBehaviour
    {
        public GraphChart Graph;
        public GraphAnimation Animation;
        public int TotalPoints = 5;

        // Use this for initialization
        void Start()
        {
            if (Graph == null) // the ChartGraph info is obtained via the inspector
                return;

            // Shows the value 10 as text on each axis, "Ten" horizontally and "$$" vertically.
            Graph.HorizontalValueToStringMap.Add(10, "Ten");
            Graph.VerticalValueToStringMap.Add(10, "$$");

            List<Vector2> points = new List<Vector2>();

            float x = 0;

            Graph.DataSource.StartBatch ();
            Graph.DataSource.ClearAndSetAllowNonFunctions ("Player 1", true);
            Graph.DataSource.ClearCategory ("Player 2");

            for (int i = 0; i < TotalPoints; ++i)
            {
                Graph.DataSource.AddPointToCategory("Player 1", System.DateTime.Now + TimeSpan.FromDays(x), (UnityEngine.Random.value * 20f + 10f), -1);
                points.Add(new Vector2(x, UnityEngine.Random.value * 10f));
                // The next point's day offset is cos(2πi/TotalPoints); with TotalPoints 5 the
                // offsets are 0, 1, about 0.31, about -0.81 and about -0.81, so dates can step
                // backward as well as forward.
                x = Mathf.Cos(i / (float)TotalPoints * Mathf.PI * 2f);
            }
            Graph.DataSource.EndBatch();
        }
    }
}
