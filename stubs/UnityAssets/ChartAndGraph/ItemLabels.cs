// Stands in for Graph and Chart's ItemLabels component (the labels drawn on chart items).
using UnityEngine;

namespace ChartAndGraph
{
    public class ItemLabels : MonoBehaviour
    {
        public int FontSize = 14;
    }
}
