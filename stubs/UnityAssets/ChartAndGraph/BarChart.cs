// Stands in for Graph and Chart's BarChart (its data, value slides on the frame loop, bar items and positions).
using System.Collections.Generic;
using UnityEngine;

namespace ChartAndGraph
{
    public class BarChart : MonoBehaviour
    {
        public class BarEventArgs
        {
            public BarEventArgs(Vector3 topPosition, double value, string category, string group)
            {
                TopPosition = topPosition;
                Value = value;
                Category = category;
                Group = group;
            }

            public Vector3 TopPosition { get; private set; }
            public double Value { get; private set; }
            public string Category { get; private set; }
            public string Group { get; private set; }
        }

        [SerializeField] private BarData Data = new BarData();
        // The item each shown bar is made from; its copies are the chart's children, one per
        // enabled category and group, in that order.
        [SerializeField] private GameObject barPrefab;

        private readonly List<GameObject> mBars = new List<GameObject>();

        public BarData DataSource
        {
            get { return Data; }
        }

        // The world position of the foot of a bar's track. Groups share the chart's width equally, and the
        // enabled categories share their group's width; false for a disabled or unknown bar.
        public bool GetBarTrackPosition(string category, string group, out Vector3 trackPosition)
        {
            trackPosition = Vector3.zero;
            int groupIndex = Data.GroupIndex(group);
            List<string> shown = Data.EnabledCategories();
            int categoryIndex = shown.IndexOf(category);
            if (groupIndex < 0 || categoryIndex < 0)
            {
                return false;
            }
            RectTransform rectTransform = GetComponent<RectTransform>();
            Rect rect = rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
            float groupWidth = rect.width / Data.TotalGroups;
            float x = rect.xMin + groupWidth * (groupIndex + (categoryIndex + 0.5f) / shown.Count);
            trackPosition = transform.TransformPoint(new Vector3(x, rect.yMin, 0f));
            return true;
        }

        protected virtual void Update()
        {
            Data.Update(Time.deltaTime);
            UpdateBars();
        }

        private void UpdateBars()
        {
            if (barPrefab == null)
            {
                return;
            }
            int count = Data.EnabledCategories().Count * Data.TotalGroups;
            while (mBars.Count < count)
            {
                GameObject bar = Instantiate(barPrefab, transform);
                bar.SetActive(true);
                mBars.Add(bar);
            }
            while (mBars.Count > count)
            {
                Destroy(mBars[mBars.Count - 1]);
                mBars.RemoveAt(mBars.Count - 1);
            }
        }
    }
}
