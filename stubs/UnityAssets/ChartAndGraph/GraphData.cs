// Stands in for Graph and Chart's GraphData (a graph chart's DataSource: categories, their points and the view).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChartAndGraph
{
    /// <summary>
    /// Holds a graph chart's categories and their points, and works out the view the chart maps
    /// through. Each axis uses its fixed origin and size, or, when automatic, the bounds of the
    /// enabled categories' points, with a size of 1 when all points share one value. Every change
    /// made through its methods calls the DataChanged callback that the owning chart sets. Inside
    /// StartBatch and EndBatch, which nest by depth, that call waits until the outermost batch
    /// ends. Plain categories keep their points sorted by x unless non-functions are allowed. Curve
    /// categories hold anchors at every third index, starting from SetCurveInitialPoint and growing
    /// through the curve methods.
    /// </summary>
    [Serializable]
    public class GraphData : IInternalGraphData
    {
        [Serializable]
        public class CategoryData
        {
            public string Name;
            // x, y and the point size (-1 for the category's PointSize). A curve holds its anchors at
            // every third index with two control points between them.
            public List<DoubleVector3> Data = new List<DoubleVector3>();
            public bool Enabled = true;
            public bool IsBezierCurve;
            public bool AllowNonFunctions;
            public Material LineMaterial;
            public double LineThickness;
            public MaterialTiling LineTiling;
            public Material FillMaterial;
            public bool StetchFill;
            public Material PointMaterial;
            public double PointSize;
            public ChartItemEffect LineHoverPrefab;
            public ChartItemEffect PointHoverPrefab;

            // The largest x among the points, or null while the category is empty.
            public double? MaxX
            {
                get
                {
                    double? max = null;
                    foreach (DoubleVector3 point in Data)
                    {
                        if (max == null || point.x > max.Value)
                        {
                            max = point.x;
                        }
                    }
                    return max;
                }
            }
        }

        [SerializeField] private List<CategoryData> mCategories = new List<CategoryData>();
        [SerializeField] private bool mAutomaticVerticalView = true;
        [SerializeField] private bool mAutomaticHorizontalView = true;
        [SerializeField] private double mHorizontalViewOrigin = 0;
        [SerializeField] private double mHorizontalViewSize = 100;
        [SerializeField] private double mVerticalViewOrigin = 0;
        [SerializeField] private double mVerticalViewSize = 100;

        [NonSerialized] private int mBatchDepth;
        // Set by the chart that owns this data; raised when the chart must redraw.
        [NonSerialized] internal Action DataChanged;

        public bool AutomaticVerticallView
        {
            get { return mAutomaticVerticalView; }
            set { mAutomaticVerticalView = value; Changed(); }
        }

        public bool AutomaticHorizontalView
        {
            get { return mAutomaticHorizontalView; }
            set { mAutomaticHorizontalView = value; Changed(); }
        }

        public double HorizontalViewOrigin
        {
            get { return mHorizontalViewOrigin; }
            set { mHorizontalViewOrigin = value; Changed(); }
        }

        public double HorizontalViewSize
        {
            get { return mHorizontalViewSize; }
            set { mHorizontalViewSize = value; Changed(); }
        }

        public double VerticalViewOrigin
        {
            get { return mVerticalViewOrigin; }
            set { mVerticalViewOrigin = value; Changed(); }
        }

        public double VerticalViewSize
        {
            get { return mVerticalViewSize; }
            set { mVerticalViewSize = value; Changed(); }
        }

        IEnumerable<CategoryData> IInternalGraphData.Categories
        {
            get { return mCategories; }
        }

        public void StartBatch()
        {
            mBatchDepth++;
        }

        public void EndBatch()
        {
            if (mBatchDepth > 0)
            {
                mBatchDepth--;
            }
            // The chart redraws at the end of every batch, even an empty one.
            if (mBatchDepth == 0)
            {
                RaiseDataChanged();
            }
        }

        public void Redraw()
        {
            RaiseDataChanged();
        }

        public bool HasCategory(string category)
        {
            return FindCategory(category) != null;
        }

        public CategoryData GetCategoryData(string category)
        {
            return GetCategory(category);
        }

        public void AddCategory(string category, Material lineMaterial, double lineThickness, MaterialTiling lineTiling, Material innerFill, bool strechFill, Material pointMaterial, double pointSize, ChartItemEffect lineHoverPrefab = null)
        {
            if (HasCategory(category))
            {
                throw new ArgumentException("A category named " + category + " already exists");
            }
            CategoryData data = new CategoryData();
            data.Name = category;
            data.LineMaterial = lineMaterial;
            data.LineThickness = lineThickness;
            data.LineTiling = lineTiling;
            data.FillMaterial = innerFill;
            data.StetchFill = strechFill;
            data.PointMaterial = pointMaterial;
            data.PointSize = pointSize;
            data.LineHoverPrefab = lineHoverPrefab;
            mCategories.Add(data);
            Changed();
        }

        public void SetCategoryEnabled(string category, bool enabled)
        {
            GetCategory(category).Enabled = enabled;
            Changed();
        }

        public void ToggleAllCategories(bool enabled)
        {
            foreach (CategoryData data in mCategories)
            {
                data.Enabled = enabled;
            }
            Changed();
        }

        public void SetCategoryLineMaterial(string category, Material material)
        {
            GetCategory(category).LineMaterial = material;
            Changed();
        }

        public void SetCategoryFillMaterial(string category, Material material)
        {
            GetCategory(category).FillMaterial = material;
            Changed();
        }

        public void ClearCategory(string category)
        {
            GetCategory(category).Data.Clear();
            Changed();
        }

        public void ClearAndSetAllowNonFunctions(string category, bool allowNonFunctions)
        {
            CategoryData data = GetCategory(category);
            data.Data.Clear();
            data.AllowNonFunctions = allowNonFunctions;
            Changed();
        }

        public void AddPointToCategory(string category, double x, double y, double pointSize = -1)
        {
            CategoryData data = GetCategory(category);
            DoubleVector3 point = new DoubleVector3(x, y, pointSize);
            if (data.AllowNonFunctions || data.IsBezierCurve)
            {
                data.Data.Add(point);
            }
            else
            {
                // A function keeps its points ordered by x; equal x values keep their order of adding.
                int index = data.Data.Count;
                while (index > 0 && data.Data[index - 1].x > x)
                {
                    index--;
                }
                data.Data.Insert(index, point);
            }
            Changed();
        }

        public void AddPointToCategory(string category, DateTime x, double y, double pointSize = -1)
        {
            AddPointToCategory(category, DateToValue(x), y, pointSize);
        }

        // The point is added at once; only its drawing would slide in over slideTime.
        public void AddPointToCategoryRealtime(string category, DateTime x, double y, double slideTime = 0, double pointSize = -1)
        {
            AddPointToCategory(category, DateToValue(x), y, pointSize);
        }

        public void ClearAndMakeBezierCurve(string category)
        {
            CategoryData data = GetCategory(category);
            data.Data.Clear();
            data.IsBezierCurve = true;
            Changed();
        }

        public void SetCurveInitialPoint(string category, double x, double y, double pointSize = -1)
        {
            CategoryData data = GetCurve(category);
            data.Data.Clear();
            data.Data.Add(new DoubleVector3(x, y, pointSize));
            Changed();
        }

        // Appends a straight segment: two control points at a third and two thirds of the way, then the end point.
        public void AddLinearCurveToCategory(string category, DoubleVector2 toPoint, double pointSize = -1)
        {
            CategoryData data = GetCurve(category);
            if (data.Data.Count == 0)
            {
                throw new InvalidOperationException("Call SetCurveInitialPoint before adding to the curve " + category);
            }
            DoubleVector3 from = data.Data[data.Data.Count - 1];
            double dx = toPoint.x - from.x;
            double dy = toPoint.y - from.y;
            data.Data.Add(new DoubleVector3(from.x + dx / 3.0, from.y + dy / 3.0, -1));
            data.Data.Add(new DoubleVector3(from.x + dx * 2.0 / 3.0, from.y + dy * 2.0 / 3.0, -1));
            data.Data.Add(new DoubleVector3(toPoint.x, toPoint.y, pointSize));
            Changed();
        }

        // Moves the control points so the curve passes smoothly through its anchors (a Catmull-Rom spline
        // whose tangents are scaled by strength).
        public void MakeCurveCategorySmooth(string category, float strength = 0.5f)
        {
            CategoryData data = GetCurve(category);
            List<DoubleVector3> points = data.Data;
            double s = Mathf.Clamp01(strength) / 3.0;
            for (int i = 0; i + 3 < points.Count; i += 3)
            {
                DoubleVector3 start = points[i];
                DoubleVector3 end = points[i + 3];
                DoubleVector3 before = i >= 3 ? points[i - 3] : start;
                DoubleVector3 after = i + 6 < points.Count ? points[i + 6] : end;
                points[i + 1] = new DoubleVector3(start.x + (end.x - before.x) * s, start.y + (end.y - before.y) * s, points[i + 1].z);
                points[i + 2] = new DoubleVector3(end.x - (after.x - start.x) * s, end.y - (after.y - start.y) * s, points[i + 2].z);
            }
            Changed();
        }

        // The view the chart shows: the stored one, or, where automatic, the bounds of the enabled categories' points.
        internal void GetView(out double horizontalOrigin, out double horizontalSize, out double verticalOrigin, out double verticalSize)
        {
            horizontalOrigin = mHorizontalViewOrigin;
            horizontalSize = mHorizontalViewSize;
            verticalOrigin = mVerticalViewOrigin;
            verticalSize = mVerticalViewSize;
            if (!mAutomaticHorizontalView && !mAutomaticVerticalView)
            {
                return;
            }
            bool any = false;
            double minX = 0, maxX = 0, minY = 0, maxY = 0;
            foreach (CategoryData data in mCategories)
            {
                if (!data.Enabled)
                {
                    continue;
                }
                foreach (DoubleVector3 point in data.Data)
                {
                    if (!any)
                    {
                        minX = maxX = point.x;
                        minY = maxY = point.y;
                        any = true;
                        continue;
                    }
                    minX = Math.Min(minX, point.x);
                    maxX = Math.Max(maxX, point.x);
                    minY = Math.Min(minY, point.y);
                    maxY = Math.Max(maxY, point.y);
                }
            }
            if (!any)
            {
                return;
            }
            if (mAutomaticHorizontalView)
            {
                horizontalOrigin = minX;
                horizontalSize = maxX > minX ? maxX - minX : 1;
            }
            if (mAutomaticVerticalView)
            {
                verticalOrigin = minY;
                verticalSize = maxY > minY ? maxY - minY : 1;
            }
        }

        internal IList<CategoryData> CategoryList
        {
            get { return mCategories; }
        }

        private CategoryData FindCategory(string category)
        {
            foreach (CategoryData data in mCategories)
            {
                if (data.Name == category)
                {
                    return data;
                }
            }
            return null;
        }

        private CategoryData GetCategory(string category)
        {
            CategoryData data = FindCategory(category);
            if (data == null)
            {
                throw new ArgumentException("Invalid category name " + category + ". Make sure the category is present in the graph");
            }
            return data;
        }

        private CategoryData GetCurve(string category)
        {
            CategoryData data = GetCategory(category);
            if (!data.IsBezierCurve)
            {
                throw new InvalidOperationException("The category " + category + " is not a curve");
            }
            return data;
        }

        private void Changed()
        {
            if (mBatchDepth == 0)
            {
                RaiseDataChanged();
            }
        }

        private void RaiseDataChanged()
        {
            if (DataChanged != null)
            {
                DataChanged();
            }
        }

        // Dates are kept as seconds since 1970-01-01.
        private static double DateToValue(DateTime date)
        {
            return (date - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
