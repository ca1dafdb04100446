// Stands in for the Unity-UIGradient asset's UIGradientUtils (the maths that places a gradient over a rect).
using UnityEngine;

public static class UIGradientUtils
{
    // A 2x3 affine matrix: a rotation and scale followed by an offset.
    public struct Matrix2x3
    {
        public float m00, m01, m02, m10, m11, m12;

        public Matrix2x3(float m00, float m01, float m02, float m10, float m11, float m12)
        {
            this.m00 = m00;
            this.m01 = m01;
            this.m02 = m02;
            this.m10 = m10;
            this.m11 = m11;
            this.m12 = m12;
        }

        public static Vector2 operator *(Matrix2x3 m, Vector2 v)
        {
            return new Vector2(m.m00 * v.x + m.m01 * v.y + m.m02, m.m10 * v.x + m.m11 * v.y + m.m12);
        }
    }

    private static readonly Vector2[] ms_verticesPositions = new Vector2[] { Vector2.up, Vector2.one, Vector2.right, Vector2.zero };

    // The corners of a quad in vertex order, in 0..1 space.
    public static Vector2[] VerticePositions
    {
        get { return ms_verticesPositions; }
    }

    // The unit direction of an angle in degrees.
    public static Vector2 RotationDir(float angle)
    {
        float angleRad = angle * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));
    }

    // Maps a position in rect to the gradient's space: the rect's centre goes to (0.5, 0.5), and y runs
    // from 0 to 1 across the rect, turned by dir (an angle of 0 runs bottom to top, 90 left to right).
    public static Matrix2x3 LocalPositionMatrix(Rect rect, Vector2 dir)
    {
        float cos = dir.x;
        float sin = dir.y;
        Vector2 center = rect.center;
        float sx = 1f / rect.width;
        float sy = 1f / rect.height;
        float m00 = cos * sx;
        float m01 = -sin * sy;
        float m10 = sin * sx;
        float m11 = cos * sy;
        float m02 = 0.5f - (m00 * center.x + m01 * center.y);
        float m12 = 0.5f - (m10 * center.x + m11 * center.y);
        return new Matrix2x3(m00, m01, m02, m10, m11, m12);
    }
}
