// Stands in for Graph and Chart's ChartItem (marks the objects a chart draws).
using UnityEngine;

namespace ChartAndGraph
{
    public class ChartItem : MonoBehaviour
    {
    }
}
