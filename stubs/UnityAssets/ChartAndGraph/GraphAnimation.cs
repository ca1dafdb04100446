// Stands in for Graph and Chart's GraphAnimation component (nothing of it is called).
using UnityEngine;

namespace ChartAndGraph
{
    public class GraphAnimation : MonoBehaviour
    {
    }
}
