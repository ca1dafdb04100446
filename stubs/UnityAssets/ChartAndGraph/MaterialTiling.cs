// Stands in for Graph and Chart's MaterialTiling (how a line material repeats).
using System;

namespace ChartAndGraph
{
    [Serializable]
    public struct MaterialTiling
    {
        public bool EnableTiling;
        public double TileFactor;

        public MaterialTiling(bool enableTiling, double tileFactor)
        {
            EnableTiling = enableTiling;
            TileFactor = tileFactor;
        }
    }
}
