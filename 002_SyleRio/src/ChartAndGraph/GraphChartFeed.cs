/*
 * On start, fills the GraphChartBase on the same GameObject with two fixed ten-point series and
 * sets a fixed vertical view. When no such component is attached, nothing happens. All edits sit
 * between StartBatch and EndBatch, so they are applied as one batch.
 */
using UnityEngine;

#pragma warning disable 1591

namespace ChartAndGraph
{
	public class GraphChartFeed : MonoBehaviour
	{
		// Use this for initialization
		void Start ()
		{
			GraphChartBase chart = GetComponent<GraphChartBase>();
			if (chart != null)
			{
				chart.DataSource.StartBatch ();
				// Clearing first makes the points below replace whatever the category already held
				// instead of adding to it; x runs from 1 to 10.
				chart.DataSource.ClearCategory ("Baseline1");
				chart.DataSource.AddPointToCategory ("Baseline1", 1, 1.5, -1);
				chart.DataSource.AddPointToCategory ("Baseline1", 2, 2.2000000476837158, -1);
				chart.DataSource.AddPointToCategory ("Baseline1", 3, 2.0999999046325684, -1);
				chart.DataSource.AddPointToCategory ("Baseline1", 4, 2.9000000953674316, -1);
				chart.DataSource.AddPointToCategory ("Baseline1", 5, 2.5999999046325684, -1);
				chart.DataSource.AddPointToCategory ("Baseline1", 6, 2.5999999046325684, -1);
				chart.DataSource.AddPointToCategory ("Baseline1", 7, 3.2999999523162842, -1);
				chart.DataSource.AddPointToCategory ("Baseline1", 8, 3.7999999523162842, -1);
				chart.DataSource.AddPointToCategory ("Baseline1", 9, 3.2000000476837158, -1);
				chart.DataSource.AddPointToCategory ("Baseline1", 10, 3.9000000953674316, -1);
				// Baseline2 shares its first three values with Baseline1 (1.5, about 2.2, about
				// 2.1) and then stays below it, e.g. 2.2 against 2.9 at x = 4.
				chart.DataSource.ClearCategory ("Baseline2");
				chart.DataSource.AddPointToCategory ("Baseline2", 1, 1.5, -1);
				chart.DataSource.AddPointToCategory ("Baseline2", 2, 2.2000000476837158, -1);
				chart.DataSource.AddPointToCategory ("Baseline2", 3, 2.0999999046325684, -1);
				chart.DataSource.AddPointToCategory ("Baseline2", 4, 2.2000000476837158, -1);
				chart.DataSource.AddPointToCategory ("Baseline2", 5, 1.1000000238418579, -1);
				chart.DataSource.AddPointToCategory ("Baseline2", 6, 1.0, -1);
				chart.DataSource.AddPointToCategory ("Baseline2", 7, 1.5, -1);
				chart.DataSource.AddPointToCategory ("Baseline2", 8, 1.7000000476837158, -1);
				chart.DataSource.AddPointToCategory ("Baseline2", 9, 1.1000000238418579, -1);
				chart.DataSource.AddPointToCategory ("Baseline2", 10, 1.2000000476837158, -1);
				// Turning the automatic vertical view off lets the fixed range below take effect:
				// origin 0 and size 5 cover 0 to 5, which contains every value above (the highest
				// is about 3.9).
				chart.DataSource.AutomaticVerticallView = false;
				chart.DataSource.VerticalViewOrigin = 0;
				chart.DataSource.VerticalViewSize = 5;
				
				chart.DataSource.EndBatch ();
			}
		}
	}
}
