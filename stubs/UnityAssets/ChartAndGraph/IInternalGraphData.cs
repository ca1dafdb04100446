// Stands in for Graph and Chart's IInternalGraphData (the graph data's category list as the chart reads it).
using System.Collections.Generic;

namespace ChartAndGraph
{
    public interface IInternalGraphData
    {
        IEnumerable<GraphData.CategoryData> Categories { get; }
    }
}
