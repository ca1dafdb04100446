using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Recolors a set of graphics whenever the Toggle on the same object changes value.
/// </summary>
public class ToggleSwapColor : MonoBehaviour
{
    [SerializeField]
    private Color _colorOn = new Color(1f, 0.86f, 0.6f), _colorOff = new Color(1f, 1f, 1f, 0.78f);
    [SerializeField]
    private Graphic[] _graphics;

    private Toggle _toggle;

    private void Awake()
    {
        _toggle = GetComponent<Toggle>();
        if (_toggle == null)
        {
            Debug.LogError("ToggleSwapColor couldn't find Toggle");
            return;
        }
        // Colors change only on value changes, so the initial toggle state is not applied here.
        _toggle.onValueChanged.AddListener(SwapColor);
    }

    /// <summary>
    /// Public, so it can also be called directly to apply the colors for a given state.
    /// </summary>
    public void SwapColor(bool toggle)
    {
        foreach (var graphic in _graphics)
        {
            graphic.color = toggle ? _colorOn : _colorOff;
        }
    }
}
