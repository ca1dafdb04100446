using UnityEngine;

/// <summary>
/// Keeps the text in the input field vertically centered , ie the upper and lower borders constants appart.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class RecenterInputTextArea : MonoBehaviour
{
    [SerializeField]
    private RectTransform _textRectTransform;

    /// <summary>
    /// Runs on every enable, so the vertical offsets are reset each time the field is shown, while
    /// the horizontal padding is kept.
    /// </summary>
    private void OnEnable()
    {
        //We preserve x axis while sending Y axis to Zero so it is recentered within the outer box , however lines overflow in the text box make it move back up.
        _textRectTransform.offsetMin = new Vector2(_textRectTransform.offsetMin.x, 0);
        _textRectTransform.offsetMax = new Vector2(_textRectTransform.offsetMax.x, 0);
    }
}
