// Stands in for the project's missing AnaglyphEffect, the image effect of the 2D camera; nothing is drawn.
using UnityEngine;

/// <summary>
/// The anaglyph image effect. While enabled it holds a material made from fxShader, through which
/// the camera image is drawn; it is rebuilt each time the effect is enabled, so turning the
/// effect off and on applies a new shader.
/// </summary>
public class AnaglyphEffect : MonoBehaviour
{
    public Shader fxShader;

    private Material _material;

    private void OnEnable()
    {
        if (fxShader != null)
        {
            _material = new Material(fxShader);
        }
    }

    private void OnDisable()
    {
        if (_material != null)
        {
            Destroy(_material);
            _material = null;
        }
    }
}
