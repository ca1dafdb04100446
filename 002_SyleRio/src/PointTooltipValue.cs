/*
 * Shows a small label with a hovered graph point's y value at that point, and hides it on unhover.
 */
using ChartAndGraph;
using TMPro;
using UnityEngine;

public class PointTooltipValue : MonoBehaviour {
	[Header("Graph")]
	public GraphChartBase Graph;

	[Header("Label Text Values")]
	public TextMeshProUGUI Value;

	private GraphBlocker _graphBlocker;

	void Start()
	{
		_graphBlocker = Graph.GetComponent<GraphBlocker>();
		gameObject.SetActive(false);
	}

	public void GraphPointHover(GraphChartBase.GraphEventArgs args)
	{
		// Hover is ignored while the graph's blocker reports blockers.
		if (_graphBlocker != null && _graphBlocker.HasBlockers()) return;
		Value.text = args.Value.y.ToDecimalFormat();
		Graph.PointToWorldSpace(out var v, args.Value.x, args.Value.y);
		transform.position = v;
		gameObject.SetActive(true);
	}

	public void GraphPointUnhover()
	{
		gameObject.SetActive(false);
	}
}
