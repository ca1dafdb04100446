// Stands in for Graph and Chart's GraphChart (the canvas graph chart).
namespace ChartAndGraph
{
    public class GraphChart : GraphChartBase
    {
    }
}
