// Stands in for Graph and Chart's RadarChart and its RadarData (values per category on each group's axis).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChartAndGraph
{
    [Serializable]
    public class RadarData
    {
        // Groups are the chart's axes, in the order their first value was given.
        private readonly List<string> mGroups = new List<string>();
        private readonly Dictionary<string, double> mValues = new Dictionary<string, double>();

        public void SetValue(string category, string group, double value)
        {
            if (!mGroups.Contains(group))
            {
                mGroups.Add(group);
            }
            mValues[category + "\n" + group] = value;
        }

        internal IList<string> Groups
        {
            get { return mGroups; }
        }

        // The value at the rim of the chart: the largest value given, 1 while there is none above zero.
        internal double MaxValue
        {
            get
            {
                double max = 0;
                foreach (double value in mValues.Values)
                {
                    max = Math.Max(max, value);
                }
                return max > 0 ? max : 1;
            }
        }
    }

    public class RadarChart : MonoBehaviour
    {
        [SerializeField] private RadarData Data = new RadarData();

        public RadarData DataSource
        {
            get { return Data; }
        }

        // Snaps a world point to the nearest axis: its group and the value there. False outside the chart.
        public bool SnapWorldPointToPosition(Vector3 worldSpace, out string group, out double value)
        {
            group = null;
            value = 0;
            int count = Data.Groups.Count;
            Rect rect = ChartRect();
            float radius = Mathf.Min(rect.width, rect.height) * 0.5f;
            if (count == 0 || radius <= 0)
            {
                return false;
            }
            Vector3 local = transform.InverseTransformPoint(worldSpace);
            Vector2 point = new Vector2(local.x, local.y) - rect.center;
            if (point.magnitude > radius)
            {
                return false;
            }
            int nearest = 0;
            float bestDot = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                float dot = Vector2.Dot(point, AxisDirection(i, count));
                if (dot > bestDot)
                {
                    bestDot = dot;
                    nearest = i;
                }
            }
            group = Data.Groups[nearest];
            value = Math.Max(0f, bestDot) / radius * Data.MaxValue;
            return true;
        }

        // The world position of value on a group's axis; false for an unknown group.
        public bool ItemToWorldPosition(string group, double value, out Vector3 worldPosition)
        {
            worldPosition = Vector3.zero;
            int index = Data.Groups.IndexOf(group);
            if (index < 0)
            {
                return false;
            }
            Rect rect = ChartRect();
            float radius = Mathf.Min(rect.width, rect.height) * 0.5f;
            Vector2 local = rect.center + AxisDirection(index, Data.Groups.Count) * (float)(value / Data.MaxValue * radius);
            worldPosition = transform.TransformPoint(new Vector3(local.x, local.y, 0f));
            return true;
        }

        // Axes start at the top and go clockwise, evenly spaced.
        private static Vector2 AxisDirection(int index, int count)
        {
            float angle = Mathf.PI * 0.5f - index * Mathf.PI * 2f / count;
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        // The chart is drawn around its rect's centre, out to the nearer edge.
        private Rect ChartRect()
        {
            RectTransform rectTransform = GetComponent<RectTransform>();
            return rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
        }
    }
}
