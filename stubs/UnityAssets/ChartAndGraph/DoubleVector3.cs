// Stands in for Graph and Chart's DoubleVector3 (x, y and the point size of a graph point).
using System;

namespace ChartAndGraph
{
    [Serializable]
    public struct DoubleVector3
    {
        public double x;
        public double y;
        public double z;

        public DoubleVector3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + z + ")";
        }
    }
}
