// Stands in for geniikw DataRenderer2D's UILine (a UI line through points, coloured by a gradient).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace geniikw.DataRenderer2D
{
    [Serializable]
    public struct Point
    {
        public Vector3 position;
        public float width;

        public Point(Vector3 position, float width)
        {
            this.position = position;
            this.width = width;
        }
    }

    [Serializable]
    public class LineOption
    {
        public Gradient color = new Gradient();
    }

    [Serializable]
    public class Spline
    {
        // A new line has two points, as one added in the editor.
        public List<Point> points = new List<Point> { new Point(Vector3.zero, 1f), new Point(Vector3.right, 1f) };
        public LineOption option = new LineOption();

        public void EditPoint(int index, Vector3 position, float width)
        {
            points[index] = new Point(position, width);
        }
    }

    public class UILine : MonoBehaviour
    {
        public Spline line = new Spline();
    }
}
