/*
 * Switches a Graphic between a default outline color and an error color. A flag remembers the
 * current state, so repeated calls do not reassign the same color.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The attribute guarantees a Graphic on this object, but the one recolored is the serialized
/// _graphic.
/// </summary>
[RequireComponent(typeof(Graphic))]
public class InputErrorOutline : MonoBehaviour
{
    [SerializeField]
    private Graphic _graphic;
    [SerializeField]
    private Color _defaultOutlineColor = new Color(1f, 1f, 1f, 0.75f);
    [SerializeField]
    private Color _errorOutlineColor = new Color(0.82f, 0.24f, 0.24f);

    /// <summary>
    /// Starts true, so the first ChangeToDefault does nothing and the graphic keeps its authored
    /// color.
    /// </summary>
    private bool _isDefaultColor = true;

    public void ChangeToDefault()
    {
        if (!_isDefaultColor)
        {
            _isDefaultColor = true;
            _graphic.color = _defaultOutlineColor;
        }
    }

    public void ChangeToError()
    {
        if (_isDefaultColor)
        {
            _isDefaultColor = false;
            _graphic.color = _errorOutlineColor;
        }
    }
}
