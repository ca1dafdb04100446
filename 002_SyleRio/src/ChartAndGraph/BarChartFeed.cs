using ChartAndGraph;
using UnityEngine;

#pragma warning disable 1591

namespace ChartAndGraph
{
	public class BarChartFeed : MonoBehaviour
	{
		// Use this for initialization
		void Start ()
		{
			BarChart chart = GetComponent<BarChart> ();
			if (chart != null) 
			{
				// Player 1 is set at once. Player 2 slides to its value over 40. Both values fall
				// in the range 0 to 20.
				chart.DataSource.SetValue ("Player 1", "Value 1", Random.value * 20f);
				chart.DataSource.SlideValue ("Player 2", "Value 1", Random.value * 20f, 40f);
			}
		}
	
		// Update is called once per frame
		void Update ()
		{

		}
	}
}
