/*
 * Seeds two categories of the inspector-assigned GraphChart with TotalPoints back-dated random
 * points, then appends one point dated now to each category about every two seconds from Update.
 */
using ChartAndGraph;
using System;
using UnityEngine;
using UnityEngine.UI;
#pragma warning disable 1591

namespace ChartAndGraph
{
	public class StreamingGraph : MonoBehaviour
	{
		public GraphChart Graph;
		float lastTime = 0;
		float lastX = 0;
        public int TotalPoints = 5;
		// Use this for initialization
		void Start ()
		{
			if (Graph == null) // the ChartGraph info is obtained via the inspector
				return;

            // Starts TotalPoints*3 seconds in the past (15 with the default 5); each step moves up
            // to 3 seconds closer to now, so every seeded point is dated in the past.
            float x = TotalPoints * 3;

			Graph.DataSource.StartBatch ();
			Graph.DataSource.ClearCategory ("Player 1");
			Graph.DataSource.ClearCategory ("Player 2");

			for (int i = 0; i < TotalPoints; ++i)
			{
				Graph.DataSource.AddPointToCategory("Player 1", System.DateTime.Now - TimeSpan.FromSeconds(x) , (UnityEngine.Random.value * 20f + 10f), -1);
				Graph.DataSource.AddPointToCategory("Player 2", System.DateTime.Now - TimeSpan.FromSeconds(x), (UnityEngine.Random.value * 10f), -1);
				x -= UnityEngine.Random.value * 3f;
				lastX = x;
			}

			Graph.DataSource.EndBatch ();
		}

		// Update is called once per frame
		void Update ()
		{
			float t = Time.time;
			// Adds points only after more than 2 seconds of Time.time have passed since the last
			// addition; because lastTime starts at 0, the first live points arrive after 2 seconds
			// of play.
			if (lastTime + 2 < t)
			{
				lastTime = t;
				lastX += UnityEngine.Random.value * 3f;
				Graph.DataSource.AddPointToCategoryRealtime("Player 1", System.DateTime.Now, UnityEngine.Random.value * 20f + 10f, 1, -1);
				Graph.DataSource.AddPointToCategoryRealtime("Player 2", System.DateTime.Now, UnityEngine.Random.value * 10f, 1, -1);
			}
		}
	}
}
