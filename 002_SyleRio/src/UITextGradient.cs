/*
 * Tints each quad of a UI graphic's mesh with a two-color gradient along a chosen angle,
 * multiplied into the existing vertex colors.
 */
using UnityEngine;
using UnityEngine.UI;
[AddComponentMenu("UI/Effects/Text Gradient")]
public class UITextGradient : BaseMeshEffect
{
    public Color m_color1 = Color.white;
    public Color m_color2 = Color.white;

    [Range(-180f, 180f)]
    public float m_angle = 0;

    public override void ModifyMesh(VertexHelper vh)
    {
        if (!enabled)
            return;

        // convert angle to vector2 direction based on the size of the object.
        Rect dimension = graphic.rectTransform.rect;
        // The angle becomes a direction vector, and the matrix is built on a unit rectangle, so
        // the gradient spans each quad rather than the whole rect.
        Vector2 normalized_angle = UIGradientUtils.RotationDir(m_angle);

        // Split vertice positions depending on the angle. 
        UIGradientUtils.Matrix2x3 localPositionMatrix = UIGradientUtils.LocalPositionMatrix(new Rect(0, 0, 1, 1), normalized_angle);


        UIVertex vertex = new UIVertex();

        for (int i = 0; i < vh.currentVertCount; i++)
        {
            vh.PopulateUIVertex(ref vertex, i);
            // i % 4 maps each vertex to its corner, relying on four vertices per quad, so each
            // glyph gets the full gradient.
            Vector2 vertexPos = UIGradientUtils.VerticePositions[i % 4];
            Vector2 localPos = localPositionMatrix * vertexPos;

            // localPos.y selects the blend: 0 gives m_color2, 1 gives m_color1, and Lerp clamps
            // values outside.
            vertex.color *= Color.Lerp(m_color2, m_color1, localPos.y);
            vh.SetUIVertex(vertex, i);
        }
    }
}
