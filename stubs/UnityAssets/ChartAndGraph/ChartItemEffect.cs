// Stands in for Graph and Chart's ChartItemEffect (the hover prefab of a line or point).
using UnityEngine;

namespace ChartAndGraph
{
    public class ChartItemEffect : MonoBehaviour
    {
    }
}
