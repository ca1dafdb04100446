// Stands in for Graph and Chart's GraphChartBase (a graph chart: its data, view mapping, scrolling, hover and click events).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace ChartAndGraph
{
    /// <summary>
    /// Maps chart values to and from the chart's RectTransform through the data's view, and adds
    /// the horizontal scrolling on the x axis. Nothing is drawn, so hover, click and pan come from
    /// the mouse instead of from drawn items. Each Update reads the mouse first, and hit-tests
    /// points and then lines only when the mouse has moved. A left press inside the chart, with no
    /// point hovered, starts a pan that moves HorizontalScrolling until the button is released.
    /// Update then raises OnRedraw once if the data or the scrolling changed since the last redraw.
    /// Data changes reach the chart only after DataSource has been read once, because that getter
    /// sets the data's change callback.
    /// </summary>
    public abstract class GraphChartBase : MonoBehaviour
    {
        public class GraphEventArgs
        {
            public GraphEventArgs(int index, Vector3 position, DoubleVector2 value, float magnitude, string category)
            {
                Index = index;
                Position = position;
                Value = value;
                Magnitude = magnitude;
                Category = category;
            }

            public int Index { get; private set; }
            public Vector3 Position { get; private set; }
            public DoubleVector2 Value { get; private set; }
            public float Magnitude { get; private set; }
            public string Category { get; private set; }
        }

        [Serializable]
        public class GraphEvent : UnityEvent<GraphEventArgs>
        {
        }

        public GraphEvent PointClicked = new GraphEvent();
        public GraphEvent PointHovered = new GraphEvent();
        public GraphEvent LineHovered = new GraphEvent();
        public UnityEvent NonHovered = new UnityEvent();
        public UnityEvent OnRedraw = new UnityEvent();
        public UnityEvent MousePan = new UnityEvent();

        public Dictionary<double, string> HorizontalValueToStringMap = new Dictionary<double, string>();
        public Dictionary<double, string> VerticalValueToStringMap = new Dictionary<double, string>();

        [SerializeField] private GraphData Data = new GraphData();
        [SerializeField] private bool scrollable = true;
        [SerializeField] private double horizontalScrolling;

        private readonly TextController mTextController = new TextController();
        private bool mInvalidated = true;
        private bool mHasMouse;
        private Vector3 mLastMouse;
        private bool mPanning;
        private string mHoveredPoint;
        private string mHoveredLine;
        private GraphEventArgs mHoveredPointArgs;

        public GraphData DataSource
        {
            get
            {
                Data.DataChanged = Invalidate;
                return Data;
            }
        }

        public TextController TextController
        {
            get { return mTextController; }
        }

        public bool Scrollable
        {
            get { return scrollable; }
            set { scrollable = value; Invalidate(); }
        }

        public double HorizontalScrolling
        {
            get { return horizontalScrolling; }
            set { horizontalScrolling = value; Invalidate(); }
        }

        // Chart values to the chart's RectTransform space, from the view origin and size and the rect's size.
        public bool PointToLocalSpace(out Vector3 result, double x, double y, string category = null)
        {
            result = Vector3.zero;
            if (category != null && !Data.HasCategory(category))
            {
                return false;
            }
            double hOrigin, hSize, vOrigin, vSize;
            Data.GetView(out hOrigin, out hSize, out vOrigin, out vSize);
            if (hSize == 0 || vSize == 0)
            {
                return false;
            }
            Rect rect = ChartRect();
            float localX = rect.xMin + (float)((x - hOrigin - horizontalScrolling) / hSize) * rect.width;
            float localY = rect.yMin + (float)((y - vOrigin) / vSize) * rect.height;
            result = new Vector3(localX, localY, 0f);
            return true;
        }

        public bool PointToWorldSpace(out Vector3 result, double x, double y, string category = null)
        {
            Vector3 local;
            if (!PointToLocalSpace(out local, x, y, category))
            {
                result = Vector3.zero;
                return false;
            }
            result = transform.TransformPoint(local);
            return true;
        }

        // The mouse position in chart values; false when the mouse is outside the chart.
        public bool MouseToClient(out double x, out double y)
        {
            Vector3 local = transform.InverseTransformPoint(Input.mousePosition);
            return LocalToClient(local, out x, out y);
        }

        // Clicks the point at index of the category: raises PointClicked for it. The pointer position is
        // not needed, the event carries the point's own position.
        public void Dots_Click(string category, int index, Vector2 position)
        {
            GraphData.CategoryData data = Data.GetCategoryData(category);
            PointClicked.Invoke(PointArgs(data, index));
        }

        protected virtual void OnEnable()
        {
            Invalidate();
        }

        protected virtual void Update()
        {
            UpdateMouse();
            // Labels are redrawn this frame.
            mTextController.ShouldRerender = false;
            if (mInvalidated)
            {
                mInvalidated = false;
                OnRedraw.Invoke();
            }
        }

        private void Invalidate()
        {
            mInvalidated = true;
        }

        private Rect ChartRect()
        {
            RectTransform rectTransform = GetComponent<RectTransform>();
            return rectTransform != null ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
        }

        private bool LocalToClient(Vector3 local, out double x, out double y)
        {
            x = 0;
            y = 0;
            double hOrigin, hSize, vOrigin, vSize;
            Data.GetView(out hOrigin, out hSize, out vOrigin, out vSize);
            Rect rect = ChartRect();
            if (rect.width == 0 || rect.height == 0)
            {
                return false;
            }
            x = hOrigin + horizontalScrolling + (local.x - rect.xMin) / rect.width * hSize;
            y = vOrigin + (local.y - rect.yMin) / rect.height * vSize;
            return local.x >= rect.xMin && local.x <= rect.xMax && local.y >= rect.yMin && local.y <= rect.yMax;
        }

        private GraphEventArgs PointArgs(GraphData.CategoryData data, int index)
        {
            DoubleVector3 point = data.Data[index];
            Vector3 position;
            PointToWorldSpace(out position, point.x, point.y);
            double size = point.z < 0 ? data.PointSize : point.z;
            return new GraphEventArgs(index, position, new DoubleVector2(point.x, point.y), (float)size, data.Name);
        }

        // Hover, click and pan from the mouse, as the drawn chart would raise them. Hover is looked at only
        // when the mouse moves, as a pointer entering a drawn item.
        private void UpdateMouse()
        {
            Vector3 mouse = Input.mousePosition;
            bool moved = mHasMouse && mouse != mLastMouse;
            Vector3 local = transform.InverseTransformPoint(mouse);
            Vector3 lastLocal = transform.InverseTransformPoint(mLastMouse);
            mHasMouse = true;
            mLastMouse = mouse;
            double clientX, clientY;
            bool inside = LocalToClient(local, out clientX, out clientY);

            if (mPanning && !Input.GetMouseButton(0))
            {
                mPanning = false;
            }
            if (mPanning && moved && scrollable)
            {
                Rect rect = ChartRect();
                double hOrigin, hSize, vOrigin, vSize;
                Data.GetView(out hOrigin, out hSize, out vOrigin, out vSize);
                HorizontalScrolling = horizontalScrolling - (local.x - lastLocal.x) / rect.width * hSize;
                MousePan.Invoke();
                return;
            }

            if (moved)
            {
                UpdateHover(local, inside);
            }

            if (Input.GetMouseButtonDown(0) && inside)
            {
                if (mHoveredPointArgs != null)
                {
                    PointClicked.Invoke(mHoveredPointArgs);
                }
                else
                {
                    mPanning = true;
                }
            }
        }

        private void UpdateHover(Vector3 local, bool inside)
        {
            GraphEventArgs pointArgs = null;
            GraphEventArgs lineArgs = null;
            if (inside)
            {
                pointArgs = FindPoint(local);
                if (pointArgs == null)
                {
                    lineArgs = FindLine(local);
                }
            }

            string point = pointArgs != null ? pointArgs.Category + "#" + pointArgs.Index : null;
            string line = lineArgs != null ? lineArgs.Category : null;
            bool wasHovering = mHoveredPoint != null || mHoveredLine != null;
            bool changed = point != mHoveredPoint || line != mHoveredLine;
            mHoveredPoint = point;
            mHoveredLine = line;
            mHoveredPointArgs = pointArgs;
            if (!changed)
            {
                return;
            }
            if (pointArgs != null)
            {
                PointHovered.Invoke(pointArgs);
            }
            else if (lineArgs != null)
            {
                LineHovered.Invoke(lineArgs);
            }
            else if (wasHovering)
            {
                NonHovered.Invoke();
            }
        }

        // The nearest drawn point whose circle (of its point size) holds the mouse; a curve's points are its anchors.
        private GraphEventArgs FindPoint(Vector3 local)
        {
            GraphData.CategoryData best = null;
            int bestIndex = -1;
            float bestDistance = float.MaxValue;
            foreach (GraphData.CategoryData data in Data.CategoryList)
            {
                if (!data.Enabled)
                {
                    continue;
                }
                int step = data.IsBezierCurve ? 3 : 1;
                for (int i = 0; i < data.Data.Count; i += step)
                {
                    DoubleVector3 point = data.Data[i];
                    double size = point.z < 0 ? data.PointSize : point.z;
                    Vector3 position;
                    if (size <= 0 || !PointToLocalSpace(out position, point.x, point.y))
                    {
                        continue;
                    }
                    float distance = Vector2.Distance(new Vector2(position.x, position.y), new Vector2(local.x, local.y));
                    if (distance <= size * 0.5 && distance < bestDistance)
                    {
                        best = data;
                        bestIndex = i;
                        bestDistance = distance;
                    }
                }
            }
            return best != null ? PointArgs(best, bestIndex) : null;
        }

        // The first drawn line that passes within half its thickness of the mouse; a curve is taken
        // segment by segment between its anchors.
        private GraphEventArgs FindLine(Vector3 local)
        {
            Vector2 mouse = new Vector2(local.x, local.y);
            foreach (GraphData.CategoryData data in Data.CategoryList)
            {
                if (!data.Enabled || data.LineThickness <= 0)
                {
                    continue;
                }
                int step = data.IsBezierCurve ? 3 : 1;
                for (int i = 0; i + step < data.Data.Count; i += step)
                {
                    Vector3 from, to;
                    if (!PointToLocalSpace(out from, data.Data[i].x, data.Data[i].y) || !PointToLocalSpace(out to, data.Data[i + step].x, data.Data[i + step].y))
                    {
                        continue;
                    }
                    Vector2 a = new Vector2(from.x, from.y);
                    Vector2 b = new Vector2(to.x, to.y);
                    Vector2 ab = b - a;
                    float t = ab.sqrMagnitude > 0 ? Mathf.Clamp01(Vector2.Dot(mouse - a, ab) / ab.sqrMagnitude) : 0f;
                    Vector2 nearest = a + ab * t;
                    if (Vector2.Distance(nearest, mouse) <= data.LineThickness * 0.5)
                    {
                        double x, y;
                        LocalToClient(new Vector3(nearest.x, nearest.y, 0f), out x, out y);
                        return new GraphEventArgs(i, transform.TransformPoint(new Vector3(nearest.x, nearest.y, 0f)), new DoubleVector2(x, y), (float)data.LineThickness, data.Name);
                    }
                }
            }
            return null;
        }
    }
}
