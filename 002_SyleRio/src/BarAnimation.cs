/*
 * Replays a bar chart's build-up by zeroing every bar and sliding it back to its stored value over
 * AnimationTime seconds along Curve, once at Start or whenever Animate is called.
 */
using UnityEngine;

public class BarAnimation : MonoBehaviour
{
	public AnimationCurve Curve = AnimationCurve.Linear(0, 0, 1, 1);

	public bool AnimateOnStart = true;

	public float AnimationTime = 3f;

	private ChartAndGraph.BarChart barChart;

	private void Start()
	{
		barChart = GetComponent<ChartAndGraph.BarChart>();
		if (AnimateOnStart)
		{
			Animate();
		}
	}

	public void Animate()
	{
		// Start caches the chart, so calling this before Start, or on an object without a
		// BarChart, does nothing.
		if (barChart == null)
		{
			return;
		}
		// Min and max are read before any bar is zeroed and then pinned, so the axis keeps the
		// final data's range instead of rescaling while the bars grow from zero.
		double maxValue = barChart.DataSource.GetMaxValue();
		double minValue = barChart.DataSource.GetMinValue();
		barChart.DataSource.StartBatch();
		barChart.DataSource.AutomaticMaxValue = false;
		barChart.DataSource.AutomaticMinValue = false;
		barChart.DataSource.MaxValue = maxValue;
		barChart.DataSource.MinValue = minValue;
		for (int i = 0; i < barChart.DataSource.TotalCategories; i++)
		{
			for (int j = 0; j < barChart.DataSource.TotalGroups; j++)
			{
				string categoryName = barChart.DataSource.GetCategoryName(i);
				string groupName = barChart.DataSource.GetGroupName(j);
				double value = barChart.DataSource.GetValue(categoryName, groupName);
				barChart.DataSource.SetValue(categoryName, groupName, 0.0);
				barChart.DataSource.SlideValue(categoryName, groupName, value, AnimationTime, Curve);
			}
		}
		barChart.DataSource.EndBatch();
	}

	private void Update()
	{
	}
}
