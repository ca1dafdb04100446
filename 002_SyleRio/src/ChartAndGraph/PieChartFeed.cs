/*
 * On start, slides Player 1 toward 50 and sets Player 2 to a random value between 0 and 10, when a
 * PieChart is attached.
 */
using UnityEngine;

namespace ChartAndGraph
{
	public class PieChartFeed : MonoBehaviour
	{
		// Use this for initialization
		void Start ()
		{
			PieChart chart = GetComponent<PieChart> ();
			if (chart != null)
			{
				chart.DataSource.SlideValue ("Player 1", 50, 10f);
				chart.DataSource.SetValue ("Player 2", UnityEngine.Random.value * 10f);
			}
		}
	}
}
