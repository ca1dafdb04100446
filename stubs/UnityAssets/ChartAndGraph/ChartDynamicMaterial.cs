// Stands in for Graph and Chart's ChartDynamicMaterial (a bar's material).
using System;
using UnityEngine;

namespace ChartAndGraph
{
    [Serializable]
    public class ChartDynamicMaterial
    {
        public Material Normal;

        public ChartDynamicMaterial(Material normal)
        {
            Normal = normal;
        }
    }
}
