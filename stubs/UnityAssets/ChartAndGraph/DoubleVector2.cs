// Stands in for Graph and Chart's DoubleVector2 (a point in chart values).
using System;

namespace ChartAndGraph
{
    [Serializable]
    public struct DoubleVector2
    {
        public double x;
        public double y;

        public DoubleVector2(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ")";
        }
    }
}
