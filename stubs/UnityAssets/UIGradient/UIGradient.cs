// Stands in for the Unity-UIGradient asset's UIGradient (a two-colour gradient effect on a UI graphic).
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("UI/Effects/Gradient")]
public class UIGradient : BaseMeshEffect
{
    public Color m_color1 = Color.white;
    public Color m_color2 = Color.white;
    [Range(-180f, 180f)]
    public float m_angle = 0f;
    // Kept out of the dashboard's recolouring by theme.
    public bool IgnoreAutomaticRecolor;

    // Tints each vertex between m_color2 and m_color1 by where it sits along the gradient's direction.
    public override void ModifyMesh(VertexHelper vh)
    {
        if (!enabled)
        {
            return;
        }
        Rect rect = graphic.rectTransform.rect;
        UIGradientUtils.Matrix2x3 localPositionMatrix = UIGradientUtils.LocalPositionMatrix(rect, UIGradientUtils.RotationDir(m_angle));
        UIVertex vertex = new UIVertex();
        for (int i = 0; i < vh.currentVertCount; i++)
        {
            vh.PopulateUIVertex(ref vertex, i);
            Vector2 localPosition = localPositionMatrix * (Vector2)vertex.position;
            vertex.color *= Color.Lerp(m_color2, m_color1, localPosition.y);
            vh.SetUIVertex(vertex, i);
        }
    }

    // Applies changed colours: the graphic's mesh is built again.
    public void ApplyColors()
    {
        if (graphic != null)
        {
            graphic.SetVerticesDirty();
        }
    }
}
