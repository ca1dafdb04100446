using ChartAndGraph;
using UnityEngine;

#pragma warning disable 1591

namespace ChartAndGraph
{
	public class SimpleGraphDemo : MonoBehaviour
	{
        public int TotalPoints = 10;

        public GraphChart Graph;
		// Use this for initialization
		void Start ()
		{
			if (Graph == null) // the ChartGraph info is obtained via the inspector
				return;

			// Dates start TotalPoints days ahead of now and step one day per point. With 10 points
			// they run from day 10 to day 19.
			System.DateTime m_startDate = System.DateTime.Now.AddDays(TotalPoints);

            Graph.DataSource.StartBatch();
            Graph.DataSource.ClearCategory("Achivments Per Day");

			int total = TotalPoints;
			for (int i = 0; i < total; ++i)
			{
				// Values fall in the range 0 to 30.
				Graph.DataSource.AddPointToCategory("Achivments Per Day", m_startDate, (Random.value*30));
				m_startDate += System.TimeSpan.FromDays(1);
			}
            Graph.DataSource.EndBatch();
		}
		
		// Update is called once per frame
		void Update ()
		{
		
		}
	}
}
