// Stands in for Graph and Chart's axis components (VerticalAxis, HorizontalAxis) and their divisions.
using System;
using UnityEngine;

namespace ChartAndGraph
{
    [Serializable]
    public class ChartDivisionInfo
    {
        public int FontSize = 12;
    }

    public abstract class AxisBase : MonoBehaviour
    {
        public ChartDivisionInfo MainDivisions = new ChartDivisionInfo();
        public ChartDivisionInfo SubDivisions = new ChartDivisionInfo();
    }

    public class VerticalAxis : AxisBase
    {
    }

    public class HorizontalAxis : AxisBase
    {
    }
}
