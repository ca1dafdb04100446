using UnityEngine;

#pragma warning disable 1591

namespace ChartAndGraph
{
	public class RadarChartFeed : MonoBehaviour
	{
		// Use this for initialization
		void Start ()
		{
			RadarChart chart = GetComponent<RadarChart>();
			if (chart != null)
			{
				// Only Player 1 on axis "A" is set. Other entries are left as they are.
				chart.DataSource.SetValue ("Player 1", "A", 10);
			}
		}
		
		// Update is called once per frame
		void Update ()
		{
		
		}
	}
}
