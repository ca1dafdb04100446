/*
 * Holds inspector-assigned references to a canvas, its canvas group and two background images.
 */
using UnityEngine;
using UnityEngine.UI;

public class CameraUI : MonoBehaviour
{
    [Header("Setup")]
    public Image Background;

    public Image BackgroundOverlay;

    public Canvas Canvas;

    public CanvasGroup CanvasGroup;
}
